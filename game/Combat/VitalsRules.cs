using UnityEngine;

namespace Prinodex.Combat
{
    /// <summary>
    /// Health and hunger, as pure numbers.
    /// </summary>
    public static class VitalsRules
    {
        /// <summary>
        /// Both bars run 0 to 100; HungerDrain comes from MaxHunger, 100 / 2400 or about 0.042 per
        /// second.
        /// </summary>
        public const float MaxHealth = 100f;
        public const float MaxHunger = 100f;

        /// <summary>Seconds without taking damage before health regenerates.</summary>
        public const float RegenDelay = 8f;

        /// <summary>Health per second, regenerated once the delay has passed.</summary>
        public const float RegenRate = 0.5f;

        /// <summary>Below this hunger, regeneration is much slower.</summary>
        public const float HungryBelow = 25f;

        /// <summary>
        /// The share of the regeneration rate kept while hungry.
        /// </summary>
        public const float HungryRegenShare = 0.15f;

        /// <summary>
        /// Hunger lost per second: a full bar in forty minutes.
        /// </summary>
        public const float HungerDrain = MaxHunger / (40 * 60);

        /// <summary>
        /// Strict: hunger of exactly 25 is not hungry. While hungry, regeneration is 0.5 * 0.15 =
        /// 0.075 health per second.
        /// </summary>
        public static bool IsHungry(float hunger) => hunger < HungryBelow;

        /// <summary>
        /// Health per second, before world modifiers: nothing before the delay has
        /// passed, then the full rate, or a share of it while hungry.
        /// </summary>
        public static float Regeneration(float secondsSinceDamage, float hunger) =>
            secondsSinceDamage < RegenDelay
                ? 0f
                : RegenRate * (IsHungry(hunger) ? HungryRegenShare : 1f);

        /// <summary>Hunger after <paramref name="seconds"/>; never below zero.</summary>
        public static float Drain(float hunger, float seconds) =>
            Mathf.Max(0f, hunger - HungerDrain * seconds);

        /// <summary>Seconds from dying to respawning.</summary>
        public const float RespawnDelay = 4f;

        /// <summary>Health restored on respawning, not the full 100.</summary>
        public const float RespawnHealth = 60f;
    }
}
