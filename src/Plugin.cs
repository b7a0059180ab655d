/*
 * Runs a BepInEx plugin that binds every setting, handles hotkeys, and uses Harmony to hook the
 * game's Minimap start-up so a WallTracker and two map overlays get attached. Hotkeys and the
 * spawn-zone visibility rule live in Plugin. Building names are kept by RoomNames as position/name
 * pairs in a text file. SpawnZones reads networked objects (ZDOs), finds player-built pieces whose
 * prefab carries a PlayerBase effect area, and keeps a circle per object. It ages out vanished
 * objects and persists the circles to its own file. Setting changes bump StyleVersion and call
 * BaseGeometry.Invalidate, and filter changes call WallTracker.ResetFilters.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BaseOutlines
{
    /// <summary>
    /// BepInEx identifies the plugin by these constants, and Guid is reused as the Harmony id so
    /// OnDestroy removes only this plugin's patches.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "SOLDERA.BaseOutlines";
        public const string ModName = "BaseOutlines";
        public const string Version = "1.0.0";

        /// <summary>
        /// Stays null until Awake runs, and RoomNames and SpawnZones write their load and save
        /// warnings through it.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<KeyboardShortcut> LogNearbyKey;
        internal static ConfigEntry<string> IncludeFilter;
        internal static ConfigEntry<string> ExcludeFilter;

        internal static ConfigEntry<Color> WallFillColor;
        internal static ConfigEntry<Color> WallOutlineColor;
        internal static ConfigEntry<float> WallFillWidth;
        internal static ConfigEntry<float> WallOutlineWidth;
        internal static ConfigEntry<bool> ShowRooms;
        internal static ConfigEntry<Color> RoomColor;
        internal static ConfigEntry<float> MinRoomArea;
        internal static ConfigEntry<float> MaxRoomArea;

        internal static ConfigEntry<bool> NamingEnabled;
        internal static ConfigEntry<KeyCode> NameModifier;
        internal static ConfigEntry<Color> HoverColor;
        internal static ConfigEntry<Color> LabelColor;
        internal static ConfigEntry<Color> HintColor;
        internal static ConfigEntry<float> LabelSize;
        internal static ConfigEntry<float> LabelMinRoomPixels;

        internal static ConfigEntry<bool> ShowGenerated;
        internal static ConfigEntry<bool> GeneratedOnlyExplored;
        internal static ConfigEntry<Color> GeneratedWallColor;
        internal static ConfigEntry<Color> GeneratedOutlineColor;
        internal static ConfigEntry<Color> GeneratedRoomColor;

        internal static ConfigEntry<bool> ShowOnMinimap;
        internal static ConfigEntry<Color> StampColor;
        internal static ConfigEntry<float> StampSize;
        internal static ConfigEntry<float> StampMinPixels;

        internal static ConfigEntry<bool> ShowSpawnZones;
        internal static ConfigEntry<KeyboardShortcut> SpawnZoneKey;
        internal static ConfigEntry<bool> SpawnZonesWhileBuilding;
        internal static ConfigEntry<bool> SpawnZonesOnMinimap;
        internal static ConfigEntry<Color> SpawnZoneFill;
        internal static ConfigEntry<Color> SpawnZoneRing;
        internal static ConfigEntry<Color> SpawnZoneUnlitRing;
        internal static ConfigEntry<float> SpawnZoneRingWidth;
        internal static ConfigEntry<bool> SpawnZonesShowUnlit;
        /// <summary>
        /// Set when the user hides zones with the hotkey while in build mode. It suppresses the
        /// build-mode auto-show until Update sees build mode end.
        /// </summary>
        static bool s_hiddenWhileBuilding;

        /// <summary>
        /// Bumped by the handler on Config.SettingChanged, so any holder of an older value can tell
        /// that some setting has changed since.
        /// </summary>
        internal static int StyleVersion { get; private set; }

        /// <summary>
        /// Example: with Show off, ShowWhileBuilding on and the player in build mode, zones are
        /// visible until the hotkey sets s_hiddenWhileBuilding. With Enabled off nothing shows,
        /// whatever the other settings say.
        /// </summary>
        internal static bool SpawnZonesVisible =>
            Enabled.Value && (ShowSpawnZones.Value || (SpawnZonesWhileBuilding.Value && InBuildMode && !s_hiddenWhileBuilding));

        /// <summary>
        /// False when there is no local player, so the build-mode rules only apply once a player
        /// exists.
        /// </summary>
        static bool InBuildMode => Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode();

        /// <summary>
        /// Color32 converts implicitly to Color, so 0–255 bytes become 0–1 floats. Example: 255
        /// becomes 1 and 120 becomes about 0.47. Alpha defaults to opaque.
        /// </summary>
        static Color Rgb(byte r, byte g, byte b, byte a = 255) => new Color32(r, g, b, a);

        /// <summary>
        /// Binds every setting, hooks change events, then applies the Harmony patches last, so
        /// patched code can read filled-in ConfigEntry fields.
        /// </summary>
        void Awake()
        {
            Log = Logger;

            // Config.Bind returns the value already stored in the config file when one exists, and
            // the default given here otherwise.
            Enabled = Config.Bind(
                "General", "Enabled", true,
                "Draw build piece outlines on the map.");

            ToggleKey = Config.Bind(
                "General", "ToggleKey", new KeyboardShortcut(KeyCode.F7),
                "Key to toggle the outlines on/off.");

            LogNearbyKey = Config.Bind(
                "General", "LogNearbyKey", new KeyboardShortcut(KeyCode.F8),
                "Writes the names of all structures within 30 m to BepInEx/LogOutput.log. "
                + "Use it next to a ruin to find piece names for the Include filter.");

            IncludeFilter = Config.Bind(
                "Pieces", "Include", "wall,door,gate",
                "Comma-separated, case-insensitive. A structure is drawn if its prefab name contains any "
                + "of these.");
            ExcludeFilter = Config.Bind(
                "Pieces", "Exclude", "",
                "Comma-separated, case-insensitive. Structures whose prefab name contains any of these are "
                + "never drawn.");

            WallFillColor = Config.Bind(
                "LargeMap", "WallColor", Rgb(226, 210, 168),
                "Fill color of walls on the large map (parchment).");
            WallOutlineColor = Config.Bind(
                "LargeMap", "OutlineColor", Rgb(52, 38, 28, 240),
                "Outline color around walls on the large map.");
            WallFillWidth = Config.Bind(
                "LargeMap", "WallWidth", 3f,
                "Minimum width of the wall fill, in UI pixels.");
            WallOutlineWidth = Config.Bind(
                "LargeMap", "OutlineWidth", 1f,
                "Width of the dark outline on each side of a wall, in UI pixels.");
            ShowRooms = Config.Bind(
                "LargeMap", "ShowRooms", true,
                "Fill the inside of closed buildings with a warm wash.");
            RoomColor = Config.Bind(
                "LargeMap", "RoomColor", Rgb(150, 105, 60, 120),
                "Color of the fill inside closed buildings (alpha = strength).");
            MinRoomArea = Config.Bind(
                "LargeMap", "MinRoomArea", 2f,
                "Enclosed areas smaller than this (m²) are not filled, e.g. gaps between double walls.");
            MaxRoomArea = Config.Bind(
                "LargeMap", "MaxRoomArea", 600f,
                "Enclosed areas larger than this (m²) are not filled, e.g. the palisade around your whole base.");

            NamingEnabled = Config.Bind(
                "Names", "Enabled", true,
                "Allow naming closed buildings on the large map, and show their names.");
            NameModifier = Config.Bind(
                "Names", "ClickModifier", KeyCode.LeftAlt,
                "Hold this key and left-click a building on the large map to name it. "
                + "Set to None to name with a plain click (may conflict with adding pins).");
            HoverColor = Config.Bind(
                "Names", "HoverColor", Rgb(235, 190, 120, 150),
                "Fill color of the building under the mouse cursor.");
            LabelColor = Config.Bind(
                "Names", "LabelColor", Rgb(255, 250, 240, 255),
                "Color of building names.");
            HintColor = Config.Bind(
                "Names", "HintColor", Rgb(255, 250, 240, 150),
                "Color of the 'click to name' hint.");
            LabelSize = Config.Bind(
                "Names", "LabelSize", 18f,
                "Font size of building names.");
            LabelMinRoomPixels = Config.Bind(
                "Names", "HideBelowPixels", 12f,
                "Hide a building's name when the building is smaller than this on screen (zoomed far out).");

            ShowGenerated = Config.Bind(
                "Generated", "Enabled", true,
                "Also draw structures that are part of the world: ruins, abandoned houses, Fuling villages.");
            GeneratedOnlyExplored = Config.Bind(
                "Generated", "OnlyExplored", true,
                "Only add world structures once their spot on the map is explored, so the mod doesn't "
                + "spoil anything.");
            GeneratedWallColor = Config.Bind(
                "Generated", "FillColor", Rgb(214, 214, 210),
                "Fill color of world-generated walls on the large map (light grey).");
            GeneratedOutlineColor = Config.Bind(
                "Generated", "OutlineColor", Rgb(56, 54, 50, 240),
                "Outline color of world-generated walls on the large map.");
            GeneratedRoomColor = Config.Bind(
                "Generated", "RoomColor", Rgb(110, 106, 98, 110),
                "Fill color inside closed world-generated buildings.");

            ShowOnMinimap = Config.Bind(
                "Minimap", "Enabled", true,
                "Draw walls on the small corner minimap.");
            StampColor = Config.Bind(
                "Minimap", "Color", Rgb(44, 32, 24, 230),
                "Color of the pixel-style walls on the minimap.");
            StampSize = Config.Bind(
                "Minimap", "PixelSize", 1f,
                "Size of one wall 'pixel' on the minimap, in meters.");
            StampMinPixels = Config.Bind(
                "Minimap", "MinScreenPixels", 2f,
                "When zoomed out, pixels are doubled in size until they're at least this many UI pixels.");

            ShowSpawnZones = Config.Bind(
                "SpawnZones", "Show", false,
                "Show the areas where monsters can't spawn (around workbenches, lit fires, etc.) "
                + "as blue circles.");
            SpawnZoneKey = Config.Bind(
                "SpawnZones", "ToggleKey", new KeyboardShortcut(KeyCode.F9),
                "Key to show/hide spawn-proof zones.");
            SpawnZonesWhileBuilding = Config.Bind(
                "SpawnZones", "ShowWhileBuilding", true,
                "Also show the zones whenever you have the hammer out, even if they're toggled off.");
            SpawnZonesOnMinimap = Config.Bind(
                "SpawnZones", "ShowOnMinimap", true,
                "Show the zones on the small corner minimap too.");
            SpawnZoneFill = Config.Bind(
                "SpawnZones", "FillColor", Rgb(70, 140, 255, 30),
                "Fill color of the covered area (alpha = transparency).");
            SpawnZoneRing = Config.Bind(
                "SpawnZones", "RingColor", Rgb(120, 175, 255, 160),
                "Color of the edge of each zone.");
            SpawnZoneUnlitRing = Config.Bind(
                "SpawnZones", "UnlitRingColor", Rgb(120, 175, 255, 70),
                "Edge color for fires without fuel: they don't protect until lit, so they get no fill.");
            SpawnZoneRingWidth = Config.Bind(
                "SpawnZones", "RingWidth", 1.5f,
                "Width of the zone edges, in UI pixels.");
            SpawnZonesShowUnlit = Config.Bind(
                "SpawnZones", "ShowUnlitFires", false,
                "Also show a faint ring for fires and torches that are out of fuel (they don't protect until lit).");

            // Either filter changing makes WallTracker drop whatever it derived from the old
            // filter strings.
            IncludeFilter.SettingChanged += (_, __) => WallTracker.ResetFilters();
            ExcludeFilter.SettingChanged += (_, __) => WallTracker.ResetFilters();
            // Fires for every entry, including Enabled when the toggle key flips it, so each
            // change bumps StyleVersion and invalidates BaseGeometry.
            Config.SettingChanged += (_, __) => { StyleVersion++; BaseGeometry.Invalidate(); };

            _harmony = new Harmony(Guid);
            // Applies every [HarmonyPatch] class in this assembly, MinimapStartPatch included.
            _harmony.PatchAll();
        }

        void Update()
        {
            // Hotkeys are ignored while the game's text box is open, so typing a building name
            // cannot toggle anything.
            if (TextInput.IsVisible()) return;

            // Writing Value raises SettingChanged, which also bumps StyleVersion and invalidates
            // geometry.
            if (Pressed(ToggleKey.Value))
                Enabled.Value = !Enabled.Value;

            if (Pressed(LogNearbyKey.Value) && WallTracker.Instance != null)
                WallTracker.Instance.LogNearby();

            // Leaving build mode clears the hide flag, so the next time the hammer comes out the
            // zones auto-show again.
            if (!InBuildMode)
                s_hiddenWhileBuilding = false;

            if (Pressed(SpawnZoneKey.Value))
            {
                // The decision uses the effective visibility, not ShowSpawnZones alone. Pressing
                // while zones are only auto-shown in build mode therefore hides them instead of
                // forcing them on.
                if (SpawnZonesVisible)
                {
                    ShowSpawnZones.Value = false;
                    // Outside build mode, turning Show off is enough to hide them, so the flag is
                    // only needed in build mode.
                    if (InBuildMode) s_hiddenWhileBuilding = true;
                }
                else
                {
                    // Clearing the flag as well makes the zones show at once, even if an earlier
                    // press hid them in build mode.
                    ShowSpawnZones.Value = true;
                    s_hiddenWhileBuilding = false;
                }

                // The message reads SpawnZonesVisible after the change, so it reports the state
                // the user now sees.
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                        SpawnZonesVisible ? "Spawn-proof zones: shown" : "Spawn-proof zones: hidden");
            }
        }

        /// <summary>
        /// A shortcut counts as pressed when its main key went down this frame and all of its
        /// modifiers are held. A main key of None disables the shortcut.
        /// </summary>
        static bool Pressed(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey)) return false;
            foreach (var mod in shortcut.Modifiers)
                if (!ZInput.GetKey(mod)) return false;
            return true;
        }

        /// <summary>
        /// Kept so OnDestroy can undo the patches made in Awake.
        /// </summary>
        Harmony _harmony;

        /// <summary>
        /// UnpatchSelf removes only the patches registered under this plugin's Guid.
        /// </summary>
        void OnDestroy() => _harmony?.UnpatchSelf();
    }

    /// <summary>
    /// Runs after Minimap.Start, once the map images used below exist.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "Start")]
    static class MinimapStartPatch
    {
        static void Postfix(Minimap __instance)
        {
            // The check prevents a second WallTracker when the component is already on the Minimap
            // object.
            if (__instance.GetComponent<WallTracker>() == null)
                __instance.gameObject.AddComponent<WallTracker>();

            // One overlay goes on the large map image and one on the small corner image, and the
            // bool tells them apart.
            MapOverlay.Attach(__instance, __instance.m_mapImageLarge, true);
            MapOverlay.Attach(__instance, __instance.m_mapImageSmall, false);
        }
    }

    // Player-given building names. Rooms are matched by position, not identity:
    // a name belongs to the building at that spot.
    static class RoomNames
    {
        /// <summary>
        /// One saved name, anchored at a world position on the map plane.
        /// </summary>
        struct Entry
        {
            public Vector2 Pos;
            public string Name;
        }

        /// <summary>
        /// Searched in order by Get, so with several entries in one room, the one added or loaded
        /// first wins.
        /// </summary>
        static readonly List<Entry> s_entries = new List<Entry>();

        /// <summary>
        /// Null until Load runs, and Save does nothing while it is null.
        /// </summary>
        static string s_path;

        // Bumped on every change.
        public static int Version { get; private set; }

        /// <summary>
        /// Clears and bumps Version even when the file is missing, so names from a previously
        /// loaded file do not linger.
        /// </summary>
        public static void Load(string path)
        {
            s_path = path;
            s_entries.Clear();
            Version++;
            if (!System.IO.File.Exists(path)) return;

            try
            {
                foreach (var line in System.IO.File.ReadAllLines(path))
                {
                    // Splitting into at most three parts keeps spaces inside names. Example: "12.5
                    // -4 Long hall" gives x 12.5, y -4 and the name "Long hall".
                    var parts = line.Split(new char[] { ' ' }, 3);
                    // Lines with fewer than three parts, such as blank ones, are skipped. A bad
                    // number throws instead and ends the read, keeping the entries already added.
                    if (parts.Length != 3) continue;
                    s_entries.Add(new Entry
                    {
                        Pos = new Vector2(
                            float.Parse(parts[0], CultureInfo.InvariantCulture),
                            float.Parse(parts[1], CultureInfo.InvariantCulture)),
                        Name = parts[2],
                    });
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not read " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// A name matches when the cell key of its stored position is one of the room's cells. That
        /// is why a moved or rebuilt building keeps its name as long as it still covers that spot.
        /// </summary>
        public static string Get(Room room)
        {
            if (room == null) return null;
            foreach (var e in s_entries)
                if (room.Cells.Contains(BaseGeometry.CellKey(e.Pos)))
                    return e.Name;
            return null;
        }

        /// <summary>
        /// Removes every name that lies in the room before adding one, so a room named through Set
        /// carries a single name. An empty or whitespace-only name just deletes it. The file is
        /// rewritten at once.
        /// </summary>
        public static void Set(Room room, string name)
        {
            if (room == null) return;

            // Drop any old name that lies in this building's cells.
            s_entries.RemoveAll(e => room.Cells.Contains(BaseGeometry.CellKey(e.Pos)));

            name = Clean(name);
            // The name is stored at room.LabelPos, so Get finds it again only while that point's
            // cell belongs to the room.
            if (name.Length > 0)
                s_entries.Add(new Entry { Pos = room.LabelPos, Name = name });

            Version++;
            Save();
        }

        /// <summary>
        /// Rewrites the whole file from the list. Positions are written with at most two decimals
        /// in invariant culture, matching the parse in Load.
        /// </summary>
        static void Save()
        {
            if (s_path == null) return;
            try
            {
                var lines = new List<string>();
                foreach (var e in s_entries)
                    lines.Add(e.Pos.x.ToString("0.##", CultureInfo.InvariantCulture) + " "
                        + e.Pos.y.ToString("0.##", CultureInfo.InvariantCulture) + " " + e.Name);
                System.IO.File.WriteAllLines(s_path, lines);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not save " + s_path + ": " + e.Message);
            }
        }

        // One line per building. Newlines would break the file format.
        static string Clean(string name)
        {
            // Null becomes empty, and tabs and line breaks become spaces, so each entry stays one
            // line with the name as the last field.
            return (name ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        }
    }

    // Types inside the text box, and Enter hands the text back.
    class RoomNameReceiver : MonoBehaviour, TextReceiver
    {
        /// <summary>
        /// GetText and SetText both act on this room. While it is null, GetText yields an empty
        /// string and SetText does nothing.
        /// </summary>
        public Room Target;

        public string GetText() => RoomNames.Get(Target) ?? "";
        public void SetText(string text) => RoomNames.Set(Target, text);
    }

    static class SpawnZones
    {
        /// <summary>
        /// Keyed by prefab hash. It also caches null, so prefabs without a base area are inspected
        /// only once.
        /// </summary>
        static readonly Dictionary<int, ZoneInfo> s_infos = new Dictionary<int, ZoneInfo>();

        /// <summary>
        /// One circle per networked object. Entries can come from the file in Load as well as from
        /// Scan.
        /// </summary>
        public static readonly Dictionary<ZDOID, SpawnZone> Zones = new Dictionary<ZDOID, SpawnZone>();

        /// <summary>
        /// Only objects whose creator value is nonzero become zones. The value reads 0 when the key
        /// is absent.
        /// </summary>
        static readonly int s_creatorHash = "creator".GetStableHashCode();
        static readonly int s_fuelHash = "fuel".GetStableHashCode();

        // A zone whose object is missing from the scan is only dropped after several scans near
        // the player; zones farther away are kept.
        const float RemovalRadius = 32f;
        const int MissedScansBeforeRemoval = 5;
        /// <summary>
        /// Objects placed higher than this are skipped by Scan.
        /// </summary>
        const float MaxHeight = 2000f;

        /// <summary>
        /// Counts consecutive scans in which a nearby zone's object was absent.
        /// </summary>
        static readonly Dictionary<ZDOID, int> s_missing = new Dictionary<ZDOID, int>();
        static readonly List<ZDOID> s_toRemove = new List<ZDOID>();

        static string s_path;
        /// <summary>
        /// Set when Scan changes Zones and cleared only by a successful Save. Load leaves it alone,
        /// because the data then matches the file.
        /// </summary>
        static bool s_dirty;

        /// <summary>
        /// Works in two passes: add or update a zone for each qualifying object in all, then age
        /// out zones whose object is absent. Version rises only when something actually changed.
        /// </summary>
        public static void Scan(Dictionary<ZDOID, ZDO> all, Vector2 playerPos)
        {
            bool changed = false;
            foreach (var kv in all)
            {
                var z = kv.Value;
                if (z == null) continue;

                var info = GetInfo(z.GetPrefab());
                if (info == null || z.GetLong(s_creatorHash, 0) == 0) continue;

                var pos = z.GetPosition();
                if (pos.y > MaxHeight) continue;

                // The cached offset is in prefab-local space, so rotating it by the object's
                // rotation moves the centre with a turned piece. Only x and z are kept for the
                // map.
                var center = pos + z.GetRotation() * info.Offset;
                // A zone that needs fuel is inactive at zero fuel, and a missing fuel key reads as
                // 0.
                var zone = new SpawnZone
                {
                    Pos = new Vector2(center.x, center.z),
                    Radius = info.Radius,
                    Active = !info.NeedsFuel || z.GetFloat(s_fuelHash, 0) > 0,
                };

                SpawnZone old;
                // An unchanged entry is skipped when its active state matches, its centre moved at
                // most 0.01 m (0.0001 squared) and its radius changed at most 0.01. Float noise
                // therefore does not mark the data dirty.
                if (Zones.TryGetValue(kv.Key, out old) && old.Active == zone.Active)
                {
                    if ((old.Pos - zone.Pos).sqrMagnitude <= 0.0001f
                        && Mathf.Abs(old.Radius - zone.Radius) <= 0.01f) continue;
                }

                Zones[kv.Key] = zone;
                changed = true;
            }

            s_toRemove.Clear();
            foreach (var kv in Zones)
            {
                // Seen in this scan, so any earlier miss count is reset.
                if (all.ContainsKey(kv.Key))
                {
                    s_missing.Remove(kv.Key);
                }
                else if ((kv.Value.Pos - playerPos).sqrMagnitude > RemovalRadius * RemovalRadius)
                {
                    // Beyond 32 m from the player a missing object is not counted, and its zone
                    // stays in place.
                    s_missing.Remove(kv.Key);
                }
                else
                {
                    // Example: an object within 32 m that is absent for five scans in a row gets
                    // removed on the fifth. Seeing it once in between resets the count.
                    int n;
                    s_missing.TryGetValue(kv.Key, out n);
                    n++;
                    if (n >= MissedScansBeforeRemoval)
                        s_toRemove.Add(kv.Key);
                    else
                        s_missing[kv.Key] = n;
                }
            }
            // Removal waits until after the loop, because a Dictionary cannot be changed while it
            // is being enumerated.
            foreach (var id in s_toRemove)
            {
                Zones.Remove(id);
                s_missing.Remove(id);
                changed = true;
            }

            if (changed)
            {
                s_dirty = true;
                Version++;
            }
        }

        // Cached per prefab; null when the prefab has no player-base area.
        static ZoneInfo GetInfo(int prefabHash)
        {
            ZoneInfo info;
            if (s_infos.TryGetValue(prefabHash, out info)) return info;
            info = null;

            // When ZNetScene or the prefab is missing, the result is null, and that null is cached
            // like any other.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            if (prefab != null)
            {
                var fire = prefab.GetComponent<Fireplace>();
                // Passing true includes inactive children, so areas switched off in the prefab are
                // still found.
                foreach (var area in prefab.GetComponentsInChildren<EffectArea>(true))
                {
                    // m_type is a flag set, and only areas carrying the PlayerBase flag count.
                    if ((area.m_type & EffectArea.Type.PlayerBase) == 0) continue;

                    Vector3 worldCenter;
                    float radius;
                    if (!TryGetFootprint(area.GetComponent<Collider>(), out worldCenter, out radius)) continue;
                    if (info == null || radius > info.Radius) // keep the biggest
                    {
                        // NeedsFuel is true for a fire piece without infinite fuel whose area is
                        // switched off in the prefab or sits under one of the fire's enabled
                        // objects. In those cases the area only exists while the fire burns.
                        info = new ZoneInfo
                        {
                            Radius = radius,
                            Offset = prefab.transform.InverseTransformPoint(worldCenter),
                            NeedsFuel = fire != null && !HasInfiniteFuel(fire)
                                && (StartsSwitchedOff(area.transform, prefab.transform)
                                    || UnderBurningObject(fire, area.transform)),
                        };
                    }
                }
            }
            s_infos[prefabHash] = info;
            return info;
        }

        // Text for the log: how each effect area of a prefab is read.
        public static string Describe(GameObject prefab, ZDO zdo)
        {
            // Builds the text for the log. It returns null for prefabs with no effect areas,
            // otherwise a summary line followed by one line per area.
            var lines = new System.Text.StringBuilder();

            var areas = prefab.GetComponentsInChildren<EffectArea>(true);
            if (areas.Length == 0) return null;

            // Goes through GetInfo, so describing a prefab also fills the cache used by Scan.
            var info = GetInfo(zdo.GetPrefab());
            // The fuel value prints -1 when the object has no fuel key.
            lines.Append(info == null
                ? "NOT drawn"
                : string.Format("DRAWN r={0:0.#} m, needs fuel={1}, fuel={2:0.#}",
                    info.Radius, info.NeedsFuel, zdo.GetFloat(s_fuelHash, -1f)));

            var fire = prefab.GetComponent<Fireplace>();
            foreach (var area in areas)
            {
                var col = area.GetComponent<Collider>();
                string footprint = col == null
                    ? "no collider"
                    : (TryGetFootprint(col, out _, out var radius)
                        ? string.Format("{0} r={1:0.#}", col.GetType().Name, radius)
                        : col.GetType().Name);

                lines.Append(string.Format("\n        area '{0}': type={1}, {2}, ",
                    area.name, area.m_type, footprint));
                lines.Append(string.Format("starts off={0}, ", StartsSwitchedOff(area.transform, prefab.transform)));
                lines.Append(string.Format("fire piece={0}", fire != null));
                if (fire != null)
                    lines.Append(string.Format(", under burning object={0}",
                        UnderBurningObject(fire, area.transform)));
            }
            return lines.ToString();
        }

        /// <summary>
        /// Reduces a collider to a horizontal circle (world centre, radius). It returns false for a
        /// null collider, other collider types, or a zero radius.
        /// </summary>
        static bool TryGetFootprint(Collider col, out Vector3 worldCenter, out float radius)
        {
            worldCenter = default(Vector3);
            radius = 0f;
            if (col == null) return false;

            // Lossy scale folds in rotation, so only magnitudes are meaningful here.
            var t = col.transform;
            var s = t.lossyScale;
            // Sphere and capsule radii scale by the larger of the absolute x and z scales.
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));

            var sphere = col as SphereCollider;
            if (sphere != null)
            {
                worldCenter = t.TransformPoint(sphere.center);
                radius = sphere.radius * scale;
                return radius > 0f;
            }

            var capsule = col as CapsuleCollider;
            if (capsule != null)
            {
                worldCenter = t.TransformPoint(capsule.center);
                // direction 1 is the Y axis, so an upright capsule reaches only its radius. A
                // lying one reaches half its height. Example: radius 2 and height 10 along X at
                // scale 1 give 5.
                radius = capsule.direction == 1
                    ? capsule.radius * scale
                    : Mathf.Max(capsule.radius, capsule.height * 0.5f) * scale;
                return radius > 0f;
            }

            var box = col as BoxCollider;
            if (box != null)
            {
                worldCenter = t.TransformPoint(box.center);
                // Half of the larger horizontal side, each scaled on its own axis. Example: size
                // (8, 2, 6) at scale 1 gives 4.
                radius = Mathf.Max(box.size.x * Mathf.Abs(s.x), box.size.z * Mathf.Abs(s.z)) * 0.5f;
                return radius > 0f;
            }
            return false;
        }

        /// <summary>
        /// Walks from the area up to the root, not including the root. Any object along the way
        /// with activeSelf false means the area begins switched off.
        /// </summary>
        static bool StartsSwitchedOff(Transform area, Transform root)
        {
            for (var t = area; t != null && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return true;
            return false;
        }

        /// <summary>
        /// Reads the three fields by reflection. A field that does not exist or holds no GameObject
        /// is skipped, and a match means the area is a child of one of those objects.
        /// </summary>
        static bool UnderBurningObject(Fireplace fire, Transform area)
        {
            foreach (var name in new[] { "m_enabledObject", "m_enabledObjectLow", "m_enabledObjectHigh" })
            {
                var f = AccessTools.Field(typeof(Fireplace), name);
                var o = f?.GetValue(fire) as GameObject;
                if (o != null && area.IsChildOf(o.transform)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the field by reflection and returns false when it is missing or does not hold a
        /// bool.
        /// </summary>
        static bool HasInfiniteFuel(Fireplace fire)
        {
            var f = AccessTools.Field(typeof(Fireplace), "m_infiniteFuel");
            return f != null && f.GetValue(fire) is bool infinite && infinite;
        }

        /// <summary>
        /// Each line holds six space-separated fields: UserID, ID, x, y, radius and a 1/0 active
        /// flag. Lines with a different count are skipped, while a parse error ends the read.
        /// </summary>
        public static void Load(string path)
        {
            s_path = path;
            Zones.Clear();
            s_missing.Clear();
            Version++;
            if (!System.IO.File.Exists(path)) return;

            try
            {
                foreach (var line in System.IO.File.ReadAllLines(path))
                {
                    var p = line.Split(' ');
                    if (p.Length != 6) continue;

                    var id = new ZDOID(
                        long.Parse(p[0], CultureInfo.InvariantCulture),
                        uint.Parse(p[1], CultureInfo.InvariantCulture));

                    Zones[id] = new SpawnZone
                    {
                        Pos = new Vector2(F(p[2]), F(p[3])),
                        Radius = F(p[4]),
                        Active = p[5] == "1",
                    };
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not read " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Writes only when Scan has changed something since the last save. s_dirty is cleared only
        /// after the write succeeds, so a failed save is tried again on the next call.
        /// </summary>
        public static void Save()
        {
            if (s_path == null || !s_dirty) return;
            try
            {
                var lines = new List<string>();
                foreach (var kv in Zones)
                    lines.Add(string.Join(" ",
                        kv.Key.UserID.ToString(CultureInfo.InvariantCulture),
                        kv.Key.ID.ToString(CultureInfo.InvariantCulture),
                        S(kv.Value.Pos.x), S(kv.Value.Pos.y), S(kv.Value.Radius),
                        kv.Value.Active ? "1" : "0"));
                System.IO.File.WriteAllLines(s_path, lines);
                s_dirty = false;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not save " + s_path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Bumped by Load and by every Scan that changes Zones.
        /// </summary>
        public static int Version { get; private set; }
        public static bool IsDirty => s_dirty;

        /// <summary>
        /// Invariant culture keeps the decimal point a period, so the file reads back the same in
        /// any locale.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static string S(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Per-prefab data: the largest PlayerBase radius, its centre in prefab-local space, and
        /// whether the zone depends on fuel.
        /// </summary>
        class ZoneInfo
        {
            public float Radius;
            public Vector3 Offset;
            public bool NeedsFuel;
        }
    }

    class Footprint
    {
        public Vector2 Center;
        public Vector2 Half;
    }
}
