using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using FishNet.Connection;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;
using Prinodex.Core;

namespace Prinodex.Net
{
    /// <summary>Your crew: saved characters who share one secret code. A friend types it to join. The captain
    /// can remove someone or make another member captain; anyone can leave, and the code can be changed.
    ///
    /// It lives on the SERVER, so everyone sees the same crew, and because the crew is kept against the
    /// character rather than against the connection, it survives signing out.
    /// A crewmate who is not online has no connection id, which is where the away ids come in:
    /// they are derived from the character's own tag, sit in a range the transport never hands out, and drop
    /// out again the moment that character is back, because from then on it is known by its connection like
    /// everyone else. The crew file is saved only under real tags, so an away crewmate's place in it outlives
    /// every quit.</summary>
    public sealed class Crews : NetworkBehaviour
    {
        /// <summary>Ids at or below this are not players: a crewmate who is not online has no connection id,
        /// and its place in a crew is kept under one of these instead, derived from the character's own tag.
        /// The transport hands connection ids out from zero, so a derived id at or below this line cannot
        /// come from it.</summary>
        public const int AwayBase = -1_000_000;

        public static Crews Instance { get; private set; }
        /// <summary>The last thing the crew server told this client. It is left set until the next one.</summary>
        public static string LastSaid { get; private set; }
        /// <summary>When that was, in this client's own seconds.</summary>
        public static float LastSaidAt { get; private set; } = -100f;
        /// <summary>My crew's code, or null if I'm not in one.</summary>
        public static string MyCode { get; private set; }
        /// <summary>My crew: its members. Empty if I'm not in one.</summary>
        public static IReadOnlyList<Mate> MyRoster => _roster;

        public readonly SyncDictionary<int, int> _crewOf = new SyncDictionary<int, int>();
        static readonly List<Mate> _roster = new List<Mate>();
        /// <summary>What each client's crew looked like when last sent, so the same crew list isn't sent again.</summary>
        readonly Dictionary<int, string> _sentCrew = new Dictionary<int, string>();

        /// <summary>Whose players are. Ids are low numbers the transport hands out, one per connection, and a
        /// new connection reuses one that has gone, so a crew is never stored under an id: a stranger arriving
        /// as id 4 would land in whatever crew id 4 last meant.
        ///
        /// A player's KEY is the character they're playing; once a character has arrived here its key is that
        /// character's tag. A player who has no character yet is known by their connection alone.
        ///
        /// Keys gone from this map belong to crewmates who are away; crews themselves are written through, so
        /// an away crewmate's place in one survives their connection dropping.</summary>
        readonly Dictionary<int, string> _keyOf = new Dictionary<int, string>();

        /// <summary>When each id last offered a code, so a guess-loop gets at most one a second.</summary>
        readonly Dictionary<int, float> _lastJoinTry = new Dictionary<int, float>();
        const float JoinTryGap = 1f;

        CrewBook _book;
        const string ConnectionPrefix = "conn";

        public override void Awake()
        {
            base.Awake();
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Same crew. A player with no crew is only the same crew as themselves.</summary>
        public static bool SameCrew(int a, int b)
        {
            // True even without an Instance, so a player always counts as their own crew.
            if (a == b) return true;
            if (Instance == null) return false;
            // Reads the synced map, so this works on clients as well as on the server.
            var crew = Instance.CrewOf(a);
            return crew != 0 && crew == Instance.CrewOf(b);
        }

        /// <summary>Whether anyone is in this crew right now.</summary>
        public bool Exists(int crew)
        {
            if (crew == 0) return false;
            foreach (var kv in _crewOf) if (kv.Value == crew) return true;
            return false;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Reads the crew file when the server starts rather than on the first request.
            _ = Book;
            ServerManager.OnRemoteConnectionState += OnConnectionState;
            Share();
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // ServerManager may already be gone during shutdown.
            if (ServerManager != null) ServerManager.OnRemoteConnectionState -= OnConnectionState;
        }

        void OnConnectionState(NetworkConnection connection, RemoteConnectionStateArgs args)
        {
            if (args.ConnectionState == RemoteConnectionState.Stopped)
                StartCoroutine(GoneSoon(connection.ClientId));
        }

        IEnumerator GoneSoon(int player)
        {
            // Waits one frame, so the key is dropped only after the current disconnect callbacks
            // have finished.
            yield return null;
            if (_keyOf.TryGetValue(player, out var key))
            {
                _keyOf.Remove(player);
                // A connection key has no character behind it, and ids are reused, so leaving it
                // in the book would seat the next stranger given this id in this crew.
                if (key.StartsWith(ConnectionPrefix))
                    Book.Leave(key);
                else
                    Debug.Log("[Prinodex] Crews: " + (Book.NameOf(key) ?? key) + " is away; still in their crew.");
                Changed();
            }
            // Dropped on disconnect so a new connection reusing this id is sent its crew and may
            // try a code straight away.
            _sentCrew.Remove(player);
            _lastJoinTry.Remove(player);
        }

        /// <summary>A player has arrived as a saved character: from now on they are known by its tag.</summary>
        public void ServerArrive(int player, CharacterService.SaveKey key)
        {
            if (!key.Valid) return;
            var tag = key.Tag;
            // The temporary connection key gives up its place; a different character's tag stays
            // in its crew as away.
            if (_keyOf.TryGetValue(player, out var old) && old != tag && old.StartsWith(ConnectionPrefix))
                Book.Leave(old);
            _keyOf[player] = tag;
            Book.SetName(tag, CharacterService.NameOf(key));
            if (Book.CrewOf(tag) != 0)
                Debug.Log("[Prinodex] Crews: " + Book.NameOf(tag) + " is back in crew " + Book.CodeOf(Book.CrewOf(tag)) + ".");
            Changed();
        }

        string KeyOf(int player)
        {
            if (_keyOf.TryGetValue(player, out var key)) return key;
            // Any lookup registers an unknown id under its connection key, so Share registers
            // every connected client this way.
            return _keyOf[player] = ConnectionPrefix + player;
        }

        int PlayerOf(string key)
        {
            foreach (var kv in _keyOf) if (kv.Value == key) return kv.Key;
            // -1 means nobody is online under that key; callers test for p >= 0.
            return -1;
        }

        [ServerRpc(RequireOwnership = false)]
        public void RequestCreate(NetworkConnection caller = null)
        {
            if (caller == null) return;
            var code = ServerCreate(caller.ClientId);
            Tell(caller, "You started a crew and are its captain. Its code is " + code + ": friends type it in their crew panel (O) to join.");
        }

        [ServerRpc(RequireOwnership = false)]
        public void RequestJoin(string code, NetworkConnection caller = null)
        {
            if (caller == null) return;
            // Unscaled time, so a paused or slowed game doesn't stretch or shrink the gap.
            var now = Time.unscaledTime;
            if (_lastJoinTry.TryGetValue(caller.ClientId, out var last) && now - last < JoinTryGap)
            {
                Tell(caller, "Wait a moment before trying another code.");
                return;
            }
            // Stamped before the attempt, so failed and successful tries both count towards the
            // gap.
            _lastJoinTry[caller.ClientId] = now;
            var err = ServerJoin(caller.ClientId, code);
            // Changed has already refreshed the synced map, so this names the crew just joined; on
            // an error it is not evaluated.
            Tell(caller, err ?? "You joined crew " + CodeOf(CrewOf(caller.ClientId)) + ".");
        }

        [ServerRpc(RequireOwnership = false)]
        public void RequestLeave(NetworkConnection caller = null)
        {
            if (caller == null) return;
            ServerLeave(caller.ClientId);
            Tell(caller, "You left the crew.");
        }

        [ServerRpc(RequireOwnership = false)]
        public void RequestRemove(string member, NetworkConnection caller = null)
        {
            if (caller == null) return;
            var name = Book.NameOf(member) ?? "them";
            var err = Book.Remove(KeyOf(caller.ClientId), member);
            if (err == null)
            {
                Debug.Log("[Prinodex] Crews: " + (Book.NameOf(KeyOf(caller.ClientId)) ?? KeyOf(caller.ClientId)) + " removed " + name + ".");
                Changed();
                // An away member has no connection, so only an online one is told.
                if (PlayerOf(member) is int p && p >= 0 && ServerManager.Clients.TryGetValue(p, out var removed))
                    Tell(removed, "The captain removed you from the crew.");
            }
            Tell(caller, err ?? "You removed " + name + " from the crew.");
        }

        [ServerRpc(RequireOwnership = false)]
        public void RequestMakeCaptain(string member, NetworkConnection caller = null)
        {
            if (caller == null) return;
            var err = Book.MakeCaptain(KeyOf(caller.ClientId), member);
            if (err == null) Changed();
            Tell(caller, err ?? ((Book.NameOf(member) ?? "They") + " is captain now."));
        }

        [ServerRpc(RequireOwnership = false)]
        public void RequestNewCode(NetworkConnection caller = null)
        {
            if (caller == null) return;
            var err = Book.ChangeCode(KeyOf(caller.ClientId));
            if (err == null) Changed();
            Tell(caller, err ?? "The crew's code is now " + CodeOf(CrewOf(caller.ClientId)) + ". The old one no longer works.");
        }

        public string ServerCreate(int player)
        {
            var key = KeyOf(player);
            var crew = Book.Create(key, null);
            Changed();
            Debug.Log("[Prinodex] Crews: " + (Book.NameOf(key) ?? key) + " started crew " + Book.CodeOf(crew) + ".");
            return Book.CodeOf(crew);
        }

        /// <summary>Joins a crew by its code: null if that worked, else what went wrong.</summary>
        public string ServerJoin(int player, string code)
        {
            var key = KeyOf(player);
            var err = Book.Join(key, code, out var crew, null);
            if (err == null)
            {
                Changed();
                Debug.Log(string.Format("[Prinodex] Crews: {0} joined crew {1} ({2} members).", Book.NameOf(key) ?? key, Book.CodeOf(crew), Book.Members(crew).Count));
            }
            return err;
        }

        public void ServerLeave(int player)
        {
            var key = KeyOf(player);
            // Without a crew this is a no-op: nothing is shared, saved or logged.
            if (Book.CrewOf(key) == 0) return;
            Book.Leave(key);
            Changed();
            Debug.Log("[Prinodex] Crews: " + (Book.NameOf(key) ?? key) + " left their crew.");
        }

        public string LabJoinAway(CharacterService.SaveKey key, string name, string code)
        {
            var err = Book.Join(key.Tag, code, out _, name);
            if (err == null) Changed();
            return err;
        }

        public string LabKeyOf(int player) => KeyOf(player);

        public int LabCaptainOf(int player)
        {
            var captain = Book.CaptainOf(Book.CrewOf(KeyOf(player)));
            // -1 both when the crew has no captain and when the captain is away.
            return captain == null ? -1 : PlayerOf(captain);
        }

        public void LabReload()
        {
            // The next access rereads the file; Changed(false) shares the reloaded crews without
            // writing them back first.
            _book = null;
            Changed(false);
        }

        void Changed(bool save = true)
        {
            Share();
            if (save) SaveFile();
        }

        void SaveFile()
        {
            var saved = Book.Save();
            foreach (var crew in saved.Crews)
            {
                // Walks backwards so RemoveAt doesn't shift entries not yet visited; Members and
                // Names are parallel lists and must lose the same index.
                for (int i = crew.Members.Count - 1; i >= 0; i--)
                {
                    if (crew.Members[i].StartsWith(ConnectionPrefix))
                    {
                        crew.Members.RemoveAt(i);
                        crew.Names.RemoveAt(i);
                    }
                }
            }
            // A crew whose members were all connection keys is left out of the file entirely.
            saved.Crews.RemoveAll(c => c.Members.Count == 0);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The full text goes to a side file first, and the old file is only replaced once
                // that write has succeeded.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(saved, true));
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            }
            catch (Exception e)
            {
                // A failed write is logged, not thrown; the in-memory book keeps the change.
                Debug.LogError("[Prinodex] Crews: couldn't write " + FilePath + ": " + e.Message);
            }
        }

        /// <summary>Puts every crewmate's crew into the synced map and sends each client its crew, if it changed.</summary>
        void Share()
        {
            // The synced map and the book are only touched on the server.
            if (!IsServerStarted) return;
            // Rebuilt from scratch on every change: an online member is keyed by its connection,
            // anyone else by its away id.
            _crewOf.Clear();
            var online = new Dictionary<string, int>();
            foreach (var kv in _keyOf) online[kv.Value] = kv.Key;
            foreach (var kv in Book.Memberships)
                _crewOf[online.TryGetValue(kv.Key, out var p) ? p : AwayId(kv.Key)] = kv.Value;

            foreach (var conn in ServerManager.Clients.Values)
            {
                var me = KeyOf(conn.ClientId);
                var crew = Book.CrewOf(me);
                // Sent as empty rather than null; the client turns it back into null for MyCode.
                var code = Book.CodeOf(crew) ?? "";
                var captain = Book.CaptainOf(crew);
                var members = Book.Members(crew);
                var keys = new string[members.Count];
                var names = new string[members.Count];
                var flags = new byte[members.Count];
                for (int i = 0; i < members.Count; i++)
                {
                    var m = members[i];
                    keys[i] = m;
                    names[i] = Book.NameOf(m) ?? (m.StartsWith(ConnectionPrefix) ? "Player " + m.Substring(ConnectionPrefix.Length) : "A crewmate");
                    // Bits: 1 online, 2 captain, 4 the receiving player. An online captain seeing
                    // their own entry gets 7.
                    flags[i] = (byte)((online.ContainsKey(m) ? 1 : 0) | (m == captain ? 2 : 0) | (m == me ? 4 : 0));
                }
                // Everything the client would receive, as code|keys|names|flags, so an identical
                // crew list is not sent twice.
                var sent = code + "|" + string.Join(",", keys) + "|" + string.Join(",", names) + "|" + string.Join<byte>(",", flags);
                if (_sentCrew.TryGetValue(conn.ClientId, out var last) && last == sent) continue;
                _sentCrew[conn.ClientId] = sent;
                TargetCrew(conn, code, keys, names, flags);
            }
        }

        [TargetRpc]
        void TargetCrew(NetworkConnection target, string code, string[] keys, string[] names, byte[] flags)
        {
            // Each crew message replaces the whole roster.
            MyCode = string.IsNullOrEmpty(code) ? null : code;
            _roster.Clear();
            for (int i = 0; i < keys.Length; i++)
            {
                _roster.Add(new Mate
                {
                    Key = keys[i],
                    Name = names[i],
                    Online = (flags[i] & 1) != 0,
                    Captain = (flags[i] & 2) != 0,
                    Me = (flags[i] & 4) != 0
                });
            }
        }

        /// <summary>What crew a player is in: 0 for no crew.</summary>
        public int CrewOf(int player) => _crewOf.TryGetValue(player, out var c) ? c : 0;

        /// <summary>A crew's code, or null for the crew 0 (no crew). SERVER ONLY.</summary>
        public string CodeOf(int crew) => Book.CodeOf(crew);

        public List<int> Members(int crew)
        {
            var ids = new List<int>();
            foreach (var kv in _crewOf) if (kv.Value == crew) ids.Add(kv.Key);
            // Away ids are all negative, so they sort before connection ids.
            ids.Sort();
            return ids;
        }

        /// <summary>The character's tag a player is playing under, or null if they are only known by their connection.</summary>
        public string ServerTagOf(int player)
        {
            var key = KeyOf(player);
            return key.StartsWith(ConnectionPrefix) ? null : key;
        }

        /// <summary>The connection behind a name tag once that character is online under it, otherwise its away id.</summary>
        public int ServerIdOfTag(string tag)
        {
            int p = PlayerOf(tag);
            return p >= 0 ? p : Crews.AwayId(tag);
        }

        /// <summary>Whose something is: a crew's captain's, or for a player with no crew, their own.</summary>
        public string ServerOwnerLabel(int crew, int player)
        {
            if (crew != 0) return (Book.NameOf(Book.CaptainOf(crew)) ?? "A captain") + "'s crew";
            var key = KeyOf(player);
            return Book.NameOf(key) ?? (key.StartsWith(ConnectionPrefix) ? "Player " + player : "A traveller");
        }

        void Tell(NetworkConnection caller, string message) => TargetSay(caller, message);

        [TargetRpc]
        void TargetSay(NetworkConnection target, string message)
        {
            Debug.Log("[Prinodex] Crews say: " + message);
            LastSaid = message;
            LastSaidAt = Time.unscaledTime;
        }

        /// <summary>One member of my crew, as the server last sent it.</summary>
        public struct Mate { public string Key; public string Name; public bool Online; public bool Captain; public bool Me; }

        /// <summary>The placeholder id for a crewmate who is NOT online right now: every character that has
        /// joined once is a crewmate whether or not they're around, so it stays in the map even when no
        /// connection carries it. This id is derived from the tag and lies at or below AwayBase, which keeps
        /// it away from real connection ids.</summary>
        public static int AwayId(string tag)
        {
            uint h = 2166136261u; var s = tag ?? "";
            // FNV-1a over the tag's UTF-16 chars, so the same tag always gives the same away id
            // across restarts and on every machine; a null tag is hashed as if it were empty.
            for (int i = 0; i < s.Length; i++) { h = (h ^ s[i]) * 16777619u; }
            // Keeping 30 bits gives at most 1,073,741,823 below AwayBase, so ids run from
            // -1,074,741,823 up to -1,000,000 and never wrap past int.MinValue.
            return AwayBase - (int)(h & 0x3fff_ffffu);
        }

        public static bool IsAway(int id) => id <= AwayBase;

        /// <summary>The connection if that character is online, otherwise its away id while it is in a crew,
        /// otherwise nobody.</summary>
        public static int AwayOr(CharacterService.SaveKey key, int nobody)
        {
            if (!key.Valid) return nobody;
            // An online connection wins over the away id.
            if (CharacterService.ConnectionOf(key) is NetworkConnection c) return c.ClientId;
            // A character that is offline and in no crew gets the caller's "nobody" value.
            return Instance != null && Instance.Book.CrewOf(key.Tag) != 0 ? AwayId(key.Tag) : nobody;
        }

        /// <summary>Whether a character belongs to any crew right now. A missing or invalid key is not in a crew.</summary>
        public static bool InCrew(CharacterService.SaveKey key) =>
            key.Valid && Instance != null && Instance.Book.CrewOf(key.Tag) != 0;

        /// <summary>Who's in which crew, by key, read from the crew file the first time it's needed.</summary>
        Prinodex.Core.CrewBook Book
        {
            get
            {
                if (_book != null) return _book;
                // Seeded from the cryptographic generator, so each server start gets an
                // unpredictable seed.
                _book = new CrewBook(RandomSeed());
                try
                {
                    if (File.Exists(FilePath))
                        _book.Load(JsonUtility.FromJson<CrewBook.Saved>(File.ReadAllText(FilePath)));
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Prinodex] Crews: couldn't read " + FilePath + " (" + e.Message + "); starting with none.");
                }
                return _book;
            }
        }

        static int RandomSeed()
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToInt32(bytes, 0);
        }

        static string FilePath => Path.Combine(CharacterService.DataFolder(), "crews.json");
    }
}
