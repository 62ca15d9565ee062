using System;
using System.Collections.Generic;

namespace Prinodex.Combat
{
    /// <summary>
    /// Chest and drop rolls. A pack holds nothing, a cache holds 1-2 rolls and an
    /// old chest holds 2-4. Either chest may carry the tier's disk (~50% old chest,
    /// ~20% cache), which takes the place of one roll. The other rolls are scrap,
    /// wood, ammo, meat (hide or bone) or berries. The theme and tier set the
    /// split between them. This is kept out of the MonoBehaviours so the rules
    /// can be tested offline.
    ///
    /// Theme bias: a chest leans toward what its place is for. Lean() below
    /// shifts the mix of plain rolls between scrap/wood/ammo/meat. The old temple
    /// also raises the disk chance by half. The theme never changes how many
    /// rolls a chest has.
    /// </summary>
    public static class Loot
    {
        /// <summary>About half an old chest carries the current tier's disk.</summary>
        public const double DiskInOldChest = 0.50;

        /// <summary>Scattered caches are the pickier source, about a fifth.</summary>
        public const double DiskInCache = 0.20;

        /// <summary>
        /// A Pack always rolls empty. The other two kinds differ in how many rolls they get and in
        /// their disk chance.
        /// </summary>
        public enum Chest : byte { Cache, OldChest, Pack }

        /// <summary>What the place a chest stands in is like. The loot rolls lean that way.</summary>
        public enum Theme : byte
        {
            None,       // plain open ground
            OldTemple,  // a ruined citadel: a better chance of a disk
            Village,    // hamlet: food and wood
            Keep,       // watchpost: the place to find ammo
            SkyYard,    // sky-zone camp: mostly scrap
            Wreck,      // a downed ship: mostly scrap
            Wild,       // the Faunwild: hides, bones and berries
        }

        /// <summary>
        /// Each theme's own shape of the plain rolls, checked in order. The
        /// five-way draw is scrap, wood, ammo, meat and berries for the rest. The
        /// default theme is the baseline, so a chest with no theme keeps the
        /// plain mix.
        /// </summary>
        private static (double Scrap, double Wood, double Ammo, double Meat) Lean(Theme theme, int tier) => theme switch
        {
            Theme.Village => (0.25, 0.40, 0.05, 0.00),  // hamlet: food and wood
            Theme.Keep => (0.35, 0.05, 0.55, 0.00),     // watchpost: mostly ammo
            Theme.SkyYard => (0.80, 0.15, 0.05, 0.00), // cog country: parts for a home in the sky
            Theme.Wreck => (0.85, 0.10, 0.05, 0.00),   // the hull it fell to: heavier and steadier
            Theme.Wild => (0.10, 0.05, 0.00, 0.50),    // the Faunwild: hides and bones, berries for the rest
            _ => (tier >= 2 ? 0.70 : 0.60, 0.15, 0.12, 0.00), // no theme, or the old temple
        };

        /// <summary>
        /// One chest's contents. First comes an optional tier-disk line, then the
        /// plain rolls: Pack 0, Cache 1-2, OldChest 2-4. The disk takes the place
        /// of one roll.
        ///
        /// The theme changes two things. It sets how often a disk turns up (one
        /// and a half times as often at the old temple). It also sets the mix of
        /// the rest (Lean above).
        /// </summary>
        public static List<(string item, int count)> Roll(Chest kind, int tier, Random random, Theme theme = Theme.None)
        {
            var result = new List<(string, int)>();
            if (kind == Chest.Pack)
                return result;
            // Random.Next(n) gives 0..n-1, so an old chest gets 2-4 rolls and a cache gets 1-2.
            int rolls = kind == Chest.OldChest ? 2 + random.Next(3) : 1 + random.Next(2);
            // At the old temple the chances become 0.75 for an old chest and 0.30 for a cache.
            // Both stay below 1, so a disk is never certain.
            double diskChance = (kind == Chest.OldChest ? DiskInOldChest : DiskInCache)
                                * (theme == Theme.OldTemple ? 1.5 : 1.0);
            if (random.NextDouble() < diskChance)
            {
                string tree = Knowledge.DiskTree(tier, random);
                // The disk id uses the tier clamped to 1..Knowledge.Tiers, while DiskTree gets the
                // tier as it was passed.
                result.Add((Knowledge.DiskId(tree, Math.Clamp(tier, 1, Knowledge.Tiers)), 1));
                // The disk uses up one roll. A cache that drew a single roll and a disk holds only
                // the disk.
                rolls--;
            }

            // Lean's shares are bands of one draw in [0, 1), and whatever the four leave over goes
            // to berries. Village leaves 0.30, Wild leaves 0.35, and the plain mix at tier 2 and
            // up leaves only 0.03. The four shares must not sum past 1.
            var (scrapShare, woodShare, ammoShare, meatShare) = Lean(theme, tier);
            for (int i = 0; i < rolls; i++)
            {
                double roll = random.NextDouble();
                // Scrap counts run 1-4 from an old chest and 1-3 from a cache, plus 1 at tier 2
                // and up. Wood is 5-15, ammo 6-18, hide or bone 1-3 (hide 60% of the time), and
                // berries 3-8.
                if (roll < scrapShare)
                    result.Add((Items.Scrap[random.Next(Items.Scrap.Length)].Id,
                        1 + random.Next(kind == Chest.OldChest ? 4 : 3) + (tier >= 2 ? 1 : 0)));
                else if (roll < scrapShare + woodShare)
                    result.Add(("wood", 5 + random.Next(11)));
                else if (roll < scrapShare + woodShare + ammoShare)
                    result.Add(("pistol_ammo", 6 + random.Next(13)));
                else if (roll < scrapShare + woodShare + ammoShare + meatShare)
                    result.Add(random.NextDouble() < 0.6
                        ? ("hide", 1 + random.Next(3))
                        : ("bone", 1 + random.Next(3)));
                else
                    result.Add(("berries", 3 + random.Next(6)));
            }
            return result;
        }
    }
}
