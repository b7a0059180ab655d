/*
 * Finds enclosed rooms and wall-coverage strips from tracked wall segments by working on a square
 * grid. Rasterize marks every cell whose centre lies within a segment's half-width plus a pad.
 * BuildRooms floods each connected patch of wall cells, marks the void reachable from around that
 * patch as outside, and turns each remaining void region of allowed size into a Room via MakeRoom.
 * Rooms, RoomAt and Stamp share one cache that is cleared whenever the wall-data version or style
 * version changes. ToRuns merges cell sets into horizontal rectangles for drawing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BaseOutlines
{
    /// Metric rooms. Walls are dilated and RASTERIZED into a grid, then enclosed areas of real
    /// size are kept; walls attach to their neighbours automatically because they share grid cells.
    /// Cached per wall-data and style version.
    internal class Room
    {
        /// <summary>
        /// Interior cell keys plus every wall cell 4-adjacent to them, so a wall between two rooms
        /// can appear in both sets.
        /// </summary>
        public readonly HashSet<long> Cells = new HashSet<long>();
        public bool Generated;
        public List<WorldRect> Runs;
        public Vector2 LabelPos;
        /// <summary>
        /// Bounds and Area cover the interior cells only, not the wall cells also held in Cells.
        /// </summary>
        public Rect Bounds;
        public float Area;
    }

    internal static class BaseGeometry
    {
        /// <summary>
        /// Grid cell edge in world units; one cell covers 0.25 square units.
        /// </summary>
        public const float RoomCell = 0.5f;
        const float RoomPad = 0.3f;
        const int MaxComponentSpan = 600;                 // 300m
        /// <summary>
        /// Cache key of the last build; int.MinValue forces the next Refresh to rebuild.
        /// </summary>
        static int s_builtFor = int.MinValue;
        static List<Room> s_rooms;
        /// <summary>
        /// Cell-to-room lookup for RoomAt; when rooms share a wall cell, the room listed earlier
        /// keeps it.
        /// </summary>
        static readonly Dictionary<long, Room> s_cellToRoom = new Dictionary<long, Room>();
        static readonly Dictionary<float, List<WorldRect>> s_stamps = new Dictionary<float, List<WorldRect>>();
        public static int RoomsVersion { get; private set; }

        /// <summary>
        /// Only resets the key; the caches are cleared lazily by the next Refresh.
        /// </summary>
        public static void Invalidate() { s_builtFor = int.MinValue; }

        static void Refresh()
        {
            // Mixes both versions into one key, so a change to either normally forces a rebuild.
            int key = WallTracker.Version * 397 ^ Plugin.StyleVersion;
            if (key == s_builtFor) return;
            s_builtFor = key;
            s_stamps.Clear();   // cell size and run merging follow style and data
            s_rooms = null;
        }

        public static List<Room> Rooms()
        {
            // Refresh must run first so that a data or style change drops the old room list before
            // it is tested.
            Refresh();
            if (s_rooms == null)
            {
                s_cellToRoom.Clear();
                s_rooms = new List<Room>();
                BuildRooms(false, s_rooms);
                BuildRooms(true, s_rooms);   // last, so interior data still wins its seams
                // Because only the first mapping of a cell is kept, rooms from the first
                // BuildRooms pass (non-generated walls) own any cell both passes share.
                foreach (var room in s_rooms)
                    foreach (long key in room.Cells)
                        if (!s_cellToRoom.ContainsKey(key)) s_cellToRoom[key] = room;
                // Incremented once per rebuild so callers can tell when room data has been
                // replaced.
                RoomsVersion++;
            }
            return s_rooms;
        }

        public static Room RoomAt(Vector2 world)
        {
            Rooms();
            // Returns null when the point's cell is in no room's Cells, including when no
            // WallTracker exists.
            s_cellToRoom.TryGetValue(CellKey(world), out var r);
            return r;
        }

        public static long CellKey(Vector2 world)
        {
            // Floors, not truncates, so negatives map correctly: world (1.2, -0.3) gives cell (2,
            // -1).
            return Key(Mathf.FloorToInt(world.x / RoomCell), Mathf.FloorToInt(world.y / RoomCell));
        }

        /// Data-wall coverage as merged runs, cached per cell size until the data or style changes.
        public static List<WorldRect> Stamp(float cell)
        {
            Refresh();
            if (!s_stamps.TryGetValue(cell, out var runs))
            {
                // Uses all walls with a pad of 0.45 of the cell, so a cell size of 1 stamps cells
                // whose centre is within the half-width plus 0.45.
                runs = ToRuns(Rasterize(cell, cell * 0.45f, null), cell);
                s_stamps[cell] = runs;
            }
            return runs;
        }

        /// <summary>
        /// x goes in the high 32 bits and y, cast to uint, in the low 32 bits, so negative
        /// coordinates round-trip: Key(-1, -2) decodes back to x -1 through the arithmetic shift
        /// and to y -2 through the uint-to-int cast.
        /// </summary>
        static long Key(int x, int y) { return ((long)x << 32) | (uint)y; }
        static int KX(long k) { return (int)(k >> 32); }
        static int KY(long k) { return (int)(uint)k; }

        static HashSet<long> Rasterize(float cell, float pad, System.Func<WallSeg, bool> filter)
        {
            var set = new HashSet<long>();
            var wt = WallTracker.Instance;
            if (wt == null) return set;
            foreach (var s in wt.Walls.Values)
            {
                if (filter != null && !filter(s)) continue;
                float r = s.HalfWidth + pad;
                // A segment longer than 100 world units contributes no cells.
                if ((s.B - s.A).sqrMagnitude > 10000f) continue;  // 100m piece: treat as absent
                // Scans the segment's bounding box grown by r on each side; only cells whose
                // centre passes the distance test are kept.
                int x0 = Mathf.FloorToInt((Mathf.Min(s.A.x, s.B.x) - r) / cell);
                int x1 = Mathf.FloorToInt((Mathf.Max(s.A.x, s.B.x) + r) / cell);
                int y0 = Mathf.FloorToInt((Mathf.Min(s.A.y, s.B.y) - r) / cell);
                int y1 = Mathf.FloorToInt((Mathf.Max(s.A.y, s.B.y) + r) / cell);
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        var c = new Vector2((x + 0.5f) * cell, (y + 0.5f) * cell);
                        if (DistToSegment(c, s.A, s.B) <= r) set.Add(Key(x, y));
                    }
            }
            return set;
        }

        static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float len = ab.sqrMagnitude;
            // A zero-length segment gives t = 0, so the distance is measured to point A.
            float t = len > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len) : 0f;
            return Vector2.Distance(p, a + ab * t);
        }

        /// Horizontal strips.
        static List<WorldRect> ToRuns(IEnumerable<long> cells, float cell)
        {
            // Sorting by row then column puts horizontally adjacent cells next to each other,
            // which the run loop relies on.
            var list = new List<long>(cells);
            list.Sort((p, q) =>
            {
                int c = KY(p).CompareTo(KY(q));
                return c != 0 ? c : KX(p).CompareTo(KX(q));
            });
            var runs = new List<WorldRect>();
            int i = 0;
            while (i < list.Count)
            {
                int row = KY(list[i]);
                int start = KX(list[i]);
                int end = start;
                i++;
                // Input comes from sets, so there are no duplicates; a gap or a new row ends the
                // run. Example: row 2 holding x = 3, 4, 5, 8 with cell 0.5 gives runs X 1.5 to 3
                // and X 4 to 4.5.
                while (i < list.Count && KY(list[i]) == row && KX(list[i]) == end + 1) { end++; i++; }
                runs.Add(new WorldRect { X0 = start * cell, X1 = (end + 1) * cell, Y0 = row * cell, Y1 = (row + 1) * cell });
            }
            return runs;
        }

        /// One pass per wall class: the walls of that class are rasterized, each connected wall
        /// component is flooded from outside, and every enclosed area within the size limits
        /// becomes a Room.
        static readonly int[] N4X = { 1, -1, 0, 0 };
        static readonly int[] N4Y = { 0, 0, 1, -1 };

        static void BuildRooms(bool generated, List<Room> output)
        {
            // Only segments whose Generated flag matches this pass are rasterized, so the two wall
            // classes never close rooms together.
            var data = Rasterize(RoomCell, RoomPad, s => s.Generated == generated);
            var seen = new HashSet<long>();    // cells already given to a room
            var visited = new HashSet<long>(); // wall cells already flooded
            var area = RoomCell * RoomCell;
            // Size limits in cells: a minimum area of 2 gives ceil(2 / 0.25) = 8 cells, and a
            // maximum of 100 gives floor(100 / 0.25) = 400 cells.
            int minCount = Mathf.CeilToInt(Plugin.MinRoomArea.Value / area);
            int maxCount = Mathf.FloorToInt(Plugin.MaxRoomArea.Value / area);
            var stack = new Stack<long>();
            var q = new Queue<int>();
            var cand = new List<long>();
            foreach (long seed in data)
            {
                if (visited.Contains(seed)) continue;

                // Flood the data coverage, tracking bounds.
                int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
                // Wall cells are joined 8-connected here, while the void floods below are
                // 4-connected, so diagonal wall contacts still block the void.
                stack.Push(seed); visited.Add(seed);
                while (stack.Count > 0)
                {
                    long key = stack.Pop();
                    int x = KX(key), y = KY(key);
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            long n = Key(x + dx, y + dy);
                            if (!data.Contains(n) || !visited.Add(n)) continue;
                            stack.Push(n);
                        }
                }

                // BFS the exterior through void.
                if (maxX - minX > MaxComponentSpan || maxY - minY > MaxComponentSpan) continue;
                // Widening the box by one cell leaves a border ring, so the outside flood can
                // start all the way around the component.
                minX--; minY--; maxX++; maxY++;
                int w = maxX - minX + 1;
                int h = maxY - minY + 1;
                // Indexed y * w + x relative to minX and minY; wall cells of other components
                // inside the box also block, as Seed tests the whole set.
                var outside = new bool[w * h];
                // Every non-wall border cell seeds the exterior flood.
                for (int xi = 0; xi < w; xi++) { Seed(data, outside, q, w, minX, minY, xi, 0); Seed(data, outside, q, w, minX, minY, xi, h - 1); }
                for (int yi = 0; yi < h; yi++) { Seed(data, outside, q, w, minX, minY, 0, yi); Seed(data, outside, q, w, minX, minY, w - 1, yi); }
                while (q.Count > 0)
                {
                    int k = q.Dequeue();
                    int x = k % w, y = k / w;
                    for (int d = 0; d < 4; d++)
                    {
                        int nx = x + N4X[d], ny = y + N4Y[d];
                        if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                        Seed(data, outside, q, w, minX, minY, nx, ny);
                    }
                }

                // Every interior cell generates candidates; the flood is the filter.
                var stamped = new bool[w * h];
                for (int i = 0; i < w * h; i++)
                {
                    if (outside[i] || stamped[i]) continue;
                    int sx = i % w, sy = i / w;
                    long seedKey = Key(sx + minX, sy + minY);
                    // Wall cells are never room seeds.
                    if (data.Contains(seedKey)) continue;

                    cand.Clear();
                    q.Enqueue(i); stamped[i] = true;
                    while (q.Count > 0)
                    {
                        int k = q.Dequeue();
                        int x = k % w, y = k / w;
                        cand.Add(Key(x + minX, y + minY));
                        for (int d = 0; d < 4; d++)
                        {
                            int nx = x + N4X[d], ny = y + N4Y[d];
                            if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                            int n = ny * w + nx;
                            // A region grows only through void cells not yet stamped and not
                            // reached from outside, so each enclosed region is flooded exactly
                            // once per component.
                            if (stamped[n] || outside[n] || data.Contains(Key(nx + minX, ny + minY))) continue;
                            stamped[n] = true;
                            q.Enqueue(n);
                        }
                    }

                    // A region too small, too large, or whose first cell already went to a room
                    // (the same enclosure found from another wall component) is skipped.
                    if (cand.Count < minCount || cand.Count > maxCount || seen.Contains(cand[0])) continue;
                    foreach (long c in cand) seen.Add(c);
                    output.Add(MakeRoom(cand, data, generated));
                }
            }
        }

        /// <summary>
        /// Marks a cell as outside and queues it unless it is already marked or is a wall cell;
        /// indices are local, and bx0, by0 convert them to grid keys.
        /// </summary>
        static void Seed(HashSet<long> walls, bool[] outside, Queue<int> queue, int w, int bx0, int by0, int x, int y)
        {
            int i = y * w + x;
            if (outside[i] || walls.Contains(Key(x + bx0, y + by0))) return;
            outside[i] = true;
            queue.Enqueue(i);
        }

        static Room MakeRoom(List<long> interior, HashSet<long> walls, bool generated)
        {
            var room = new Room { Generated = generated, Area = interior.Count * RoomCell * RoomCell };
            double cx = 0, cy = 0;
            // Centroid is computed in cell units from cell centres (hence + 0.5), not in world
            // units.
            foreach (long k in interior) { cx += KX(k) + 0.5; cy += KY(k) + 0.5; }
            var centroid = new Vector2((float)(cx / interior.Count), (float)(cy / interior.Count));

            // Label at the centroid when it lies in the room, else at the interior cell nearest it.
            long anchor = interior[0];
            float best = float.MaxValue;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (long k in interior)
            {
                room.Cells.Add(k);
                float px = KX(k) + 0.5f, py = KY(k) + 0.5f;
                float d = (px - centroid.x) * (px - centroid.x) + (py - centroid.y) * (py - centroid.y);
                if (d < best) { best = d; anchor = k; }
                if (KX(k) < minX) minX = KX(k);
                if (KX(k) + 1 > maxX) maxX = KX(k) + 1;
                if (KY(k) < minY) minY = KY(k);
                if (KY(k) + 1 > maxY) maxY = KY(k) + 1;
                for (int d4 = 0; d4 < 4; d4++)
                {
                    long n = Key(KX(k) + N4X[d4], KY(k) + N4Y[d4]);
                    // Wall cells are added beside interior cells but do not enter the centroid,
                    // Bounds or Area.
                    if (walls.Contains(n)) room.Cells.Add(n);   // wall perimeter belongs with the room
                }
            }
            // A concave room can have its centroid outside its interior (or on a wall cell that
            // Cells holds); then the nearest interior cell centre is used instead.
            bool centroidIn = interior.Contains(Key(Mathf.FloorToInt(centroid.x), Mathf.FloorToInt(centroid.y)));
            // The centroid and cell centre are scaled by RoomCell into world units; flooring the
            // centroid in cell units finds its cell.
            room.LabelPos = centroidIn ? centroid * RoomCell : new Vector2((KX(anchor) + 0.5f) * RoomCell, (KY(anchor) + 0.5f) * RoomCell);
            room.Bounds = Rect.MinMaxRect(minX * RoomCell, minY * RoomCell, maxX * RoomCell, maxY * RoomCell);
            // Runs are built from Cells, so the drawn strips include the bordering wall cells.
            room.Runs = ToRuns(room.Cells, RoomCell);
            return room;
        }
    }
}
