using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Net
{
    /// <summary>
    /// The character handshake between a client and the server. A client names its player id in a
    /// Hello and gets back its cards from characters.json; it can create, delete or play one. Playing
    /// spawns a body for that client, placed at its saved position when it has one.
    /// </summary>
    public sealed class CharacterService : MonoBehaviour
    {
        /// <summary>Which character a client is wearing, on the server that dressed it.</summary>
        public readonly struct SaveKey
        {
            /// <summary>
            /// Owner is a player id and Id is a character id within it. default(SaveKey) has a null
            /// Owner and Id 0.
            /// </summary>
            public readonly string Owner;
            public readonly int Id;
            public SaveKey(string owner, int id) { Owner = owner; Id = id; }

            /// <summary>There is a player here, with a character in it.</summary>
            public bool Valid => Owner != null && Id > 0;

            /// <summary>
            /// A short stable hash of the owner and id, hard to invert.
            /// </summary>
            public string Tag
            {
                get
                {
                    // An invalid key, default included, always tags as "".
                    if (!Valid) return "";
                    using var md = System.Security.Cryptography.SHA256.Create();
                    // The fixed text around Owner and Id is part of the hashed input; changing it
                    // changes every tag ever produced.
                    var bytes = md.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"reviver {Owner}#{Id}"));
                    // The first 8 of the 32 hash bytes, with dashes removed and lower-cased, give
                    // 16 hex characters, e.g. "3F-A0-…" becomes "3fa0…".
                    return BitConverter.ToString(bytes, 0, 8).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        [SerializeField] private NetworkObject _playerPrefab;

        /// <summary>
        /// One service per process: the last Awake wins, and every static member reads through it.
        /// </summary>
        private static CharacterService _instance;
        private NetworkManager _manager;
        private CharacterStore _store;
        /// <summary>
        /// Counts every spawn and picks points round-robin. With 3 points, bodies go to 0, 1, 2, 0,
        /// ….
        /// </summary>
        private int _nextSpawn;
        /// <summary>
        /// Keyed by ClientId. Emptied when the server starts or stops, and per client when it
        /// disconnects.
        /// </summary>
        private readonly Dictionary<int, Session> _sessions = new Dictionary<int, Session>();
        /// <summary>
        /// The look of the character each client is playing, set in Spawn and dropped with the
        /// session.
        /// </summary>
        private readonly Dictionary<int, CharacterLook> _chosen = new Dictionary<int, CharacterLook>();

        /// <summary>Ask this connection: what is saved there, and is that id mine to write?</summary>
        public static SaveKey KeyOf(NetworkConnection connection)
        {
            if (_instance == null || connection == null) return default;
            // A client that has said Hello but isn't playing yet gets default, which is not Valid.
            return _instance._sessions.TryGetValue(connection.ClientId, out var s) && s.Playing != 0
                ? new SaveKey(s.Owner, s.Playing)
                : default;
        }

        /// <summary>
        /// Who this connection is: the player id derived from what its client named in its Hello.
        /// </summary>
        public static string OwnerOf(NetworkConnection connection)
        {
            if (_instance == null || connection == null) return null;
            return _instance._sessions.TryGetValue(connection.ClientId, out var s) ? s.Owner : null;
        }

        /// <summary>
        /// The saved state of a save slot, on the server (null when there is none).
        /// </summary>
        public static CharacterState SavedState(SaveKey key)
        {
            // Unity's overloaded != treats a destroyed component as null.
            if (!key.Valid || !(_instance != null) || _instance._store == null) return null;
            return _instance._store.Get(key.Owner, key.Id)?.State;
        }

        /// <summary>The connection a save slot belongs to right now, on the server (null when it's away).</summary>
        public static NetworkConnection ConnectionOf(SaveKey key)
        {
            if (!key.Valid || _instance == null || _instance._manager == null) return null;
            foreach (var pair in _instance._sessions)
            {
                // Matches on owner and character id, then requires the client to still be in the
                // server manager's client list.
                if (pair.Value.Owner == key.Owner && pair.Value.Playing == key.Id
                    && _instance._manager.ServerManager.Clients.TryGetValue(pair.Key, out var connection))
                {
                    return connection;
                }
            }
            return null;
        }

        /// <summary>The saved name of a save slot, if it exists.</summary>
        public static string NameOf(SaveKey key)
        {
            if (!key.Valid || !(_instance != null) || _instance._store == null) return null;
            return _instance._store.Get(key.Owner, key.Id)?.Name;
        }

        /// <summary>Whether a save slot exists (null when there is no store to ask).</summary>
        public static bool? Exists(SaveKey key)
        {
            // Null only when there is no service or store, as on a pure client or before the
            // server has started; false means the slot is absent.
            return _instance == null || _instance._store == null
                ? null
                : key.Valid && _instance._store.Get(key.Owner, key.Id) != null;
        }

        /// <summary>A character has been deleted.</summary>
        public static event Action<SaveKey> Deleted;

        /// <summary>Replace a save slot's saved state, on the server.</summary>
        public static void Store(SaveKey key, CharacterState state)
        {
            // SaveState returns whether anything changed, so unchanged saves stay out of the log.
            if (!key.Valid || !(_instance != null) || _instance._store == null) return;
            // Said only when something changed.
            if (_instance._store.SaveState(key.Owner, key.Id, state))
                Debug.Log($"[Prinodex] Saved character #{key.Id}: at {state.Position}, {state.Stacks.Count} stacks, {state.Pets.Count} tamed animals.");
        }

        /// <summary>What the server last sent this client, so a second sheet opens without asking.</summary>
        public static CharacterListBroadcast? List { get; private set; }

        /// <summary>A fresh list, after joining, creating or deleting.</summary>
        public static event Action<CharacterListBroadcast> ListChanged;

        [SerializeField] private Transform[] _spawns = new Transform[0];

        private void Awake()
        {
            _instance = this;
            // With no NetworkManager among the parents, _manager stays null and OnEnable and
            // OnDisable do nothing.
            _manager = GetComponentInParent<NetworkManager>();
        }

        /// <summary>Set the player prefab and spawn points from code.</summary>
        public void Configure(NetworkObject playerPrefab, Transform[] spawns)
        {
            _playerPrefab = playerPrefab;
            _spawns = spawns;
        }

        private void OnEnable()
        {
            if (_manager == null) return;
            // Each subscription here must have a matching removal in OnDisable, or a disabled
            // service would keep receiving callbacks.
            _manager.ServerManager.OnServerConnectionState += OnServerState;
            _manager.ServerManager.OnRemoteConnectionState += OnRemoteState;
            _manager.SceneManager.OnClientLoadedStartScenes += OnLoaded;
            _manager.ServerManager.RegisterBroadcast<HelloBroadcast>(OnHello);
            _manager.ServerManager.RegisterBroadcast<CreateCharacterBroadcast>(OnCreate);
            _manager.ServerManager.RegisterBroadcast<DeleteCharacterBroadcast>(OnDelete);
            _manager.ServerManager.RegisterBroadcast<PlayCharacterBroadcast>(OnPlay);
            _manager.ClientManager.OnAuthenticated += OnAuthenticated;
            _manager.ClientManager.RegisterBroadcast<CharacterListBroadcast>(OnList);
        }

        private void OnDisable()
        {
            if (_manager == null) return;
            _manager.ServerManager.OnServerConnectionState -= OnServerState;
            _manager.ServerManager.OnRemoteConnectionState -= OnRemoteState;
            _manager.SceneManager.OnClientLoadedStartScenes -= OnLoaded;
            _manager.ServerManager.UnregisterBroadcast<HelloBroadcast>(OnHello);
            _manager.ServerManager.UnregisterBroadcast<CreateCharacterBroadcast>(OnCreate);
            _manager.ServerManager.UnregisterBroadcast<DeleteCharacterBroadcast>(OnDelete);
            _manager.ServerManager.UnregisterBroadcast<PlayCharacterBroadcast>(OnPlay);
            _manager.ClientManager.OnAuthenticated -= OnAuthenticated;
            _manager.ClientManager.UnregisterBroadcast<CharacterListBroadcast>(OnList);
        }

        /// <summary>What appearance a player chose, on the server that has them playing (else false).</summary>
        public static bool ChosenLook(NetworkConnection connection, out CharacterLook look)
        {
            look = default;
            return _instance != null && connection != null && _instance._chosen.TryGetValue(connection.ClientId, out look);
        }

        /// <summary>
        /// Where characters.json lives: -datadir if given; else the build's normal data folder for a
        /// server build, or a host-data folder for a host inside the game.
        /// </summary>
        public static string DataFolder()
        {
            // For example, a dataPath of "/srv/game/X_Data" gives "/srv/data": both
            // GetDirectoryName calls step up one folder.
            var args = LaunchArgs.Current;
            if (!string.IsNullOrEmpty(args.DataDir)) return args.DataDir;
            // A server build's folder is next to its executable; otherwise the user's own data folder.
            return args.Mode == LaunchMode.Server && !Application.isEditor
                ? Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Application.dataPath)) ?? ".", "data")
                : Path.Combine(Application.persistentDataPath, "host-data");
        }

        private void OnServerState(ServerConnectionStateArgs args)
        {
            // Sessions are dropped on every state change. The store is built only on the first
            // Started and kept for later restarts.
            _sessions.Clear();
            _chosen.Clear();
            if (args.ConnectionState != LocalConnectionState.Started || _store != null) return;
            var path = Path.Combine(DataFolder(), "characters.json");
            _store = new CharacterStore(path);
            Debug.Log($"[Prinodex] Characters: {_store.Count} kept in {path}.");
            // Runs after the store, so the admins count is logged as the server comes up.
            Admins.Prepare();
        }

        private void OnRemoteState(NetworkConnection connection, RemoteConnectionStateArgs args)
        {
            // Only a fully stopped connection ends a session; other states leave it alone.
            if (args.ConnectionState != FishNet.Transporting.RemoteConnectionState.Stopped) return;
            _sessions.Remove(connection.ClientId);
            _chosen.Remove(connection.ClientId);
        }

        private Session SessionOf(NetworkConnection connection)
        {
            // Any handler may make the session, so one can exist before its Hello with a null
            // Owner.
            if (!_sessions.TryGetValue(connection.ClientId, out var session)) _sessions[connection.ClientId] = session = new Session();
            return session;
        }

        private void OnHello(NetworkConnection connection, HelloBroadcast message, Channel channel)
        {
            // A key outside 16–128 characters, or one arriving before the store exists, is ignored
            // with no reply and no session made.
            if (_store == null || string.IsNullOrEmpty(message.Key) || message.Key.Length < 16 || message.Key.Length > 128) return;
            var session = SessionOf(connection);
            // A later Hello on the same connection replaces the owner.
            session.Owner = CharacterStore.OwnerOf(message.Key);
            Debug.Log($"[Prinodex] Player {connection.ClientId} is player id {session.Owner} (admins.json makes an id an admin).");
            // Ban first and quietly: no list shown; the disconnect is their answer.
            if (Admins.IsBanned(session.Owner))
            {
                Debug.Log($"[Prinodex] Player {connection.ClientId} is banned, and turned away.");
                // No list is sent first. The ban check comes before the build check, so a banned
                // player learns nothing about the server.
                connection.Disconnect(false);
                return;
            }
            // The same build, or no play: refused by name, then by the disconnect this client
            // takes as its answer.
            if (!BuildStamp.Matches(BuildStamp.Version, message.Version))
            {
                var why = BuildStamp.Refusal(BuildStamp.Version, message.Version);
                Debug.Log($"[Prinodex] Player {connection.ClientId} is on {message.Version ?? "an old build"}, not {BuildStamp.Version}, and turned away.");
                _manager.ServerManager.Broadcast(connection, new CharacterListBroadcast { Characters = new CharacterSummary[0], ServerName = LaunchArgs.Current.ServerName, Error = why, Refused = true }, true);
                // The disconnect waits so the refusal list can reach the client first.
                StartCoroutine(DisconnectSoon(connection));
                return;
            }
            SendList(connection, session, null);
        }

        private void OnCreate(NetworkConnection connection, CreateCharacterBroadcast message, Channel channel)
        {
            var session = SessionOf(connection);
            if (_store == null || session.Owner == null) return;
            // Null when refused; error then holds the reason sent back in the list.
            var record = _store.Create(session.Owner, message.Name, message.Look, out var error);
            if (record != null)
                Debug.Log($"[Prinodex] Characters: client {connection.ClientId} made '{record.Name}' (#{record.Id}).");
            // Created carries the new id so a client without a menu can play it straight away.
            SendList(connection, session, error, record != null ? record.Id : 0);
        }

        private void OnDelete(NetworkConnection connection, DeleteCharacterBroadcast message, Channel channel)
        {
            var session = SessionOf(connection);
            // A request to delete the character being played is dropped with no reply.
            if (_store == null || session.Owner == null || session.Playing == message.Id) return;
            // The character being played can't be deleted; anything kept for a deleted one is told
            // through Deleted.
            var record = _store.Get(session.Owner, message.Id);
            // Fetched first so its name can still be logged after deletion.
            if (record != null && _store.Delete(session.Owner, message.Id))
            {
                Debug.Log($"[Prinodex] Characters: client {connection.ClientId} deleted '{record.Name}' (#{record.Id}).");
                Deleted?.Invoke(new SaveKey(session.Owner, message.Id));
            }
            SendList(connection, session, record == null ? "No such character." : null);
        }

        private void OnPlay(NetworkConnection connection, PlayCharacterBroadcast message, Channel channel)
        {
            var session = SessionOf(connection);
            // Once a body is spawned, further Play requests are ignored. Playing is cleared only
            // when the session goes.
            if (_store == null || session.Owner == null || session.Playing != 0) return;
            if (_store.Get(session.Owner, message.Id) == null)
            {
                SendList(connection, session, "No such character.");
                return;
            }
            // One character, one place: a second client can't play this one while the first is in it.
            foreach (var pair in _sessions)
            {
                // Scans every session; the same owner on another connection playing this id blocks
                // the request.
                var other = pair.Value;
                if (other == session || other.Owner != session.Owner || other.Playing != message.Id) continue;
                SendList(connection, session, "That character is already in the world.");
                return;
            }
            // The client's start scenes may not be loaded yet; spawn once they are.
            if (session.Loaded) Spawn(connection, session, message.Id);
            else session.PendingPlay = message.Id;
        }

        private void OnLoaded(NetworkConnection connection, bool asServer)
        {
            // OnLoaded also fires for the local client side; only the server's call counts here.
            if (!asServer) return;
            var session = SessionOf(connection);
            session.Loaded = true;
            // Playing == 0 keeps a pending request from spawning a second body.
            if (session.PendingPlay != 0 && session.Playing == 0) Spawn(connection, session, session.PendingPlay);
        }

        private void SendList(NetworkConnection connection, Session session, string error, int created = 0)
        {
            var mine = _store.For(session.Owner);
            var summaries = new CharacterSummary[mine.Count];
            for (var i = 0; i < mine.Count; i++)
            {
                var state = mine[i].State;
                // A character counts as dead only if it has a saved state. HasPlace is true only
                // for saved, living ones, while Place is filled whenever a state exists.
                var dead = state != null && state.Saved && state.Dead;
                var traveller = !dead && state != null && state.Saved;
                summaries[i] = new CharacterSummary
                {
                    Id = mine[i].Id,
                    Name = mine[i].Name,
                    Look = mine[i].DecodedLook(),
                    HasPlace = traveller,
                    Place = state != null ? state.Position : Vector3.zero,
                };
            }
            _manager.ServerManager.Broadcast(connection, new CharacterListBroadcast
            {
                Characters = summaries,
                Max = CharacterStore.MaxPerPlayer,
                ServerName = LaunchArgs.Current.ServerName,
                Error = error,
                Created = created,
            }, true);
        }

        /// <summary>
        /// A new character's start: the first spawn point the world offers.
        /// </summary>
        public static Vector3 StartPlace()
        {
            // Points registered in PlayerSpawns win over the service's own _spawns.
            var spawns = PlayerSpawns.Points != null && PlayerSpawns.Points.Length > 0 ? PlayerSpawns.Points : (_instance != null ? _instance._spawns : null);
            // With no usable point, new characters start 2 units above the origin.
            if (spawns == null || spawns.Length == 0 || spawns[0] == null) return Vector3.up * 2f;
            return spawns[0].position;
        }

        private void Spawn(NetworkConnection connection, Session session, int id)
        {
            var record = _store.Get(session.Owner, id);
            if (record == null || _playerPrefab == null) return;
            // A record or prefab missing at 528 leaves Playing at 0 and PendingPlay kept, so a
            // later load can try again.
            session.Playing = id;
            session.PendingPlay = 0;
            _chosen[connection.ClientId] = record.DecodedLook();
            var spawns = PlayerSpawns.Points != null && PlayerSpawns.Points.Length > 0 ? PlayerSpawns.Points : _spawns;
            var position = _playerPrefab.transform.position;
            var rotation = _playerPrefab.transform.rotation;
            if (spawns.Length > 0)
            {
                var at = spawns[_nextSpawn++ % spawns.Length];
                if (at != null) { position = at.position; rotation = at.rotation; }
            }
            var state = record.State;
            // The saved place replaces the spawn point only for a saved, living character whose
            // state Version is at least PlannedWorldVersion. Older saves start at a spawn point.
            if (state != null && state.Saved && !state.Dead && state.Version >= CharacterState.PlannedWorldVersion)
            {
                position = state.Position;
                // Only the saved yaw is restored; the body is spawned upright.
                rotation = Quaternion.Euler(0f, state.Yaw, 0f);
            }
            var instance = _manager.GetPooledInstantiated(_playerPrefab, position, rotation, true);
            _manager.ServerManager.Spawn(instance, connection);
            // The owner goes into the default scene along with its body.
            _manager.SceneManager.AddOwnerToDefaultScene(instance);
            Debug.Log($"[Prinodex] Characters: client {connection.ClientId} came in as '{record.Name}' (#{record.Id}).");
        }

        private static IEnumerator DisconnectSoon(NetworkConnection connection)
        {
            // Long enough for the list just sent to arrive.
            yield return new WaitForSecondsRealtime(1.5f);
            // Skipped if the client has already gone in the 1.5 seconds.
            if (connection.IsActive) connection.Disconnect(false);
        }

        /// <summary>Why the server turned this client away (null when it didn't).</summary>
        public static string RefusedWith { get; private set; }

        private void OnAuthenticated()
        {
            // Reset on every authentication, so a reconnect starts with no list, no refusal and a
            // fresh retry count.
            List = null;
            RefusedWith = null;
            _autoTries = 0;
            // Said once the client is authenticated, so the Hello isn't lost on a half-open connection.
            _manager.ClientManager.Broadcast(new HelloBroadcast { Key = PlayerKey.Local(), Version = BuildStamp.Version });
        }

        private int _autoTries;

        private void OnList(CharacterListBroadcast message, Channel channel)
        {
            // A refusal neither replaces List nor raises ListChanged, so the last good list stays.
            if (message.Refused)
            {
                RefusedWith = message.Error;
                Debug.LogWarning("[Prinodex] Characters: turned away by the server: " + message.Error);
                return;
            }
            List = message;
            if (!string.IsNullOrEmpty(message.Error)) Debug.Log("[Prinodex] Characters: the server said: " + message.Error);
            Debug.Log($"[Prinodex] Characters on '{message.ServerName}': {message.Characters?.Length ?? 0} of {message.Max}" +
                $"{(message.Characters != null && message.Characters.Length > 0 ? " (" + string.Join(", ", Array.ConvertAll(message.Characters, c => c.Name)) + ")" : "")}.");
            ListChanged?.Invoke(message);
            // Without a menu to choose in, play straight away.
            if (!FrontEnd.OpensHere) AutoPlay(message);
        }

        /// <summary>
        /// Play the character just created, or else the first one; with none, create one.
        /// </summary>
        private void AutoPlay(CharacterListBroadcast message)
        {
            var characters = message.Characters;
            if (characters != null && characters.Length > 0)
            {
                // Created is non-zero only in the reply to a successful create, so a new character
                // is preferred over the first one listed.
                Play(message.Created != 0 ? message.Created : message.Characters[0].Id);
                return;
            }
            // The "-name" flag's name, else a made-up one. Tried a few times at most if the
            // server refuses.
            if (++_autoTries > 5) return;
            var name = LaunchArgs.Current.CharacterName;
            // Only the first try uses -name. Retries use a random name from "Traveller 100" to
            // "Traveller 999", since the upper bound is excluded.
            if (string.IsNullOrEmpty(name) || _autoTries > 1) name = "Traveller " + UnityEngine.Random.Range(100, 1000);
            Create(name, CharacterLook.Local());
        }

        /// <summary>Ask for a new character (server answers with OnList).</summary>
        public static void Create(string name, CharacterLook look)
        {
            // Requests made before Awake, or with no service in the scene, are dropped.
            if (_instance == null) return;
            _instance._manager.ClientManager.Broadcast(new CreateCharacterBroadcast { Name = name, Look = look });
        }

        /// <summary>Ask for a character to go (server answers with OnList).</summary>
        public static void Delete(int id)
        {
            if (_instance == null) return;
            _instance._manager.ClientManager.Broadcast(new DeleteCharacterBroadcast { Id = id });
        }

        /// <summary>Ask to play a character in the world. Errors come back with OnList.</summary>
        public static void Play(int id)
        {
            if (_instance == null) return;
            _instance._manager.ClientManager.Broadcast(new PlayCharacterBroadcast { Id = id });
        }

        private sealed class Session
        {
            public string Owner; // a player id from the client's Hello
            /// <summary>
            /// True once the server sees this client's start scenes loaded. Spawning waits on it.
            /// </summary>
            public bool Loaded;
            /// <summary>
            /// PendingPlay and Playing are character ids, with 0 meaning none.
            /// </summary>
            public int PendingPlay;
            public int Playing;
        }
    }
}
