// Stand-in for Unity's engine (UnityEngine): PlayerPrefs, kept in PlayerPrefs.json under persistentDataPath
// (read on first use, written by Save() and when the player quits).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public partial class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> Ints = new Dictionary<string, int>();
            public Dictionary<string, float> Floats = new Dictionary<string, float>();
            public Dictionary<string, string> Strings = new Dictionary<string, string>();
        }

        static Store s_store;
        static bool s_dirty;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Store Data
        {
            get
            {
                if (s_store != null) return s_store;
                try { s_store = File.Exists(FilePath) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(FilePath)) : null; }
                catch (IOException) { }
                catch (JsonException) { }
                return s_store ??= new Store();
            }
        }

        public static void SetInt(string key, int value) { Remove(key); Data.Ints[key] = value; s_dirty = true; }
        public static void SetFloat(string key, float value) { Remove(key); Data.Floats[key] = value; s_dirty = true; }
        public static void SetString(string key, string value) { Remove(key); Data.Strings[key] = value ?? ""; s_dirty = true; }
        public static int GetInt(string key, int defaultValue = 0) => Data.Ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Data.Floats.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Data.Strings.TryGetValue(key, out var v) ? v : defaultValue;

        public static void Save()
        {
            if (s_store == null || !s_dirty) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(s_store, Formatting.Indented));
            s_dirty = false;
        }

        static void Remove(string key)
        {
            Data.Ints.Remove(key);
            Data.Floats.Remove(key);
            Data.Strings.Remove(key);
        }

        // The stand-in player forgets what it read (tests point persistentDataPath elsewhere).
        internal static void Forget() { s_store = null; s_dirty = false; }
    }
}
