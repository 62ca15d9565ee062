using System;
using Prinodex.Weather;
using UnityEngine;

namespace Prinodex.Combat
{
    /// <summary>
    /// Where the rules change: the zone number at a position comes from the weather
    /// walls, and zone 1 is safe.
    /// </summary>
    public static class ZoneRules
    {
        /// <summary>
        /// Overrides the wall-based zones while set.
        /// </summary>
        public static Func<Vector3, int> Planned;

        /// <summary>The zone number at a position: the highest any wall gives, and at least 1.</summary>
        public static int ZoneAt(Vector3 position)
        {
            // Planned replaces the walls entirely and is not raised to 1, so anything it returns
            // at or below 1 is safe.
            if (Planned != null) return Planned(position);

            // Starting at 1 means no walls, or none reaching here, gives the safe zone;
            // overlapping walls give the highest.
            int zone = 1;
            foreach (var wall in WeatherWall.All)
                zone = Mathf.Max(zone, wall.ZoneAt(position));
            return zone;
        }
        /// <summary>Zone 1: no combat or drops.</summary>
        public static bool IsSafe(Vector3 position) => ZoneAt(position) <= 1;

        /// <summary>One player's damage to another only counts where neither is safe.</summary>
        public static bool PlayerMayHurtPlayer(Vector3 attacker, Vector3 target) =>
            !IsSafe(attacker) && !IsSafe(target);

        /// <summary>Whether a death drops the pack: not when lost to the abyss, and not where it is safe.</summary>
        public static bool DropsPackOnDeath(Vector3 position, bool lostToAbyss) =>
            !lostToAbyss && !IsSafe(position);

        /// <summary>A ship's weapon only hurts another ship where neither is safe.</summary>
        public static bool ShipGunMayHurtShip(Vector3 firingShip, Vector3 targetShip) =>
            !IsSafe(firingShip) && !IsSafe(targetShip);
    }
}
