using FishNet.Connection;
using FishNet.Managing;
using FishNet.Observing;
using UnityEngine;

namespace Prinodex.Net
{
    /// <summary>
    /// Shows an object to a connection only while one of that connection's objects is within
    /// range, or, if allowed, to admins.
    /// </summary>
    public sealed class WithinSight : ObserverCondition
    {
        public const float Near = 1200f;

        public const float Far = 3000f;

        /// <summary>
        /// Hiding waits until 10% past the range: at 1200 the object disappears beyond 1320.
        /// </summary>
        const float HideAfter = 1.1f;

        [SerializeField] float _range = Near;
        [SerializeField] bool _admins;

        /// <summary>Set the range and whether admins always see the object.</summary>
        public void Configure(float range, bool admins)
        {
            _range = range;
            _admins = admins;
        }

        public override bool ConditionMet(NetworkConnection connection, bool currentlyAdded, out bool notProcessed)
        {
            notProcessed = false;

            // Some slack when hiding, so someone standing still at the edge of the range isn't
            // flickered out of existence and back.
            float limit = currentlyAdded ? _range * HideAfter : _range;

            Vector3 position = NetworkObject.transform.position;
            // A connection with no objects can only see this through the admin check.
            foreach (var seen in connection.Objects)
            {
                // Squared distances avoid a square root per object.
                if ((seen.transform.position - position).sqrMagnitude <= limit * limit) return true;
            }

            return _admins && Admins.IsAdmin(connection);
        }

        /// <summary>
        /// Timed, so the check is re-run periodically as objects move.
        /// </summary>
        public override ObserverConditionType GetConditionType() => ObserverConditionType.Timed;
    }
}
