/*
 * Builds one world plan and tests it from several sides: island and zone counts, the two locked
 * islands, the checker's verdict and whether a second generation gives the same islands; walls
 * lying on zone borders; how plan islands turn into isle settings; and whether each shape's
 * density field, bounds, grid fill and surface-nets mesh agree. The tests share the lazily built
 * plan and read it through Plan.Value, and none of them changes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prinodex.World.Isle;
using Prinodex.World.Plan;
using Prinodex.World.Terrain;
using UnityEngine;
using Xunit;

namespace Prinodex.Tests
{
    /// The world: the plan, its walls, the islands it describes and their terrain.
    public class WorldTests
    {
        /// <summary>
        /// Lazy builds the plan on first use, so every test reads the same generated world.
        /// </summary>
        static readonly Lazy<WorldPlanData> Plan = new Lazy<WorldPlanData>(() => WorldPlan.Generate());

        /// <summary>
        /// OrderBy is stable, so when several islands tie on the smallest Across, the first in plan
        /// order is chosen.
        /// </summary>
        static IslandPlan Smallest => Plan.Value.Islands.OrderBy(i => i.Across).First();

        /// <summary>
        /// Only these fields take part in the determinism comparison, so a difference in any other
        /// field would go unnoticed.
        /// </summary>
        static string Print(IslandPlan i) => $"{i.Name} {i.X} {i.Y} {i.Z} {i.Across} {i.Shape} {i.Biome} {i.Theme} {i.Signature} {i.Seed}";

        [Fact]
        public void PlanGeneratesTheWorldItsCheckerAccepts()
        {
            var plan = Plan.Value;
            Assert.Equal(21, plan.Zones.Length);
            Assert.Equal(238, plan.Islands.Length);
            Assert.Equal(new[] { (0, "Hearthfall"), (1, "The Sunken Hall") }, plan.Islands.Where(i => i.Locked).Select(i => (i.Id, i.Name)));
            Assert.Empty(WorldPlanChecker.Check(plan));
            // A second Generate call must give the same islands, field by field, so generation
            // must not depend on changing state.
            Assert.Equal(plan.Islands.Select(Print), WorldPlan.Generate().Islands.Select(Print));
        }

        [Fact]
        public void WallsStandOnTheBordersBetweenZones()
        {
            var plan = Plan.Value;
            var walls = WallLines.From(plan);
            Assert.Equal(Enum.GetValues<WallKind>(), walls.Select(w => w.Kind).Distinct().OrderBy(k => k));
            float half = plan.MapSize * 0.5f;
            foreach (var w in walls)
            {
                // The wall's midpoint is the point tested against the map edge and against the
                // zone centres.
                float x = (w.X1 + w.X2) * 0.5f, z = (w.Z1 + w.Z2) * 0.5f;
                if (w.Edge)
                {
                    Assert.Equal(-1, w.To);
                    // This is the larger of |x| and |z|, so with MapSize 1000 the midpoint must
                    // reach 500 on either axis.
                    Assert.True(Math.Max(Math.Abs(x), Math.Abs(z)) >= half, $"edge wall {w.Id} inside the map");
                    continue;
                }
                ZonePlan from = plan.Zones[w.From], to = plan.Zones[w.To];
                // Tier-1 zones never border each other, From holds the lower or equal tier, and a
                // wall is two-way exactly when both tiers match.
                Assert.False(from.Tier == 1 && to.Tier == 1);
                Assert.True(from.Tier <= to.Tier);
                Assert.Equal(from.Tier == to.Tier, w.TwoWay);
                // Its middle is as far from one zone's centre as from the other's, and nearer to them than to any other.
                float dFrom = Vector2.Distance(new Vector2(x, z), new Vector2(from.X, from.Z));
                // A tolerance of half a unit allows for rounding in where the wall's ends were
                // placed.
                Assert.Equal(dFrom, Vector2.Distance(new Vector2(x, z), new Vector2(to.X, to.Z)), 0.5f);
                Assert.Contains(plan.ZoneAt(x, z), new[] { w.From, w.To });
            }
            // Each pair is ordered low to high, so walls 3→5 and 5→3 count as one pair, and no
            // pair may have two walls.
            var pairs = walls.Where(w => !w.Edge).Select(w => (Math.Min(w.From, w.To), Math.Max(w.From, w.To))).ToList();
            Assert.Equal(pairs.Count, pairs.Distinct().Count());
        }

        [Fact]
        public void PlanIslandsBecomeIsleSettings()
        {
            var hall = Plan.Value.Islands[1];
            // A locked island takes the hollow shape and radius of the Sunken Hall but keeps its
            // own biome and tier.
            var locked = PlanIsland.Settings(new IslandPlan { Locked = true, Seed = hall.Seed, Biome = "Ashfall", Tier = 4 });
            Assert.True(locked.Hollow);
            Assert.Equal(IsleSettings.SunkenHall.Radius, locked.Radius);
            Assert.Equal(("Ashfall", 4), (locked.Biome, locked.Tier));
            Assert.Equal(IsleSettings.Default.Mountains, PlanIsland.Settings(Plan.Value.Islands[0]).Mountains);

            foreach (var i in Plan.Value.Islands.Where(i => !i.Locked))
            {
                var s = PlanIsland.Settings(i);
                // For example, Id 10 with Across 200 gives TreeSpace 42 and Radius 100.
                Assert.Equal((i.Seed, i.Across * 0.5f, 32 + i.Id, i.Biome, i.Tier), (s.Seed, s.Radius, s.TreeSpace, s.Biome, s.Tier));
                // Mountains and Hills both become the Round form; Mountains are told apart by
                // Mountains > 0, and Hills with the Hollow signature by Hollow.
                Assert.Equal(i.Shape == "Mountains" || i.Shape == "Hills" ? "Round" : i.Shape, s.Form.ToString());
                Assert.Equal(i.Theme == "OldTemple" ? "Shattered" : i.Theme, s.Theme.ToString());
                Assert.Equal(i.Shape == "Mountains", s.Mountains > 0);
                Assert.Equal(i.Shape == "Hills" && i.Signature == "Hollow", s.Hollow);
            }
        }

        [Fact]
        public void IsleShapeIsSolidUnderItsSurfaceAndInsideItsBounds()
        {
            foreach (var shape in WorldPlan.Shapes)
            {
                // The smallest unlocked island of each shape keeps sampling cheap; First throws if
                // some shape has no unlocked island.
                var island = Plan.Value.Islands.Where(i => !i.Locked && i.Shape == shape).OrderBy(i => i.Across).First();
                var layout = new IsleLayout(PlanIsland.Settings(island));
                var isle = new IsleShape(layout);
                float r = layout.Settings.Radius;
                // Steps of r/8 give about 17 samples along each axis; the float sum may stop just
                // short of r.
                for (float x = -r; x <= r; x += r / 8f)
                    for (float z = -r; z <= r; z += r / 8f)
                    {
                        // Points within 20 units of the edge are skipped.
                        if (layout.EdgeDistance(x, z) < 20f) continue;
                        float h = isle.SurfaceHeight(x, z);
                        // Positive density is rock and negative is air, so half a unit below the
                        // surface must be rock and half a unit above must be air.
                        Assert.True(isle.Density(x, h - 0.5f, z) > 0f, $"{shape}: air under the ground at {x},{h},{z}");
                        Assert.True(isle.Density(x, h + 0.5f, z) < 0f, $"{shape}: rock over the ground at {x},{h},{z}");
                    }
                // The bounds hold it all: every point of their faces is air.
                var b = isle.Bounds;
                for (int i = 0; i <= 8; i++)
                    for (int j = 0; j <= 8; j++)
                        for (int k = 0; k <= 8; k++)
                        {
                            // Only lattice points with an index of 0 or 8 lie on a face of the
                            // box: 9³ − 7³ = 386 of the 729.
                            if (i % 8 != 0 && j % 8 != 0 && k % 8 != 0) continue;
                            var p = b.min + Vector3.Scale(b.size, new Vector3(i, j, k) / 8f);
                            Assert.True(isle.Density(p.x, p.y, p.z) < 0f, $"{shape}: rock on its bounds at {p}");
                        }
                // Fill, which the chunks are built from, gives the field Density does, x fastest, then y, then z.
                var grid = new float[6 * 6 * 6];
                var from = new Vector3(-r * 0.6f, -20f, -r * 0.4f);
                isle.Fill(from, r / 5f, 6, grid);
                for (int n = 0; n < grid.Length; n++)
                {
                    // Index 45 decodes to x 3, y 7 % 6 = 1, z 1.
                    var p = from + new Vector3(n % 6, n / 6 % 6, n / 36) * (r / 5f);
                    // The values must agree to three decimal places.
                    Assert.Equal(isle.Density(p.x, p.y, p.z), grid[n], 3);
                }
            }
        }

        [Fact]
        public void SurfaceNetsCloseTheSmallestIsland()
        {
            var shape = new IsleShape(new IsleLayout(PlanIsland.Settings(Smallest)));
            var b = shape.Bounds;
            // With 4-unit cells, a largest side of 130 needs ceil(32.5) = 33 cells.
            var data = SurfaceNets.Build(shape, b.min, 4f, Mathf.CeilToInt(Mathf.Max(b.size.x, b.size.y, b.size.z) / 4f));
            Assert.False(data.Empty);

            // Closed, every edge walked back by another triangle, and facing out: it holds a positive volume.
            var edges = new Dictionary<(int, int), int>();
            float volume = 0f;
            var v = data.Vertices;
            foreach (var list in data.Triangles)
                for (int t = 0; t < list.Count; t += 3)
                {
                    for (int e = 0; e < 3; e++)
                    {
                        // Each key is a directed edge taken in the triangle's winding order.
                        var key = (list[t + e], list[t + (e + 1) % 3]);
                        edges[key] = edges.GetValueOrDefault(key) + 1;
                    }
                    // Each triangle adds the signed volume of its tetrahedron with the origin; on
                    // a closed mesh the sum is the enclosed volume wherever the origin lies.
                    volume += Vector3.Dot(v[list[t]], Vector3.Cross(v[list[t + 1]], v[list[t + 2]])) / 6f;
                }
            // Every directed edge must occur as often as its reverse, so a hole or a flipped
            // triangle fails here.
            Assert.All(edges, e => Assert.Equal(e.Value, edges.GetValueOrDefault((e.Key.Item2, e.Key.Item1))));
            Assert.True(volume > 0f, $"volume {volume}");
        }
    }
}
