using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Prinodex.Core
{
    /// <summary>
    /// A room tool which has been used, still somewhere, with what it has been
    /// given. Write-to-finish. The fuel it still burns stays where it was,
    /// because it's burning.
    /// </summary>
    [System.Serializable]
    public sealed class SavedMachineItem
    {
        public string Key;

        /// Being made. Set when it starts, and it stays set until it's done,
        /// so a crash halfway round the rotation does the whole rotation again
        /// at the next quay, and not a part of it.
        public bool Done;
        public string Item;
        public int Amount;

        /// Beside its stand, so it doesn't come home to wherever it was left.
        public Vector3 Position;
    }

    /// <summary>
    /// Every thing somebody has made and left and hasn't touched since, and every
    /// candle on a table: plain data, written to one file at the quit, and read
    /// back once at the next one. Nothing that isn't in it wasn't worth keeping, which is
    /// what the deal is.
    ///
    /// It has to be on disk before the editor asks the compiler for the assemblies:
    /// the world's own building waits out the scripts reloading, and at that second
    /// the open scene is already gone from memory.
    /// </summary>
    public sealed class WorldStore
    {
        [System.Serializable]
        public sealed class Placed
        {
            public int Id;
            public string Item;
            public Vector3 Position;
            public float Yaw;

            /// Whoever owns it, so it stays theirs at the next sign-in.
            public string Owner;
            /// And which of them, where there's more than one.
            public int Character;

            /// What a room tool is, where there's more than one of it.
            public string MachineKey;

            /// Stood by. Saved so that it doesn't answer as someone else's the
            /// next time there's a server.
            public int Crew;

            public List<SavedStack> Stacks = new();
        }

        /// <summary>Left where it was dropped: calm in the air, asleep on the
        /// water. GoneAt is where its timer is counting from, in ticks, set to
        /// give the whole span back when `never_despawn` is switched off.</summary>
        [System.Serializable]
        public sealed class Pack
        {
            public Vector3 Position;
            public float Yaw;
            public string GoneAt;
            public List<SavedStack> Stacks = new();
        }

        /// <summary>A campfire still burning, with what it's left to burn.</summary>
        [System.Serializable]
        public sealed class Fire
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public float SecondsLeft;
            public string MachineKey;
        }

        /// <summary>A post or a slipway that has been put down, and whose it is.</summary>
        [System.Serializable]
        public sealed class Mooring
        {
            public int Id;
            public bool Slipway;
            public bool Large;
            public Vector3 Position;
            public Quaternion Rotation;
            public string Owner;
            public int Character;
            public string Working;
        }

        [System.Serializable]
        sealed class FileData
        {
            /// <summary>
            /// Ids start at 1.
            /// </summary>
            public int NextId = 1;
            public List<Placed> Things = new();
            public List<SavedMachineItem> Machines = new();
            public List<Pack> Packs = new();
            public List<Fire> Fires = new();
            public List<Mooring> Moorings = new();
        }

        readonly string _path;
        FileData _data = new FileData();

        public WorldStore(string path)
        {
            _path = path;
            Load();
        }

        public IReadOnlyList<Placed> Things => _data.Things;
        public List<SavedMachineItem> Machines => _data.Machines;
        public IReadOnlyList<Pack> Packs => _data.Packs;
        public IReadOnlyList<Fire> Fires => _data.Fires;
        public IReadOnlyList<Mooring> Moorings => _data.Moorings;

        /// <summary>
        /// Returns the current value and then increments it. A fresh store hands out 1, then 2.
        /// </summary>
        public int NextId() => _data.NextId++;

        public void Save(List<Placed> things, List<SavedMachineItem> machines = null, List<Pack> packs = null,
            List<Fire> fires = null, List<Mooring> moorings = null)
        {
            // Things is always replaced, so pass the whole list. The other lists are kept as they
            // were when passed null.
            _data.Things = things;
            if (machines != null) _data.Machines = machines;
            if (packs != null) _data.Packs = packs;
            if (fires != null) _data.Fires = fires;
            if (moorings != null) _data.Moorings = moorings;
            // NextId only ever grows, and it clears every saved Id. If things hold ids 3 and 7 and
            // NextId is 5, it becomes 8. Machines, packs and fires carry no Id and don't count.
            foreach (var placed in things) _data.NextId = System.Math.Max(_data.NextId, placed.Id + 1);
            foreach (var mooring in _data.Moorings) _data.NextId = System.Math.Max(_data.NextId, mooring.Id + 1);

            var directory = System.IO.Path.GetDirectoryName(_path);
            // A bare file name has no directory part, and the file then goes in the working
            // directory.
            if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);

            /// Whole or not at all, and the last good copy kept as well: a
            /// half-written store would say nobody had ever built anything.
            var incoming = _path + ".new";
            // The new text goes to a side file first. Replace then swaps it in and keeps the
            // previous store as .bak, and Move covers the very first save.
            System.IO.File.WriteAllText(incoming, JsonUtility.ToJson(_data, true));
            if (System.IO.File.Exists(_path)) System.IO.File.Replace(incoming, _path, _path + ".bak");
            else System.IO.File.Move(incoming, _path);
        }

        void Load()
        {
            try
            {
                if (System.IO.File.Exists(_path))
                {
                    // A read that yields no object starts a blank store rather than a null one.
                    _data = JsonUtility.FromJson<FileData>(System.IO.File.ReadAllText(_path)) ?? new FileData();
                }
            }
            catch (System.Exception exception)
            {
                /// What is left of it isn't thrown away: it's moved, and still there.
                var damaged = _path + ".damaged-" + System.DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                Debug.LogError($"[Prinodex] World: can't read {_path} ({exception.Message}); moved it to {damaged} and started empty.");
                // If the move itself fails, the error is swallowed and loading still goes on
                // empty. The next Save then turns the unreadable file into the .bak.
                try { System.IO.File.Move(_path, damaged); } catch (System.Exception) { }
                _data = new FileData();
            }

            // Any list missing from the file is filled in, so callers never meet a null list.
            _data.Things ??= new List<Placed>();
            _data.Machines ??= new List<SavedMachineItem>();
            _data.Packs ??= new List<Pack>();
            _data.Fires ??= new List<Fire>();
            _data.Moorings ??= new List<Mooring>();
            // The same goes for each entry's stacks, which the code iterates without checking.
            foreach (var placed in _data.Things) placed.Stacks ??= new List<SavedStack>();
            foreach (var pack in _data.Packs) pack.Stacks ??= new List<SavedStack>();
        }
    }
}
