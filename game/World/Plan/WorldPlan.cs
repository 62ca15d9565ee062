/*
 * Builds a whole archipelago plan from a single integer seed. It turns the fixed zone table into
 * scaled zone centres and adds two hand-set locked islands. It then fills each zone by rejection
 * sampling and gives every island a height from summed sine waves plus noise. Weighted draws under
 * fit rules pick each island's shape, biome, theme and signature, and Character is re-run wherever
 * neighbours clash. Islands that cannot be built out are moved to a height set from each island
 * that can glide to them, and the rest get names. Reroll alone uses its own generator built from
 * the plan seed, island id and a salt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prinodex.World.Plan
{
    /// Generates the floating archipelago from one seed: zones, islands, their heights,
    /// character and names. Every step draws from the same random stream in a fixed
    /// order, so the order of the calls here must be kept.
    public static class WorldPlan
    {
        /// <summary>
        /// Seed Generate uses when the caller passes none.
        /// </summary>
        public const int DefaultSeed = 20261101;
        /// <summary>
        /// Full width of the square map; PlaceIslands keeps each island's edge at least BorderClear
        /// inside plus or minus MapSize / 2.
        /// </summary>
        public const float MapSize = 44000f;

        /// <summary>
        /// Least distance, beyond an island's half width, that PlaceIslands requires between the
        /// island centre and plan.WallDistance.
        /// </summary>
        public const float WallClear = 800f;
        public const float BorderClear = 400f;

        /// <summary>
        /// Zone table coordinates are in thousands; for example x = -12 becomes -12 * 1000 * 11 / 7
        /// ≈ -18857.
        /// </summary>
        const float ZoneScale = 11f / 7f;

        /// <summary>
        /// Rolled heights are clamped to LowestGround..HighestGround, and ClearGlides also caps at
        /// HighestGround.
        /// </summary>
        public const float LowestGround = -400f;
        public const float HighestGround = 450f;
        public const float Abyss = -1200f;
        /// <summary>
        /// In ClearGlides the horizontal gap is divided by this to give the height lost on a glide;
        /// a gap of 880 loses 100.
        /// </summary>
        public const float GlideFlared = 8.8f;
        public const float GlideMargin = 20f;
        public const float UndersideShare = .35f;

        /// <summary>
        /// Weighted walks these arrays in order, so reordering or adding entries changes which item
        /// a given draw picks.
        /// </summary>
        public static readonly string[] Shapes =
        { "Mountains", "Hills", "Mesa", "Crescent", "Shattered", "Spire" };

        public static readonly string[] Biomes =
        { "Meadow", "Blossom", "Pinewood", "Autumn", "MushroomWood", "Highland", "Deadwood", "Ashfall" };

        public static readonly string[] Themes =
        { "OldTemple", "Village", "Keep", "SkyYard", "Wreck", "Wild" };

        public static readonly string[] Signatures =
        { "None", "Waterfall", "Colossus", "GiantTree", "Hollow", "CrystalCave", "StoneArch", "FloatingShards" };

        /// <summary>
        /// The array index becomes the zone Id, and Generate pins its locked islands to indices 0
        /// and 5, so reordering moves them.
        /// </summary>
        static readonly (int tier, string name, float x, float z)[] ZoneSeeds =
        {
            (1, "Sunward", -12f, -8.8f),
            (1, "Greenhold", -8.8f, -12f),
            (1, "Dawnreach", 12f, 8.8f),
            (1, "Larkmoor", 8.8f, 12f),

            (2, "Copperfell", -12.6f, -3.4f),
            (2, "Hollowmere", -7.4f, -7.4f),
            (2, "Rustmarch", -3.4f, -12.6f),
            (2, "Emberfell", 12.6f, 3.4f),
            (2, "Goldmere", 7.4f, 7.4f),
            (2, "Tanmarch", 3.4f, 12.6f),

            (3, "Westgale", -6.6f, -0.8f),
            (3, "Southgale", -0.8f, -6.6f),
            (3, "Eastgale", 6.6f, 0.8f),
            (3, "Northgale", 0.8f, 6.6f),
            (3, "Farwest", -11.2f, 3.6f),
            (3, "Farsouth", 3.6f, -11.2f),
            (3, "Fareast", 11.2f, -3.6f),
            (3, "Farnorth", -3.6f, 11.2f),

            (4, "The Heart", 0f, 0f),
            (4, "The Northwest Waste", -8.6f, 8.6f),
            (4, "The Southeast Waste", 8.6f, -8.6f),
        };

        /// <summary>
        /// Shares sum to 1 and are read as a running total; a roll of .5 passes Islet (.30) and
        /// lands in Small (.68).
        /// </summary>
        static readonly (string size, float min, float max, float share)[] SizeClasses =
        {
            ("Islet", 120f, 250f, .30f),
            ("Small", 250f, 450f, .38f),
            ("Medium", 450f, 750f, .24f),
            ("Large", 750f, 1000f, .08f),
        };

        /// <summary>
        /// Target count per zone, counting the anchor and any pre-placed islands; tier 4 and any
        /// other tier give 14.
        /// </summary>
        static int IslandsPerZone(int tier) =>
            tier == 1 ? 10 : tier == 2 ? 10 : tier == 3 ? 12 : 14;

        /// <summary>
        /// Width range for a zone's anchor island; any tier above 3 uses 1000..1600.
        /// </summary>
        static (float min, float max) AnchorRange(int tier) =>
            tier == 1 ? (800f, 1040f) : tier == 2 ? (850f, 1200f) : tier == 3 ? (950f, 1500f) : (1000f, 1600f);

        public const string Islet = "Islet", Small = "Small", Medium = "Medium", Large = "Large", Anchor = "Anchor";

        /// <summary>
        /// Least edge gap, as measured by WorldPlanData.Gap, between a new island and every island
        /// already placed, in any zone.
        /// </summary>
        public static float SpacingIn(int tier) => tier <= 2 ? 1300f : 1600f;

        /// <summary>
        /// A size that is neither Anchor nor in SizeClasses yields the default (0, 0).
        /// </summary>
        public static (float min, float max) SizeRange(string size, int tier) =>
            size == Anchor ? AnchorRange(tier)
            : SizeClasses.Where(c => c.size == size).Select(c => (c.min, c.max)).FirstOrDefault();

        /// <summary>
        /// Pairs not listed weigh 0, so Meadow never appears beyond tier 2; at tier 1 the total is
        /// 9.5, giving Meadow 4 / 9.5 ≈ 42%.
        /// </summary>
        static float BiomeWeight(string biome, int tier) => (biome, tier) switch
        {
            ("Meadow", 1) => 4f,
            ("Meadow", 2) => 1f,
            ("Blossom", 1) => 3f,
            ("Blossom", 2) => .5f,
            ("Pinewood", 1) => 2f,
            ("Pinewood", 2) => 3f,
            ("Pinewood", 3) => .5f,
            ("Autumn", 1) => .5f,
            ("Autumn", 2) => 4f,
            ("Autumn", 3) => 1f,
            ("MushroomWood", 2) => 2f,
            ("MushroomWood", 3) => 2.5f,
            ("Highland", 2) => .5f,
            ("Highland", 3) => 4f,
            ("Highland", 4) => 1f,
            ("Deadwood", 3) => 2.5f,
            ("Deadwood", 4) => 3f,
            ("Ashfall", 3) => .5f,
            ("Ashfall", 4) => 4f,
            _ => 0f,
        };

        /// <summary>
        /// Every theme has a positive weight at tiers 1 to 4; only ThemeFits narrows the choice,
        /// and only for islets.
        /// </summary>
        static float ThemeWeight(string theme, int tier) => (theme, tier) switch
        {
            ("OldTemple", 1) => 2f,
            ("OldTemple", 2) => 2f,
            ("OldTemple", 3) => 1.5f,
            ("OldTemple", 4) => 1.5f,
            ("Village", 1) => 3f,
            ("Village", 2) => 2.5f,
            ("Village", 3) => 1.5f,
            ("Village", 4) => .5f,
            ("Keep", 1) => .5f,
            ("Keep", 2) => 1.5f,
            ("Keep", 3) => 2.5f,
            ("Keep", 4) => 3f,
            ("SkyYard", 1) => 1f,
            ("SkyYard", 2) => 1.5f,
            ("SkyYard", 3) => 2f,
            ("SkyYard", 4) => 2f,
            ("Wreck", 1) => 1f,
            ("Wreck", 2) => 1.5f,
            ("Wreck", 3) => 2f,
            ("Wreck", 4) => 2.5f,
            ("Wild", 1) => 2f,
            ("Wild", 2) => 1.5f,
            ("Wild", 3) => 1.5f,
            ("Wild", 4) => 1f,
            _ => 0f,
        };

        /// <summary>
        /// Each of the five sizes fits at least one shape, so the shape draw in Character cannot
        /// come back null for them.
        /// </summary>
        public static bool ShapeFits(string shape, string size) => shape switch
        {
            "Mountains" => size == Medium || size == Large || size == Anchor,
            "Hills" => size == Small || size == Medium || size == Large || size == Anchor,
            "Mesa" => size == Islet || size == Small || size == Medium || size == Large,
            "Crescent" => size == Medium || size == Large || size == Anchor,
            "Shattered" => size == Islet || size == Small || size == Medium || size == Large,
            "Spire" => size == Islet || size == Small,
            _ => false,
        };

        /// <summary>
        /// Islets may only take OldTemple, Wreck or Wild; every theme fits any other size.
        /// </summary>
        public static bool ThemeFits(string theme, string size) =>
            size != Islet || theme == "OldTemple" || theme == "Wreck" || theme == "Wild";

        /// <summary>
        /// None fits only islets and small islands, so larger ones always get a real signature;
        /// FloatingShards fits anything, so the draw never runs empty.
        /// </summary>
        public static bool SignatureFits(string signature, string shape, string size) => signature switch
        {
            "None" => size == Islet || size == Small,
            "Waterfall" => (size == Medium || size == Large || size == Anchor)
                && (shape == "Mountains" || shape == "Hills" || shape == "Mesa" || shape == "Crescent"),
            "Colossus" => (size == Large || size == Anchor)
                && (shape == "Mountains" || shape == "Hills" || shape == "Crescent"),
            "GiantTree" => size != Islet && shape != "Shattered",
            "Hollow" => shape == "Hills" && (size == Medium || size == Large || size == Anchor),
            "CrystalCave" => shape == "Mountains" || shape == "Mesa",
            "StoneArch" => size != Islet,
            "FloatingShards" => true,
            _ => false,
        };

        public static WorldPlanData Generate(int seed = DefaultSeed)
        {
            var random = new System.Random(seed);

            // Zones come straight from ZoneSeeds with Id equal to their index.
            var data = new WorldPlanData
            {
                Seed = seed, MapSize = MapSize,
                Zones = ZoneSeeds.Select((z, i) => new ZonePlan
                {
                    Id = i, Name = z.name, Tier = z.tier, X = z.x * 1000f * ZoneScale, Z = z.z * 1000f * ZoneScale,
                }).ToArray(),
            };
            var islands = new List<IslandPlan>();

            // Placed at zone 0's centre as its anchor, so PlaceIslands adds no second anchor
            // there; Locked keeps its height, character and name through every later step.
            islands.Add(new IslandPlan
            {
                Name = "Hearthfall", Zone = 0, Tier = 1,
                X = data.Zones[0].X, Y = -15f, Z = data.Zones[0].Z,
                Across = 1040f, Size = Anchor,
                Shape = "Mountains", Biome = "Meadow", Theme = "OldTemple", Signature = "Colossus",
                Sites = 7, Chests = 14, Seed = 7, Landmark = true, Locked = true,
            });
            // Being Medium rather than Anchor, this island still leaves zone 5 needing its own
            // anchor, and it reserves spacing around the zone centre.
            islands.Add(new IslandPlan
            {
                Name = "The Sunken Hall", Zone = 5, Tier = 2,
                X = data.Zones[5].X, Y = 30f, Z = data.Zones[5].Z,
                Across = 560f, Size = Medium,
                Shape = "Hills", Biome = "Autumn", Theme = "Keep", Signature = "Hollow",
                Sites = 5, Chests = 8, Seed = 23, Locked = true,
            });

            // The two locked islands stay at indices 0 and 1 because PlaceIslands only appends.
            PlaceIslands(data, islands, random);
            data.Islands = islands.ToArray();
            // Ids equal array positions; Reroll indexes plan.Islands by id, and the Names fallback
            // uses Id.
            for (int i = 0; i < data.Islands.Length; i++) data.Islands[i].Id = i;

            // Heights come before Character, so changing either step shifts the random draws of
            // everything after it.
            RollHeights(data, random);

            foreach (var island in data.Islands)
            {
                if (!island.Locked) Character(island, random);
            }

            // Clash checks need every island's character set, which the loop above guarantees for
            // unlocked ones.
            SeparateNeighbours(data, random);
            // Runs after character is final because CanBuildOut reads Size, Shape and Chests.
            ClearGlides(data);
            Names(data, random);
            return data;
        }

        static void PlaceIslands(WorldPlanData plan, List<IslandPlan> islands, System.Random random)
        {
            // Uniform value in [a, b) drawn from the shared generator.
            float Between(float a, float b) => a + (float)random.NextDouble() * (b - a);
            float halfGround = MapSize / 2f;
            // Half side of the square sampled around a zone centre; points that fall in another
            // zone are rejected below.
            const float zoneReach = 14142.856f;

            foreach (var zone in plan.Zones)
            {
                // Count what is already placed in this zone.
                int existing = islands.Count(i => i.Zone == zone.Id);

                var wanted = new List<(string size, float across)>();
                if (!islands.Any(i => i.Zone == zone.Id && i.Size == Anchor))
                    wanted.Add((Anchor, Between(AnchorRange(zone.Tier).min, AnchorRange(zone.Tier).max)));

                // Rolls size classes until the zone reaches its target; a roll above the final
                // running total adds nothing, and the loop simply rolls again.
                while (wanted.Count + existing < IslandsPerZone(zone.Tier))
                {
                    double roll = random.NextDouble();
                    float share = 0f;
                    foreach (var (size, min, max, weight) in SizeClasses)
                    {
                        share += weight;
                        if (roll > share) continue;
                        wanted.Add((size, Between(min, max)));
                        break;
                    }
                }

                // Big places first: they are the ones the spacing is hardest on.
                foreach (var (size, across) in wanted.OrderByDescending(w => w.across))
                {
                    float half = across * .5f;
                    // If all 60000 tries fail, the island is left out and the zone ends below its
                    // target.
                    for (int attempt = 0; attempt < 60000; attempt++)
                    {
                        float x = Between(zone.X - zoneReach, zone.X + zoneReach);
                        float z = Between(zone.Z - zoneReach, zone.Z + zoneReach);

                        // For example, width 1000 gives half 500, so |x| and |z| must stay within
                        // 22000 - 500 - 400 = 21100.
                        if (Math.Abs(x) > halfGround - half - BorderClear || Math.Abs(z) > halfGround - half - BorderClear) continue;
                        if (plan.ZoneAt(x, z) != zone.Id) continue;
                        if (plan.WallDistance(x, z) < half + WallClear) continue;

                        // Temporary island used only to measure gaps; it is never added.
                        var candidate = new IslandPlan { X = x, Z = z, Across = across };
                        if (islands.Any(o => WorldPlanData.Gap(o, candidate) < SpacingIn(zone.Tier))) continue;

                        // The per-island Seed is drawn only when a spot is found, so failed
                        // islands consume no seed draw.
                        islands.Add(new IslandPlan
                        {
                            Zone = zone.Id, Tier = zone.Tier, X = x, Z = z, Across = across,
                            Size = size, Landmark = size == Anchor, Seed = random.Next(1, int.MaxValue),
                        });
                        break;
                    }
                }
            }
        }

        static void RollHeights(WorldPlanData plan, System.Random random)
        {
            // Five plane waves, each with a random direction a, phase b and wavelength of
            // 4800..8400, give nearby islands similar heights.
            float Between(float a, float b) => a + (float)random.NextDouble() * (b - a);

            (float a, float b, float wl)[] waves = Enumerable.Range(0, 5).Select(_ => (
                Between(0, 6.283f), Between(0, 6.283f), 6000f * Between(.8f, 1.4f))).ToArray();

            foreach (var island in plan.Islands)
            {
                double s = 0;
                foreach (var (a, b, wl) in waves)
                    s += Math.Sin((island.X * Math.Cos(a) + island.Z * Math.Sin(a)) / wl * 6.283 + b);
                // The mean of the five waves is stretched by 1.9 and clamped, so s lies in -1..1.
                s = Math.Max(-1, Math.Min(1, s / 5 * 1.9));

                // For example, s = 1 gives 450 ± 40, which the clamp then caps at 450; s = -1
                // gives about -400.
                float raw = 25f + 425f * (float)s + Between(-40f, 40f);
                // About 8% of islands get an extra jump of 180..320 up or down.
                if (random.NextDouble() < .08) raw += (random.NextDouble() < .5 ? -1f : 1f) * Between(180f, 320f);

                // Locked islands keep the heights they were given.
                if (!island.Locked)
                    island.Y = Math.Max(LowestGround, Math.Min(HighestGround, raw));
            }
        }

        /// <summary>
        /// Returns null when every weight is 0; with weights 4, 3, 2, .5 and pick 5, subtracting
        /// leaves 1, then -2, so the second item wins.
        /// </summary>
        static string Weighted(string[] items, Func<string, float> weight, System.Random random)
        {
            float total = items.Sum(weight);
            if (total <= 0) return null;

            float pick = (float)random.NextDouble() * total;
            foreach (var item in items)
            {
                float w = weight(item);
                if (w <= 0) continue;
                pick -= w;
                if (pick <= 0) return item;
            }
            // Reached only if float rounding leaves pick just above zero; it then returns the last
            // item with positive weight.
            return items.Last(i => weight(i) > 0);
        }

        /// <summary>
        /// Shape is drawn before Signature because SignatureFits depends on it.
        /// </summary>
        static void Character(IslandPlan island, System.Random random)
        {
            island.Shape = Weighted(Shapes, s => ShapeFits(s, island.Size) ? 1f : 0f, random);
            island.Biome = Weighted(Biomes, b => BiomeWeight(b, island.Tier), random);
            island.Theme = Weighted(Themes, t => ThemeFits(t, island.Size) ? ThemeWeight(t, island.Tier) : 0f, random);
            // None weighs 5 for islets; an islet Mesa fits None, CrystalCave and FloatingShards,
            // so it gets None 5 times in 7.
            island.Signature = Weighted(Signatures,
                s => SignatureFits(s, island.Shape, island.Size) ? (s == "None" ? (island.Size == Islet ? 5f : 1f) : 1f) : 0f,
                random);

            var (sMin, sMax, cMin, cMax) = Budget(island.Size);
            // Random.Next excludes its upper bound, hence the + 1; Wild islands skip the sites
            // draw entirely, so they use one fewer draw.
            island.Sites = island.Theme == "Wild" ? 0 : random.Next(sMin, sMax + 1);
            island.Chests = random.Next(cMin, cMax + 1);
        }

        /// <summary>
        /// Deterministic for a given plan seed, id and salt, and independent of the Generate
        /// stream; locked islands are left as they are.
        /// </summary>
        public static void Reroll(WorldPlanData plan, int id, int salt)
        {
            var island = plan.Islands[id];
            if (island.Locked) return;

            var random = new System.Random(plan.Seed * 31 + id * 17 + salt);
            for (int attempt = 0; attempt < 200; attempt++)
            {
                // After 200 tries the last roll is kept even if it still clashes.
                Character(island, random);
                if (!Clashes(plan, island)) break;
            }
        }

        /// True when another island looks the same, or a near neighbour shares its biome or theme.
        public static bool Clashes(WorldPlanData plan, IslandPlan island)
        {
            foreach (var other in plan.Islands)
            {
                if (other == island) continue;

                // A full shape, biome and theme match counts only within the same zone or when the
                // signatures also match.
                if (other.Shape == island.Shape && other.Biome == island.Biome && other.Theme == island.Theme
                    && (other.Zone == island.Zone || other.Signature == island.Signature))
                    return true;
            }
            // Any island returned by plan.Nearest(island, 2) that shares a biome or theme is a
            // clash.
            foreach (var near in plan.Nearest(island, 2))
            {
                if (near.Biome == island.Biome || near.Theme == island.Theme) return true;
            }
            return false;
        }

        /// Re-rolls clashing islands until none clash or the passes run out.
        static void SeparateNeighbours(WorldPlanData plan, System.Random random)
        {
            // Re-rolling one island can make another clash again, so the passes repeat; an island
            // fixed during a pass still counts as unsettled, so one more pass is needed to
            // confirm.
            for (int pass = 0; pass < 40; pass++)
            {
                int unsettled = 0;
                foreach (var island in plan.Islands)
                {
                    if (island.Locked || !Clashes(plan, island)) continue;
                    unsettled++;
                    for (int attempt = 0; attempt < 30; attempt++)
                    {
                        Character(island, random);
                        if (!Clashes(plan, island)) break;
                    }
                }
                if (unsettled == 0) return;
            }
        }

        /// Raises islands that cannot be built out just out of glide reach of the islands that could glide to them.
        static void ClearGlides(WorldPlanData plan)
        {
            // Moving one island changes which islands can glide to others, so the passes repeat,
            // up to 8.
            for (int pass = 0; pass < 8; pass++)
            {
                bool moved = false;
                foreach (var target in plan.Islands)
                {
                    if (target.Locked || CanBuildOut(target)) continue;
                    foreach (var source in plan.Islands)
                    {
                        if (!plan.CanGlide(source, target)) continue;
                        // For example, source Y 300 and gap 880 give 300 - 20 - 100 + 2 = 182;
                        // each qualifying source overwrites Y in turn, so the last one in array
                        // order decides.
                        target.Y = Math.Min(HighestGround, source.Y - GlideMargin - WorldPlanData.Gap(source, target) / GlideFlared + 2f);
                        // Set whenever any pair can still glide, even if Y did not change, so
                        // passes continue while any glide remains.
                        moved = true;
                    }
                }
                if (!moved) return;
            }
        }

        /// <summary>
        /// Islets, Spires, Shattered islands and islands with fewer than 2 chests cannot be built
        /// out.
        /// </summary>
        public static bool CanBuildOut(IslandPlan island) =>
            island.Size != Islet && island.Shape != "Spire" && island.Shape != "Shattered" && island.Chests >= 2;

        /// <summary>
        /// Anchor, like any size not listed, falls to the default branch: 5..8 sites and 12..20
        /// chests.
        /// </summary>
        static (int sitesMin, int sitesMax, int chestsMin, int chestsMax) Budget(string size) => size switch
        {
            Islet => (0, 1, 0, 1),
            Small => (1, 2, 2, 4),
            Medium => (2, 3, 4, 8),
            Large => (3, 5, 8, 14),
            _ => (5, 8, 12, 20),
        };

        /// Names every unlocked island from a biome word and a size word, avoiding names already taken.
        static void Names(WorldPlanData plan, System.Random random)
        {
            // Locked islands' names are reserved first, so no rolled name can repeat them.
            var taken = new HashSet<string>(plan.Islands.Where(i => i.Locked).Select(i => i.Name));
            foreach (var island in plan.Islands)
            {
                if (island.Locked) continue;
                var biomeWords = BiomeWords[island.Biome];
                var sizeWords = SizeWords[island.Size];

                string name = null;
                for (int attempt = 0; attempt < 200; attempt++)
                {
                    var biome = biomeWords[random.Next(biomeWords.Length)];
                    var size = sizeWords[random.Next(sizeWords.Length)];
                    // Anchors put the size word first, as in "Grand Clover"; all other islands
                    // read biome then size, as in "Clover Mote".
                    name = island.Size == Anchor ? $"{size} {biome}" : $"{biome} {size}";
                    if (taken.Add(name)) break;
                    name = null;
                }
                // With ten biome words and six size words there are 60 pairings; if 200 tries find
                // none free, the Id is appended, as in "Clover Mote 37".
                island.Name = name ?? $"{biomeWords[0]} {sizeWords[0]} {island.Id}";
                taken.Add(island.Name);
            }
        }

        /// <summary>
        /// Needs a key for every biome that Character can draw, or the lookup in Names throws.
        /// </summary>
        static readonly Dictionary<string, string[]> BiomeWords = new Dictionary<string, string[]>
        {
            ["Meadow"] = new[] { "Clover", "Sorrel", "Barley", "Lark", "Bramble", "Honey", "Sunny", "Thistle", "Mallow", "Tansy" },
            ["Blossom"] = new[] { "Petal", "Rosy", "Blush", "Cherry", "Almond", "Maiden", "Pearl", "Plum", "Hawthorn", "Quince" },
            ["Pinewood"] = new[] { "Pine", "Resin", "Needle", "Fir", "Larch", "Spruce", "Hemlock", "Juniper", "Cedar", "Tamarack" },
            ["Autumn"] = new[] { "Russet", "Amber", "Copper", "Ember", "Hazel", "Sienna", "Harvest", "Maple", "Tawny", "Rowan" },
            ["MushroomWood"] = new[] { "Cap", "Spore", "Morel", "Damp", "Gill", "Moss", "Toadstool", "Mire", "Fen", "Truffle" },
            ["Highland"] = new[] { "Windy", "Heather", "Grey", "Cairn", "Ptarmigan", "Tor", "Bleak", "Curlew", "Scree", "Gale" },
            ["Deadwood"] = new[] { "Barren", "Hollow", "Bone", "Rook", "Withered", "Dry", "Crow", "Snag", "Gaunt", "Husk" },
            ["Ashfall"] = new[] { "Ash", "Cinder", "Soot", "Char", "Pyre", "Slag", "Smoke", "Black", "Clinker", "Scoria" },
        };

        /// <summary>
        /// Needs a key for every size PlaceIslands assigns, including Anchor.
        /// </summary>
        static readonly Dictionary<string, string[]> SizeWords = new Dictionary<string, string[]>
        {
            ["Islet"] = new[] { "Mote", "Skerry", "Stack", "Crumb", "Knoll", "Speck" },
            ["Small"] = new[] { "Holm", "Rock", "Perch", "Ledge", "Rest", "Bluff" },
            ["Medium"] = new[] { "Isle", "Rise", "Shelf", "Landing", "Haven", "Hold" },
            ["Large"] = new[] { "Reach", "Crown", "Downs", "Tableland", "Span", "Fells" },
            ["Anchor"] = new[] { "Greater", "High", "Old", "Grand", "Far", "Long" },
        };
    }
}
