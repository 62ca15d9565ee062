using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>The rules ShipHealth deals damage by: how much a hurt part still does, what a part can take,
    /// how hard a crash hits and how a blow spreads from where it lands.</summary>
    public static class ShipDamage
    {
        /// <summary>A crash slower than this, m/s, leaves no mark: a ship coming in to a berth.</summary>
        public const float SafeSpeed = 3f;

        /// <summary>Damage a crash does where it hits, for every m/s over the safe speed.</summary>
        public const float DamagePerSpeed = 10f;

        /// <summary>How far a crash reaches through the hull, metres: full at the point, none this far off.</summary>
        public const float ImpactReach = 6f;

        /// <summary>What a part does for its health share: all of it whole, nothing broken, and in between as
        /// much as is left of it.</summary>
        public static float Working(float share) => Mathf.Clamp01(share);

        /// <summary>The parts made of metal, mended at the metalwork: the engines, the lift cores and the guns.</summary>
        public static bool MetalPart(string type) =>
            type == ShipParts.Engine || type == ShipParts.LiftCore || ShipGuns.IsGun(type);

        /// <summary>What a part can take before it breaks: as much as a wooden cell, and half as much again
        /// for one of metal.</summary>
        public static float PartHealth(string type) => MetalPart(type) ? 150f : 100f;

        /// <summary>The damage a crash does where it hits, at a closing speed, m/s.</summary>
        public static float ImpactDamage(float speed) => Mathf.Max(0f, speed - SafeSpeed) * DamagePerSpeed;

        /// <summary>The share of a crash's damage that reaches a cell or part this far from where it hit.</summary>
        public static float Falloff(float distance) => Spread(distance, ImpactReach);

        /// <summary>The parts that work and so can be hurt: the helm, the engines, the lift cores and the guns.
        /// Stairs, the cabin and the fittings carried aboard take no damage.</summary>
        public static bool Damageable(string type) => type == ShipParts.Helm || MetalPart(type);

        /// <summary>The share of a blow that reaches this far from where it landed: all of it there, none at
        /// the reach, and falling off straight between.</summary>
        public static float Spread(float distance, float reach) => Mathf.Clamp01(1f - distance / reach);
    }
}
