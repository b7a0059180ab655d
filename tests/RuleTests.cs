/*
 * Tests drive a simulated game host through placement, frames, scans, key presses, clicks and map
 * views, then check what the tracker, spawn-zone table, room finder, labels and map overlay
 * report. Each test changes settings or places objects before calling Host.Frame or NextScan,
 * because results are only read back after a scan has run. Shared helpers from HostTest supply the
 * host, the file paths and the wall-end tuples.
 */
using System.IO;
using System.Linq;
using BaseOutlines.Example;
using UnityEngine;
using Xunit;

namespace BaseOutlines.Tests
{
    /// <summary>The rules the jobs rest on: filters, removal, rooms, zones, files, labels and keys.</summary>
    public class RuleTests : HostTest
    {
        [Fact]
        public void FootprintsComeFromSolidCollidersElseMeshBounds()
        {
            // A solid MeshCollider gives the footprint: its bounds are 4 m long in x and 0.4 m
            // thick, so the wall runs from x -2 to 2 at z 10 with half width 0.2.
            var log = new GameObject("wall_log", typeof(Piece), typeof(MeshCollider));
            log.GetComponent<MeshCollider>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(4f, 2f, 0.4f)) };
            var hedge = new GameObject("wall_hedge", typeof(WearNTear), typeof(BoxCollider));
            // A trigger collider is not solid, so the hedge falls back to the child mesh bounds
            // set below.
            hedge.GetComponent<BoxCollider>().isTrigger = true;
            var model = new GameObject("model", typeof(MeshFilter));
            model.transform.SetParent(hedge.transform, false);
            model.transform.localPosition = new Vector3(0.5f, 0f, 0f);
            // The child sits 0.5 m along x, and its long side is 3 m in z. That puts the ends at
            // (10.5, 8.5) and (10.5, 11.5), and the 0.6 m thickness gives a half width of 0.3.
            model.GetComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(0.6f, 2f, 3f)) };
            Host.Scene.m_prefabs.Add(log);
            Host.Scene.m_prefabs.Add(hedge);

            ZDO a = Host.Place("wall_log", 0f, 10f), b = Host.Place("wall_hedge", 10f, 10f);
            Host.Frame();
            Assert.Equal((-2f, 10f, 2f, 10f), Ends(Tracker.Walls[a.m_uid]));
            Assert.Equal(0.2f, Tracker.Walls[a.m_uid].HalfWidth, 3);
            Assert.Equal((10.5f, 8.5f, 10.5f, 11.5f), Ends(Tracker.Walls[b.m_uid]));
            Assert.Equal(0.3f, Tracker.Walls[b.m_uid].HalfWidth, 3);
        }

        [Fact]
        public void FiltersDropEmptyEntriesLetExcludeWinAndRefilterOnChange()
        {
            Host.AddPiece("stone_floor", new Vector3(2f, 0.2f, 2f));
            // The two empty entries after "wall" must be dropped and not treated as filters.
            Plugin.IncludeFilter.Value = "wall, ,";
            Plugin.ExcludeFilter.Value = "STONE";
            // Both walls match the include filter, but the stone one also matches the exclude
            // filter. Only the wooden wall should be kept, because exclusion takes priority.
            ZDO wood = Host.Place(Host.Wall, 0f, 0f), stone = Host.Place(Host.StoneWall, 4f, 0f), floor = Host.Place("stone_floor", 8f, 0f);
            Host.Frame();
            Assert.Equal(new[] { wood.m_uid }, Tracker.Walls.Keys);

            // Changing a filter value is expected to take effect at the next scan, with no
            // re-placement needed.
            Plugin.ExcludeFilter.Value = "";
            NextScan();
            Assert.Equal(new[] { wood.m_uid, stone.m_uid }, Tracker.Walls.Keys);

            Plugin.IncludeFilter.Value = "floor";
            NextScan();
            Assert.Equal(new[] { floor.m_uid }, Tracker.Walls.Keys);
        }

        [Fact]
        public void MissingPiecesAreDroppedOnTheFifthScanOnlyNearThePlayer()
        {
            // The near wall and bench lie 5 m from the origin and the far ones 100 m away. Only
            // the near pair is in range for removal.
            ZDO near = Host.Place(Host.Wall, 5f, 0f), far = Host.Place(Host.Wall, 100f, 0f);
            ZDO bench = Host.Place(Host.Workbench, 0f, 5f), farBench = Host.Place(Host.Workbench, 100f, 5f);
            Host.Frame();
            foreach (ZDO zdo in new[] { near, far, bench, farBench })
            {
                Host.Objects.DestroyZDO(zdo);
            }

            // Four scans after destruction must still keep every entry. The entries go only on the
            // fifth scan.
            for (int i = 0; i < 4; i++)
            {
                NextScan();
            }
            Assert.Equal(2, Tracker.Walls.Count);
            Assert.Equal(2, SpawnZones.Zones.Count);
            NextScan();
            Assert.Equal(new[] { far.m_uid }, Tracker.Walls.Keys);
            Assert.Equal(new[] { farBench.m_uid }, SpawnZones.Zones.Keys);
        }

        [Fact]
        public void GeneratedPiecesAreTakenUnexploredWhenOnlyExploredIsOff()
        {
            // A square of generated pieces with six per side gives the expected 24 walls. With
            // GeneratedOnlyExplored off, they count even in unexplored ground.
            Host.PlaceSquare(Host.StoneWall, 60f, 60f, 6, creator: 0);
            Plugin.GeneratedOnlyExplored.Value = false;
            Host.Frame();
            Assert.Equal(24, Tracker.Walls.Count);
        }

        [Fact]
        public void RoomsNeedClosedWallsAndAnAreaWithinTheLimits()
        {
            // Removing one wall of the square leaves a gap, so no room may be found.
            Host.Objects.DestroyZDO(Host.PlaceSquare(Host.Wall, -4f, -4f, 4)[0]);
            Host.Frame();
            Assert.Empty(BaseGeometry.Rooms());

            // The door fills the gap, closing the outline into a 7 by 7 room of area 49.
            Host.Place(Host.Door, -3f, -4f);
            NextScan();
            Assert.Equal(49f, Assert.Single(BaseGeometry.Rooms()).Area);
            // The limits are inclusive: a minimum of 49.5 rejects the room, while a minimum and
            // maximum both of 49 keep it.
            Plugin.MinRoomArea.Value = 49.5f;
            Assert.Empty(BaseGeometry.Rooms());
            Plugin.MinRoomArea.Value = 49f;
            Plugin.MaxRoomArea.Value = 49f;
            Assert.Single(BaseGeometry.Rooms());
        }

        [Fact]
        public void ZoneRadiusComesFromEachColliderKindWithItsOffsetTurned()
        {
            var sphere = Host.NewArea<SphereCollider>();
            sphere.radius = 2f;
            sphere.center = new Vector3(1f, 0f, 0f);
            // The radius scales by the largest scale factor, 2 × 3 = 6. The centre offset of 1 in
            // x also scales to 3.
            sphere.transform.localScale = new Vector3(3f, 1f, 2f);
            Host.AddArea("ward_sphere", sphere);
            var upright = Host.NewArea<CapsuleCollider>();
            upright.radius = 2f;
            upright.height = 10f;
            // For an upright capsule, only its radius of 2 counts, because the height runs
            // vertically.
            Host.AddArea("ward_upright", upright);
            var lying = Host.NewArea<CapsuleCollider>();
            lying.radius = 2f;
            lying.height = 10f;
            // A capsule lying along x reaches half its height, 10 / 2 = 5.
            lying.direction = 0;
            Host.AddArea("ward_lying", lying);
            var box = Host.NewArea<BoxCollider>();
            // A box reaches half its longer horizontal side, 8 / 2 = 4.
            box.size = new Vector3(8f, 1f, 4f);
            Host.AddArea("ward_box", box);

            ZDO turned = Host.Place("ward_sphere", 20f, 0f, yaw: 90f);
            Host.Place("ward_upright", 40f, 0f);
            Host.Place("ward_lying", 60f, 0f);
            Host.Place("ward_box", 80f, 0f);
            // The generated workbench adds no fifth zone here, so only four radii are expected.
            Host.Place(Host.Workbench, 0f, 30f, creator: 0);
            Host.Frame();

            Assert.Equal(new[] { 6f, 2f, 5f, 4f }, SpawnZones.Zones.Values.Select(z => z.Radius));
            // A yaw of 90 degrees turns the scaled +x offset of 3 into -z, so the centre lands at
            // (20, -3).
            Vector2 center = SpawnZones.Zones[turned.m_uid].Pos;
            Assert.Equal(20f, center.x, 3);
            Assert.Equal(-3f, center.y, 3);
        }

        [Fact]
        public void FiresNeedFuelOnlyWhenTheirAreaStartsOffOrBurnsWithTheFire()
        {
            var eternal = Host.NewArea<SphereCollider>();
            Host.AddArea("fire_eternal", eternal, lit: true).AddComponent<Fireplace>().m_infiniteFuel = true;
            Host.AddArea("brazier", Host.NewArea<SphereCollider>()).AddComponent<Fireplace>();
            Host.AddArea("lantern", Host.NewArea<SphereCollider>(), lit: true).AddComponent<Fireplace>();
            var torch = Host.NewArea<SphereCollider>();
            GameObject torchPrefab = Host.AddArea("torch", torch);
            var flames = new GameObject("flames");
            flames.transform.SetParent(torchPrefab.transform, false);
            // The torch's area hangs under the flames object, which the fireplace names as its
            // low-fuel object.
            torch.transform.SetParent(flames.transform, false);
            torchPrefab.AddComponent<Fireplace>().m_enabledObjectLow = flames;

            Host.Place("fire_eternal", 0f, 0f);
            Host.Place("brazier", 10f, 0f);
            Host.Place("lantern", 15f, 0f);
            Host.Place("torch", 20f, 0f);
            Host.Frame();
            // The expected Active flags are in placement order. The eternal fire and the brazier
            // report true, while the lit lantern and the torch report false.
            Assert.Equal(new[] { true, true, false, false }, SpawnZones.Zones.Values.Select(z => z.Active));
        }

        [Fact]
        public void F9WhileBuildingHidesTheZonesUntilBuildModeEnds()
        {
            Host.Place(Host.Workbench, 0f, 0f);
            Color fill = Plugin.SpawnZoneFill.Value;
            // Build mode is on and zones are allowed while building, so the fill colour must be
            // drawn.
            Host.Player.m_placeMode = true;
            Host.Frame();
            Assert.True(Drawn(fill));

            // F9 in build mode hides the zones and shows a HUD notice. The zones stay hidden over
            // a further second.
            Host.Press(KeyCode.F9);
            Assert.Equal("TopLeft: Spawn-proof zones: hidden", Host.Hud.m_shown.Last());
            Host.Run(1f);
            Assert.False(Drawn(fill));

            // Leaving build mode and entering again brings the zones back.
            Host.Player.m_placeMode = false;
            Host.Frame();
            Host.Player.m_placeMode = true;
            Host.Frame();
            Assert.True(Drawn(fill));
            // Turning the setting off hides the zones even in build mode.
            Plugin.SpawnZonesWhileBuilding.Value = false;
            Host.Frame();
            Assert.False(Drawn(fill));
        }

        [Fact]
        public void SavedFilesAreReadUntilABadLineWithAWarning()
        {
            PlaceHouse();
            PlaceHouse(20f, -4f);
            int wall = Host.Wall.GetStableHashCode();
            Directory.CreateDirectory(Path.GetDirectoryName(DataFile("world")));
            // Each wall line holds a ZDOID pair, a prefab hash, two end points and a half width,
            // with an optional generated flag. The first line omits the flag and reads as not
            // generated. Reading stops at "not a wall line", so 903 is never loaded.
            File.WriteAllLines(DataFile("world"), new[]
            {
                $"7 900 {wall} 100 100 102 100 0.1",
                $"7 901 {wall} 100 104 102 104 0.1 1",
                "not a wall line",
                $"7 902 {wall} 100 x 102 108 0.1 0",
                $"7 903 {wall} 100 110 102 110 0.1 0",
            });
            // A bad number on the second line stops each file. Only 950 and "Old Mill House" are
            // loaded, and each of the three files logs one warning.
            File.WriteAllLines(DataFile("zones"), new[] { "7 950 100 100 10 1", "7 951 100 x 10 1", "7 952 100 120 10 1" });
            File.WriteAllLines(DataFile("names"), new[] { "0 0 Old Mill House", "24 x Broken", "24 0 Never Read" });
            Host.Frame();

            Assert.False(Tracker.Walls[new ZDOID(7, 900)].Generated);
            Assert.True(Tracker.Walls[new ZDOID(7, 901)].Generated);
            Assert.False(Tracker.Walls.ContainsKey(new ZDOID(7, 903)));
            Assert.Equal(new[] { new ZDOID(7, 950) }, SpawnZones.Zones.Keys);
            Assert.Equal(new[] { "Old Mill House" }, Host.Labels());
            Assert.Equal(3, Host.Log.Count(l => l.StartsWith("Warning: Could not read")));
        }

        [Fact]
        public void SmallLabelsHideUnlessHoveredAndRuinsAskForARuinName()
        {
            PlaceHouse();
            Host.PlaceSquare(Host.StoneWall, 60f, 60f, 6, creator: 0);
            Plugin.GeneratedOnlyExplored.Value = false;
            // An Alt-click inside the house opens the text box, and typing names the room.
            Host.Click(Vector2.zero, KeyCode.LeftAlt);
            Host.Type("Great Hall");

            // 7 m across is under 2 px at this zoom.
            Host.ShowLargeMap(Vector2.zero, 0.2f);
            // Pointing away leaves the small room unlabelled. Hovering over it shows the label.
            Host.PointAt(new Vector2(30f, -30f));
            Assert.Empty(Host.Labels());
            Host.PointAt(Vector2.zero);
            Assert.Equal(new[] { "Great Hall" }, Host.Labels());
            // Lowering the pixel limit to 1 lets the label show without hover.
            Plugin.LabelMinRoomPixels.Value = 1f;
            Host.PointAt(new Vector2(30f, -30f));
            Assert.Equal(new[] { "Great Hall" }, Host.Labels());

            // An Alt-click on the generated square asks for a ruin name instead of a room name.
            Host.Click(new Vector2(66f, 66f), KeyCode.LeftAlt);
            Assert.Equal("Name this ruin", Host.TextBox.m_topic);
        }

        [Fact]
        public void HotkeysAreIgnoredWhileTheTextBoxIsOpen()
        {
            PlaceHouse();
            Host.Click(Vector2.zero, KeyCode.LeftAlt);
            Assert.True(TextInput.IsVisible());
            // While the text box is open, F7, F8 and F9 change no setting and show no HUD notice.
            Host.Press(KeyCode.F7);
            Host.Press(KeyCode.F8);
            Host.Press(KeyCode.F9);
            Assert.True(Plugin.Enabled.Value);
            Assert.Empty(Host.Hud.m_shown);

            Host.Type("Hall");
            // Once typing closes the box, F7 works again and toggles the plugin off.
            Host.Press(KeyCode.F7);
            Assert.False(Plugin.Enabled.Value);
        }

        [Fact]
        public void LargeMapShapesAreSplitIntoPagesOf15000()
        {
            for (int i = 0; i < 7600; i++)
            {
                // The walls form a grid of 100 by 76 spaced 2.5 m apart, which together need more
                // quads than one page holds.
                Host.Place(Host.Wall, i % 100 * 2.5f - 120f, i / 100 * 2.5f - 90f);
            }
            Host.Frame();

            Assert.Equal(2, MapOverlay.LastPages);
            MeshPage[] pages = Host.Minimap.m_mapImageLarge.GetComponentsInChildren<MeshPage>();
            Assert.Equal(2, pages.Length);
            // The first page is full, at four vertices per quad. The second page holds the quads
            // left over.
            Assert.Equal(MeshPage.QuadsPerPage * 4, pages[0].mesh.Positions.Count);
            Assert.Equal((MapOverlay.LastQuads - MeshPage.QuadsPerPage) * 4, pages[1].mesh.Positions.Count);
        }
    }
}
