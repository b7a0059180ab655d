/*
 * Draws an overlay of rooms, wall segments, base stamps, spawn zones and room labels on top of one
 * map image, sized so that the overlay covers the whole map texture. Attach builds a clip rect and
 * the overlay object and hands them the map; after that, each LateUpdate checks visibility and the
 * wall, zone and style version counters, the pan and zoom, and the hover, and sets one dirty flag
 * when any of them changed. Rebuild then clears the shared quad list, widens the view it covers,
 * and fills the list through the large-map or minimap builder, which turn world xz into
 * overlay-local UI units with ToLocal. The finished list is split by index windows across pooled
 * MeshPage children. On the big map, the hovered room can also be named by clicking, and pooled
 * TMP labels show the names, keyed by a string so they are only rewritten on change.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BaseOutlines
{
    /// <summary>
    /// Draws the wall outlines, rooms, spawn zones and room names over a map, one overlay per map
    /// (the corner minimap and the big map).
    ///
    /// The shapes are quads split over mesh pages, plus TMP label components, under a rect mask
    /// that clips them to the visible part of the map.
    /// </summary>
    internal class MapOverlay : MonoBehaviour
    {
        // A UI mesh holds at most 65000 vertices: 15000 shapes (four vertices each) per page keeps
        // a page under that, and pages are built once and only toggled or refilled after that.
        private const int PerPage = MeshPage.QuadsPerPage;
        /// <summary>
        /// Caps the number of pages, so at most PerPage * MaxPages shapes are shown; Rebuild logs a
        /// single warning when a build has more.
        /// </summary>
        private const int MaxPages = 40;
        /// <summary>
        /// Passed to RequestText as the longest name the input box accepts.
        /// </summary>
        private const int MaxNameLength = 40;

        private Minimap _minimap;
        private RawImage _map;
        private RectTransform _mapRect;
        /// <summary>
        /// The overlay rect, sized to the whole map texture and shifted so the visible uv window
        /// lines up with the map image; it can be much larger than the map.
        /// </summary>
        private RectTransform _rect;
        private bool _isLarge;
        private bool _shown;
        private bool _zonesShown;
        /// <summary>
        /// The sizeDelta of _rect at the last rebuild; the quads are in local units for that size.
        /// </summary>
        private Vector2 _builtSize;
        /// <summary>
        /// Keeps the too-much-to-draw warning to once per overlay.
        /// </summary>
        private bool _warnedFull;
        private Rect _builtView; // the view the shapes were generated for, padded - they span it all
        // The part of the world the map shows now; the shapes are rebuilt when it leaves _builtView.
        private Rect _visibleView;

        /// <summary>Shapes and meshes the current large map is drawn with (debug readout).</summary>
        public static int LastQuads;
        /// <summary>
        /// Counted by ceiling division without the MaxPages cap, so it can be larger than the
        /// number of pages actually shown.
        /// </summary>
        public static int LastPages;
        /// <summary>Wall segments and rooms the last build found in the view (debug readout).</summary>
        public static int LastWallsDrawn;
        /// <summary>
        /// Reset only while rooms are shown, so it keeps its old value when ShowRooms is off.
        /// </summary>
        public static int LastRoomsDrawn;

        /// <summary>Adds the overlay to a map. Nothing is added without a map image.</summary>
        public static void Attach(Minimap minimap, RawImage map, bool isLarge)
        {
            if (map == null)
            {
                return;
            }

            // The clip is a RectMask2D stretched over the map image, so the oversized overlay
            // under it only shows inside the map's own rect.
            RectTransform clip = new GameObject("BaseOutlinesClip", typeof(RectTransform), typeof(RectMask2D)).transform as RectTransform;
            clip.SetParent(map.transform, false);
            clip.anchorMin = Vector2.zero;
            clip.anchorMax = Vector2.one;
            clip.offsetMin = Vector2.zero;
            clip.offsetMax = Vector2.zero;

            GameObject go = new GameObject("BaseOutlines", typeof(RectTransform));
            RectTransform rect = go.transform as RectTransform;
            rect.SetParent(clip, false);
            // Anchor and pivot both sit at the clip's bottom-left corner, so anchoredPosition and
            // sizeDelta place the overlay directly in map-local units.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;

            // The fields are set right after AddComponent; LateUpdate runs no earlier than the
            // next frame and returns while _map is null.
            MapOverlay overlay = go.AddComponent<MapOverlay>();
            overlay._minimap = minimap;
            overlay._map = map;
            overlay._mapRect = map.rectTransform;
            overlay._rect = rect;
            overlay._isLarge = isLarge;
        }

        private void LateUpdate()
        {
            // Leaves the overlay idle when the map image has been destroyed.
            if (_map == null)
            {
                return;
            }

            // Spawn zones are shown on the big map when they are visible, and on the corner map
            // too when that is set.
            bool zonesShown = Plugin.SpawnZonesVisible && (_isLarge || Plugin.SpawnZonesOnMinimap.Value);
            // Outlines are drawn on the big map always, and on the corner map only if its outlines
            // or its zones are enabled.
            bool show = Plugin.Enabled.Value && (_isLarge || Plugin.ShowOnMinimap.Value || zonesShown);
            // A new zone version only dirties the shapes while zones are drawn; a hidden change is
            // picked up when they are shown again, because _builtZones is then refreshed.
            if (zonesShown != _zonesShown || (zonesShown && SpawnZones.Version != _builtZones))
            {
                _zonesShown = zonesShown;
                _builtZones = SpawnZones.Version;
                _dirty = true;
            }

            // Turning the overlay on or off also rebuilds it, so hiding leaves an empty quad list
            // and disabled pages.
            if (show != _shown || WallTracker.Version != _builtWalls || Plugin.StyleVersion != _builtStyle)
            {
                _shown = show;
                _builtWalls = WallTracker.Version;
                _builtStyle = Plugin.StyleVersion;
                _dirty = true;
            }

            if (show)
            {
                // The clip rect tracks whichever part of the map (panned, zoomed) is on screen...
                Rect uv = _map.uvRect;
                if (uv.width > 0f && uv.height > 0f)
                {
                    Vector2 mapSize = _mapRect.rect.size;
                    // The uv rect is the fraction of the texture on screen, so dividing the map
                    // size by it gives the size of the whole texture: a 200-wide map with uv width
                    // 0.25 makes the overlay 800 wide, and uv x 0.5 puts it at -400, so the
                    // texture centre lands on the map's left edge.
                    Vector2 size = new Vector2(mapSize.x / uv.width, mapSize.y / uv.height);
                    // Skips writing a size that is equal within rounding, so small float noise
                    // does not change the layout each frame.
                    if ((_rect.sizeDelta - size).sqrMagnitude > 0.01f)
                    {
                        _rect.sizeDelta = size;
                    }
                    _rect.anchoredPosition = new Vector2(-uv.x * size.x, -uv.y * size.y);

                    // ...and the shapes are regenerated when it leaves the area they cover
                    float texMeters = _minimap.m_pixelSize * _minimap.m_textureSize;
                    // For example, uv 0.4 to 0.6 with 10000 texture metres gives a visible span
                    // from -1000 to 1000 metres.
                    _visibleView = Rect.MinMaxRect(
                        (uv.xMin - 0.5f) * texMeters, (uv.yMin - 0.5f) * texMeters,
                        (uv.xMax - 0.5f) * texMeters, (uv.yMax - 0.5f) * texMeters);
                    // Before the first build _builtView has zero width, so Contains fails and the
                    // first visible frame always rebuilds.
                    if (!Contains(_builtView, _visibleView))
                    {
                        _dirty = true;
                    }
                }

                // A new overlay size invalidates every quad, because the quads hold local
                // coordinates computed from the old size.
                if ((_rect.sizeDelta - _builtSize).sqrMagnitude > 0.01f)
                {
                    _dirty = true;
                }
            }

            if (_isLarge)
            {
                // The hover outline tracks the cursor; anything that changes it dirties the shapes.
                UpdateHoverAndClick(show);
                // The hovered room gets its own fill colour, so a new hover needs new quads.
                if (_hovered != _drawnHover)
                {
                    _dirty = true;
                }
            }

            if (_dirty)
            {
                Rebuild();
            }

            if (_isLarge)
            {
                // Runs after Rebuild so the labels see this frame's hover and overlay size.
                UpdateLabels(show);
            }
        }

        /// <summary>Big map: finds the room under the cursor and asks for its name when it is clicked.</summary>
        private void UpdateHoverAndClick(bool show)
        {
            Room hovered = null;
            // No room is hovered while the overlay is hidden, naming is off, a text input is
            // already open, or the cursor is off the map.
            if (show && Plugin.NamingEnabled.Value && !TextInput.IsVisible()
                && TryGetMouseWorld(out Vector2 world))
            {
                hovered = BaseGeometry.RoomAt(world);
            }
            _hovered = hovered;

            // A left-button press on a hovered room is the only thing that opens the name prompt.
            if (_hovered == null || !ZInput.GetMouseButtonDown(0))
            {
                return;
            }

            KeyCode modifier = Plugin.NameModifier.Value;
            // A modifier of None means a plain click is enough.
            if (modifier != KeyCode.None && !ZInput.GetKey(modifier, true))
            {
                return;
            }

            if (TextInput.instance == null)
            {
                return;
            }

            // One receiver is added lazily and reused; only its Target changes, to the room
            // clicked this time.
            if (_receiver == null)
            {
                _receiver = gameObject.AddComponent<RoomNameReceiver>();
            }
            _receiver.Target = _hovered;
            TextInput.instance.RequestText(
                _receiver, _hovered.Generated ? "Name this ruin" : "Name this building", MaxNameLength);
        }

        /// <summary>Cursor position on the (possibly zoomed, panned) map as world xz; false when off the map.</summary>
        private bool TryGetMouseWorld(out Vector2 world)
        {
            world = default;
            Canvas canvas = _rect.GetComponentInParent<Canvas>();
            // RectTransformUtility needs a null camera for screen-space overlay canvases, and the
            // canvas camera otherwise.
            Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Vector2 screen = ZInput.pointerPosition;
            // Tests the map image rect, not the overlay rect, because the overlay extends well
            // past the visible map.
            if (!RectTransformUtility.RectangleContainsScreenPoint(_mapRect, screen, cam))
            {
                return false;
            }
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rect, screen, cam, out Vector2 local))
            {
                return false;
            }
            Vector2 size = _rect.rect.size;
            float texMeters = _minimap.m_pixelSize * _minimap.m_textureSize;
            if (size.x <= 0f || size.y <= 0f || texMeters <= 0f)
            {
                return false;
            }
            // Inverse of ToLocal: a local x of 600 on an 800-wide overlay with 10000 texture
            // metres gives (0.75 - 0.5) * 10000 = 2500 metres.
            world = new Vector2((local.x / size.x - 0.5f) * texMeters, (local.y / size.y - 0.5f) * texMeters);
            return true;
        }

        /// <summary>
        /// Writes each named room's name at its label spot on the big map, and a hint on the
        /// hovered room while it has no name yet. The labels are regenerated whenever their key
        /// (rooms, names, style, zoom, hover) changes.
        /// </summary>
        private void UpdateLabels(bool show)
        {
            bool wanted = show && Plugin.NamingEnabled.Value;
            // The room list is only fetched when labels are wanted.
            List<Room> rooms = wanted ? BaseGeometry.Rooms() : null;

            string key = wanted
                ? $"{BaseGeometry.RoomsVersion}|{RoomNames.Version}|{Plugin.StyleVersion}|{_rect.sizeDelta.x:0}|{_hovered?.GetHashCode()}"
                : "off";
            if (key == _labelKey)
            {
                return;
            }
            _labelKey = key;

            int used = 0;
            if (wanted)
            {
                float texMeters = _minimap.m_pixelSize * _minimap.m_textureSize;
                Vector2 size = _rect.rect.size;
                // With zero texture metres every non-hovered named room counts as too small when
                // the minimum pixel size is positive.
                float metersToUi = texMeters > 0f ? size.x / texMeters : 0f;
                float minPixels = Plugin.LabelMinRoomPixels.Value;

                foreach (Room room in rooms)
                {
                    string named = RoomNames.Get(room);
                    bool hovered = room == _hovered;
                    string text;
                    Color color;
                    if (!string.IsNullOrEmpty(named))
                    {
                        // For example, a 10 m room at 0.08 units per metre spans 0.8 units, so
                        // with a 20-unit minimum it is skipped unless hovered.
                        if (!hovered && Mathf.Max(room.Bounds.width, room.Bounds.height) * metersToUi < minPixels)
                        {
                            continue; // too small on this zoom to read; the hover still names it
                        }
                        text = named;
                        color = Plugin.LabelColor.Value;
                    }
                    else if (hovered)
                    {
                        KeyCode mod = Plugin.NameModifier.Value;
                        // A hovered room without a name shows how to name it, with the modifier
                        // key when one is set.
                        text = mod == KeyCode.None ? "Click to name" : $"{KeyName(mod)} + click to name";
                        color = Plugin.HintColor.Value;
                    }
                    else
                    {
                        continue;
                    }

                    // Labels are handed out in order from the pool, and used counts how many are
                    // live.
                    TextMeshProUGUI label = GetLabel(used++);
                    label.text = text;
                    label.color = color;
                    label.fontSize = Plugin.LabelSize.Value;
                    // Same world-to-local mapping as ToLocal, but from this method's own size
                    // values; the centred pivot puts the text middle on the label spot.
                    label.rectTransform.anchoredPosition = new Vector2(
                        (room.LabelPos.x / texMeters + 0.5f) * size.x,
                        (room.LabelPos.y / texMeters + 0.5f) * size.y);
                    label.gameObject.SetActive(true);
                }
            }

            // Hides the pool entries this pass did not use; the null check skips labels whose
            // objects are gone.
            for (int i = used; i < _labels.Count; i++)
            {
                if (_labels[i] != null)
                {
                    _labels[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Folds left and right modifier keys into one short word for the hint; any other key shows
        /// its enum name.
        /// </summary>
        private static string KeyName(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                    return "Alt";
                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                    return "Ctrl";
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                    return "Shift";
                default:
                    return k.ToString();
            }
        }

        /// <summary>
        /// Grows the pool until index i exists; labels are never destroyed here, only hidden by
        /// UpdateLabels.
        /// </summary>
        private TextMeshProUGUI GetLabel(int i)
        {
            while (_labels.Count <= i)
            {
                TMP_Text template = FontTemplate();
                GameObject go = new GameObject("BaseOutlinesLabel", typeof(RectTransform));
                RectTransform rt = go.transform as RectTransform;
                rt.SetParent(_rect, false);
                // As the last sibling, a label is drawn after every mesh page, so the text sits on
                // top of the shapes.
                rt.SetAsLastSibling();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.zero;
                rt.pivot = new Vector2(0.5f, 0.5f);
                // A fixed 400 by 40 box, together with no wrapping and overflow, lets longer names
                // spill out centred instead of breaking.
                rt.sizeDelta = new Vector2(400f, 40f);

                TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
                if (template != null)
                {
                    label.font = template.font;
                    label.fontSharedMaterial = template.fontSharedMaterial;
                }
                label.alignment = TextAlignmentOptions.Center;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Overflow;
                // Labels ignore raycasts so they do not take clicks meant for the map.
                label.raycastTarget = false;
                _labels.Add(label);
            }
            return _labels[i];
        }

        /// <summary>
        /// Caches the text used to copy a font and material from, so the lookup only repeats while
        /// it is still null.
        /// </summary>
        private TMP_Text FontTemplate()
        {
            if (_fontTemplate != null)
            {
                return _fontTemplate;
            }

            // Reads the minimap's private pin-name prefab through reflection; if the field or
            // prefab is missing, the result is simply null.
            if (AccessTools.Field(typeof(Minimap), "m_pinNamePrefab")?.GetValue(_minimap) is GameObject prefab && prefab != null)
            {
                _fontTemplate = prefab.GetComponentInChildren<TMP_Text>(true);
            }
            if (_fontTemplate == null)
            {
                // Fall back to any map text that is not one of our own labels.
                foreach (TMP_Text t in _minimap.GetComponentsInChildren<TMP_Text>(true))
                {
                    // Takes the first map text that is not one of this overlay's labels.
                    if (!(t is TextMeshProUGUI tm) || !_labels.Contains(tm))
                    {
                        _fontTemplate = t;
                        break;
                    }
                }
            }
            // The result can still be null, in which case GetLabel leaves TMP's default font in
            // place.
            return _fontTemplate;
        }

        /// <summary>
        /// Rebuild always replaces the whole quad list, for any kind of change.
        /// </summary>
        private void Rebuild()
        {
            // Cleared first, so a change seen during the build is picked up on a later frame.
            _dirty = false;
            _builtSize = _rect.sizeDelta;
            _drawnHover = _hovered;
            _quads.Clear();
            // Pads the visible view by its own width and height on each side, so -1000..1000
            // becomes -3000..3000, and panning up to one more view does not force a rebuild.
            _builtView = Rect.MinMaxRect(
                _visibleView.xMin - _visibleView.width, _visibleView.yMin - _visibleView.height,
                _visibleView.xMax + _visibleView.width, _visibleView.yMax + _visibleView.height);

            WallTracker tracker = WallTracker.Instance;
            _size = _rect.rect.size;
            _worldSize = _minimap.m_pixelSize * _minimap.m_textureSize;
            // When hidden or without a tracker, the quad list stays empty and the page loop below
            // turns every page off.
            if (_shown && tracker != null && _worldSize > 0f && _size.x > 0f)
            {
                float metersToUi = _size.x / _worldSize;
                if (_isLarge)
                {
                    BuildLargeMap(tracker, metersToUi);
                }
                else
                {
                    BuildMinimap(metersToUi);
                }
            }

            if (_isLarge)
            {
                LastQuads = _quads.Count;
                // Ceiling division: with 15000 shapes per page, 15001 shapes need 2 pages.
                LastPages = (_quads.Count + PerPage - 1) / PerPage;
            }

            int needed = Mathf.Min(MaxPages, (_quads.Count + PerPage - 1) / PerPage);
            if (_quads.Count > PerPage * MaxPages && !_warnedFull)
            {
                _warnedFull = true;
                Plugin.Log.LogWarning($"Too much to draw ({_quads.Count} shapes); some walls are left out.");
            }

            // Runs over every existing page too, so pages that are no longer needed get a count of
            // 0 and are deactivated.
            for (int i = 0; i < Mathf.Max(needed, _pages.Count); i++)
            {
                MeshPage page = GetPage(i);
                // Every page reads the same shared list through its own window, which starts at i
                // * PerPage.
                page.Source = _quads;
                page.First = i * PerPage;
                page.Count = i < needed ? PerPage : 0;
                page.gameObject.SetActive(page.Count > 0);
                // Marks the mesh dirty even when the window is unchanged, since the list content
                // behind it has changed.
                page.SetVerticesDirty();
            }
        }

        /// <summary>
        /// Creates pages lazily, stretched over the overlay; page i goes to sibling index i, which
        /// keeps pages in creation order ahead of the labels.
        /// </summary>
        private MeshPage GetPage(int i)
        {
            while (_pages.Count <= i)
            {
                GameObject go = new GameObject("BaseOutlinesMesh" + _pages.Count, typeof(RectTransform));
                RectTransform rt = go.transform as RectTransform;
                rt.SetParent(_rect, false);
                rt.SetSiblingIndex(_pages.Count);
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.pivot = Vector2.zero;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;

                MeshPage page = go.AddComponent<MeshPage>();
                page.color = Color.white;
                page.raycastTarget = false;
                _pages.Add(page);
            }
            return _pages[i];
        }

        /// <summary>Big map: rooms as filled footprints, then the walls on top (outline, then fill).</summary>
        private void BuildLargeMap(WallTracker tracker, float metersToUi)
        {
            // Order in the quad list is the drawing order: zones first, then rooms, then wall
            // outlines and wall fills, each later shape over the earlier ones.
            if (_zonesShown)
            {
                BuildSpawnZones(metersToUi);
            }

            if (Plugin.ShowRooms.Value)
            {
                // Each room is drawn as its scanline runs.
                Color32 roomFill = Plugin.RoomColor.Value;
                Color32 generatedFill = Plugin.GeneratedRoomColor.Value;
                Color32 hoverFill = Plugin.HoverColor.Value;
                LastRoomsDrawn = 0;
                foreach (Room room in BaseGeometry.Rooms())
                {
                    if (!room.Bounds.Overlaps(_builtView))
                    {
                        continue; // off the view
                    }
                    LastRoomsDrawn++;

                    // The hover colour overrides both the generated and the normal room colour.
                    Color32 fill = room == _hovered ? hoverFill : (room.Generated ? generatedFill : roomFill);
                    foreach (WorldRect run in room.Runs)
                    {
                        AddRect(run, fill);
                    }
                }
            }

            // Each wall segment draws its own footprint width, but never thinner than the
            // configured fill width; the outline pass is drawn under the fill.
            float minHalfWidth = Plugin.WallFillWidth.Value * 0.5f;
            float outline = Plugin.WallOutlineWidth.Value;
            Color32 structOutline = Plugin.WallOutlineColor.Value;
            Color32 structFill = Plugin.WallFillColor.Value;
            Color32 genOutline = Plugin.GeneratedOutlineColor.Value;
            Color32 genWall = Plugin.GeneratedWallColor.Value;

            // Only the segments near the built view are drawn.
            _visibleSegs.Clear();
            foreach (WallSeg seg in tracker.Walls.Values)
            {
                if (SegmentNear(seg, _builtView))
                {
                    _visibleSegs.Add(seg);
                }
            }
            LastWallsDrawn = _visibleSegs.Count;

            foreach (WallSeg seg in _visibleSegs)
            {
                // All outlines go in before any fill, so a wall's fill is never covered by a
                // neighbouring segment's outline at a joint.
                AddSegment(seg, Mathf.Max(seg.HalfWidth * metersToUi, minHalfWidth) + outline, seg.Generated ? genOutline : structOutline);
            }
            foreach (WallSeg seg in _visibleSegs)
            {
                AddSegment(seg, Mathf.Max(seg.HalfWidth * metersToUi, minHalfWidth), seg.Generated ? genWall : structFill);
            }
        }

        /// <summary>
        /// Compares the segment's bounding box, grown by its half width plus 1 m, against the view
        /// in world metres.
        /// </summary>
        private static bool SegmentNear(WallSeg seg, Rect view)
        {
            float r = seg.HalfWidth + 1f;
            return Mathf.Max(seg.A.x, seg.B.x) + r >= view.xMin
                && Mathf.Min(seg.A.x, seg.B.x) - r <= view.xMax
                && Mathf.Max(seg.A.y, seg.B.y) + r >= view.yMin
                && Mathf.Min(seg.A.y, seg.B.y) - r <= view.yMax;
        }

        private static bool Contains(Rect outer, Rect inner)
        {
            // A zero-width outer rect never contains anything, which is how an overlay that has
            // never been built is recognised.
            return outer.width > 0f
                && inner.xMin >= outer.xMin && inner.xMax <= outer.xMax
                && inner.yMin >= outer.yMin && inner.yMax <= outer.yMax;
        }

        /// <summary>
        /// Corner map: the bases as a grid of stamps, the stamp size doubled (up to 64 m) until a
        /// stamp covers enough pixels at this zoom.
        /// </summary>
        private void BuildMinimap(float metersToUi)
        {
            if (_zonesShown)
            {
                BuildSpawnZones(metersToUi);
            }

            if (!Plugin.ShowOnMinimap.Value)
            {
                return;
            }

            // For example, a 1 m stamp at 0.5 units per metre with a 4-unit minimum doubles to 2,
            // 4 and then 8 m, where 8 * 0.5 reaches 4; the 64 m cap stops the doubling at far
            // zoom.
            float s = Mathf.Max(0.25f, Plugin.StampSize.Value);
            float minPx = Mathf.Max(0f, Plugin.StampMinPixels.Value);
            while (s * metersToUi < minPx && s < 64f)
            {
                s *= 2f;
            }

            Color32 color = Plugin.StampColor.Value;
            foreach (WorldRect r in BaseGeometry.Stamp(s))
            {
                // Skips stamp rects that lie wholly outside the built view.
                if (r.X1 < _builtView.xMin || r.X0 > _builtView.xMax
                    || r.Y1 < _builtView.yMin || r.Y0 > _builtView.yMax)
                {
                    continue; // off the view
                }
                AddRect(r, color);
            }
        }

        /// <summary>
        /// Spawn zones. The active ones are filled scanline by scanline as the union of their
        /// discs, so overlaps are drawn once. Then each zone gets its ring (lit and unlit in their
        /// own colours), left out where it lies inside another active zone or repeats a ring
        /// already drawn.
        /// </summary>
        private void BuildSpawnZones(float metersToUi)
        {
            _zoneList.Clear();
            bool unlit = Plugin.SpawnZonesShowUnlit.Value;
            foreach (SpawnZone z in SpawnZones.Zones.Values)
            {
                // Keeps active zones, plus unlit ones when they are enabled, whose bounding box
                // touches the built view.
                if ((z.Active || unlit)
                    && z.Pos.x + z.Radius >= _builtView.xMin && z.Pos.x - z.Radius <= _builtView.xMax
                    && z.Pos.y + z.Radius >= _builtView.yMin && z.Pos.y - z.Radius <= _builtView.yMax)
                {
                    _zoneList.Add(z);
                }
            }
            if (_zoneList.Count == 0)
            {
                return;
            }

            // Fill only over the active zones' vertical range within the view, in at most
            // 3000 rows.
            float ymin = float.MaxValue, ymax = float.MinValue;
            foreach (SpawnZone z in _zoneList)
            {
                if (z.Active)
                {
                    ymin = Mathf.Min(ymin, z.Pos.y - z.Radius);
                    ymax = Mathf.Max(ymax, z.Pos.y + z.Radius);
                }
            }
            // With no active zone, ymin stays at MaxValue and ymax at MinValue, so the test below
            // fails and only rings are drawn.
            ymin = Mathf.Max(ymin, _builtView.yMin);
            ymax = Mathf.Min(ymax, _builtView.yMax);
            if (ymax > ymin)
            {
                // Rows are at least 0.05 m and 2 UI units tall, and are stretched so the range
                // fits in about 3000 rows: 600 m at 1 unit per metre gives max(2, 0.2) = 2 m rows,
                // which is 300 rows.
                float stepMin = Mathf.Max(0.05f, 2f / metersToUi);
                float stepH = Mathf.Max(stepMin, (ymax - ymin) / 3000f);
                // Snapping the first row to a multiple of the step keeps the rows on the same
                // world grid from one rebuild to the next.
                float firstRow = Mathf.Floor(ymin / stepH) * stepH;
                int rows = Mathf.CeilToInt((ymax - firstRow) / stepH);
                Color32 fillCol = Plugin.SpawnZoneFill.Value;
                for (int row = 0; row < rows; row++)
                {
                    float y0 = firstRow + row * stepH;
                    // Each row is sampled at its middle height, and every active disc it cuts adds
                    // one horizontal span.
                    float yc = y0 + stepH * 0.5f;
                    _spans.Clear();
                    foreach (SpawnZone z in _zoneList)
                    {
                        if (!z.Active)
                        {
                            continue;
                        }
                        float dy = yc - z.Pos.y;
                        if (dy * dy >= z.Radius * z.Radius)
                        {
                            continue;
                        }
                        // Half the chord length at that height, by Pythagoras.
                        float dx = Mathf.Sqrt(z.Radius * z.Radius - dy * dy);
                        _spans.Add(new Vector2(z.Pos.x - dx, z.Pos.x + dx));
                    }
                    if (_spans.Count == 0)
                    {
                        continue;
                    }
                    // After sorting by start, overlapping spans are merged, so each covered
                    // stretch becomes a single rect.
                    _spans.Sort(s_byStart);
                    Vector2 cur = _spans[0];
                    // The loop runs one step past the end to flush the last merged span: spans
                    // [0,4], [3,6] and [8,9] emit [0,6] and [8,9].
                    for (int i = 1; i <= _spans.Count; i++)
                    {
                        // Spans that only touch, with start equal to the current end, are merged
                        // too.
                        if (i < _spans.Count && _spans[i].x <= cur.y)
                        {
                            cur.y = Mathf.Max(cur.y, _spans[i].y);
                        }
                        else
                        {
                            AddRect(new WorldRect { X0 = cur.x, X1 = cur.y, Y0 = y0, Y1 = y0 + stepH }, fillCol);
                            if (i < _spans.Count)
                            {
                                cur = _spans[i];
                            }
                        }
                    }
                }
            }

            // Half the configured ring width, but never under 0.5 UI units.
            float ringW = Mathf.Max(0.5f, Plugin.SpawnZoneRingWidth.Value * 0.5f);
            Color32 litRing = Plugin.SpawnZoneRing.Value;
            Color32 unlitRing = Plugin.SpawnZoneUnlitRing.Value;

            for (int i = 0; i < _zoneList.Count; i++)
            {
                SpawnZone z = _zoneList[i];
                if (IsDuplicate(i))
                {
                    continue; // the same circle is drawn already
                }
                // Only active zones whose discs overlap this one can hide parts of its ring.
                _neighbors.Clear();
                for (int j = 0; j < _zoneList.Count; j++)
                {
                    SpawnZone o = _zoneList[j];
                    if (j == i || !o.Active)
                    {
                        continue;
                    }
                    float combined = z.Radius + o.Radius;
                    if ((o.Pos - z.Pos).sqrMagnitude < combined * combined)
                    {
                        _neighbors.Add(o);
                    }
                }

                // About one piece per 3 UI units of circumference, between 24 and 256: a radius of
                // 20 m at 2 units per metre gives 251 units, so 84 pieces.
                int segs = Mathf.Clamp(Mathf.CeilToInt(2f * Mathf.PI * z.Radius * metersToUi / 3f), 24, 256);
                Vector2 prev = z.Pos + new Vector2(z.Radius, 0f);
                for (int s = 1; s <= segs; s++)
                {
                    float ang = s * 2f * Mathf.PI / segs;
                    Vector2 cur = z.Pos + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * z.Radius;
                    Vector2 mid = (prev + cur) * 0.5f;
                    // Each piece is kept or dropped by whether its midpoint lies inside a
                    // neighbour.
                    if (!InsideAny(mid))
                    {
                        // No end caps, so the pieces meet along the circle without overlapping.
                        AddLine(prev, cur, ringW, z.Active ? litRing : unlitRing, false);
                    }
                    prev = cur;
                }
            }
        }

        /// <summary>Inside an active neighbouring zone, short of a hair at its edge.</summary>
        private bool InsideAny(Vector2 p)
        {
            foreach (SpawnZone o in _neighbors)
            {
                // Shrinking the radius by 0.05 m keeps points lying on a neighbour's edge counted
                // as outside it.
                float r = o.Radius - 0.05f;
                if ((p - o.Pos).sqrMagnitude < r * r)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The same circle, in the same state, is drawn by an earlier zone in the list.
        /// </summary>
        private bool IsDuplicate(int i)
        {
            // Only earlier entries are compared, so the first zone of a matching group still draws
            // its ring; centres must lie within 0.1 m and radii within 0.05 m.
            SpawnZone z = _zoneList[i];
            for (int j = 0; j < i; j++)
            {
                SpawnZone k = _zoneList[j];
                if (k.Active == z.Active
                    && (k.Pos - z.Pos).sqrMagnitude < 0.01f
                    && Mathf.Abs(k.Radius - z.Radius) < 0.05f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the _size and _worldSize values Rebuild just set: with 10000 world metres and an
        /// 800-wide overlay, x = 2500 maps to (0.25 + 0.5) * 800 = 600.
        /// </summary>
        private Vector2 ToLocal(Vector2 worldXZ)
        {
            return new Vector2(
                (worldXZ.x / _worldSize + 0.5f) * _size.x,
                (worldXZ.y / _worldSize + 0.5f) * _size.y);
        }

        private void AddRect(WorldRect r, Color32 col)
        {
            Vector2 a = ToLocal(new Vector2(r.X0, r.Y0));
            Vector2 b = ToLocal(new Vector2(r.X1, r.Y1));
            // The corners are passed in perimeter order: a, (a.x, b.y), b, (b.x, a.y).
            AddQuad(a, new Vector2(a.x, b.y), b, new Vector2(b.x, a.y), col);
        }

        private void AddSegment(WallSeg seg, float halfWidth, Color32 col)
        {
            AddLine(seg.A, seg.B, halfWidth, col, true);
        }

        /// <summary>Line between two world xz points as a quad, optionally extended by the half width at each end.</summary>
        private void AddLine(Vector2 worldA, Vector2 worldB, float halfWidth, Color32 col, bool caps = true)
        {
            Vector2 a = ToLocal(worldA);
            Vector2 b = ToLocal(worldB);
            Vector2 delta = b - a;
            float len = delta.magnitude;
            // A zero-length line falls back to the x direction, so with caps a point still becomes
            // a small square.
            Vector2 d = len > 0.0001f ? delta / len : Vector2.right;
            // The normal is scaled to the half width in UI units, and the quad spans from -n to +n
            // around the line.
            Vector2 n = new Vector2(-d.y, d.x) * halfWidth;
            if (caps)
            {
                a -= d * halfWidth;
                b += d * halfWidth;
            }

            AddQuad(a - n, a + n, b + n, b - n, col);
        }

        private void AddQuad(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, Color32 col)
        {
            // Shapes only ever go to the end of the list, which sets their draw order.
            _quads.Add(new Quad { P0 = p0, P1 = p1, P2 = p2, P3 = p3, Color = col });
        }

        private static readonly Comparison<Vector2> s_byStart = (p, q) => p.x.CompareTo(q.x);

        // ---- data -------------------------------------------------------------
        private bool _dirty = true;
        private int _builtWalls = -1;
        private int _builtStyle = -1;
        private int _builtZones = -1;
        /// <summary>
        /// One list shared by all pages; each page reads a window of it.
        /// </summary>
        private readonly List<Quad> _quads = new List<Quad>();
        private readonly List<MeshPage> _pages = new List<MeshPage>();
        private readonly List<TextMeshProUGUI> _labels = new List<TextMeshProUGUI>();
        private readonly List<WallSeg> _visibleSegs = new List<WallSeg>();
        private readonly List<SpawnZone> _zoneList = new List<SpawnZone>();
        private readonly List<Vector2> _spans = new List<Vector2>();
        private readonly List<SpawnZone> _neighbors = new List<SpawnZone>();
        private float _worldSize;
        private Vector2 _size;
        private Room _hovered;
        /// <summary>
        /// The hover that the last rebuild coloured, compared with _hovered each frame.
        /// </summary>
        private Room _drawnHover;
        private RoomNameReceiver _receiver;
        private TMP_Text _fontTemplate;
        /// <summary>
        /// Starts null, so the first label key always differs.
        /// </summary>
        private string _labelKey;
    }
}
