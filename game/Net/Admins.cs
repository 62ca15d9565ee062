using System;
using System.IO;
using UnityEngine;

namespace Prinodex.Net
{
    /// <summary>
    /// Admins: the player ids allowed to use the admin panel (F8), in
    /// <see cref="CharacterService.DataFolder"/>'s "admins.json", next to bans.json and mutes.json.
    /// Ids are compared in lower case; the file is re-read at most every few seconds.
    /// </summary>
    public static class Admins
    {
        /// <summary>
        /// The shape of admins.json. JsonUtility writes public fields, so _note is written into the
        /// file beside the list and explains it to whoever opens it.
        /// </summary>
        [Serializable]
        private sealed class File
        {
            public string _note = "Player ids that may use the admin panel (F8). A player sees their id in the panel; the server logs it as they join.";
            /// <summary>
            /// Entries may use any case and carry spaces around them. Ids() trims and lower-cases
            /// each one and skips blank ones.
            /// </summary>
            public System.Collections.Generic.List<string> Admins = new System.Collections.Generic.List<string>();
        }

        /// <summary>Player ids as the characters folder knows them, lower-cased.</summary>
        private static System.Collections.Generic.HashSet<string> _ids = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// While this is null, every Ids() call reads again and ignores _nextRead. It is set once
        /// the file has been found and its read begun.
        /// </summary>
        private static string _path;
        /// <summary>
        /// The last-write time (UTC) of the file behind _ids; a different stamp means the file was
        /// rewritten and must be parsed again.
        /// </summary>
        private static DateTime _readAt;
        /// <summary>
        /// In Time.unscaledTime seconds, so pausing or slowing the game does not stretch the wait.
        /// </summary>
        private static float _nextRead;

        /// <summary>Where admins.json lives: the server's data folder, same as characters.json.</summary>
        public static string PathOf => Path.Combine(CharacterService.DataFolder(), "admins.json");

        /// <summary>Is this connection's owner one of the admins there?</summary>
        public static bool IsAdmin(FishNet.Connection.NetworkConnection connection)
        {
            // Null or invalid connections are never admins.
            if (connection == null || !connection.IsValid) return false;
            // A host's own client is trusted.
            if (connection.IsLocalClient) return true;
            // A connection with no Hello yet has no session owner, so it gets false here.
            var owner = CharacterService.OwnerOf(connection);
            return owner != null && Ids().Contains(owner);
        }

        // bans.json: player ids that are refused at the door, same folder as admins.json. Read on every
        // check, so deleting a line lets its player back without a restart.
        private static string BansPath => Path.Combine(CharacterService.DataFolder(), "bans.json");

        [Serializable]
        private sealed class BanFile
        {
            public string _note = "Player ids that can't join this server. Delete a line to let them back; it takes effect at once.";
            public System.Collections.Generic.List<string> Banned = new System.Collections.Generic.List<string>();
        }

        /// <summary>
        /// A missing file, or JSON that parses to null, reads as an empty list. Parse and IO errors
        /// are thrown for the caller to handle.
        /// </summary>
        private static BanFile LoadBans() => System.IO.File.Exists(BansPath) ? JsonUtility.FromJson<BanFile>(System.IO.File.ReadAllText(BansPath)) ?? new BanFile() : new BanFile();

        /// <summary>
        /// Any read or parse failure is logged and counts as an empty ban list.
        /// </summary>
        private static BanFile ReadBans()
        {
            try { return LoadBans(); }
            catch (Exception e) { Debug.LogWarning("[Prinodex] Admins: couldn't read " + BansPath + " (" + e.Message + ")."); }
            return new BanFile();
        }

        /// <summary>
        /// An exact, case-sensitive match against the file's entries, read from disk on every call.
        /// </summary>
        public static bool IsBanned(string owner) => owner != null && ReadBans().Banned.Contains(owner);

        /// <summary>Ban a player id: added to the file so it holds after a restart.</summary>
        public static void Ban(string owner)
        {
            BanFile file;
            // A failed read returns without writing, so a file that can't be parsed is never
            // replaced by one holding a single id.
            try { file = LoadBans(); }
            catch (Exception e) { Debug.LogWarning("[Prinodex] Admins: couldn't read " + BansPath + " (" + e.Message + "); leaving it as it is."); return; }
            // A null id or one already listed leaves the file untouched, so banning twice adds no
            // second line.
            if (owner == null || file.Banned.Contains(owner)) return;
            file.Banned.Add(owner);
            // Creates the data folder on the first write. "." is used only when the path has no
            // directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(BansPath) ?? ".");
            System.IO.File.WriteAllText(BansPath, JsonUtility.ToJson(file, true));
        }

        /// <summary>Append a timestamped line to a file in the data folder. Best effort.</summary>
        public static void Record(string line, string file = "admin.log")
        {
            // Each line starts with the UTC time in the sortable "u" format, which ends in Z, and
            // ends with a plain \n on every platform.
            try { System.IO.File.AppendAllText(Path.Combine(CharacterService.DataFolder(), file), $"{DateTime.UtcNow:u} {line}\n"); }
            catch (Exception e) { Debug.LogWarning("[Prinodex] Admins: couldn't write " + file + " (" + e.Message + ")."); }
        }

        // mutes.json: player ids whose chat nobody hears. Same folder as bans.json, re-read when it
        // changes (checked every couple of seconds), so deleting a line unmutes with no restart.
        private static string MutesPath => Path.Combine(CharacterService.DataFolder(), "mutes.json");
        /// <summary>
        /// Null means not read yet. The first IsMuted call always reads.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> _muted;
        /// <summary>
        /// Last-write time of mutes.json when _muted was built. DateTime.MinValue stands for "no
        /// file".
        /// </summary>
        private static DateTime _mutesAt;
        private static float _nextMuteRead;

        /// <summary>
        /// Is this player muted (mutes.json)? The file is checked at most every couple of seconds, so
        /// editing it takes hold within seconds with no restart.
        /// </summary>
        public static bool IsMuted(string owner)
        {
            if (owner == null) return false;
            // Unscaled time, so the 2-second check interval holds while the game is paused or
            // slowed.
            if (_muted == null || Time.unscaledTime >= _nextMuteRead)
            {
                // Set before the read, so a failing read is retried once per 2 seconds, not on
                // every call.
                _nextMuteRead = Time.unscaledTime + 2f;
                try
                {
                    // A deleted file gets DateTime.MinValue, which differs from any real stamp, so
                    // deleting mutes.json empties the set on the next check.
                    var stamp = System.IO.File.Exists(MutesPath) ? System.IO.File.GetLastWriteTimeUtc(MutesPath) : DateTime.MinValue;
                    if (_muted == null || stamp != _mutesAt)
                    {
                        _mutesAt = stamp;
                        _muted = new System.Collections.Generic.HashSet<string>(ReadMutes().Muted);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Prinodex] Admins: couldn't read " + MutesPath + " (" + e.Message + ").");
                    // On the first failure there is no earlier set, so it starts empty. Later
                    // failures keep the last good set.
                    if (_muted == null) _muted = new System.Collections.Generic.HashSet<string>();
                }
            }
            return _muted.Contains(owner);
        }

        /// <summary>
        /// The shape of mutes.json. As with the other files, _note is written into the file itself.
        /// </summary>
        [Serializable]
        private sealed class MuteFile
        {
            public string _note = "Player ids whose chat nobody hears (design/phase-4.md step 6). Delete a line to unmute; it takes effect within seconds.";
            public System.Collections.Generic.List<string> Muted = new System.Collections.Generic.List<string>();
        }

        /// <summary>
        /// A missing file, or JSON that parses to null, reads as an empty list. Other failures
        /// throw.
        /// </summary>
        private static MuteFile ReadMutes() => System.IO.File.Exists(MutesPath) ? JsonUtility.FromJson<MuteFile>(System.IO.File.ReadAllText(MutesPath)) ?? new MuteFile() : new MuteFile();

        /// <summary>
        /// Mute or unmute a player by their player id: adds or removes the line in mutes.json, then
        /// refreshes the in-memory set, so the change holds immediately.
        /// </summary>
        public static void Mute(string owner) => ChangeMutes(owner, muted: true);
        public static void Unmute(string owner) => ChangeMutes(owner, muted: false);

        /// <summary>
        /// Removing first means muting an id already listed keeps the count of its lines the same,
        /// and unmuting an absent id changes nothing.
        /// </summary>
        private static void ChangeMutes(string owner, bool muted)
        {
            if (owner == null) return;
            try
            {
                var file = ReadMutes();
                file.Muted.Remove(owner);
                if (muted) file.Muted.Add(owner);
                Directory.CreateDirectory(Path.GetDirectoryName(MutesPath) ?? ".");
                System.IO.File.WriteAllText(MutesPath, JsonUtility.ToJson(file, true));
                // The set and stamp are taken from what was just written, so the next IsMuted
                // check sees an unchanged stamp and does not read the file back.
                _muted = new System.Collections.Generic.HashSet<string>(file.Muted);
                _mutesAt = System.IO.File.GetLastWriteTimeUtc(MutesPath);
            }
            catch (Exception e) { Debug.LogWarning("[Prinodex] Admins: couldn't write " + MutesPath + " (" + e.Message + ")."); }
        }

        /// <summary>Force a read at startup, and say what was found, so a mistyped file is visible in the log.</summary>
        public static void Prepare() => Ids();

        private static System.Collections.Generic.HashSet<string> Ids()
        {
            // Within 5 seconds of the last check, the cached set is returned without touching the
            // disk.
            if (_path != null && Time.unscaledTime < _nextRead) return _ids;
            // Set before the try, so a failing read is also tried at most once per 5 seconds.
            _nextRead = Time.unscaledTime + 5f;
            try
            {
                var path = PathOf;
                // A missing admins.json is created with an empty list and its note, so there is a
                // file ready to edit.
                if (!System.IO.File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
                    System.IO.File.WriteAllText(path, JsonUtility.ToJson(new File(), true));
                }
                var stamp = System.IO.File.GetLastWriteTimeUtc(path);
                // Parse again only when the data folder resolves to another path or the file has
                // been rewritten since the last parse.
                if (path != _path || stamp != _readAt)
                {
                    _path = path;
                    _readAt = stamp;
                    var file = JsonUtility.FromJson<File>(System.IO.File.ReadAllText(path)) ?? new File();
                    _ids = new System.Collections.Generic.HashSet<string>();
                    foreach (var id in file.Admins)
                    {
                        // For example, " AbC " is stored as "abc".
                        if (!string.IsNullOrWhiteSpace(id)) _ids.Add(id.Trim().ToLowerInvariant());
                    }
                    // Logged only when the file is actually parsed, not on every check.
                    Debug.Log($"[Prinodex] Admins: {_ids.Count} in {path}.");
                }
            }
            catch (Exception e)
            {
                // A half-written file keeps the old set.
                Debug.LogWarning("[Prinodex] Admins: couldn't read " + PathOf + " (" + e.Message + "); keeping the last list.");
            }
            // After a failed parse this is the previous set, or an empty one if none was ever
            // read.
            return _ids;
        }
    }
}
