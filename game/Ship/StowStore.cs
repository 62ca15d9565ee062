using System.Collections.Generic;
using System.IO;
using Prinodex.Core;
using Prinodex.Net;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>
    /// Ships laid up ashore: the server keeps each owner's stowed blueprints in one JSON
    /// file in the world folder.
    /// </summary>
    public sealed class StowStore
    {
        [System.Serializable] public sealed class Entry
        {
            public string Owner;       // CharacterService key
            public string Name;        // blueprint name, for logs
            public string Blueprint;   // ShipBlueprint JSON
            public string StowedAt;    // UTC round-trip date
            public int MooredTo;       // mooring to restore into; 0 = none
            public Vector3 Position;   // where it rests
            public Quaternion Rotation;
            public int OwnedByCrew;    // ownership at stow time
            public string OwnedByTag;
            public string OwnedByName;
        }

        [System.Serializable] private sealed class FileData { public List<Entry> Ships = new List<Entry>(); }

        private readonly string _path;
        private static StowStore _server;
        private FileData _data = new FileData();

        public StowStore(string path)
        {
            _path = path;
            Load();
        }

        /// <summary>The server's store, in the world folder. On a dedicated server an older
        /// copy in the persistent data folder is copied over once.</summary>
        public static StowStore Server
        {
            get
            {
                // Made once, on first use, and reused after that.
                if (_server != null) return _server;
                string world = Path.Combine(CharacterService.DataFolder(), "stowed-ships.json");
                string legacy = Path.Combine(Application.persistentDataPath, "stowed-ships.json");
                // The old copy is taken only while no world file exists, so this happens at most
                // once. The editor and test runs never take it.
                if (LaunchArgs.Current.Mode == LaunchMode.Server && !Application.isEditor
                    && !LaunchArgs.Current.IsTest && !File.Exists(world) && File.Exists(legacy))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(world));
                    File.Copy(legacy, world);
                }
                return _server = new StowStore(world);
            }
        }

        public IReadOnlyList<Entry> Ships => _data.Ships;

        public void Add(string owner, ShipBlueprint blueprint, int mooredTo = 0,
            Vector3 position = default, Quaternion rotation = default, ShipOwnership owned = default)
        {
            _data.Ships.Add(new Entry
            {
                OwnedByCrew = owned.Crew, OwnedByTag = owned.Tag, OwnedByName = owned.Name,
                Owner = owner, Name = blueprint.Name, Blueprint = blueprint.ToJson(),
                StowedAt = System.DateTime.UtcNow.ToString("o"), MooredTo = mooredTo,
                Position = position, Rotation = rotation,
            });
            // Every change is written to disk at once.
            Save();
        }

        /// <summary>Replace the whole list of stowed ships and save.</summary>
        public void Replace(List<Entry> ships)
        {
            // The given list becomes the store's own list and is not copied.
            _data.Ships = ships;
            Save();
        }

        /// <summary>Move every ship into another store, emptying this one. Returns how many.</summary>
        public int MoveAllTo(StowStore other)
        {
            int count = _data.Ships.Count;
            if (count == 0) return 0;
            // The other store is saved before this one is emptied. A stop in between leaves the
            // ships in both files rather than in neither.
            other._data.Ships.AddRange(_data.Ships);
            other.Save();
            _data.Ships = new List<Entry>();
            Save();
            return count;
        }

        /// <summary>A character's ships, in stowed order; removes them from the store.</summary>
        public List<Entry> TakeFor(string owner)
        {
            var taken = new List<Entry>();
            // Walking backwards keeps RemoveAt from shifting entries not yet visited. Inserting at
            // the front restores stowed order.
            for (int i = _data.Ships.Count - 1; i >= 0; i--)
            {
                if (_data.Ships[i].Owner != owner) continue;
                taken.Insert(0, _data.Ships[i]);
                _data.Ships.RemoveAt(i);
            }
            // Nothing is written when the owner has no ships.
            if (taken.Count > 0) Save();
            return taken;
        }

        /// <summary>Drop a deleted character's ships for good. Returns how many.</summary>
        public int DropFor(string owner)
        {
            int removed = _data.Ships.RemoveAll(e => e.Owner == owner);
            if (removed > 0) Save();
            return removed;
        }

        private void Load()
        {
            try
            {
                // A missing file means an empty store. A null parse result also falls back to an
                // empty one.
                if (File.Exists(_path))
                    _data = JsonUtility.FromJson<FileData>(File.ReadAllText(_path)) ?? new FileData();
            }
            catch (System.Exception e)
            {
                // The unreadable file is copied aside before the next Save overwrites it. The UTC
                // stamp keeps each copy separate.
                string kept = _path + "." + System.DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".unreadable";
                try { File.Copy(_path, kept, true); }
                catch (System.Exception ce) { kept = $"nowhere ({ce.Message})"; }
                Debug.LogWarning($"[Prinodex] Stowed ships: couldn't read {_path} ({e.Message}); kept a copy at {kept}; starting empty.");
                _data = new FileData();
            }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // Writing to a temporary file first means a failed write leaves the previous file
                // untouched.
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(_data, true));
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
            }
            catch (System.Exception e)
            {
                // Failures are logged, not thrown. The list in memory keeps its changes even when
                // the disk copy does not.
                Debug.LogError($"[Prinodex] Stowed ships: couldn't write {_path}: {e.Message}");
            }
        }
    }
}
