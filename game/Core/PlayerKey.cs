using System;
using UnityEngine;

namespace Prinodex.Core
{
    /// <summary>This machine's player key: what ties its characters together on a server.
    /// A launch argument can supply one; otherwise it is minted once and kept in the
    /// profile's prefs.</summary>
    public static class PlayerKey
    {
        const string PrefsKey = "Prinodex.PlayerKey";

        public static string Local()
        {
            var launch = LaunchArgs.Current.PlayerKey;
            // A key given at launch is used as it is and never stored.
            if (!string.IsNullOrEmpty(launch)) return launch;
            var key = PlayerPrefs.GetString(PrefsKey, "");
            // A missing or short key is replaced by two GUIDs in hex, 64 characters in all.
            if (key.Length < 16)
            {
                key = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                PlayerPrefs.SetString(PrefsKey, key);
                PlayerPrefs.Save();
            }
            return key;
        }
    }
}
