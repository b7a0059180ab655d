using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BaseOutlines.Example
{
    /// <summary>
    /// The host's part: loads the plug-in as the mod loader does, sets up a world as the game
    /// would (object index, prefabs, player, HUD with the two maps), runs frames and feeds them
    /// keys and pointer.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const float FrameTime = 0.25f;
        public const long PlayerId = 1001;
        public const string Wall = "wood_wall", Door = "wood_door", StoneWall = "stone_wall";
        public const string Workbench = "piece_workbench", FirePit = "fire_pit";

        // The large map: a 1000 px square in the middle of a 1920 x 1080 screen.
        private static readonly Vector2 s_screen = new Vector2(1920f, 1080f);
        private static readonly Vector2 s_largeMapSize = new Vector2(1000f, 1000f);
        private static readonly Vector2 s_largeMapMin = (s_screen - s_largeMapSize) * 0.5f;
        private const float SmallMapZoom = 0.005f;

        public readonly Plugin Plugin;
        public readonly List<string> Log = new List<string>();
        private readonly List<GameObject> _prefabs = new List<GameObject>();
        private GameObject _world;

        public Host(string configPath, long worldUid = 1)
        {
            Engine.Reset();
            Paths.ConfigPath = configPath;
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Plugin.Log.LogEvent += (level, text) => Log.Add(level + ": " + text);
            AddPiece(Wall, new Vector3(2f, 2f, 0.2f));
            AddPiece(Door, new Vector3(2f, 2f, 0.2f));
            AddPiece(StoneWall, new Vector3(2f, 3f, 0.5f));
            var bench = NewArea<SphereCollider>();
            bench.radius = 10f;
            AddArea(Workbench, bench);
            var fire = NewArea<SphereCollider>();
            fire.radius = 5f;
            AddArea(FirePit, fire, lit: true).AddComponent<Fireplace>().m_enabledObject = fire.transform.parent.gameObject;
            EnterWorld(worldUid);
        }

        public ZNetScene Scene { get; private set; }
        public ZDOMan Objects { get; private set; }
        public Player Player { get; private set; }
        public MessageHud Hud { get; private set; }
        public TextInput TextBox { get; private set; }
        public Minimap Minimap { get; private set; }

        /// <summary>A structure prefab with a Piece and a solid box collider of this size.</summary>
        public GameObject AddPiece(string name, Vector3 size)
        {
            var prefab = new GameObject(name, typeof(Piece), typeof(BoxCollider));
            prefab.GetComponent<BoxCollider>().size = size;
            prefab.GetComponent<BoxCollider>().center = new Vector3(0f, size.y * 0.5f, 0f);
            _prefabs.Add(prefab);
            return prefab;
        }

        /// <summary>A trigger collider on its own object, to become an effect area.</summary>
        public static T NewArea<T>() where T : Collider
        {
            var area = new GameObject("PlayerBase", typeof(T)).GetComponent<T>();
            area.isTrigger = true;
            return area;
        }

        /// <summary>
        /// A piece with a player-base effect area on the collider's object, directly under the
        /// piece or, when lit, under an "_enabled" object that starts switched off.
        /// </summary>
        public GameObject AddArea(string name, Collider area, bool lit = false)
        {
            var prefab = new GameObject(name, typeof(Piece));
            Transform parent = prefab.transform;
            if (lit)
            {
                var enabled = new GameObject("_enabled");
                enabled.transform.SetParent(parent, false);
                enabled.SetActive(false);
                parent = enabled.transform;
            }
            area.transform.SetParent(parent, false);
            area.gameObject.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
            _prefabs.Add(prefab);
            return prefab;
        }

        /// <summary>Enters a world as the game does: network, object index, player, and the HUD with the minimap.</summary>
        public void EnterWorld(long worldUid)
        {
            _world = new GameObject("_GameMain");
            _world.AddComponent<ZNet>().m_worldUID = worldUid;
            Scene = _world.AddComponent<ZNetScene>();
            Scene.m_prefabs = _prefabs;
            Objects = new ZDOMan(7);
            Hud = _world.AddComponent<MessageHud>();
            TextBox = _world.AddComponent<TextInput>();
            Player = new GameObject("Player").AddComponent<Player>();
            Player.transform.SetParent(_world.transform, false);

            var hud = new GameObject("Hud", typeof(RectTransform), typeof(Canvas));
            hud.transform.SetParent(_world.transform, false);
            var root = (RectTransform)hud.transform;
            root.pivot = Vector2.zero;
            root.sizeDelta = s_screen;
            var map = new GameObject("Minimap", typeof(RectTransform));
            var mapRect = (RectTransform)map.transform;
            mapRect.SetParent(root, false);
            mapRect.anchorMin = Vector2.zero;
            mapRect.anchorMax = Vector2.one;
            Minimap = map.AddComponent<Minimap>();
            Minimap.m_pixelSize = 12f;
            Minimap.m_textureSize = 2048;
            Minimap.m_mapImageLarge = MapImage(mapRect, "map_large", new Vector2(0.5f, 0.5f), Vector2.zero, s_largeMapSize);
            Minimap.m_mapImageSmall = MapImage(mapRect, "map_small", Vector2.one, new Vector2(-10f, -10f), new Vector2(256f, 256f));
            ShowLargeMap(Vector2.zero, 0.01f);
        }

        private static RawImage MapImage(RectTransform parent, string name, Vector2 anchor, Vector2 position, Vector2 size)
        {
            var image = new GameObject(name, typeof(RectTransform), typeof(RawImage));
            var rect = (RectTransform)image.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return image.GetComponent<RawImage>();
        }

        /// <summary>Leaves the world: the game's scene with the minimap is destroyed.</summary>
        public void LeaveWorld()
        {
            UnityEngine.Object.Destroy(Minimap.gameObject);
            UnityEngine.Object.Destroy(_world);
        }

        public float WorldMeters => Minimap.m_pixelSize * Minimap.m_textureSize;

        /// <summary>Pans and zooms the large map as the game does: zoom is the share of the map texture shown.</summary>
        public void ShowLargeMap(Vector2 center, float zoom) => Minimap.m_mapImageLarge.uvRect = View(center, zoom);

        private Rect View(Vector2 center, float zoom) => new Rect(
            center.x / WorldMeters + 0.5f - zoom * 0.5f, center.y / WorldMeters + 0.5f - zoom * 0.5f, zoom, zoom);

        /// <summary>Where a world spot shows on screen on the large map.</summary>
        public Vector2 ScreenPoint(Vector2 world)
        {
            Rect uv = Minimap.m_mapImageLarge.uvRect;
            return new Vector2(
                s_largeMapMin.x + (world.x / WorldMeters + 0.5f - uv.x) / uv.width * s_largeMapSize.x,
                s_largeMapMin.y + (world.y / WorldMeters + 0.5f - uv.y) / uv.height * s_largeMapSize.y);
        }

        public ZDO Place(string prefab, float x, float z, float yaw = 0f, long creator = PlayerId)
        {
            ZDO zdo = Objects.CreateNewZDO(new Vector3(x, 0f, z), prefab.GetStableHashCode());
            zdo.SetRotation(Quaternion.Euler(0f, yaw, 0f));
            if (creator != 0)
            {
                zdo.Set("creator", creator);
            }
            return zdo;
        }

        /// <summary>
        /// A square of 2 m pieces from a corner, side pieces long; the first piece of the south
        /// side may be another prefab (a door).
        /// </summary>
        public List<ZDO> PlaceSquare(string prefab, float x0, float z0, int side, long creator = PlayerId, string first = null)
        {
            var placed = new List<ZDO>();
            float far = side * 2f;
            for (int i = 0; i < side; i++)
            {
                float along = i * 2f + 1f;
                placed.Add(Place(i == 0 && first != null ? first : prefab, x0 + along, z0, 0f, creator));
                placed.Add(Place(prefab, x0 + along, z0 + far, 0f, creator));
                placed.Add(Place(prefab, x0, z0 + along, 90f, creator));
                placed.Add(Place(prefab, x0 + far, z0 + along, 90f, creator));
            }
            return placed;
        }

        /// <summary>Runs frames for this much game time.</summary>
        public void Run(float seconds)
        {
            for (int i = Mathf.RoundToInt(seconds / FrameTime); i > 0; i--)
            {
                Frame();
            }
        }

        /// <summary>One frame; keys pressed and clicks last this frame only.</summary>
        public void Frame()
        {
            Vector3 p = Player != null ? Player.transform.position : Vector3.zero;
            if (Minimap != null)
            {
                Minimap.m_mapImageSmall.uvRect = View(new Vector2(p.x, p.z), SmallMapZoom);
            }
            Engine.RunFrame(FrameTime);
            ZInput.s_pressed.Clear();
            ZInput.s_mousePressed.Clear();
        }

        /// <summary>Presses a key for one frame while the others are held.</summary>
        public void Press(KeyCode key, params KeyCode[] held)
        {
            ZInput.s_pressed.Add(key);
            Hold(held, Frame);
        }

        /// <summary>Puts the pointer on a world spot of the large map.</summary>
        public void PointAt(Vector2 world)
        {
            ZInput.pointerPosition = ScreenPoint(world);
            Frame();
        }

        /// <summary>Left-clicks a world spot of the large map while the keys are held.</summary>
        public void Click(Vector2 world, params KeyCode[] held)
        {
            ZInput.pointerPosition = ScreenPoint(world);
            ZInput.s_mousePressed.Add(0);
            Hold(held, Frame);
        }

        /// <summary>Types into the open text box and presses Enter.</summary>
        public void Type(string text)
        {
            TextBox.m_text = text;
            TextBox.OnEnter();
            Frame();
        }

        private static void Hold(KeyCode[] keys, Action frame)
        {
            ZInput.s_held.UnionWith(keys);
            frame();
            ZInput.s_held.ExceptWith(keys);
        }

        /// <summary>The shapes the map shows now, as drawn by its active mesh pages: colour and corners.</summary>
        public List<(Color32 Color, Vector3[] Corners)> Shapes(bool large)
        {
            RawImage map = large ? Minimap.m_mapImageLarge : Minimap.m_mapImageSmall;
            var shapes = new List<(Color32, Vector3[])>();
            foreach (MeshPage page in map.GetComponentsInChildren<MeshPage>())
            {
                for (int i = 0; page.mesh != null && i < page.mesh.Positions.Count; i += 4)
                {
                    shapes.Add((page.mesh.Colors[i], page.mesh.Positions.GetRange(i, 4).ToArray()));
                }
            }
            return shapes;
        }

        /// <summary>The texts shown on the large map.</summary>
        public List<string> Labels() =>
            Minimap.m_mapImageLarge.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToList();

        public void Dispose()
        {
            Engine.Reset();
            ZInput.s_held.Clear();
            ZInput.pointerPosition = Vector2.zero;
        }
    }
}
