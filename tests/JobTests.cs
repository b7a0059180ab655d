/*
 * These tests drive the plug-in the way the game would, through the Host that the HostTest base
 * creates with one frame already run. Each test places pieces through Host, moves time on with
 * Frame, Run or NextScan, and then checks the static state held by WallTracker, BaseGeometry,
 * SpawnZones and MapOverlay, along with what Host recorded as drawn, shown, logged or written to
 * the config folder. Settings are changed by writing a Plugin config entry's Value between frames.
 */
using System.IO;
using System.Linq;
using BaseOutlines.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BaseOutlines.Tests
{
    /// <summary>One test for each job of the plug-in, driven as the host drives it.</summary>
    public class JobTests : HostTest
    {
        [Fact]
        public void Job01_LoadBindsSettingsAttachesToTheMinimapAndUnpatchesOnDestroy()
        {
            // The default filter picks out wall, door and gate pieces, so the workbench placed in
            // later tests is never tracked as a wall.
            Assert.Equal("wall,door,gate", Plugin.IncludeFilter.Value);
            Assert.Equal(KeyCode.F9, Plugin.SpawnZoneKey.Value.MainKey);
            // The plug-in's patch on the minimap's Start method is listed under Plugin.Guid as
            // owner.
            var start = AccessTools.Method(typeof(Minimap), "Start");
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(start).Owners);

            Host.Run(1f);
            // Each attachment has to appear exactly once: one tracker under the minimap and one
            // overlay on each of its two map images.
            Assert.Single(Host.Minimap.GetComponentsInChildren<WallTracker>(true));
            Assert.Single(Host.Minimap.m_mapImageLarge.GetComponentsInChildren<MapOverlay>(true));
            Assert.Single(Host.Minimap.m_mapImageSmall.GetComponentsInChildren<MapOverlay>(true));

            UnityEngine.Object.Destroy(Host.Plugin.gameObject);
            // The null-conditional covers the case where the method has no patch info left at all
            // after the unpatch.
            Assert.DoesNotContain(Plugin.Guid, Harmony.GetPatchInfo(start)?.Owners ?? Enumerable.Empty<string>());
        }

        [Fact]
        public void Job02_ScansStructuresIntoWallSegmentsTurnedWithThePiece()
        {
            // The piece is turned 90° about the vertical, so its 2 m span runs along z: its ends
            // are at z 5 ± 1, with x fixed at 10.
            ZDO wall = Host.Place(Host.Wall, 10f, 5f, yaw: 90f);
            Host.Place(Host.Workbench, 0f, 0f);
            Host.Frame();

            // Single also checks that the workbench is not taken for a wall.
            WallSeg seg = Assert.Single(Tracker.Walls.Values);
            Assert.Equal((10f, 6f, 10f, 4f), Ends(seg));
            Assert.Equal(0.1f, seg.HalfWidth, 3);
            Assert.False(seg.Generated);

            ZDO later = Host.Place(Host.Wall, 20f, 5f);
            // The scan runs every 2 s, so 1.5 s leaves the new wall unseen. The extra 0.5 s
            // reaches the scan, which adds the new wall and keeps the old one.
            Host.Run(1.5f);
            Assert.False(Tracker.Walls.ContainsKey(later.m_uid));
            Host.Run(0.5f);
            Assert.True(Tracker.Walls.ContainsKey(later.m_uid));
            Assert.True(Tracker.Walls.ContainsKey(wall.m_uid));
        }

        [Fact]
        public void Job03_GeneratedStructuresWaitForTheirSpotToBeExplored()
        {
            // Creator 0 marks the pieces as generated. The square has 6 pieces a side, 24 in all.
            Host.PlaceSquare(Host.StoneWall, 60f, 60f, 6, creator: 0);
            Host.Minimap.Explore(new Vector3(60f, 0f, 60f), 1f);
            Host.Frame();
            // Only the 6 pieces near the small explored spot are tracked.
            Assert.Equal(6, Tracker.Walls.Count);
            Assert.All(Tracker.Walls.Values, w => Assert.True(w.Generated));

            // Exploration by other players counts too. A 12 m radius around the square's middle
            // reaches all 24 pieces.
            Host.Minimap.Explore(new Vector3(66f, 0f, 66f), 12f, byOthers: true);
            NextScan();
            Assert.Equal(24, Tracker.Walls.Count);

            // Turning generated structures off empties the tracker at the next scan instead of
            // only hiding them.
            Plugin.ShowGenerated.Value = false;
            NextScan();
            Assert.Empty(Tracker.Walls);
        }

        [Fact]
        public void Job04_EnclosedAreasBecomeRoomsPlayerBuiltAndGeneratedApart()
        {
            PlaceHouse();
            Host.PlaceSquare(Host.StoneWall, 60f, 60f, 6, creator: 0);
            // With this off, the ruin is taken in without any exploring.
            Plugin.GeneratedOnlyExplored.Value = false;
            Host.Frame();

            Room house = Assert.Single(BaseGeometry.Rooms(), r => !r.Generated);
            // The 8 m house gives a 7 × 7 room: bounds from -3.5 to 3.5, area 49, label at the
            // centre.
            Assert.Equal(49f, house.Area);
            Assert.Equal((-3.5f, -3.5f, 3.5f, 3.5f), (house.Bounds.xMin, house.Bounds.yMin, house.Bounds.xMax, house.Bounds.yMax));
            Assert.Equal((0f, 0f), (house.LabelPos.x, house.LabelPos.y));
            Assert.Same(house, BaseGeometry.RoomAt(new Vector2(2f, -3f)));
            Room ruin = Assert.Single(BaseGeometry.Rooms(), r => r.Generated);
            // The generated square encloses 11 × 11 = 121.
            Assert.Equal(121f, ruin.Area);
            Assert.Null(BaseGeometry.RoomAt(new Vector2(20f, 20f)));
        }

        [Fact]
        public void Job05_LargeMapWashesRoomsAndDrawsWallsOutlineThenFillNearTheView()
        {
            PlaceHouse();
            Host.PlaceSquare(Host.StoneWall, 60f, 60f, 6, creator: 0);
            Host.Place(Host.Wall, 2000f, 0f);
            Plugin.GeneratedOnlyExplored.Value = false;
            Host.Frame();

            Assert.True(Drawn(Plugin.RoomColor.Value));
            Assert.True(Drawn(Plugin.GeneratedRoomColor.Value));
            // 24 ruin pieces plus 16 house pieces are drawn. The wall 2000 m away is left out
            // while the view is not near it.
            Assert.Equal(24 + 16, MapOverlay.LastWallsDrawn);
            var shapes = Host.Shapes(true);
            Color32 outline = Plugin.WallOutlineColor.Value, fill = Plugin.WallFillColor.Value;
            int lastOutline = shapes.FindLastIndex(s => s.Color.Equals(outline));
            // Every outline shape must come before the first fill shape, so fills are painted over
            // outlines.
            Assert.True(lastOutline >= 0 && lastOutline < shapes.FindIndex(s => s.Color.Equals(fill)));
            // A wall 0.2 m thick is under a pixel here: the fill keeps WallWidth.
            Assert.All(shapes.Where(s => s.Color.Equals(fill)), s => Assert.Equal(3f, Vector3.Distance(s.Corners[0], s.Corners[1]), 3));

            Host.PointAt(Vector2.zero);
            Assert.True(Drawn(Plugin.HoverColor.Value));
            // The hovered house is washed in the hover colour instead of the room colour, and it
            // is the only player-built room.
            Assert.False(Drawn(Plugin.RoomColor.Value));

            Host.ShowLargeMap(new Vector2(2000f, 0f), 0.01f);
            Host.Frame();
            // With the view moved to the far wall, only that wall is drawn, as two shapes.
            Assert.Equal(1, MapOverlay.LastWallsDrawn);
            Assert.Equal(2, MapOverlay.LastQuads);
        }

        [Fact]
        public void Job06_CornerMapStampsWallsInPixelsDoubledUntilBigEnough()
        {
            // Off the stamp grid, and around the centre of a 64 m cell, so every stamp size covers it.
            PlaceHouse(29f, 29f);
            Host.Frame();
            // Stamp size in UI units per metre of world, derived from the 256-unit corner map and
            // the 0.005 factor on Host.WorldMeters.
            float uiPerMeter = 256f / (0.005f * Host.WorldMeters);
            void AssertStamps(float meters)
            {
                Assert.NotEmpty(Host.Shapes(false));
                Assert.All(Host.Shapes(false), s =>
                {
                    Assert.Equal((Color32)Plugin.StampColor.Value, s.Color);
                    // A stamp's height in UI units equals its size in metres times uiPerMeter.
                    Assert.Equal(meters * uiPerMeter, s.Corners[1].y - s.Corners[0].y, 1);
                });
            }

            AssertStamps(1f);
            // At a 5-pixel minimum the 1 m stamp is doubled until it is large enough, and the test
            // expects 4 m.
            Plugin.StampMinPixels.Value = 5f;
            Host.Frame();
            AssertStamps(4f);
            // A 1000-pixel minimum gives 64 m stamps, the cell size named above.
            Plugin.StampMinPixels.Value = 1000f;
            Host.Frame();
            AssertStamps(64f);

            Plugin.ShowOnMinimap.Value = false;
            Host.Frame();
            Assert.Empty(Host.Shapes(false));
        }

        [Fact]
        public void Job07_SpawnProofZonesToggleWithF9AndDrawLitAndUnlitFires()
        {
            Host.Place(Host.Workbench, 0f, 0f);
            // Fuel 4 marks this pit as lit.
            Host.Place(Host.FirePit, -12f, 6f).Set("fuel", 4f);
            Host.Place(Host.FirePit, 12f, -10f);
            Host.Frame();
            // Zones are listed in placement order: the workbench with radius 10, the lit pit with
            // radius 5 and active, and the unfuelled pit with radius 5 and inactive.
            Assert.Equal(new[] { (10f, true), (5f, true), (5f, false) }, SpawnZones.Zones.Values.Select(z => (z.Radius, z.Active)));
            // Zones are tracked from the start but stay hidden until F9 is pressed.
            Assert.False(Drawn(Plugin.SpawnZoneFill.Value));

            Host.Press(KeyCode.F9);
            Assert.Equal("TopLeft: Spawn-proof zones: shown", Host.Hud.m_shown.Last());
            Assert.True(Drawn(Plugin.SpawnZoneFill.Value));
            Assert.True(Drawn(Plugin.SpawnZoneRing.Value));
            Assert.True(Drawn(Plugin.SpawnZoneRing.Value, large: false));
            Assert.False(Drawn(Plugin.SpawnZoneUnlitRing.Value));
            Plugin.SpawnZonesShowUnlit.Value = true;
            // Unlit rings appear on the large map, and turning off the minimap option takes the
            // ring off the corner map.
            Plugin.SpawnZonesOnMinimap.Value = false;
            Host.Frame();
            Assert.True(Drawn(Plugin.SpawnZoneUnlitRing.Value));
            Assert.False(Drawn(Plugin.SpawnZoneRing.Value, large: false));

            Host.Press(KeyCode.F9);
            Assert.Equal("TopLeft: Spawn-proof zones: hidden", Host.Hud.m_shown.Last());
            Assert.False(Drawn(Plugin.SpawnZoneFill.Value));
        }

        [Fact]
        public void Job08_AltClickNamesTheBuildingUnderTheCursor()
        {
            PlaceHouse();
            Host.PointAt(Vector2.zero);
            // Hovering over an unnamed room shows only the naming hint.
            Assert.Equal(new[] { "Alt + click to name" }, Host.Labels());
            Host.Click(Vector2.zero);
            // A click without Alt must not open the text box.
            Assert.False(TextInput.IsVisible());

            Host.Click(Vector2.zero, KeyCode.LeftAlt);
            Assert.Equal("Name this building", Host.TextBox.m_topic);
            Host.Type("Great Hall");
            Host.PointAt(new Vector2(30f, 30f));
            Assert.Equal(new[] { "Great Hall" }, Host.Labels());
            // The names file stores the room's label position, (0, 0) here, followed by the name.
            Assert.Equal(new[] { "0 0 Great Hall" }, File.ReadAllLines(DataFile("names")));

            Host.Click(Vector2.zero, KeyCode.LeftAlt);
            // Reopening the box fills it with the current name. Entering an empty name removes
            // both the label and the file line.
            Assert.Equal("Great Hall", Host.TextBox.m_text);
            Host.Type("");
            Host.PointAt(new Vector2(30f, 30f));
            Assert.Empty(Host.Labels());
            Assert.Empty(File.ReadAllLines(DataFile("names")));
        }

        [Fact]
        public void Job09_F7TogglesAllDrawing()
        {
            PlaceHouse();
            Host.Frame();
            Assert.NotEmpty(Host.Shapes(true));

            Host.Press(KeyCode.F7);
            // F7 flips Plugin.Enabled, which clears both maps. A second press brings them back.
            Assert.False(Plugin.Enabled.Value);
            Assert.Empty(Host.Shapes(true));
            Assert.Empty(Host.Shapes(false));

            Host.Press(KeyCode.F7);
            Assert.NotEmpty(Host.Shapes(true));
            Assert.NotEmpty(Host.Shapes(false));
        }

        [Fact]
        public void Job10_F8LogsTheStructuresNearby()
        {
            PlaceHouse();
            Host.Place(Host.StoneWall, 10f, 10f, creator: 0);
            Host.Place(Host.Workbench, 0f, 0f);
            Host.Place(Host.Wall, 40f, 0f);
            Plugin.GeneratedOnlyExplored.Value = false;
            Host.Run(1f);

            Host.Press(KeyCode.F8);
            string log = Assert.Single(Host.Log);
            Assert.Contains("15 x wood_wall  (player-built, DRAWN)", log);
            Assert.Contains("1 x stone_wall  (generated, DRAWN)", log);
            Assert.Contains("1 x piece_workbench  (player-built, not drawn)", log);
            // The workbench is listed twice: once as an undrawn structure and once as a 10 m
            // spawn-proof zone.
            Assert.Contains("1 x piece_workbench, nearest 0 m: DRAWN r=10 m", log);
            // 17 player-built pieces are 15 house walls, the door and the wall 40 m out. That far
            // wall counts in the totals but is not among the nearby wood walls listed above.
            Assert.Contains("Totals: 18 walls tracked (17 player-built, 1 generated), 1 rooms.", log);
            Assert.Contains($"Last large-map draw: 18 walls, 1 rooms, {MapOverlay.LastQuads} shapes in 1 mesh(es).", log);
            Assert.Equal("TopLeft: BaseOutlines: logged 4 structure types to LogOutput.log", Host.Hud.m_shown.Last());
        }

        [Fact]
        public void Job11_WallsZonesAndNamesAreKeptPerWorld()
        {
            PlaceHouse();
            Host.Place(Host.Workbench, 0f, 0f);
            Host.Click(Vector2.zero, KeyCode.LeftAlt);
            Host.Type("Great Hall");
            Host.Run(28f);
            // Walls are saved on a timer. After 28 s there is no file yet, but by 30 s the file
            // holds one line per house piece.
            Assert.False(File.Exists(DataFile("world")));
            Host.Run(2f);
            Assert.Equal(16, File.ReadAllLines(DataFile("world")).Length);

            Host.Place(Host.Workbench, 2f, 2f);
            NextScan();
            Host.LeaveWorld();
            // Leaving the world writes both workbench zones to the zones file.
            Assert.Equal(2, File.ReadAllLines(DataFile("zones")).Length);

            Host.EnterWorld(1);
            Host.Run(0.5f);
            Assert.Equal(16, Tracker.Walls.Count);
            // Re-entering world 1 restores the walls, the zones and the building name from the
            // files for that world.
            Assert.Equal(2, SpawnZones.Zones.Count);
            Assert.Equal(new[] { "Great Hall" }, Host.Labels());

            Host.LeaveWorld();
            Host.EnterWorld(2);
            Host.Run(0.5f);
            // World 2 has its own files, so nothing carries over into it.
            Assert.Empty(Tracker.Walls);
            Assert.Empty(Host.Labels());
        }

        [Fact]
        public void Job12_SettingChangesTakeEffectWithoutRestart()
        {
            PlaceHouse();
            Host.Frame();
            var red = new Color(1f, 0f, 0f, 0.5f);
            Assert.False(Drawn(red));

            Plugin.RoomColor.Value = red;
            Plugin.WallFillWidth.Value = 10f;
            Host.Frame();
            Assert.True(Drawn(red) && Drawn(Plugin.WallFillColor.Value));
            Color32 fill = Plugin.WallFillColor.Value;
            Assert.All(Host.Shapes(true).Where(s => s.Color.Equals(fill)), s => Assert.Equal(10f, Vector3.Distance(s.Corners[0], s.Corners[1]), 3));

            // 40 is below the house's area of 49, so its room is no longer washed.
            Plugin.MaxRoomArea.Value = 40f;
            Host.Frame();
            Assert.False(Drawn(red));

            Plugin.IncludeFilter.Value = "door";
            NextScan();
            // After the next scan only the door is tracked. Its Prefab field is the stable hash of
            // the door's prefab name.
            Assert.Equal(Host.Door.GetStableHashCode(), Assert.Single(Tracker.Walls.Values).Prefab);
        }
    }
}
