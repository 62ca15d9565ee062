using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Prinodex.Core
{
    /// <summary>What the server keeps of one stack when its owner isn't online: the item, how
    /// many, where the stack was when they last saved, and what of it was worn.</summary>
    [Serializable]
    public sealed class SavedStack
    {
        public string Item;
        public int Amount;
        public int X;
        public int Y;
        public int Worn;
        public bool Turned;
    }

    [Serializable]
    public sealed class SavedPet
    {
        public string Species;
        public float Health;
    }

    [Serializable]
    public sealed class SavedSkill
    {
        public string Skill;
        public int Practice;
    }

    [Serializable]
    public sealed class SavedKnowledge
    {
        public string Tree;
        public int Points;
    }

    /// <summary>One buff still in force when a character saved: which one at what level, with
    /// how much of its life left.</summary>
    [Serializable]
    public sealed class SavedBuff
    {
        public string Buff;
        public int Level;
        public float SecondsLeft;
    }

    /// <summary>One batch in the queue: what's made, how many are left.</summary>
    [Serializable]
    public sealed class SavedOrder
    {
        public string Recipe;
        public int Count;
    }

    /// <summary>Everything a character carries that isn't their name or appearance: position,
    /// survival state, items, pets, skills, buffs, crafting and chart. Items are kept by name
    /// rather than by number.</summary>
    [Serializable]
    public sealed class CharacterState
    {
        /// <summary>
        /// False for a state that has never been saved; SaveState sets it.
        /// </summary>
        public bool Saved;
        public Vector3 Position;
        public float Yaw;
        /// <summary>
        /// A new character starts at full health and full hunger.
        /// </summary>
        public float Health = 100f;
        public float Hunger = 100f;
        public bool Dead;
        public List<SavedStack> Stacks = new List<SavedStack>();
        public List<string> Hotbar = new List<string>();
        public List<SavedPet> Pets = new List<SavedPet>();
        public List<string> Known = new List<string>();
        public List<SavedSkill> Skills = new List<SavedSkill>();
        public List<SavedKnowledge> Knowledge = new List<SavedKnowledge>();
        public List<SavedBuff> Buffs = new List<SavedBuff>();
        public string Making = "";
        public float MakingLeft;
        public List<SavedStack> Taken = new List<SavedStack>();
        public List<SavedOrder> Queue = new List<SavedOrder>();
        public int Version;
        public string SavedAt;
        public CharacterChart Chart = new CharacterChart();

        public const int CurrentVersion = 3;

        public const int PlannedWorldVersion = 3;
    }

    [Serializable]
    public sealed class CharacterRecord
    {
        public int Id;
        public string Owner;
        public string Name;
        public string Look;
        public string Created;
        public CharacterState State = new CharacterState();
        /// <summary>
        /// If the look doesn't decode, this returns the default look with Version 0, so IsSet is
        /// false. The record's name always replaces any name in the encoded look.
        /// </summary>
        public CharacterLook DecodedLook()
        {
            CharacterLook.TryDecode(Look, out var look);
            look.Name = Name;
            return look;
        }
    }

    /// <summary>Up to three characters per player on a server, each with its own look and
    /// name. Keyed on a hash of the player key rather than the key itself, so the file
    /// holds nothing that could stand in for the key.</summary>
    public sealed class CharacterStore
    {
        public const int MaxPerPlayer = 3;
        readonly string _path;
        /// <summary>
        /// This nested File type hides System.IO.File inside this class, which is why file calls
        /// here spell out System.IO.File.
        /// </summary>
        File _file = new File();

        public CharacterStore(string path)
        {
            _path = path;
            Load();
        }

        public int Count => _file.Characters.Count;

        /// <summary>
        /// Lowercase hex of SHA-256, always 64 characters. A null key hashes the same as an empty
        /// one.
        /// </summary>
        public static string OwnerOf(string key)
        {
            using var sha = SHA256.Create();
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? "")).Select(b => b.ToString("x2")));
        }

        public IReadOnlyList<CharacterRecord> For(string owner) =>
            _file.Characters.Where(c => c.Owner == owner).OrderBy(c => c.Id).ToList();

        public CharacterRecord Get(string owner, int id) =>
            _file.Characters.FirstOrDefault(c => c.Owner == owner && c.Id == id);

        /// <summary>
        /// Checks run in this order: name rules, the per-player limit, then the name's key across
        /// every owner on the server. So "Ann-Marie" and "annmarie" can't both exist.
        /// </summary>
        public CharacterRecord Create(string owner, string name, CharacterLook look, out string error)
        {
            name = NameRules.Tidy(name);
            error = NameRules.Check(name);
            if (error != null) return null;
            if (For(owner).Count >= MaxPerPlayer)
            {
                error = $"You already have {MaxPerPlayer} characters on this server.";
                return null;
            }
            var key = NameRules.Key(name);
            if (_file.Characters.Any(c => NameRules.Key(c.Name) == key))
            {
                error = "Someone on this server already has that name.";
                return null;
            }
            look = look.Clamped();
            look.Name = name;
            // Ids come from NextId, which only grows, so an id isn't handed out again after a
            // delete.
            var record = new CharacterRecord
            {
                Id = _file.NextId++,
                Owner = owner,
                Name = name,
                Look = look.Encode(),
                Created = DateTime.UtcNow.ToString("o"),
            };
            _file.Characters.Add(record);
            // Every change is written to disk straight away.
            Save();
            return record;
        }

        public bool SaveState(string owner, int id, CharacterState state)
        {
            var record = Get(owner, id);
            if (record == null || state == null) return false;
            state.Saved = true;
            state.SavedAt = DateTime.UtcNow.ToString("o");
            // The record keeps the caller's object itself, not a copy, so later changes to it
            // reach the store.
            record.State = state;
            Save();
            return true;
        }

        public bool Delete(string owner, int id)
        {
            // Both owner and id have to match, so one player's request can't remove another
            // player's character.
            var removed = _file.Characters.RemoveAll(c => c.Owner == owner && c.Id == id) > 0;
            if (removed) Save();
            return removed;
        }

        void Load()
        {
            try
            {
                if (System.IO.File.Exists(_path)) _file = JsonUtility.FromJson<File>(System.IO.File.ReadAllText(_path)) ?? new File();
            }
            catch (Exception e)
            {
                // Keeps the file aside instead of being overwritten by the first save.
                var damaged = _path + ".damaged-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                Debug.LogError($"[Prinodex] Characters: can't read {_path} ({e.Message}); moved it to {damaged} and started empty.");
                try { System.IO.File.Move(_path, damaged); } catch (Exception) { }
                _file = new File();
            }
            // A file may lack the list. Each record is then filled in so older saves still load.
            _file.Characters ??= new List<CharacterRecord>();
            foreach (var record in _file.Characters) Mend(record);
            // New ids start past the highest stored one even when NextId is lower. For example,
            // ids 1, 2 and 5 with NextId 3 give 6.
            _file.NextId = Math.Max(_file.NextId, _file.Characters.Count == 0 ? 1 : _file.Characters.Max(c => c.Id) + 1);
        }

        /// <summary>Fills any array a file written before it existed left out, so an upgrade
        /// never reads back as a null and throws the save away.</summary>
        static void Mend(CharacterRecord record)
        {
            record.State ??= new CharacterState();
            record.State.Buffs ??= new List<SavedBuff>();
            record.State.Making ??= "";
            record.State.Taken ??= new List<SavedStack>();
            record.State.Queue ??= new List<SavedOrder>();
            record.State.Chart = CharacterChart.Mend(record.State.Chart);
        }

        void Save()
        {
            var folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // The data is written to a side file first, so a failure while writing leaves the
            // saved file as it was. Replace then keeps the previous file as .bak.
            var next = _path + ".new";
            System.IO.File.WriteAllText(next, JsonUtility.ToJson(_file, true));
            if (System.IO.File.Exists(_path)) System.IO.File.Replace(next, _path, _path + ".bak");
            else System.IO.File.Move(next, _path);
        }

        [Serializable]
        sealed class File
        {
            public int NextId = 1;
            public List<CharacterRecord> Characters = new List<CharacterRecord>();
        }
    }
}
