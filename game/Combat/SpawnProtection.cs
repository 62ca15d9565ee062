using System;
using System.Collections.Generic;

namespace Prinodex.Combat
{
    /// <summary>
    /// The rules of spawn protection: how long it runs, and who gets the kill when a
    /// player dies.
    ///
    /// Pure and without FishNet or Unity timekeeping, so it is tested with a plain float
    /// standing in for the clock.
    /// </summary>
    public static class SpawnProtection
    {
        /// <summary>Protection after an ordinary respawn, in seconds.</summary>
        public const float Seconds = 60f;

        /// <summary>Protection after a repeat kill, in seconds.</summary>
        public const float RepeatSeconds = 180f;

        /// <summary>How recently a kill must have come before for the next one to count as a repeat.</summary>
        public const float RepeatWindow = 600f;

        /// <summary>How recently your last hit on someone has to be for their death to count as your kill.</summary>
        public const float KillCredit = 30f;

        /// <summary>Raised with a client's id when that client acts.</summary>
        public static event Action<int> Acted;
        /// <summary>
        /// Negative ids raise nothing; -1 is the no-one value Killer returns.
        /// </summary>
        public static void Act(int clientId) { if (clientId >= 0) Acted?.Invoke(clientId); }

        /// <summary>
        /// How long a respawn is protected: nothing after a safe respawn, <see cref="RepeatSeconds"/> after a repeat kill,
        /// and <see cref="Seconds"/> otherwise.
        /// </summary>
        public static float Duration(bool respawnedSafe, bool repeatKill) =>
            respawnedSafe ? 0f : (repeatKill ? RepeatSeconds : Seconds);

        /// <summary>
        /// Who gets the kill of a player who has died: the last player to have hurt them, if that was within
        /// <see cref="KillCredit"/> seconds and not themselves; otherwise nobody (-1).
        /// </summary>
        public static int Killer(int died, int lastHurtBy, float secondsSince) =>
            lastHurtBy < 0 || lastHurtBy == died || !(secondsSince <= KillCredit) ? -1 : lastHurtBy;

        /// <summary>When each id last made a kill, so repeat kills can be told apart.</summary>
        public sealed class Kills
        {
            /// <summary>
            /// Keyed by killer; only ids with a kill inside the window stay, as Killed prunes the
            /// rest.
            /// </summary>
            readonly Dictionary<int, float> _last = new Dictionary<int, float>();

            /// <summary>
            /// Whether <paramref name="killer"/> already has a kill within <see cref="RepeatWindow"/> of <paramref name="now"/>.
            /// Records this kill at <paramref name="now"/> and forgets those older than the window.
            /// </summary>
            public bool Killed(int killer, float now)
            {
                // Read before the overwrite below, so this compares with the previous kill; one
                // exactly 600 seconds later still counts as a repeat.
                bool repeat = _last.TryGetValue(killer, out float last) && now - last <= RepeatWindow;
                // Recorded even for a repeat, so kills under 600 seconds apart keep counting as
                // repeats.
                _last[killer] = now;

                // Collected first because the dictionary cannot change while it is enumerated; the
                // killer just recorded is never stale.
                var stale = new List<int>();
                foreach (var pair in _last)
                    if (now - pair.Value > RepeatWindow) stale.Add(pair.Key);
                foreach (int victim in stale) _last.Remove(victim);

                return repeat;
            }
        }
    }
}
