using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using Prinodex.Core;
using Prinodex.Net;
using Prinodex.World.Isle;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// Sight, step and find: which islands the owner has seen, which they've set foot on, and what's around them,
    /// written in their chart. The server keeps the copy it can trust and sends the owner the new pages; the map
    /// reads what's been sent.
    /// </summary>
    public sealed class PlayerChart : NetworkBehaviour
    {
        /// <summary>How far past an island's edge, measured flat, the island counts as seen.</summary>
        public const float SeenReach = 900f;

        /// <summary>How close a chest or station has to be to get noted.</summary>
        public const float FoundReach = 10f;

        /// <summary>
        /// Each character is checked at most once a second.
        /// </summary>
        private const float CheckEvery = 1f;

        /// <summary>
        /// Shared by every chart on this process.
        /// </summary>
        private static WorldWaker _waker;
        private static float _nextFind;

        /// <summary>The world's waker. Kept once found; while there is none, looked for again at most every 3 seconds.</summary>
        public static WorldWaker Waker
        {
            get
            {
                // Unscaled time keeps the retry going when time scale is 0. A destroyed waker
                // compares equal to null, so it is looked for again.
                if (_waker == null && Time.unscaledTime >= _nextFind)
                {
                    _nextFind = Time.unscaledTime + 3f;
                    _waker = FindAnyObjectByType<WorldWaker>();
                }
                return _waker;
            }
        }

        public CharacterChart Chart => _chart;
        public static CharacterChart Known { get; private set; } = new CharacterChart();

        /// <summary>The chart speaking to the owner; null once they left.</summary>
        public static PlayerChart Mine { get; private set; }

        /// <summary>The last line the chart said back, server to client, with when it arrived: the crew share's reply.
        /// Nothing is saved.</summary>
        public static string LastSaid { get; private set; }
        /// <summary>
        /// Starts far in the past, so nothing reads as freshly said.
        /// </summary>
        public static float LastSaidAt { get; private set; } = -100f;

        private CharacterChart _chart = new CharacterChart();
        private float _nextCheck;

        /// <summary>The characters this server is running: a crew share reaches those, whoever they belong to.</summary>
        private static readonly List<PlayerChart> Running = new List<PlayerChart>();

        private readonly List<int> _newSeen = new List<int>();
        private readonly List<int> _newVisited = new List<int>();
        private readonly List<ChartNote> _newNotes = new List<ChartNote>();

        public override void OnStartServer()
        {
            base.OnStartServer();
            var state = CharacterService.SavedState(CharacterService.KeyOf(Owner));
            // With no saved state, the character starts with a blank chart.
            _chart = state != null && state.Saved ? CharacterChart.Mend(state.Chart).Copy() : new CharacterChart();
            // Only server-side instances are listed; a crew share searches here.
            Running.Add(this);
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            Running.Remove(this);
        }

        public override void OnSpawnServer(NetworkConnection connection)
        {
            base.OnSpawnServer(connection);
            // Only the owner gets the chart; other observers never do.
            if (connection == Owner) SendAll(connection);
        }

        public void SaveInto(CharacterState state) => state.Chart = _chart.Copy();

        private void Update()
        {
            if (!IsServerStarted || Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;
            ServerCheck();
        }

        /// <summary>One pass: every island within sight gets seen, and, if the owner is on foot and inside it, visited. Then
        /// every chest and recycling station within 10 m of the owner gets noted.</summary>
        public void ServerCheck()
        {
            var waker = Waker;
            if (waker == null) return;
            // The dead don't chart
            var vitals = GetComponent<PlayerVitals>();
            if (vitals != null && vitals.IsDead) return;
            var me = transform.position;
            var mover = GetComponent<PlayerMover>();
            // Standing on ground and on no ship.
            bool onFoot = mover != null && mover.SimGrounded && mover.SimShip == null;

            foreach (var entry in waker.Entries)
            {
                // Flat distance to the island's edge
                float gap = Flat(me, entry.Position) - entry.Radius;
                // Gap is negative inside the radius. An island 1000 m away with radius 300 has gap
                // 700, so it is seen.
                if (gap > SeenReach) continue;

                // Only a true return is queued for the owner.
                if (_chart.MarkSeen(entry.Plan.Id)) _newSeen.Add(entry.Plan.Id);

                // Visited only on foot, off any ship, and inside the island's radius
                if (onFoot && gap <= 0f && _chart.MarkVisited(entry.Plan.Id)) _newVisited.Add(entry.Plan.Id);
            }

            foreach (var source in LootChestSpawner.Active)
                foreach (var chest in source.Chests)
                    if (chest != null && Vector3.Distance(chest.transform.position, me) <= FoundReach)
                        NoteNew(chest.Kind == Combat.Loot.Chest.OldChest ? (byte)0 : (byte)1, chest.transform.position);

            foreach (var station in RecyclingStation.All)
                if (Vector3.Distance(station.transform.position, me) <= FoundReach)
                    NoteNew(2, station.transform.position);

            Flush();
        }

        /// <summary>Filed under the nearest island; nothing is noted without a waker.</summary>
        private void NoteNew(byte kind, Vector3 at)
        {
            int island = IslandAt(at);
            // With no waker or no islands, nothing is filed.
            if (island < 0) return;

            // The island is mapped even if what was found on it isn't new
            if (!_chart.HasSeen(island)) _newSeen.Add(island);
            // A true return is read as a new note appended at the end of Notes.
            if (_chart.Note(island, kind, at)) _newNotes.Add(_chart.Notes[_chart.Notes.Count - 1]);
        }

        /// <summary>The island a point belongs to: the nearest one the waker holds, whatever the seen reach. -1 without it.</summary>
        public static int IslandAt(Vector3 at)
        {
            var waker = Waker;
            if (waker == null) return -1;

            int island = -1;
            float gap = float.MaxValue;
            foreach (var entry in waker.Entries)
            {
                float g = Flat(at, entry.Position) - entry.Radius;
                // Nearest edge, not center, so a large island can win over a nearer small one. On
                // a tie, the first entry stays.
                if (g < gap) { island = entry.Plan.Id; gap = g; }
            }
            return island;
        }

        /// <summary>
        /// Height is ignored.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        private void Flush()
        {
            // Nothing new means no log and no send.
            if (_newSeen.Count == 0 && _newVisited.Count == 0 && _newNotes.Count == 0) return;

            Debug.Log($"[Prinodex] Chart: player {OwnerId} saw {_newSeen.Count} new islands, set foot on {_newVisited.Count}, found {_newNotes.Count} things ({_chart.Seen.Count} seen, {_chart.Visited.Count} visited, {_chart.Notes.Count} notes).");

            // The lists are cleared even when the owner is gone. Those pages reach them only
            // through the full send on their next spawn.
            if (Owner != null && Owner.IsActive)
                Send(Owner, false, _newSeen, _newVisited, _newNotes);

            _newSeen.Clear();
            _newVisited.Clear();
            _newNotes.Clear();
        }

        /// <summary>The whole chart, to one connection: on spawn, where the client starts from nothing, and on every merge.</summary>
        private void SendAll(NetworkConnection to) =>
            Send(to, true, _chart.Seen, _chart.Visited, _chart.Notes);

        /// <summary>One page: replaces the client's chart when <paramref name="all"/> is set, adds onto it otherwise.</summary>
        private void Send(NetworkConnection to, bool all, List<int> seen, List<int> visited, List<ChartNote> notes)
        {
            int n = notes.Count;
            int[] noteIslands = new int[n];
            byte[] noteKinds = new byte[n];
            Vector3[] notePlaces = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                noteIslands[i] = notes[i].Island;
                noteKinds[i] = notes[i].Kind;
                notePlaces[i] = notes[i].At;
            }
            // ToArray copies, so clearing the pending lists right after is unaffected.
            TargetChart(to, all, seen.ToArray(), visited.ToArray(), noteIslands, noteKinds, notePlaces);
        }

        /// <summary>Adds another character's chart into this one and tells this character's owner what that brought
        /// new. Counts them back: the caller says the rest.</summary>
        public (int newSeen, int newFinds) ServerMerge(CharacterChart other)
        {
            (int newSeen, int newFinds) found = _chart.Merge(other);
            // Anything new sends the whole chart, not just the difference.
            if ((found.newSeen > 0 || found.newFinds > 0) && Owner != null && Owner.IsActive)
                SendAll(Owner);
            return found;
        }

        /// <summary>The chart panel's button: merge your chart with your crew's. You ask, you don't have to be
        /// somewhere; the crew has to exist.</summary>
        [ServerRpc]
        public void RequestShare()
        {
            var crews = Crews.Instance;
            // 0 means no crew, including when there is no crew registry.
            int crewId = crews != null ? crews.CrewOf(OwnerId) : 0;
            if (crewId == 0)
            {
                TargetSay(Owner, "You're not in a crew: start or join one (crew panel) to share your chart.");
                return;
            }

            int who = 0;
            foreach (var other in Running)
            {
                // Characters with no owner are skipped, as are the asker and other crews.
                if (other == this || other.OwnerId < 0 || crews.CrewOf(other.OwnerId) != crewId) continue;

                // Each crewmate takes in the asker's chart; the asker's own chart is not changed
                // here.
                var (gotNew, gotFound) = other.ServerMerge(_chart);
                who++;

                // The others are told what they got; the asker is told how many there were
                if (other.Owner != null && other.Owner.IsActive)
                    other.TargetSay(other.Owner, $"Player {OwnerId} shared their chart: {gotNew} new islands, {gotFound} new finds.");
            }

            Debug.Log($"[Prinodex] Chart: player {OwnerId} shared their chart with {who} crewmates.");
            TargetSay(Owner, who == 0 ? "None of your crew is here to share with." : $"Shared your chart with {who} crewmate{(who == 1 ? "" : "s")}.");
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (!IsOwner) return;
            Mine = this;
            // A new owner starts from an empty chart until the first full page arrives.
            Known = new CharacterChart();
            // Only the owner's own character gets the chart panel
            if (GetComponent<ChartPanel>() == null) gameObject.AddComponent<ChartPanel>();
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            // Cleared only if this chart is the one being spoken to.
            if (Mine == this) { Mine = null; Known = new CharacterChart(); }
        }

        [TargetRpc]
        private void TargetChart(NetworkConnection target, bool all, int[] seen, int[] visited, int[] noteIslands, byte[] noteKinds, Vector3[] notePlaces)
        {
            // A full page builds a fresh chart and swaps it in. A partial page adds to the current
            // one.
            var known = all ? new CharacterChart() : Known;
            foreach (int i in seen) known.MarkSeen(i);
            foreach (int i in visited) known.MarkVisited(i);
            for (int i = 0; i < noteIslands.Length; i++) known.Note(noteIslands[i], noteKinds[i], notePlaces[i]);

            Known = known;
        }

        [TargetRpc]
        private void TargetSay(NetworkConnection target, string message)
        {
            Debug.Log($"[Prinodex] Chart says: {message}");
            LastSaid = message;
            // Unscaled, so the time it arrived holds when time scale changes.
            LastSaidAt = Time.unscaledTime;
        }
    }
}
