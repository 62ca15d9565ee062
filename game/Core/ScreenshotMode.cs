using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Prinodex.Core
{
    /// <summary>
    /// Given a screenshot folder on the command line, it walks every
    /// <c>Viewpoint *</c> marker in the current scene, letting the streamer deliver the
    /// terrain nearby, then saves a PNG of each and quits.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class ScreenshotMode : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            // Outside the editor and only with a folder given; with no folder nothing is created
            // and the game runs as normal.
            if (string.IsNullOrEmpty(LaunchArgs.Current.ScreenshotFolder) || Application.isEditor) return;
            var host = new GameObject("Screenshot Mode");
            // Kept across scene loads so the walk through the markers isn't cut off by a scene
            // change.
            DontDestroyOnLoad(host);
            host.AddComponent<ScreenshotMode>();
        }

        /// <summary>True when this scene is being shot.</summary>
        public static bool Active => !string.IsNullOrEmpty(LaunchArgs.Current.ScreenshotFolder);

        /// <summary>Keep the HUD - only the splash shot wants the world bare.</summary>
        public static bool ShowHud => Active && CurrentViewpoint != null && CurrentViewpoint.Contains("HUD");
        /// <summary>
        /// Outside screenshot mode both this and ShowHud are false, so normal play never hides
        /// overlays.
        /// </summary>
        public static bool HideOverlays => Active && !ShowHud;

        /// <summary>The viewpoint that's on screen right now, so scenery scripts can pick the scene that shot calls for.</summary>
        public static string CurrentViewpoint { get; private set; }

        /// <summary>Seconds since the current viewpoint was set up - scenery uses it to play a scene through a beat at a time.</summary>
        public static float ViewpointTime => Time.time - _viewpointSince;
        /// <summary>
        /// Static so scenery scripts can read ViewpointTime without a reference to this component.
        /// </summary>
        private static float _viewpointSince;

        private Transform _viewpoint;

        private IEnumerator Start()
        {
            string folder = LaunchArgs.Current.ScreenshotFolder;
            Directory.CreateDirectory(folder);
            // The run keeps stepping while the window is unfocused; otherwise an unattended run
            // can stall.
            Application.runInBackground = true;

            yield return new WaitForSeconds(4f);   // let scenery settle in

            // Sorted by name, so the shots come out in name order whatever the hierarchy. An empty
            // ScreenshotViews keeps every marker; otherwise it is a plain substring filter. With
            // no markers the loop is skipped and the game quits at once.
            var marks = FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Where(t => t.name.StartsWith("Viewpoint "))
                .Where(t => string.IsNullOrEmpty(LaunchArgs.Current.ScreenshotViews) || t.name.Contains(LaunchArgs.Current.ScreenshotViews))
                .OrderBy(t => t.name)
                .ToList();
            Debug.Log($"[Prinodex] Screenshot mode: {marks.Count} viewpoints.");

            foreach (Transform m in marks)
            {
                // Set before any wait, so LateUpdate holds the camera on this mark while the
                // terrain streams in.
                _viewpoint = m;
                CurrentViewpoint = m != null ? m.name : null;
                // ViewpointTime restarts from zero at every mark.
                _viewpointSince = Time.time;
                yield return new WaitForSeconds(1.5f);
                // Aerial shots watch the whole island, level of detail by level of detail, coarsest first -
                // so a coarse placeholder chunk can still be on its way when the refined one arrives.
                bool wholeView = LaunchArgs.Current.VarietyLab || LaunchArgs.Current.WorldLab || m.name.Contains("Aerial");
                // A hard cap: 180 s for whole-island views, 30 s otherwise. Chunks still pending
                // at the deadline are shot as they are.
                float until = Time.time + (wholeView ? 180f : 30f);
                while ((wholeView ? ChunkFocus.PendingChunks : ChunkFocus.PendingNear) > 0 && Time.time < until)
                    yield return null;
                yield return new WaitForSeconds(0.3f);
                if (m.name.Contains("Burst"))
                {
                    // A short run of frames, so the water's wave keeps moving between shots.
                    // A "Long" burst spans a whole second of film, so the rolling of the surf reads clearly.
                    bool longBurst = m.name.Contains("Long");
                    // Spacing example: a plain burst is 10 frames about 1/15 s apart (about 0.67 s
                    // of game time). A long burst is 20 frames 0.1 s apart. Each Capture also
                    // waits for the end of a frame, so the real gaps are a little longer.
                    for (int frame = 0; frame < (longBurst ? 20 : 10); frame++)
                    {
                        // "Viewpoint Cove Burst" frame 3 becomes "Viewpoint-Cove-Burst-03.png".
                        // Two digits keep the frames in name order.
                        string burstPath = Path.Combine(folder, $"{m.name.Replace(' ', '-')}-{frame:00}.png");
                        yield return Capture(burstPath);
                        yield return new WaitForSeconds(longBurst ? 0.1f : 1f / 15f);
                    }
                    yield return new WaitForSeconds(0.8f);
                    Debug.Log($"[Prinodex] Saved burst {m.name}");
                    // A burst marker gets no single still as well.
                    continue;
                }
                string path = Path.Combine(folder, m.name.Replace(' ', '-') + ".png");
                yield return Capture(path);
                yield return new WaitForSeconds(0.8f);
                Debug.Log($"[Prinodex] Saved {path}");
            }
            // Only reached in a built player, since Begin never starts this in the editor.
            Application.Quit();
        }

        /// <summary>
        /// A viewpoint either keeps the HUD, in which case it's the full screen, title and all,
        /// or goes through the camera's own render target so the picture matches what the camera
        /// sees and, in particular, its post-FX (which don't land in the screen buffer).
        /// </summary>
        private RenderTexture _target;

        /// <summary>
        /// With no main camera nothing is written and no error is raised; the log still reports the
        /// path as saved.
        /// </summary>
        private IEnumerator Capture(string path)
        {
            var cam = Camera.main;
            if (cam == null) yield break;
            Texture2D image;
            if (ShowHud)
            {
                // The camera may still be drawing into the render target from an earlier non-HUD
                // shot. Hand it back to the screen, then give the screen half a second before
                // grabbing it.
                if (cam.targetTexture != null)
                {
                    cam.targetTexture = null;
                    yield return new WaitForSeconds(0.5f);   // let the screen buffer catch up
                }
                // Read only once the frame has finished rendering, or the capture can be partial
                // or stale.
                yield return new WaitForEndOfFrame();
                image = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(path, image.EncodeToPNG());
                // Each grab makes a new texture; destroying it stops one texture leaking per shot.
                Destroy(image);
                yield break;
            }
            if (_target == null)
            {
                // At least 640x360, so a tiny or minimised window still gives a usable picture.
                // Created once and reused, so its size is fixed by the screen at the first non-HUD
                // shot.
                _target = new RenderTexture(Mathf.Max(640, Screen.width), Mathf.Max(360, Screen.height), 24, RenderTextureFormat.ARGB32)
                { name = "Screenshot Target" };
                _target.Create();
            }
            // The switch, and its half-second wait, happens only when the target actually changes.
            if (cam.targetTexture != _target)
            {
                cam.targetTexture = _target;
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForEndOfFrame();
            // ReadPixels reads from whatever RenderTexture is active, so point it at the target
            // and put the previous one back after.
            RenderTexture keep = RenderTexture.active;
            RenderTexture.active = _target;
            // RGB24 drops alpha, so the PNG is opaque.
            image = new Texture2D(_target.width, _target.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, _target.width, _target.height), 0, 0);
            image.Apply();
            RenderTexture.active = keep;
            File.WriteAllBytes(path, image.EncodeToPNG());
            Destroy(image);
        }

        // Scenery scripts (grading, bridge, rigs) run in Update and own the camera's transform -
        // so mirror the marker after them all, or the shot lands wherever the last brief walk left
        // the camera instead of on the mark. Late Update, because some rigs move in LateUpdate.
        private void LateUpdate()
        {
            // Nothing to mirror before the first mark is chosen, or without a main camera.
            if (_viewpoint == null || Camera.main == null) return;
            Camera.main.transform.SetPositionAndRotation(_viewpoint.position, _viewpoint.rotation);
        }
    }

    /// <summary>
    /// Settings, laid out the same way everywhere - one heading, four tabs (Controls / Keys / Display / Sound), rows
    /// you change with &lt; &gt; or by dragging, Back last. Shared by the main menu and the pause menu.
    /// </summary>
    public static class SettingsPanel
    {
        private enum Tab { Controls, Keys, Display, Sound }
        private static Tab _tab;
        private static Vector2 _keysScroll;
        private static System.Collections.Generic.List<Vector2Int> _resolutions;

        /// <summary>
        /// Not range-checked; 0 to 3 map to Controls, Keys, Display, Sound in that order.
        /// </summary>
        public static void LookReviewTab(int tab) => _tab = (Tab)tab;   // for the screenshot tools

        /// <summary>
        /// Draws the panel and handles its input in one call. Returns true only when Back is
        /// pressed.
        /// </summary>
        public static bool Draw(float left, float top)
        {
            float s = MenuStyle.S;
            MenuStyle.Shadowed(new Rect(left, top, 600 * s, 60 * s), "Settings", MenuStyle.Heading, 2f * s);
            MenuStyle.Fill(new Rect(left + 6 * s, top + 62 * s, 200 * s, 2 * s), new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.8f));

            float tx = left;
            // Tabs sit in enum order, 160*s apart.
            foreach (Tab t in Enum.GetValues(typeof(Tab)))
            {
                var r = new Rect(tx, top + 82 * s, 150 * s, 44 * s);
                string label = t == Tab.Display ? "Display" : t == Tab.Keys ? "Keys" : t == Tab.Controls ? "Controls" : "Sound";
                if (_tab == t)
                {
                    MenuStyle.Fill(new Rect(r.x + 6 * s, r.yMax - 4 * s, 120 * s, 2 * s), MenuStyle.Accent);
                    MenuStyle.Shadowed(new Rect(r.x + 6 * s, r.y, r.width, r.height), label, MenuStyle.Label, 1f * s, MenuStyle.Accent);
                }
                else if (MenuStyle.MenuButton(r, label, style: MenuStyle.Label)) _tab = t;
                tx += 160 * s;
            }

            float y = top + 150 * s;
            bool changed = false;
            // Each row helper advances y by one 54*s row and raises changed, so rows can be
            // reordered freely.
            float SliderRow(string name, float value, float min, float max, string shown)
            {
                MenuStyle.Shadowed(new Rect(left + 6 * s, y, 280 * s, 44 * s), name, MenuStyle.Label, 1f * s);
                float v = MenuStyle.Slider(new Rect(left + 290 * s, y, 230 * s, 44 * s), value, min, max);
                MenuStyle.Shadowed(new Rect(left + 532 * s, y, 90 * s, 44 * s), shown, MenuStyle.Label, 1f * s);
                y += 54 * s;
                // A tolerant comparison, so float noise in an untouched slider doesn't count as a
                // change.
                if (!Mathf.Approximately(v, value)) changed = true;
                return v;
            }
            bool ToggleRow(string name, bool value)
            {
                MenuStyle.Shadowed(new Rect(left + 6 * s, y, 280 * s, 44 * s), name, MenuStyle.Label, 1f * s);
                bool v = MenuStyle.Toggle(new Rect(left + 290 * s, y, 300 * s, 44 * s), value);
                y += 54 * s;
                if (v != value) changed = true;
                return v;
            }
            int StepRow(string name, string value)
            {
                MenuStyle.Shadowed(new Rect(left + 6 * s, y, 280 * s, 44 * s), name, MenuStyle.Label, 1f * s);
                int step = MenuStyle.Stepper(new Rect(left + 290 * s, y, 300 * s, 44 * s), value);
                y += 54 * s;
                return step;
            }

            switch (_tab)
            {
                case Tab.Controls: {
                    GameSettings.MouseSensitivity = SliderRow("Mouse sensitivity", GameSettings.MouseSensitivity, 0.25f, 3f, $"{GameSettings.MouseSensitivity:F2}x");
                    GameSettings.InvertY = ToggleRow("Invert mouse up and down", GameSettings.InvertY);
                    // Rounded to whole degrees, so the setting only ever holds integers from 55 to
                    // 90.
                    GameSettings.FieldOfView = Mathf.Round(SliderRow("Field of view", GameSettings.FieldOfView, 55, 90, $"{GameSettings.FieldOfView:F0}°"));
                }  break;
                case Tab.Keys: y = DrawKeys(left, y, s); break;
                case Tab.Display: {
                    int q = StepRow("Graphics quality", GraphicsQuality.Presets[GameSettings.Quality].Name);
                    // Clamped at both ends, so stepping past the first or last preset stays put
                    // rather than wrapping.
                    if (q != 0) { GameSettings.Quality = Mathf.Clamp(GameSettings.Quality + q, 0, GraphicsQuality.Presets.Length - 1); changed = true; }
                    // Any nonzero step flips the mode, whichever way it was pressed.
                    if (StepRow("Window mode", GameSettings.Fullscreen ? "Fullscreen" : "Windowed") != 0) { GameSettings.Fullscreen = !GameSettings.Fullscreen; changed = true; }
                    // Only the sizes this monitor actually offers (plus the one already chosen).
                    var sizes = Resolutions();
                    // A size missing from the list gives -1, which falls back to the first and
                    // smallest entry.
                    int at = Mathf.Max(0, sizes.FindIndex(r => r.x == GameSettings.Width && r.y == GameSettings.Height));
                    int step = StepRow("Resolution", $"{sizes[at].x} x {sizes[at].y}");
                    if (step != 0) { Vector2Int r = sizes[Mathf.Clamp(at + step, 0, sizes.Count - 1)]; GameSettings.Width = r.x; GameSettings.Height = r.y; changed = true; }
                    GameSettings.VSync = ToggleRow("VSync", GameSettings.VSync);
                    GameSettings.ShowNetStats = ToggleRow("Network stats (F3)", GameSettings.ShowNetStats);
                }  break;
                case Tab.Sound: {
                    GameSettings.MasterVolume = SliderRow("Master volume", GameSettings.MasterVolume, 0f, 1f, $"{GameSettings.MasterVolume * 100:F0}%");
                    GameSettings.EffectsVolume = SliderRow("Effects", GameSettings.EffectsVolume, 0f, 1f, $"{GameSettings.EffectsVolume * 100:F0}%");
                    GameSettings.AmbienceVolume = SliderRow("Ambience", GameSettings.AmbienceVolume, 0f, 1f, $"{GameSettings.AmbienceVolume * 100:F0}%");
                    GameSettings.MusicVolume = SliderRow("Music", GameSettings.MusicVolume, 0f, 1f, $"{GameSettings.MusicVolume * 100:F0}%");
                }  break;
            }

            // Saved and applied only on a frame where something changed, not every repaint.
            if (changed) { GameSettings.Save(); GameSettings.Apply(); }
            y += 20 * s;
            return MenuStyle.MenuButton(new Rect(left, y, 600 * s, 56 * s), "Back");
        }

        /// <summary>
        /// Every binding, listed by what it does. One click, then the next key or mouse button
        /// pressed becomes the binding (Esc backs out).
        /// </summary>
        private static float DrawKeys(float left, float y, float s)
        {
            // Polled before drawing, so a key captured this frame already shows in its slot.
            Controls.PollListen();
            float row = 40 * s;
            // One row per group heading plus one per binding; this sizes the scrollable content.
            int rows = Controls.Listed.Sum(g => g.Line.Length + 1);
            // Fills down to 170*s above the bottom of the screen, but is never less than 160*s
            // tall.
            float height = Mathf.Max(160 * s, Screen.height - y - 170 * s);
            var viewport = new Rect(left, y, 640 * s, height);
            MenuStyle.Fill(viewport, new Color(0, 0, 0, 0.18f));
            _keysScroll = GUI.BeginScrollView(viewport, _keysScroll, new Rect(0, 0, 610 * s, rows * row + 10 * s), false, true, GUIStyle.none, GUI.skin.verticalScrollbar);
            float r = 4 * s;
            foreach (var (group, lines) in Controls.Listed)
            {
                MenuStyle.Shadowed(new Rect(10 * s, r, 400 * s, row), group, new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleLeft }, 1f * s, MenuStyle.Accent);
                r += row;
                foreach (var (a, label) in lines)
                {
                    MenuStyle.Shadowed(new Rect(18 * s, r, 330 * s, row), label, new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleLeft }, 1f * s);
                    var slot = new Rect(360 * s, r + 4 * s, 230 * s, row - 8 * s);
                    bool waiting = Controls.Listening == a;
                    bool hovered = slot.Contains(Event.current.mousePosition);
                    MenuStyle.Fill(slot, new Color(1, 1, 1, waiting ? 0.22f : hovered ? 0.12f : 0.06f));
                    var centred = new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleCenter };
                    MenuStyle.Shadowed(slot, waiting ? "press a key…" : Controls.Name(a), centred, 1f * s, waiting ? MenuStyle.Accent : MenuStyle.Warm);
                    // A click starts listening only when no other binding is already waiting for a
                    // key.
                    if (GUI.Button(slot, GUIContent.none, GUIStyle.none) && Controls.Listening == null) Controls.Listen(a);
                    r += row;
                }
            }
            GUI.EndScrollView();
            y += height + 10 * s;
            var hint = new Rect(left + 6 * s, y, 420 * s, 30 * s);
            MenuStyle.Shadowed(hint, Controls.Listening.HasValue ? "Press the new key or mouse button (Esc cancels)" : "Click a key to change it", MenuStyle.Small, 1f * s, new Color(1, 1, 1, 0.55f));
            if (MenuStyle.MenuButton(new Rect(left + 420 * s, y - 6 * s, 220 * s, 40 * s), "Reset keys", !Controls.IsDefault, MenuStyle.Small)) Controls.ResetAll();
            return y + 40 * s;
        }

        /// <summary>The resolutions this monitor offers - one per size, reasonably big - plus the one already chosen.</summary>
        private static System.Collections.Generic.List<Vector2Int> Resolutions() =>
            _resolutions ??= Screen.resolutions
                .Select(r => new Vector2Int(r.width, r.height))
                .Where(r => r.x >= 1024 && r.y >= 576)
                .Append(new Vector2Int(GameSettings.Width, GameSettings.Height))
                .Append(new Vector2Int(Screen.width, Screen.height))
                .Where(r => r.x > 0 && r.y > 0)
                .Distinct()
                .OrderBy(r => r.x * r.y)
                .ToList();
    }
}
