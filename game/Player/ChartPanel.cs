/*
 * Shows a full-screen map of the world plan that the player opens and closes with the chart
 * action. While it is open, player input is locked and the cursor is freed. Each OnGUI pass first
 * applies wheel zoom and drag panning to the shared view state (_centre and _scale). It then
 * draws, in order: a dimmed backdrop, the grid and the world edge, the islands seen so far, found
 * notes when zoomed in, the player's arrow, a hover tooltip, and the side column. ToScreen and
 * ToWorld convert between world x/z and map-local pixels using that view state, and the marker
 * textures are built once on first draw.
 */
using System.Collections.Generic;
using Prinodex.Core;
using Prinodex.World.Plan;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Prinodex.Player
{
    /// <summary>The whole world, with what you've found on it — old chests, caches, recycling stations, and
    /// which islands you've seen or set foot on. You can show your crew what you know.
    ///
    /// Built from the world plan and the player's own chart.</summary>
    public sealed class ChartPanel : MonoBehaviour
    {
        /// <summary>
        /// Static, so every instance and outside code see one flag; only Show and Hide change it.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Moved by CentreOnMe, LabView, dragging and zooming.
        /// </summary>
        Vector2 _centre;                            // world x/z shown at the middle of the map
        /// <summary>
        /// Bigger means further out; Show replaces this starting value.
        /// </summary>
        float _scale = 20f;                         // metres per map pixel

        /// <summary>
        /// Drag state: the mouse and centre at MouseDown, so each drag event is measured from the
        /// start rather than added up step by step.
        /// </summary>
        bool _dragging;
        Vector2 _dragFrom;
        Vector2 _centreFrom;

        /// <summary>
        /// Built on the first OnGUI pass from GUI.skin.label, then reused.
        /// </summary>
        GUIStyle _label, _small, _title, _wrap;

        /// <summary>
        /// Static and made once by MakeTextures, shared by every instance.
        /// </summary>
        static Texture2D _white, _disc, _arrow;

        /// <summary>
        /// With the value 12, for example, 10 m per pixel shows markers and 15 does not.
        /// </summary>
        const float NotesBelow = 12f;               // the chest/cache/station markers only show below this many metres per pixel
        const float SideWidth = 260f;               // the column of options and legend on the right

        void Update()
        {
            // Without a keyboard device the chart can't be toggled at all.
            if (Keyboard.current == null) return;

            if (!IsOpen)
            {
                // Opening is skipped while input is already locked; Show then sets the lock
                // itself.
                if (Controls.Pressed(Act.Chart) && !LocalPlayer.InputLocked) Show();
            }
            else if (Keyboard.current.escapeKey.wasPressedThisFrame || Controls.Pressed(Act.Chart))
            {
                // Either Esc or the chart key closes it.
                Hide();
            }
        }

        void OnDisable()
        {
            // Releases the input lock, but leaves the cursor state as it is.
            if (IsOpen) Hide(toGame: false);
        }

        // ------------------------------------------------------------------

        /// <summary>Opens the chart and centres it on where you are.</summary>
        public void Show()
        {
            IsOpen = true;
            CentreOnMe();
            // On an 800 px wide map this gives 10 m per pixel, already below NotesBelow. The floor
            // of 200 caps it at 40 m per pixel on tiny screens.
            _scale = 8000f / Mathf.Max(200f, MapRect().width);      // ~8 km in view to start with
            LocalPlayer.InputLocked = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>Opens the chart already looking at a point and at how wide a slice of it.</summary>
        public void LabView(Vector2 centre, float metresAcross)
        {
            // Show comes first because it resets centre and scale; the two lines below then
            // overwrite them.
            if (!IsOpen) Show();
            _centre = centre;
            // For example, 2000 m across on an 800 px map gives 2.5 m per pixel.
            _scale = metresAcross / Mathf.Max(200f, MapRect().width);
        }

        // ------------------------------------------------------------------

        /// <summary>Shuts it. <paramref name="toGame"/> gives the cursor back to the game (off when the caller is
        /// about to put up something else that wants it).</summary>
        public void Hide(bool toGame = true)
        {
            IsOpen = false;
            _dragging = false;
            // Cursor visibility is left as it is; only the lock state is restored.
            LocalPlayer.InputLocked = false;
            if (toGame) Cursor.lockState = CursorLockMode.Locked;
        }

        void CentreOnMe()
        {
            // With no local player, the previous centre stays.
            if (LocalPlayer.Transform != null)
                _centre = new Vector2(LocalPlayer.Transform.position.x, LocalPlayer.Transform.position.z);
        }

        // ------------------------------------------------------------------
        //  Layout

        static Rect MapRect()
        {
            // A square that fits beside the side column with margins. At 1920×1080: min(1600,
            // 1020) gives 1020, so the map is 1020×1020 at (30, 30).
            float side = Mathf.Min(Screen.width - SideWidth - 60f, Screen.height - 60f);
            return new Rect(30f, (Screen.height - side) / 2f, side, side);
        }

        /// <summary>World position → screen (the map's own top-left is 0,0). North (+z) is up.</summary>
        Vector2 ToScreen(Rect map, float x, float z)
            => new Vector2(map.center.x + (x - _centre.x) / _scale, map.center.y - (z - _centre.y) / _scale);

        /// <summary>
        /// The inverse of ToScreen. z is subtracted because screen y grows downward while north is
        /// +z.
        /// </summary>
        Vector2 ToWorld(Rect map, Vector2 screen)
            => new Vector2(_centre.x + (screen.x - map.center.x) * _scale, _centre.y - (screen.y - map.center.y) * _scale);

        /// <summary>
        /// Any tier outside 1–3 falls to red.
        /// </summary>
        static Color TierColour(int tier) => tier switch
        {
            1 => new Color(0.42f, 0.66f, 0.38f),   // green
            2 => new Color(0.80f, 0.72f, 0.34f),   // gold
            3 => new Color(0.86f, 0.50f, 0.26f),   // orange
            _ => new Color(0.78f, 0.30f, 0.26f),   // red
        };

        /// <summary>
        /// Any kind other than Chest or Cache is coloured and named as a station.
        /// </summary>
        static Color NoteColour(byte kind) => kind switch       // a chest reads as treasure, a cache as cargo, a station as industry
        {
            ChartNote.Chest => new Color(0.55f, 0.33f, 0.16f),
            ChartNote.Cache => new Color(0.86f, 0.72f, 0.45f),
            _ => new Color(0.30f, 0.62f, 0.86f),
        };

        static string NoteName(byte kind) => kind switch
        {
            ChartNote.Chest => "old chest",
            ChartNote.Cache => "cache",
            _ => "recycling station",
        };

        // ------------------------------------------------------------------
        //  Drawing

        void OnGUI()
        {
            // While closed, no input is consumed and nothing is drawn.
            if (!IsOpen) return;
            MakeTextures();

            _label ??= new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.16f, 0.12f, 0.08f) } };
            _small ??= new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
            _title ??= new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            _wrap  ??= new GUIStyle(GUI.skin.label) { wordWrap = true, richText = true };

            // Recomputed every event, so a resized screen takes effect at once.
            Rect map = MapRect();
            // With no Waker there is no plan, and the map shows only a message.
            WorldPlanData plan = PlayerChart.Waker != null ? PlayerChart.Waker.Plan : null;
            CharacterChart chart = PlayerChart.Known;

            // Input runs before drawing, so a zoom or pan shows in this same pass; it uses screen
            // coordinates because no clip is active yet.
            HandleInput(map, plan);

            // Dim the world behind it.
            Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.75f));
            Fill(map, new Color(0.87f, 0.82f, 0.70f));          // old paper

            // Inside the clip the map's top-left is 0,0 and the mouse position is clip-local,
            // hence the local rect.
            GUI.BeginClip(map);
            Rect local = new Rect(0, 0, map.width, map.height);

            if (plan != null)
            {
                DrawGrid(local, plan.MapSize);
                IslandPlan hovered = DrawIslands(local, plan, chart, Event.current.mousePosition);
                // Notes are hidden when zoomed out, so their markers don't crowd the map.
                if (_scale < NotesBelow)
                {
                    foreach (var note in chart.Notes)
                    {
                        // An 8 px dark square under a 6 px coloured one gives each marker a 1 px
                        // outline.
                        Vector2 p = ToScreen(local, note.At.x, note.At.z);
                        Fill(new Rect(p.x - 4, p.y - 4, 8, 8), new Color(0.10f, 0.08f, 0.05f));
                        Fill(new Rect(p.x - 3, p.y - 3, 6, 6), NoteColour(note.Kind));
                    }
                }
                // Drawn after islands and notes so the arrow sits on top; the tooltip comes last
                // of all.
                DrawMe(local);
                if (hovered != null) Tooltip(local, hovered, chart, plan);
            }
            else GUI.Label(local, "There's no chart of this place.", _label);

            // The side column below is laid out in screen coordinates, outside the clip.
            GUI.EndClip();

            DrawSide(map, plan, chart);
        }

        void HandleInput(Rect map, WorldPlanData plan)
        {
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && map.Contains(e.mousePosition))
            {
                // The world point under the cursor before the scale changes.
                Vector2 before = ToWorld(map, e.mousePosition);                             // before zooming, so it stays where it was on screen
                // Zoom-out limit: MapSize plus 2400 m across the map. For example, 20000 m on 1000
                // px gives 22.4 m per pixel.
                float farthest = plan != null ? (plan.MapSize + 2400f) / map.width : 200f;  // not much past the world
                // Wheel down multiplies by 1.25 (out), wheel up by 0.8 (in). The lower bound keeps
                // at least 1 km across the map.
                _scale = Mathf.Clamp(_scale * (e.delta.y > 0 ? 1.25f : 0.8f), 1000f / map.width, farthest);
                Vector2 after = ToWorld(map, e.mousePosition);
                // Shifting by the difference puts the same world point back under the cursor.
                _centre += before - after;      // the point you're pointing at stays under the cursor
                e.Use();
            }
            else if (e.type == EventType.MouseDown && e.button == 0 && map.Contains(e.mousePosition))
            {
                // A drag can only start inside the map, but it follows the mouse anywhere until
                // the button is released.
                _dragging = true;
                _dragFrom = e.mousePosition; _centreFrom = _centre;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && _dragging)
            {
                Vector2 delta = e.mousePosition - _dragFrom;
                // x is negated so the world follows the hand. Dragging 100 px right at 10 m per
                // pixel moves the centre 1000 m west; y needs no flip because screen-down already
                // means south.
                _centre = _centreFrom + new Vector2(-delta.x, delta.y) * _scale;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && e.button == 0) _dragging = false;
        }

        /// <summary>
        /// Receives the clip-local rect.
        /// </summary>
        void DrawGrid(Rect map, float mapSize)
        {
            float half = mapSize / 2f;
            Color line = new Color(0.55f, 0.48f, 0.36f, 0.35f);
            // Lines run every 5 km from the west edge; the +1 absorbs float error so a line
            // landing exactly on the east edge is still drawn. MapSize 20000 gives lines at
            // −10000, −5000, 0, 5000 and 10000.
            for (float x = -half; x <= half + 1f; x += 5000f)                           // every 5 km
            {
                // a is the north end, b the south end.
                Vector2 a = ToScreen(map, x, half), b = ToScreen(map, x, -half);
                Fill(new Rect(a.x, a.y, 1f, b.y - a.y), line);
            }
            for (float z = -half; z <= half + 1f; z += 5000f)
            {
                Vector2 a = ToScreen(map, -half, z), b = ToScreen(map, half, z);
                Fill(new Rect(a.x, a.y, b.x - a.x, 1f), line);
            }
            // The edge of the world itself, because past it is nothing.
            Color edge = new Color(0.38f, 0.30f, 0.42f, 0.9f);
            // tl is the north-west corner, br the south-east; the four 3 px bands sit just outside
            // the world square.
            Vector2 tl = ToScreen(map, -half, half), br = ToScreen(map, half, -half);
            Fill(new Rect(tl.x - 3, tl.y - 3, br.x - tl.x + 6, 3), edge);
            Fill(new Rect(tl.x - 3, br.y, br.x - tl.x + 6, 3), edge);
            Fill(new Rect(tl.x - 3, tl.y, 3, br.y - tl.y), edge);
            Fill(new Rect(br.x, tl.y, 3, br.y - tl.y), edge);
        }

        /// <summary>An island that's been seen (per the player's chart) is drawn; one that hasn't been is left out.
        /// One that's set foot on is ringed in dark; one that's only been seen is drawn faded.
        /// Returns the island under the cursor, if any, so a tooltip can name it.</summary>
        IslandPlan DrawIslands(Rect map, WorldPlanData plan, CharacterChart chart, Vector2 mouse)
        {
            IslandPlan hovered = null;
            float best = float.MaxValue;
            // Labels are collected and drawn after every disc so that no disc covers a name.
            var labelled = new List<(Vector2 at, float r, IslandPlan island)>();

            foreach (var island in plan.Islands)
            {
                // Unseen islands are neither drawn nor hoverable.
                if (!chart.HasSeen(island.Id)) continue;
                Vector2 p = ToScreen(map, island.X, island.Z);
                // The disc radius is half the island's size in pixels, never under 4 px.
                float r = Mathf.Max(4f, island.Across * 0.5f / _scale);
                // Off-screen islands are culled, with extra margin so a label hanging past the
                // edge still shows.
                if (p.x < -r - 80f || p.y < -r - 30f || p.x > map.width + r + 80f || p.y > map.height + r + 30f) continue;

                bool visited = chart.HasVisited(island.Id);
                Color colour = TierColour(island.Tier);
                // Moves 45% of the way toward the paper colour.
                if (!visited) colour = Color.Lerp(colour, new Color(0.87f, 0.82f, 0.70f), 0.45f);   // faded, like the paper showing through

                // A slightly larger dark disc underneath forms the ring.
                if (visited) Draw(_disc, p, r + 3, new Color(0.18f, 0.12f, 0.07f));
                Draw(_disc, p, r, colour);

                // d is the distance from the disc's edge and is negative inside it. The island the
                // cursor is deepest into, or within 6 px of, wins.
                float d = Vector2.Distance(mouse, p) - r;
                if (d < 6f && d < best) { hovered = island; best = d; }

                // Only islands drawn wider than a 9 px radius get a name.
                if (r > 9f) labelled.Add((p, r, island));
            }

            foreach (var (p, r, island) in labelled)
                GUI.Label(new Rect(p.x - 90f, p.y + r + 1f, 180f, 18f), island.Name, _label);
            return hovered;
        }

        void Tooltip(Rect map, IslandPlan island, CharacterChart chart, WorldPlanData plan)
        {
            // Caches count as chests here.
            int chests = 0, stations = 0;
            foreach (var n in chart.Notes)
                if (n.Island == island.Id) { if (n.Kind != ChartNote.Station) chests++; else stations++; }

            // A zone index out of range leaves the zone off the tooltip.
            string zone = island.Zone >= 0 && island.Zone < plan.Zones.Length ? plan.Zones[island.Zone].Name : "";
            string text = $"<b>{island.Name}</b>\nTier {island.Tier}{(zone.Length > 0 ? ", " + zone : "")}\n"
                        + (chart.HasVisited(island.Id) ? "You've set foot on it." : "Seen, not set foot on.")
                        + (chests + stations > 0 ? $"\nFound: {chests} chest{(chests == 1 ? "" : "s")}, {stations} station{(stations == 1 ? "" : "s")}" : "");

            Vector2 at = Event.current.mousePosition;
            // Offsets the box 16 px from the cursor but clamps it so it stays inside the map.
            Rect box = new Rect(Mathf.Min(at.x + 16, map.width - 230), Mathf.Min(at.y + 16, map.height - 90), 220, 82);
            GUI.Box(box, GUIContent.none);
            GUI.Label(new Rect(box.x + 8, box.y + 4, box.width - 16, box.height - 8), text, _wrap);
        }

        void DrawMe(Rect map)
        {
            Transform me = LocalPlayer.Transform;
            if (me == null) return;
            Vector2 p = ToScreen(map, me.position.x, me.position.z);
            // Prefers the camera's facing over the body's. A yaw of 90° (facing +x, east) turns
            // the arrow from up to right.
            float yaw = Camera.main != null ? Camera.main.transform.eulerAngles.y : me.eulerAngles.y;
            // The matrix is restored after drawing so later GUI calls aren't rotated.
            Matrix4x4 save = GUI.matrix;
            GUIUtility.RotateAroundPivot(yaw, p);
            Color saveColour = GUI.color;
            GUI.color = new Color(0.75f, 0.12f, 0.10f);
            GUI.DrawTexture(new Rect(p.x - 9, p.y - 11, 18, 22), _arrow);
            GUI.color = saveColour;
            GUI.matrix = save;
        }

        void DrawSide(Rect map, WorldPlanData plan, CharacterChart chart)
        {
            // The column starts 20 px right of the map and matches its height.
            GUILayout.BeginArea(new Rect(map.xMax + 20, map.y, SideWidth, map.height), GUI.skin.box);

            GUILayout.Label("Chart", _title);
            GUILayout.Label($"Islands seen: {chart.Seen.Count}\nSet foot on: {chart.Visited.Count}", _wrap);
            int chests = 0, stations = 0;
            // As in the tooltip, caches are counted with chests.
            foreach (var n in chart.Notes) { if (n.Kind != ChartNote.Station) chests++; else stations++; }
            GUILayout.Label($"Chests found: {chests}\nRecycling stations found: {stations}", _wrap);

            GUILayout.Space(10);
            Legend(TierColour(1), "Tier 1"); Legend(TierColour(2), "Tier 2"); Legend(TierColour(3), "Tier 3"); Legend(TierColour(4), "Tier 4");
            GUILayout.Label("Ringed: you've set foot on it. Pale: seen from afar.", _small);
            Legend(NoteColour(ChartNote.Chest), "Old chest"); Legend(NoteColour(ChartNote.Cache), "Cache"); Legend(NoteColour(ChartNote.Station), "Recycling station");
            GUILayout.Label("Zoom in to see what you found.", _small);

            GUILayout.Space(10);
            // Converts metres per pixel to km per 100 px; 10 m per pixel reads "1 km".
            GUILayout.Label($"Scale: {_scale * 100f / 1000f:0.#} km per 100 px", _small);
            if (GUILayout.Button("Centre on me")) CentreOnMe();
            // Does nothing while PlayerChart.Mine is absent.
            if (GUILayout.Button("Share with my crew") && PlayerChart.Mine != null) PlayerChart.Mine.RequestShare();
            // Shows the last message for 6 s of unscaled time, so a paused or slowed game doesn't
            // stretch it.
            if (PlayerChart.LastSaid != null && Time.unscaledTime - PlayerChart.LastSaidAt < 6f) GUILayout.Label(PlayerChart.LastSaid, _wrap);

            GUILayout.FlexibleSpace();
            GUILayout.Label("Wheel: zoom. Drag: move.", _small);
            // The label shows whatever key is currently bound to the chart.
            if (GUILayout.Button("Close (" + Controls.Name(Act.Chart) + " or Esc)")) Hide();
            GUILayout.EndArea();
        }

        void Legend(Color colour, string name)
        {
            GUILayout.BeginHorizontal();
            // Reserves a 14×14 layout cell for the colour swatch.
            Fill(GUILayoutUtility.GetRect(14, 14, GUILayout.Width(14), GUILayout.Height(14)), colour);
            GUILayout.Label(name, _small);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Tints the white texture through GUI.color, then restores the colour so later GUI calls
        /// are unaffected.
        /// </summary>
        static void Fill(Rect r, Color colour)
        {
            Color saveColour = GUI.color;
            GUI.color = colour;
            GUI.DrawTexture(r, _white);
            GUI.color = saveColour;
        }

        /// <summary>
        /// Draws the texture as a square of side 2×radius centred on the point.
        /// </summary>
        static void Draw(Texture2D texture, Vector2 at, float radius, Color colour)
        {
            Color saveColour = GUI.color;
            GUI.color = colour;
            GUI.DrawTexture(new Rect(at.x - radius, at.y - radius, radius * 2, radius * 2), texture);
            GUI.color = saveColour;
        }

        static void MakeTextures()
        {
            // _white is set on the first call, so generation runs only once.
            if (_white != null) return;
            _white = Texture2D.whiteTexture;

            const int s = 256;
            // The disc has mipmaps so it stays smooth when drawn a few pixels wide; the arrow has
            // none.
            _disc = new Texture2D(s, s, TextureFormat.RGBA32, mipChain: true) { wrapMode = TextureWrapMode.Clamp };
            _arrow = new Texture2D(s, s, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // A filled disc with anti-aliased edge — the island blobs.
                    float d = new Vector2(x + 0.5f - s / 2f, y + 0.5f - s / 2f).magnitude / (s / 2f);
                    // d runs from 0 at the centre to 1 at the rim. Alpha is (1 − d) × 128, so the
                    // disc is opaque until the last texel and fades over that one.
                    _disc.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01((1f - d) * s / 2f)));

                    // An arrow pointing up (north at first) for where you're looking.
                    float u = (x + 0.5f) / s - 0.5f;
                    // v runs from 0 on the bottom row to 1 on the top, so the tip is at the top.
                    float v = (y + 0.5f) / s;
                    // The first test is a triangle narrowing to the tip. The second cuts a notch
                    // into the base: at u = 0 it starts at v = 0.25, at the sides at v = 0.
                    bool inArrow = Mathf.Abs(u) < 0.5f * (1f - v) && v > 0.25f * (1f - Mathf.Abs(u) * 2f);
                    _arrow.SetPixel(x, y, inArrow ? Color.white : Color.clear);
                }
            // Uploads the written pixels to the GPU; until then the SetPixel calls have no visible
            // effect.
            _disc.Apply();
            _arrow.Apply();
        }
    }
}
