/*
 * Checks a world plan against layout and variety rules and returns a message for each rule it
 * breaks, collecting them all instead of stopping at the first. The checks run in a fixed
 * sequence: island and landmark counts per zone, then a grid sweep for touching zones whose tiers
 * differ by more than one. Next come placement, size and catalogue checks on each island, then
 * pairwise spacing and look-alike checks. Last are nearest-neighbour variety and glide
 * reachability against build-out. Every message goes into one shared list through a local helper.
 */
namespace Prinodex.World.Plan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class WorldPlanChecker
    {
        public static List<string> Check(WorldPlanData plan)
        {
            var problems = new List<string>();
            void Problem(string text) => problems.Add(text);
            // Labels an island for messages by indexing Zones with its zone number, as the rest of
            // the method does, so zone numbers must be valid positions in Zones.
            string Who(IslandPlan i) => $"{i.Id} {i.Name} (zone {plan.Zones[i.Zone].Name})";

            // The shape of the world: how many islands in each zone, one landmark apiece.
            foreach (var zone in plan.Zones)
            {
                var count = plan.Islands.Count(i => i.Zone == zone.Id);
                // Tiers 1 and 2 want 10 islands and tier 3 wants 12; any other tier, including 0
                // or a negative one, wants 14.
                var want = zone.Tier switch { 1 => 10, 2 => 10, 3 => 12, _ => 14 };
                if (count != want) Problem($"Zone {zone.Name} has {count} islands, wants {want}.");

                // Exactly one landmark is allowed, so a zone with none and a zone with two are
                // both reported.
                var landmarks = plan.Islands.Count(i => i.Zone == zone.Id && i.Landmark);
                if (landmarks != 1) Problem($"Zone {zone.Name} has {landmarks} landmarks, wants 1.");
            }

            var half = plan.MapSize * 0.5f;
            var seenEdges = new HashSet<(int, int)>();
            // Samples the square map on a 100 m grid starting at its corner and compares each
            // sample with the next one along x and along z. For example, MapSize 1000 gives half
            // 500 and ten samples per axis, from -500 to 400.
            for (var x = -half; x < half; x += 100f)
                for (var z = -half; z < half; z += 100f)
                {
                    var here = plan.ZoneAt(x, z);
                    foreach (var there in new[] { plan.ZoneAt(x + 100, z), plan.ZoneAt(x, z + 100) })
                    {
                        if (there == here) continue;
                        // The pair is stored with the smaller zone first, so (3,5) and (5,3) are
                        // one key. Add runs only when the tiers are too far apart, and it returns
                        // false on a repeat, so a long border is reported once.
                        if (Math.Abs(plan.Zones[here].Tier - plan.Zones[there].Tier) > 1 &&
                            seenEdges.Add((Math.Min(here, there), Math.Max(here, there))))
                            Problem($"Zones {plan.Zones[here].Name} (tier {plan.Zones[here].Tier}) and {plan.Zones[there].Name} (tier {plan.Zones[there].Tier}) touch.");
                    }
                }

            // The islands themselves, one at a time.
            var names = new HashSet<string>();
            foreach (var i in plan.Islands)
            {
                // Only the second and later holders of a repeated name are reported; the first one
                // is accepted.
                if (string.IsNullOrEmpty(i.Name) || !names.Add(i.Name)) Problem($"Island {i.Id}: the name '{i.Name}' is empty or used twice.");
                if (plan.Zones[i.Zone].Tier != i.Tier) Problem($"{Who(i)}: tier {i.Tier} in a tier {plan.Zones[i.Zone].Tier} zone.");

                if (plan.ZoneAt(i.X, i.Z) != i.Zone) Problem(Who(i) + " stands outside its zone.");

                // Subtracting half of Across measures from the island's rim rather than its
                // centre: a centre 300 m from a wall with Across 200 leaves 200 m.
                var wall = plan.WallDistance(i.X, i.Z) - i.Across * 0.5f;
                if (wall < WorldPlan.WallClear) Problem($"{Who(i)} is {wall:F0} m from a wall (at least {WorldPlan.WallClear:F0}).");

                // The map is a square centred on the origin, so the nearest edge is set by the
                // larger of |X| and |Z|. With half 2000, X 1500, Z -1700 and Across 200, the
                // result is 2000 - 1700 - 100 = 200.
                var storm = half - Math.Max(Math.Abs(i.X), Math.Abs(i.Z)) - i.Across * 0.5f;
                if (storm < WorldPlan.BorderClear) Problem($"{Who(i)} is {storm:F0} m from the edge storm (at least {WorldPlan.BorderClear:F0}).");

                if (i.Y < WorldPlan.LowestGround || i.Y > WorldPlan.HighestGround) Problem($"{Who(i)}: ground at {i.Y:F0} m is outside the band.");

                if (i.Y - i.Across * WorldPlan.UndersideShare < -1000f)
                    Problem(Who(i) + ": its underside comes within 200 m of the abyss.");

                var (smallest, largest) = WorldPlan.SizeRange(i.Size, i.Tier);
                // Allows one metre of slack on each side of the size range.
                if (i.Across < smallest - 1f || i.Across > largest + 1f)
                    Problem($"{Who(i)}: {i.Across:F0} m across doesn't fit {i.Size} ({smallest:F0}-{largest:F0}).");

                if (!WorldPlan.Shapes.Contains(i.Shape)) Problem(Who(i) + ": unknown shape '" + i.Shape + "'.");
                if (!WorldPlan.Biomes.Contains(i.Biome)) Problem(Who(i) + ": unknown biome '" + i.Biome + "'.");
                if (!WorldPlan.Themes.Contains(i.Theme)) Problem(Who(i) + ": unknown theme '" + i.Theme + "'.");
                if (!WorldPlan.Signatures.Contains(i.Signature)) Problem(Who(i) + ": unknown signature '" + i.Signature + "'.");

                // Locked islands skip only the fit checks below; they still take part in every
                // check above and in the later passes.
                if (i.Locked) continue;
                if (!WorldPlan.ShapeFits(i.Shape, i.Size)) Problem(Who(i) + ": a " + i.Shape + " shape doesn't fit a " + i.Size + " island.");
                if (!WorldPlan.ThemeFits(i.Theme, i.Size)) Problem(Who(i) + ": the " + i.Theme + " theme doesn't fit a " + i.Size + " island.");
                if (!WorldPlan.SignatureFits(i.Signature, i.Shape, i.Size))
                    Problem(Who(i) + ": the " + i.Signature + " signature doesn't fit a " + i.Size + " " + i.Shape + " island.");
            }

            // No two islands closer than their tiers allow.
            for (var a = 0; a < plan.Islands.Length; a++)
                for (var b = a + 1; b < plan.Islands.Length; b++)
                {
                    var first = plan.Islands[a];
                    var second = plan.Islands[b];
                    // Takes the smaller spacing of the two tiers, so the more lenient requirement
                    // applies.
                    var needed = Math.Min(WorldPlan.SpacingIn(first.Tier), WorldPlan.SpacingIn(second.Tier));
                    var apart = WorldPlanData.Gap(first, second);
                    if (apart < needed) Problem($"{Who(first)} and {Who(second)} are {apart:F0} m apart (at least {needed:F0}).");

                    // Two twins that can't tell themselves apart at a glance.
                    if (first.Zone == second.Zone && first.Shape == second.Shape && first.Biome == second.Biome && first.Theme == second.Theme)
                        Problem(Who(first) + " and " + Who(second) + " share a shape, biome and theme.");
                    // Unlike the check above, this one ignores the zone and adds the signature, so
                    // one pair can be reported by both.
                    if (first.Shape == second.Shape && first.Biome == second.Biome && first.Theme == second.Theme && first.Signature == second.Signature)
                        Problem(Who(first) + " and " + Who(second) + " are the same shape, biome, theme and signature.");
                }

            // Two neighbours can't look the same; a mutual pair is reported once.
            foreach (var first in plan.Islands)
                foreach (var second in plan.Nearest(first, 2))
                    if (second.Id >= first.Id || !plan.Nearest(second, 2).Contains(first))
                    {
                        // The test above lets a mutual pair through only from the island with the
                        // lower Id. A one-sided pair passes from the island whose two nearest
                        // include the other.
                        if (second.Biome == first.Biome) Problem(Who(first) + " and its neighbour " + Who(second) + " share the " + first.Biome + " biome.");
                        if (second.Theme == first.Theme) Problem(Who(first) + " and its neighbour " + Who(second) + " share the " + first.Theme + " theme.");
                    }

            // Every island you can glide to, you can also build out of.
            foreach (var target in plan.Islands)
                if (!WorldPlan.CanBuildOut(target))
                    foreach (var source in plan.Islands)
                        if (plan.CanGlide(source, target))
                        {
                            Problem(Who(target) + " can be glided to from " + Who(source) + " and can't be built out of.");
                            // Stops at the first source found in Islands order, so each
                            // unbuildable target is reported once.
                            break;
                        }

            // An empty list means the plan broke none of these rules.
            return problems;
        }
    }
}
