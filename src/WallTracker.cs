/*
 * Keeps a map of wall segments keyed by network object id, rebuilt from the game's full object
 * index on a two-second timer once the world and local player exist. An object is kept when its
 * prefab yields a footprint (a structure whose name passes the include and exclude filters and has
 * usable bounds); the footprint's longer horizontal side becomes a segment. Generated pieces,
 * those without a creator, are kept only while enabled and, optionally, once their spot is
 * explored on the map. Entries go away when they stop qualifying or stay absent near the player
 * for several scans, and each change bumps a shared counter. The map is read from and written to a
 * per-world text file, with saves throttled and flushed on destroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BaseOutlines
{
    /// <summary>
    /// Watches the zone's kept objects (every base exists there in the world
    /// save) and tracks the footprints of the ones that should be outlined.
    /// </summary>
    internal class WallTracker : MonoBehaviour
    {
        /// <summary>
        /// Reflected accessor for the manager's private id-to-object dictionary; each scan
        /// enumerates that same dictionary directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> s_objectsById =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

        /// <summary>
        /// Current segments keyed by object id; filled by Load and Scan and pruned only in Scan.
        /// </summary>
        public readonly Dictionary<ZDOID, WallSeg> Walls = new Dictionary<ZDOID, WallSeg>();

        /// <summary>
        /// Lowercase filter terms, split lazily on first NameMatches and cleared by ResetFilters.
        /// </summary>
        private static string[] s_include;
        private static string[] s_exclude;
        private const float ScanInterval = 2f;
        private const float SaveInterval = 30f;
        /// <summary>
        /// Only a tracked segment whose midpoint is within this many metres of the player can count
        /// as missing.
        /// </summary>
        private const float RemovalRadius = 32f;
        /// <summary>
        /// Five consecutive absent scans at the two-second interval means roughly ten seconds near
        /// the spot before removal.
        /// </summary>
        private const int MissedScansBeforeRemoval = 5;
        private const float DebugLogRadius = 30f;
        /// <summary>
        /// Objects above this height are skipped entirely.
        /// </summary>
        private const float MaxStructureHeight = 2000f;
        private string _savePath;
        private float _scanTimer;
        /// <summary>
        /// Time.time of the last save attempt; starting at zero, the first timed save waits until
        /// game time passes the save interval.
        /// </summary>
        private float _lastSave;
        /// <summary>
        /// Set when Walls changed since the last successful write of the walls file.
        /// </summary>
        private bool _dirty;
        // Which map cells the player has explored (the vanilla fog of war)
        private static readonly FieldInfo s_exploredField =
            AccessTools.Field(typeof(Minimap), "m_explored");

        /// <summary>
        /// A map cell counts as explored when it is set in either this field's value or the one
        /// above.
        /// </summary>
        private static readonly FieldInfo s_exploredOthersField =
            AccessTools.Field(typeof(Minimap), "m_exploredOthers");

        /// <summary>
        /// Consecutive scans each nearby tracked id has been absent from the index; reset when seen
        /// or when out of range.
        /// </summary>
        private readonly Dictionary<ZDOID, int> _missing = new Dictionary<ZDOID, int>();
        /// <summary>
        /// Reused list so Walls is only modified after its enumeration ends.
        /// </summary>
        private readonly List<ZDOID> _toRemove = new List<ZDOID>();
        /// <summary>
        /// Snapshots of the exploration data, valid only during one Scan.
        /// </summary>
        private object _explored;
        private object _exploredOthers;

        /// <summary>
        /// Set in Awake; OnDestroy clears it only if no newer tracker has replaced it.
        /// </summary>
        public static WallTracker Instance { get; private set; }
        /// <summary>
        /// Bumped on every change to Walls and on Load, so readers can tell when to rebuild.
        /// </summary>
        public static int Version { get; private set; }
        public string DataDir { get; private set; }
        public string WorldKey { get; private set; }

        // Footprints are per prefab, so cache them once per session.
        private static readonly Dictionary<int, Footprint> s_footprints = new Dictionary<int, Footprint>();
        /// <summary>
        /// Hash of the creator field; a stored value of 0, the default when absent, marks the piece
        /// as generated.
        /// </summary>
        private static readonly int s_creatorHash = "creator".GetStableHashCode();

        /// <summary>
        /// Clearing the cache, including cached nulls, makes every prefab re-evaluated against the
        /// current filters; tracked walls whose prefab now fails are dropped on the next scan.
        /// </summary>
        public static void ResetFilters()
        {
            s_footprints.Clear();
            s_include = null;
            s_exclude = null;
        }
        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Flushes pending walls or zones before the tracker goes away.
        /// </summary>
        private void OnDestroy()
        {
            if (_dirty || SpawnZones.IsDirty)
            {
                Save();
            }
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Does nothing until networking, the object manager, the scene and the local player all
        /// exist.
        /// </summary>
        private void Update()
        {
            if (ZNet.instance == null || ZDOMan.instance == null || ZNetScene.instance == null ||
                Player.m_localPlayer == null)
            {
                return;
            }
            // Load once, after the world loaded
            if (_savePath == null)
            {
                // Load sets _savePath, so this runs only once per tracker.
                Load();
            }
            _scanTimer -= Time.deltaTime;
            if (_scanTimer > 0f)
            {
                return;
            }
            // The timer is reset to the full interval instead of added to, so a long frame never
            // triggers catch-up scans.
            _scanTimer = ScanInterval;
            Scan();
            if (_dirty || SpawnZones.IsDirty)
            {
                // Saves are throttled: changes wait until thirty seconds have passed since the
                // last save.
                if (Time.time - _lastSave > SaveInterval)
                {
                    Save();
                }
            }
        }

        private void Scan()
        {
            bool changed = false;
            var byId = s_objectsById(ZDOMan.instance);
            bool showGenerated = Plugin.ShowGenerated.Value;
            bool onlyExplored = Plugin.GeneratedOnlyExplored.Value;
            ReadExplored();
            foreach (KeyValuePair<ZDOID, ZDO> pair in byId)
            {
                ZDO zdo = pair.Value;
                if (zdo == null)
                {
                    continue;
                }
                int prefabHash = zdo.GetPrefab();
                Footprint fp = GetFootprint(prefabHash);
                // A null footprint means the prefab is not outlined; the result is cached per
                // prefab.
                if (fp == null || zdo.GetPosition().y > MaxStructureHeight)
                {
                    continue;
                }
                bool generated = (zdo.GetLong(s_creatorHash, 0L) == 0L);
                // Generated pieces only when shown, and only where the
                // map shows them explored.
                if (generated && (!showGenerated ||
                                  (onlyExplored && !Walls.ContainsKey(pair.Key)
                                   && !IsExplored(zdo.GetPosition()))))
                {
                    continue;
                }
                // An already-tracked generated piece skips the explored test above, so it stays
                // once seen; the segment is rebuilt every scan but stored only when it differs
                // beyond Same's tolerance, so Version does not climb on float noise.
                WallSeg seg = MakeSeg(prefabHash, fp, zdo.GetPosition(), zdo.GetRotation(), generated);
                if (!Walls.TryGetValue(pair.Key, out WallSeg old) || !Same(old, seg))
                {
                    Walls[pair.Key] = seg;
                    changed = true;
                }
            }
            // Take out the ones that are really gone: only when they stay
            // missing for several scans.
            Vector3 p = Player.m_localPlayer.transform.position;
            // Player position on the horizontal plane, matching the segments' XZ coordinates.
            Vector2 me = new Vector2(p.x, p.z);
            _toRemove.Clear();
            foreach (KeyValuePair<ZDOID, WallSeg> pair in Walls)
            {
                // Prefabs that no longer qualify, and generated ones while hidden
                if (GetFootprint(pair.Value.Prefab) == null ||
                    (pair.Value.Generated && !showGenerated))
                {
                    // These are removed at once, wherever they are and without waiting for missed
                    // scans.
                    _toRemove.Add(pair.Key);
                    continue;
                }
                if (byId.ContainsKey(pair.Key))
                {
                    // Seen in the index again, so any missed-scan count starts over.
                    _missing.Remove(pair.Key);
                    continue;
                }
                // Only judge nearby structures: the index can legitimately
                // lack pieces far away until the game loads that area
                Vector2 mid = (pair.Value.A + pair.Value.B) * 0.5f;
                // Compared squared: 32 m becomes 1024, avoiding a square root per wall.
                if ((mid - me).sqrMagnitude > RemovalRadius * RemovalRadius)
                {
                    _missing.Remove(pair.Key);
                    continue;
                }
                // TryGetValue leaves miss at 0 for a first absence, so the count goes 1, 2, … and
                // removal happens on the fifth.
                _missing.TryGetValue(pair.Key, out int miss);
                miss++;
                if (miss >= MissedScansBeforeRemoval)
                {
                    _toRemove.Add(pair.Key);
                }
                else
                {
                    _missing[pair.Key] = miss;
                }
            }
            // Removal and its Version bump happen after enumeration, since Walls cannot change
            // while being iterated.
            foreach (ZDOID id in _toRemove)
            {
                Walls.Remove(id);
                _missing.Remove(id);
                changed = true;
            }
            SpawnZones.Scan(byId, me);
            // Drops the references so the map's arrays are not held between scans.
            _explored = _exploredOthers = null;
            if (changed)
            {
                _dirty = true;
                Version++;
            }
        }

        /// <summary>
        /// Reads both exploration fields by reflection; a missing field or any exception leaves
        /// them null, which IsExplored treats as everything explored.
        /// </summary>
        private void ReadExplored()
        {
            Minimap map = Minimap.instance;
            try
            {
                _explored = (map != null) ? s_exploredField?.GetValue(map) : null;
                _exploredOthers = (map != null) ? s_exploredOthersField?.GetValue(map) : null;
            }
            catch
            {
                _explored = _exploredOthers = null;
            }
        }

        private bool IsExplored(Vector3 worldPos)
        {
            Minimap map = Minimap.instance;
            if (map == null || (_explored == null && _exploredOthers == null))
            {
                // No map data: don't hide anything
                return true;
            }
            // The map texture is centred on the world origin: with, say, size 2048 and pixel size
            // 12, world x = 1200 gives 100 + 1024 = pixel 1124.
            int size = map.m_textureSize;
            int half = size / 2;
            int px = Mathf.RoundToInt(worldPos.x / map.m_pixelSize + half);
            int py = Mathf.RoundToInt(worldPos.z / map.m_pixelSize + half);
            // Positions outside the texture count as unexplored, so such generated pieces stay
            // hidden.
            if (px < 0 || py < 0 || px >= size || py >= size)
            {
                return false;
            }
            // Row-major index into the flat exploration data.
            int i = py * size + px;
            return Bit(_explored, i) || Bit(_exploredOthers, i);
        }

        /// <summary>
        /// Accepts either a BitArray or a bool array; any other type or an index past the end reads
        /// as unexplored.
        /// </summary>
        private static bool Bit(object bits, int idx)
        {
            if (bits is BitArray ba)
            {
                return idx < ba.Length && ba[idx];
            }
            return bits is bool[] arr && idx < arr.Length && arr[idx];
        }

        /// <summary>
        /// Rejected prefabs are cached as null too, so the checks and bounds math run at most once
        /// per prefab until ResetFilters.
        /// </summary>
        private static Footprint GetFootprint(int prefabHash)
        {
            if (s_footprints.TryGetValue(prefabHash, out Footprint fp))
            {
                return fp;
            }
            fp = null;
            GameObject prefab = (ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            if (prefab != null && IsStructure(prefab) && NameMatches(prefab.name))
            {
                fp = ComputeFootprint(prefab);
            }
            s_footprints[prefabHash] = fp;
            return fp;
        }

        private static bool IsStructure(GameObject prefab)
        {
            return prefab.GetComponent<Piece>() != null || prefab.GetComponent<WearNTear>() != null;
        }

        /// <summary>
        /// Substring test on the lowercased name: with include "wall" and exclude "roof",
        /// "wood_wall_half" passes and "wood_wall_roof" fails; an empty include list matches
        /// nothing.
        /// </summary>
        private static bool NameMatches(string name)
        {
            if (s_include == null)
            {
                s_include = SplitFilter(Plugin.IncludeFilter.Value);
            }
            if (s_exclude == null)
            {
                s_exclude = SplitFilter(Plugin.ExcludeFilter.Value);
            }
            string lower = name.ToLowerInvariant();
            if (!s_include.Any(lower.Contains))
            {
                return false;
            }
            return !s_exclude.Any(lower.Contains);
        }

        /// <summary>
        /// Splits on commas, trims, lowercases and drops blanks: " Wall, ,Door " becomes "wall" and
        /// "door"; null gives an empty list.
        /// </summary>
        private static string[] SplitFilter(string value)
        {
            return (value ?? "").Split(',').Select(s => s.Trim().ToLowerInvariant()).Where(s => s.Length > 0).ToArray();
        }

        // XZ extent of the prefab's collider, taken in prefab-local space
        private static Footprint ComputeFootprint(GameObject prefab)
        {
            // Bounds are measured relative to the prefab root, so the result does not depend on
            // where the prefab asset sits.
            Matrix4x4 toLocal = prefab.transform.worldToLocalMatrix;
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            bool any = false;
            // Inactive children are included, since the prefab is not a live instance.
            var colliders = prefab.GetComponentsInChildren<Collider>(true);
            foreach (Collider col in colliders)
            {
                // Trigger colliders are not solid, so they do not widen the footprint.
                if (col.isTrigger)
                {
                    continue;
                }
                Bounds b;
                if (col is BoxCollider box)
                {
                    // Box and mesh bounds are both in their own local space; other collider shapes
                    // are skipped and contribute nothing.
                    b = new Bounds(box.center, box.size);
                }
                else if (col is MeshCollider mc && mc.sharedMesh != null)
                {
                    b = mc.sharedMesh.bounds;
                }
                else
                {
                    continue;
                }
                // Maps from the collider's local space into the root's local space.
                Matrix4x4 m = toLocal * col.transform.localToWorldMatrix;
                Encapsulate(m, b, ref minX, ref minZ, ref maxX, ref maxZ);
                any = true;
            }
            if (!any)
            {
                // No usable collider: fall back to the mesh bounds
                MeshFilter[] meshes = prefab.GetComponentsInChildren<MeshFilter>(true);
                foreach (MeshFilter mf in meshes)
                {
                    if (mf.sharedMesh == null)
                    {
                        continue;
                    }
                    Matrix4x4 m = toLocal * mf.transform.localToWorldMatrix;
                    Encapsulate(m, mf.sharedMesh.bounds, ref minX, ref minZ, ref maxX, ref maxZ);
                    any = true;
                }
            }
            if (!any)
            {
                // Null here marks the prefab as not outlined.
                return null;
            }
            // Half.y holds the Z half-extent: bounds x −2..2 and z −0.25..0.25 give Center (0,0)
            // and Half (2, 0.25).
            return new Footprint
            {
                Center = new Vector2((minX + maxX) * 0.5f, (minZ + maxZ) * 0.5f),
                Half = new Vector2((maxX - minX) * 0.5f, (maxZ - minZ) * 0.5f)
            };
        }

        /// <summary>
        /// All eight box corners are transformed because rotation can make any corner an extreme;
        /// only the resulting X and Z widen the box.
        /// </summary>
        private static void Encapsulate(Matrix4x4 m, Bounds b, ref float minX, ref float minZ,
                                        ref float maxX, ref float maxZ)
        {
            Vector3 c = b.center;
            Vector3 e = b.extents;
            // The bits of i pick each axis's sign: i = 5 (binary 101) gives +x, −y, +z.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = c + new Vector3(
                    (i & 1) == 0 ? -e.x : e.x,
                    (i & 2) == 0 ? -e.y : e.y,
                    (i & 4) == 0 ? -e.z : e.z);
                Vector3 w = m.MultiplyPoint3x4(corner);
                if (w.x < minX) minX = w.x;
                if (w.x > maxX) maxX = w.x;
                if (w.z < minZ) minZ = w.z;
                if (w.z > maxZ) maxZ = w.z;
            }
        }

        /// <summary>
        /// With Half (2, 0.25), Center (0,0), position (10,0,20) and a 90° yaw, along is (2,0,0)
        /// and the segment runs from (10,22) to (10,18) with HalfWidth 0.25; equal halves choose
        /// the X axis.
        /// </summary>
        private static WallSeg MakeSeg(int prefab, Footprint fp, Vector3 pos, Quaternion rot, bool generated)
        {
            // The line runs along the footprint's longer horizontal side
            bool longX = fp.Half.x >= fp.Half.y;
            Vector3 center = new Vector3(fp.Center.x, 0f, fp.Center.y);
            Vector3 along = longX ? new Vector3(fp.Half.x, 0f, 0f) : new Vector3(0f, 0f, fp.Half.y);
            // The footprint centre is rotated with the axis because it may sit off the pivot.
            Vector3 a = pos + rot * (center - along);
            Vector3 b = pos + rot * (center + along);
            return new WallSeg
            {
                Prefab = prefab,
                A = new Vector2(a.x, a.z),
                B = new Vector2(b.x, b.z),
                HalfWidth = longX ? fp.Half.y : fp.Half.x,
                Generated = generated
            };
        }

        /// <summary>
        /// Endpoints must agree within 0.01 m (squared distance below 0.0001) and half-widths
        /// within 0.01.
        /// </summary>
        private static bool Same(WallSeg x, WallSeg y)
        {
            return (x.Prefab == y.Prefab && x.Generated == y.Generated &&
                    (x.A - y.A).sqrMagnitude < 0.0001f && (x.B - y.B).sqrMagnitude < 0.0001f &&
                    Mathf.Abs(x.HalfWidth - y.HalfWidth) < 0.01f);
        }

        /// <summary>Logs every structure prefab near the player.</summary>
        public void LogNearby()
        {
            // Writes a report of structures and effect areas near the player to the log and
            // flashes a notice.
            if (Player.m_localPlayer == null || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            Vector3 me = Player.m_localPlayer.transform.position;
            // Sorted keys give alphabetical output; each key groups by prefab name, origin and
            // whether a footprint exists.
            var counts = new SortedDictionary<string, int>();
            foreach (ZDO zdo in s_objectsById(ZDOMan.instance).Values)
            {
                if (zdo == null || (zdo.GetPosition() - me).sqrMagnitude > DebugLogRadius * DebugLogRadius)
                {
                    continue;
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null || !IsStructure(prefab))
                {
                    continue;
                }
                bool generated = zdo.GetLong(s_creatorHash, 0L) == 0L;
                bool outlined = GetFootprint(zdo.GetPrefab()) != null;
                string key = prefab.name + "  (" + (generated ? "generated" : "player-built") +
                             ", " + (outlined ? "DRAWN" : "not drawn") + ")";
                counts.TryGetValue(key, out int n);
                counts[key] = n + 1;
            }
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(string.Format("[BaseOutlines] Structures within {0:0} m of you:", DebugLogRadius));
            foreach (var kv in counts)
            {
                sb.AppendLine(string.Format("  {0,4} x {1}", kv.Value, kv.Key));
            }
            if (counts.Count == 0)
            {
                sb.AppendLine("  (none)");
            }
            // Report the pieces nearby that have an effect area
            var areas = new SortedDictionary<string, AreaEntry>();
            foreach (ZDO zdo in s_objectsById(ZDOMan.instance).Values)
            {
                if (zdo == null)
                {
                    continue;
                }
                // True 3D distance here, so the nearest value can be printed in metres.
                float dist = Vector3.Distance(zdo.GetPosition(), me);
                if (dist > DebugLogRadius)
                {
                    continue;
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null)
                {
                    continue;
                }
                // A null description means the piece has no effect area to report.
                string desc = SpawnZones.Describe(prefab, zdo);
                if (desc == null)
                {
                    continue;
                }
                bool generated = zdo.GetLong(s_creatorHash, 0L) == 0L;
                string key = prefab.name + (generated ? " (generated)" : "");
                // AreaEntry is a class, so these updates change the stored entry in place; details
                // are kept from the first match.
                if (areas.TryGetValue(key, out AreaEntry e))
                {
                    e.Count++;
                    e.Nearest = Mathf.Min(e.Nearest, dist);
                }
                else
                {
                    areas[key] = new AreaEntry { Count = 1, Nearest = dist, Details = desc };
                }
            }
            sb.AppendLine(string.Format("[BaseOutlines] Pieces with effect areas within {0:0} m:", DebugLogRadius));
            foreach (var kv in areas)
            {
                sb.AppendLine(string.Format("  {0,4} x {1}, nearest {2:0} m: {3}",
                    kv.Value.Count, kv.Key, kv.Value.Nearest, kv.Value.Details));
            }
            if (areas.Count == 0)
            {
                sb.AppendLine("  (none)");
            }
            sb.AppendLine("[BaseOutlines] Spawn-proof zones tracked: " + SpawnZones.Zones.Count);
            int generatedWalls = Walls.Values.Count(w => w.Generated);
            sb.AppendLine("[BaseOutlines] Totals: " + Walls.Count + " walls tracked " +
                          "(" + (Walls.Count - generatedWalls) + " player-built, " +
                          generatedWalls + " generated), " + BaseGeometry.Rooms().Count + " rooms.");
            sb.AppendLine("[BaseOutlines] Last large-map draw: " + MapOverlay.LastWallsDrawn +
                          " walls, " + MapOverlay.LastRoomsDrawn + " rooms, " +
                          MapOverlay.LastQuads + " shapes in " + MapOverlay.LastPages + " mesh(es).");
            Plugin.Log.LogInfo(sb.ToString());
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                    "BaseOutlines: logged " + counts.Count + " structure types to LogOutput.log");
            }
        }

        /// <summary>
        /// Per-prefab tally of effect-area pieces for the report.
        /// </summary>
        private class AreaEntry
        {
            public int Count;
            public float Nearest;
            public string Details;
        }

        private void Load()
        {
            // Data lives under the mod loader's config folder and the directory is created if
            // absent.
            DataDir = Path.Combine(Paths.ConfigPath, "BaseOutlines");
            Directory.CreateDirectory(DataDir);
            // The world name is not unique, so key the file by the world id
            try
            {
                // The world id names this world's walls, names and zones files; if it can't be
                // read, all share the key "unknown".
                WorldKey = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                WorldKey = "unknown";
            }
            _savePath = Path.Combine(DataDir, "world_" + WorldKey + ".txt");
            RoomNames.Load(Path.Combine(DataDir, "names_" + WorldKey + ".txt"));
            SpawnZones.Load(Path.Combine(DataDir, "zones_" + WorldKey + ".txt"));
            // Let the overlays pick up the loaded walls, and drop the rooms of the world before
            // even when this one has no file or a bad line.
            Version++;
            if (!File.Exists(_savePath))
            {
                return;
            }
            try
            {
                foreach (string line in File.ReadAllLines(_savePath))
                {
                    // Line format is user id, object id, prefab hash, A.x, A.y, B.x, B.y,
                    // half-width and an optional generated flag; an eight-field line loads as
                    // player-built.
                    string[] f = line.Split(' ');
                    if (f.Length != 8 && f.Length != 9)
                    {
                        continue;
                    }
                    var id = new ZDOID(long.Parse(f[0], CultureInfo.InvariantCulture), uint.Parse(f[1], CultureInfo.InvariantCulture));
                    Walls[id] = new WallSeg
                    {
                        Prefab = int.Parse(f[2], CultureInfo.InvariantCulture),
                        A = new Vector2(F(f[3]), F(f[4])),
                        B = new Vector2(F(f[5]), F(f[6])),
                        HalfWidth = F(f[7]),
                        Generated = (f.Length == 9 && f[8] == "1")
                    };
                }
            }
            catch (Exception e)
            {
                // A parse error stops reading the rest of the file, but walls already read are
                // kept.
                Plugin.Log.LogWarning("Could not read " + _savePath + ": " + e.Message);
            }
        }

        /// <summary>
        /// Zones are saved on every call and _lastSave advances even when walls are unchanged, so
        /// the thirty-second throttle covers both.
        /// </summary>
        private void Save()
        {
            if (_savePath == null)
            {
                return;
            }
            SpawnZones.Save();
            _lastSave = Time.time;
            if (!_dirty)
            {
                return;
            }
            try
            {
                var lines = Walls.Select(kv => string.Join(" ",
                    kv.Key.UserID.ToString(CultureInfo.InvariantCulture),
                    kv.Key.ID.ToString(CultureInfo.InvariantCulture),
                    kv.Value.Prefab.ToString(CultureInfo.InvariantCulture),
                    S(kv.Value.A.x), S(kv.Value.A.y), S(kv.Value.B.x), S(kv.Value.B.y),
                    S(kv.Value.HalfWidth), kv.Value.Generated ? "1" : "0"));
                // The full text goes to a temporary file first, so the main file is only replaced
                // after writing completes.
                string tmp = _savePath + ".tmp";
                File.WriteAllLines(tmp, lines);
                if (File.Exists(_savePath))
                {
                    File.Delete(_savePath);
                }
                File.Move(tmp, _savePath);
                // The dirty flag is cleared only after a successful write, so a failed save is
                // retried on a later interval.
                _dirty = false;
                _lastSave = Time.time;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not save " + _savePath + ": " + e.Message);
            }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the system locale.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Rounds to three decimals, e.g. 12.34567 becomes "12.346"; the error of at most 0.0005
        /// per value stays within Same's tolerance, so walls loaded from the file match their next
        /// scan without a Version bump.
        /// </summary>
        private static string S(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
