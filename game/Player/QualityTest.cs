using System.Collections;
using System.IO;
using System.Linq;
using FishNet.Object;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// The picture-quality test, in a running game: each quality level in turn, with a
    /// line in the log for its frame time and for what the renderer says it is doing,
    /// checked against the level, and a picture of each.
    ///   -qualityTest:D:/tmp/quality
    /// </summary>
    public sealed class QualityTest : MonoBehaviour
    {
        int _failed;

        void Report(string what, bool pass)
        {
            if (!pass) _failed++;
            Debug.Log($"[Prinodex] QUALITY {(pass ? "PASS" : "FAIL")} {what}");
        }

        IEnumerator Start()
        {
            string folder = LaunchArgs.Current.QualityTest;
            if (folder == null) yield break;
            // Keeps the test running when the window loses focus.
            Directory.CreateDirectory(folder);
            Application.runInBackground = true;

            // Waits until this peer owns an admin panel, but gives up after 90 seconds and carries
            // on.
            float until = Time.time + 90f;
            while (AdminPanel.All.All(p => !p.IsOwner) && Time.time < until) yield return null;
            yield return new WaitForSeconds(20f); // the world warms up first

            var camera = Camera.main;
            if (camera == null) { Report("no camera in the world", false); Application.Quit(1); yield break; }
            // Without vSync the frame time is not held to the display rate.
            QualitySettings.vSyncCount = 0;

            // How long a frame takes on each level.
            var times = new float[GraphicsQuality.Presets.Length];
            for (int i = 0; i < times.Length; i++)
            {
                var preset = GraphicsQuality.Presets[i];
                GraphicsQuality.Apply(i);
                // Three seconds let the new level settle before timing starts.
                yield return new WaitForSecondsRealtime(3f);
                int from = Time.frameCount; float start = Time.realtimeSinceStartup;
                yield return new WaitForSecondsRealtime(6f);
                // Mean frame time in milliseconds, e.g. 6 s over 360 frames gives 16.7 ms.
                times[i] = (Time.realtimeSinceStartup - start) / (Time.frameCount - from) * 1000f;
                // The picture scale may be off by up to 2 percentage points; every other setting
                // must match the preset exactly.
                var (scale, shadows, cascades, occlusion, sunShadow) = GraphicsQuality.InEffect(camera);
                Report($"{preset.Name}: {times[i]:F1} ms a frame; picture {scale * 100:F0}%, shadows {shadows:F0} m in {cascades} cascades of {sunShadow}, "
                    + $"ambient occlusion {(occlusion ? "on" : "off")}, textures down {QualitySettings.globalTextureMipmapLimit}",
                    Mathf.Abs(scale * 100 - preset.Scale) < 2f && Mathf.Approximately(shadows, preset.ShadowDistance)
                        && cascades == preset.Cascades && sunShadow == preset.SunShadow && occlusion == preset.AmbientOcclusion
                        && QualitySettings.globalTextureMipmapLimit == preset.TextureDrop);
                yield return Picture(camera, Path.Combine(folder, $"quality-{i}-{preset.Name}.png"));
            }
            // The first preset is taken as Low and the last as Ultra.
            Report($"Low is quicker than Ultra ({times[0]:F1} ms against {times[times.Length - 1]:F1} ms)",
                times[0] < times[times.Length - 1]);
            Debug.Log($"[Prinodex] QUALITY done, {_failed} failed.");
            // Exit code 1 if any check failed.
            Application.Quit(_failed == 0 ? 0 : 1);
        }

        /// <summary>Draws the view onto a target of its own, whose pixels can be read,
        /// and saves them as a PNG.</summary>
        static IEnumerator Picture(Camera camera, string path)
        {
            // At least 640 by 360, even on a smaller screen.
            var target = new RenderTexture(Mathf.Max(640, Screen.width), Mathf.Max(360, Screen.height), 24);
            target.Create();
            camera.targetTexture = target;
            yield return new WaitForSecondsRealtime(1f);
            // The camera needs a second and then the end of a frame to draw into the target before
            // the pixels are read.
            yield return new WaitForEndOfFrame();
            var previous = RenderTexture.active;
            RenderTexture.active = target;
            var image = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
            image.Apply();
            RenderTexture.active = previous;
            File.WriteAllBytes(path, image.EncodeToPNG());
            Destroy(image);
            camera.targetTexture = null;
            target.Release();
            Destroy(target);
        }
    }
}
