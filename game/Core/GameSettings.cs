/*
 * Holds the options-menu values in static properties. It reads them from PlayerPrefs once, writes
 * them all back on Save, and pushes them into audio volume, vsync, the graphics preset and the
 * screen mode. Until Load runs, the properties hold their initializers rather than saved values.
 * Load applies everything except the resolution, which only Apply changes. Save and Apply are
 * separate, so a menu can apply without writing or write without re-applying.
 */
using UnityEngine;

namespace Prinodex.Core
{
    /// Settings from the options menu, persisted with PlayerPrefs.
    public static class GameSettings
    {
        /// Preferences live under this prefix.
        private const string Prefix = "prinodex.";

        /// <summary>
        /// These initializers match Load's fallbacks, so before Load or on a first run they read
        /// the same. Width and Height instead start at 0 and only get the real screen size from
        /// Load.
        /// </summary>
        public static float MouseSensitivity { get; set; } = 1f;
        public static float FieldOfView { get; set; } = 65f;
        public static bool VSync { get; set; } = true;
        /// index into GraphicsQuality.Presets
        public static int Quality { get; set; } = 2;
        public static bool ShowNetStats { get; set; } = true;
        public static float MasterVolume { get; set; } = 1f;
        public static float EffectsVolume { get; set; } = 1f;
        public static float AmbienceVolume { get; set; } = 0.8f;
        public static float MusicVolume { get; set; } = 0.6f;

        public static bool InvertY { get; set; }
        public static bool Fullscreen { get; set; }
        public static int Width { get; set; }
        public static int Height { get; set; }

        private static bool _loaded;

        /// <summary>
        /// Runs once per process because the flag is set before reading, so later calls return at
        /// once even if values changed in memory. Booleans are stored as ints and read true only
        /// for exactly 1. Quality falls back to the card-based recommendation, not to the
        /// property's 2.
        /// </summary>
        public static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            MouseSensitivity = PlayerPrefs.GetFloat(Prefix + "mouse", 1f);
            InvertY = PlayerPrefs.GetInt(Prefix + "invertY", 0) == 1;
            FieldOfView = PlayerPrefs.GetFloat(Prefix + "fov", 65f);
            Fullscreen = PlayerPrefs.GetInt(Prefix + "fullscreen", Screen.fullScreen ? 1 : 0) == 1;
            // Falling back to the current screen size means a first run asks Apply for no
            // resolution change.
            Width = PlayerPrefs.GetInt(Prefix + "width", Screen.width);
            Height = PlayerPrefs.GetInt(Prefix + "height", Screen.height);
            VSync = PlayerPrefs.GetInt(Prefix + "vsync", 1) == 1;
            Quality = PlayerPrefs.GetInt(Prefix + "quality", GraphicsQuality.Recommended());
            ShowNetStats = PlayerPrefs.GetInt(Prefix + "netStats", 1) == 1;
            MasterVolume = PlayerPrefs.GetFloat(Prefix + "volume", 1f);
            EffectsVolume = PlayerPrefs.GetFloat(Prefix + "effects", 1f);
            AmbienceVolume = PlayerPrefs.GetFloat(Prefix + "ambience", 0.8f);
            MusicVolume = PlayerPrefs.GetFloat(Prefix + "music", 0.6f);
            AudioListener.volume = MasterVolume;
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            GraphicsQuality.Apply(Quality);
        }

        /// <summary>
        /// PlayerPrefs.Save flushes the values to disk; without it they are written only when Unity
        /// saves prefs on its own, such as on quitting.
        /// </summary>
        public static void Save()
        {
            PlayerPrefs.SetFloat(Prefix + "mouse", MouseSensitivity);
            PlayerPrefs.SetInt(Prefix + "invertY", InvertY ? 1 : 0);
            PlayerPrefs.SetFloat(Prefix + "fov", FieldOfView);
            PlayerPrefs.SetInt(Prefix + "fullscreen", Fullscreen ? 1 : 0);
            PlayerPrefs.SetInt(Prefix + "width", Width);
            PlayerPrefs.SetInt(Prefix + "height", Height);
            PlayerPrefs.SetInt(Prefix + "vsync", VSync ? 1 : 0);
            PlayerPrefs.SetInt(Prefix + "quality", Quality);
            PlayerPrefs.SetInt(Prefix + "netStats", ShowNetStats ? 1 : 0);
            // MasterVolume is kept under the key "volume" and ShowNetStats under "netStats", so
            // changing a key loses values saved under it.
            PlayerPrefs.SetFloat(Prefix + "volume", MasterVolume);
            PlayerPrefs.SetFloat(Prefix + "effects", EffectsVolume);
            PlayerPrefs.SetFloat(Prefix + "ambience", AmbienceVolume);
            PlayerPrefs.SetFloat(Prefix + "music", MusicVolume);
            PlayerPrefs.Save();
        }

        public static void Apply()
        {
            AudioListener.volume = MasterVolume;
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            GraphicsQuality.Apply(Quality);
            var mode = Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            // The screen changes only for positive sizes that differ from what is in effect. For
            // example, Width 1920, Height 1080 and Fullscreen true with that mode already active
            // leave the screen alone. Fullscreen maps to a borderless window, not exclusive mode.
            if (Width > 0 && Height > 0 &&
                (Screen.width != Width || Screen.height != Height || Screen.fullScreenMode != mode))
            {
                Screen.SetResolution(Width, Height, mode);
            }
        }
    }
}
