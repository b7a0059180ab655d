/*
 * Runs one scripted session against the plug-in through Host and prints what it finds. It places
 * the structures, runs 3 s (12 frames), then drives F9, the pointer, an Alt-click and typing on
 * the large map. It prints what WallTracker, BaseGeometry, MapOverlay and SpawnZones hold, presses
 * F8 and F7, leaves the world and lists each file in the config's BaseOutlines folder. Disposing
 * the host when Main ends resets the engine, the held keys and the pointer.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BaseOutlines.Example
{
    /// <summary>
    /// One short session: a house with a door, a partly explored ruin, a workbench and two fire
    /// pits; F9, naming the house on the large map, F8 and F7; then leaving the world.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // The folder is the first argument, else BepInEx/config under the working directory;
            // the BaseOutlines folder read at the end is looked for under it.
            string config = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
            using var host = new Host(config);

            // Four 2 m pieces a side from (-4, -4) close an 8 m square centred on the origin,
            // where the workbench goes; the first south piece, at (-3, -4), is the door.
            host.PlaceSquare(Host.Wall, -4f, -4f, 4, first: Host.Door);
            host.PlaceSquare(Host.StoneWall, 60f, 60f, 6, creator: 0);
            // With 12 m map pixels, a 1 m radius around (60, 60) marks a single pixel, (1029,
            // 1029), at the ruin's corner.
            host.Minimap.Explore(new Vector3(60f, 0f, 60f), 1f);
            host.Place(Host.Workbench, 0f, 0f);
            host.Place(Host.FirePit, -12f, 6f).Set("fuel", 4f);
            host.Place(Host.FirePit, 12f, -10f).Set("fuel", 0f);
            host.Run(3f);

            host.Press(KeyCode.F9);
            var house = new Vector2(0f, 0f);
            host.PointAt(house);
            Console.WriteLine("Pointer on the house: " + string.Join(", ", host.Labels()));
            host.Click(house, KeyCode.LeftAlt);
            Console.WriteLine("Text box: " + host.TextBox.m_topic);
            // OnEnter hands the text to the receiver queued by RequestText, so this needs the
            // click to have opened the text box.
            host.Type("Longhouse");
            host.PointAt(new Vector2(30f, 30f));

            WallTracker tracker = WallTracker.Instance;
            Console.WriteLine($"Walls: {tracker.Walls.Values.Count(w => !w.Generated)} player-built, "
                + $"{tracker.Walls.Values.Count(w => w.Generated)} generated");
            foreach (Room room in BaseGeometry.Rooms())
            {
                Console.WriteLine($"Room: {(room.Generated ? "generated" : "player-built")}, {room.Area:0.##} m², "
                    + $"bounds {room.Bounds}, label at {room.LabelPos}");
            }
            Console.WriteLine($"Large map: {MapOverlay.LastWallsDrawn} walls, {MapOverlay.LastRoomsDrawn} rooms, "
                + $"{MapOverlay.LastQuads} shapes in {MapOverlay.LastPages} mesh(es); drawn {host.Shapes(true).Count}");
            Console.WriteLine($"Corner map: {host.Shapes(false).Count} shapes");
            foreach (SpawnZone zone in SpawnZones.Zones.Values)
            {
                Console.WriteLine($"Zone: at {zone.Pos}, radius {zone.Radius:0.##} m, {(zone.Active ? "lit" : "unlit")}");
            }
            Console.WriteLine("Labels: " + string.Join(", ", host.Labels()));

            host.Press(KeyCode.F8);
            host.Press(KeyCode.F7);
            Console.WriteLine($"After F7: {host.Shapes(true).Count} shapes on the large map");
            foreach (string message in host.Hud.m_shown)
            {
                Console.WriteLine("Message: " + message);
            }
            host.LeaveWorld();

            foreach (string file in Directory.GetFiles(Path.Combine(config, "BaseOutlines")).OrderBy(f => f))
            {
                Console.WriteLine($"{Path.GetFileName(file)}:");
                foreach (string line in File.ReadAllLines(file))
                {
                    Console.WriteLine("  " + line);
                }
            }
        }
    }
}
