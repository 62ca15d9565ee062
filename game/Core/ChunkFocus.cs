using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Core
{
    /// <summary>Where terrain is wanted, and how much of it is still on its way.</summary>
    public static class ChunkFocus
    {
        /// <summary>Where the camera will be rendering from, when that differs from where it is.</summary>
        public static Vector3? ViewFrom;

        /// <summary>Anything that needs terrain streamed around it.</summary>
        static readonly List<Transform> Points = new List<Transform>();

        public static IReadOnlyList<Transform> All => Points;

        public static void Add(Transform t)
        {
            // Null and already-listed transforms are ignored, so each appears once.
            if (t != null && !Points.Contains(t)) Points.Add(t);
        }

        public static void Remove(Transform t) => Points.Remove(t);

        /// <summary>How many chunks each streamer still waits for: in all, near, and close by.</summary>
        static readonly System.Collections.Generic.Dictionary<object, int> Pending = new();
        static readonly System.Collections.Generic.Dictionary<object, int> PendingNearby = new();
        static readonly System.Collections.Generic.Dictionary<object, int> PendingCloseBy = new();
        /// <summary>
        /// The sums here don't use these distances. The near and close counts are whatever each
        /// streamer reports.
        /// </summary>
        public const float CloseDistance = 70f;
        public const float NearDistance = 150f;
        public static int PendingChunks { get { int n = 0; foreach (var v in Pending.Values) n += v; return n; } }
        public static void ReportPending(object streamer, int count, int near, int close)
        {
            // Each report replaces the streamer's earlier counts rather than adding to them.
            Pending[streamer] = count;
            PendingNearby[streamer] = near;
            PendingCloseBy[streamer] = close;
        }
        /// <summary>
        /// A streamer that goes away has to be forgotten here, or its last counts stay in every
        /// sum.
        /// </summary>
        public static void Forget(object streamer) { Pending.Remove(streamer); PendingNearby.Remove(streamer); PendingCloseBy.Remove(streamer); }
        public static int PendingNear { get { int n = 0; foreach (var v in PendingNearby.Values) n += v; return n; } }
        public static int PendingClose { get { int n = 0; foreach (var v in PendingCloseBy.Values) n += v; return n; } }
    }
}
