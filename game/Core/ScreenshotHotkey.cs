using System;
using System.IO;
using UnityEngine;

namespace Prinodex.Core
{
    /// <summary>F5 in play: saves what is on screen to a PNG beside the player's data, and says where.</summary>
    public static class ScreenshotHotkey
    {
        /// <summary>
        /// Creates the folder on each call, so a folder deleted mid-session comes back.
        /// </summary>
        public static void TakeShot()
        {
            string folder = Path.Combine(Application.persistentDataPath, "Screenshots");
            Directory.CreateDirectory(folder);
            // Named to the second, so two shots taken within the same second share one path.
            string path = Path.Combine(folder, $"prinodex-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            ScreenCapture.CaptureScreenshot(path);
            Debug.Log($"[Prinodex] Screenshot saved to {path}");
        }
    }
}
