/*
 * Turns one planned island into the IsleSettings its generator builds from. Locked islands take a
 * preset, SunkenHall when the seed matches it and Default otherwise, and only their biome and tier
 * come from the plan. Other islands start from IsleLayout settings for their shape, seed and
 * radius. The plan's sites, theme, decay, tree space and tags are then laid over those settings,
 * and finally any mountain, hill or hollow values.
 */
using Prinodex.World.Isle;
using UnityEngine;

namespace Prinodex.World.Plan
{
    /// <summary>
    /// The bridge from plan to isle: a board becomes the IsleSettings its GPU
    /// generator already understands.
    /// </summary>
    public static class PlanIsland
    {
        private const int FirstTreeSpace = 32;

        public static IsleForm Form(string shape)
        {
            // A null or unparseable shape falls back to Round.
            return System.Enum.TryParse(shape, out IsleForm form) ? form : IsleForm.Round;
        }

        public static IsleSettings Settings(IslandPlan island)
        {
            if (island.Locked)
            {
                IsleSettings locked = island.Seed == IsleSettings.SunkenHall.Seed
                    ? IsleSettings.SunkenHall
                    : IsleSettings.Default;
                locked.Biome = island.Biome;
                locked.Tier = island.Tier;
                return locked;
            }

            float radius = island.Across * 0.5f;
            IsleSettings s = IsleLayout.SettingsFor(Form(island.Shape), island.Seed, radius);
            s.RuinSites = island.Sites;
            s.Theme = System.Enum.TryParse(island.Theme, out IsleTheme t) ? t : IsleTheme.Shattered;
            // Decay lies between 0.35 and 0.845; seed 250 gives 0.35 + 0.5 × 50/100 = 0.6.
            s.Decay = 0.35f + 0.5f * (island.Seed % 100) / 100f;
            s.TreeSpace = FirstTreeSpace + island.Id;
            s.Biome = island.Biome;
            s.Tier = island.Tier;
            s.Signature = island.Signature;
            s.Landmark = island.Landmark;

            if (island.Shape == "Mountains")
            {
                // Medium gives 1, Large gives 2, and any other size gives 3.
                s.Mountains = island.Size == "Medium" ? 1 : island.Size == "Large" ? 2 : 3;
                // Radius 400 gives 136; the cap of 190 applies from about radius 559.
                s.MountainHeight = Mathf.Min(radius * 0.34f, 190f);
            }
            else if (island.Shape == "Hills")
            {
                // Radius 100 gives 9, held between 8 and 26.
                s.HillHeight = Mathf.Clamp(radius * 0.09f, 8f, 26f);
                if (island.Signature == "Hollow")
                {
                    s.Hollow = true;
                    s.HollowOffset = radius * 0.40f;
                    s.HollowBearing = island.Seed % 360;
                    s.HollowOpening = radius * 0.236f;
                    s.HollowHall = radius * 0.40f;
                    s.HollowDepth = Mathf.Min(radius * 0.214f, 90f);
                    s.HollowArches = 2;
                    s.HollowWindows = 4;
                    s.LakeRadius = radius * 0.093f;
                }
            }
            return s;
        }
    }
}
