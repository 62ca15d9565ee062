/*
 * Turns an integer seed into a tree or bush mesh by drawing every random choice from one
 * System.Random seeded with it, so a given seed replays the same sequence of draws and the same
 * shape. Build lays a slightly bent trunk spine, then branches and the twigs forking off them,
 * sweeps each into a bark tube, and scatters leaf cards at branch, twig and trunk tips; BuildBush
 * does the same with a few short stems. Limb grows a spine point by point, PointOn samples one by
 * fraction, and Tube and Leaves append geometry to a shared Builder whose two triangle lists
 * become the bark and leaf submeshes.
 */
using System;
using System.Collections.Generic;
using Prinodex.Combat;
using UnityEngine;
using Prinodex.World.Trees;

namespace Prinodex.World.Trees
{
    /// <summary>
    /// A deterministic tree mesh: one seed in, one mesh out, on every client.
    /// </summary>
    /// <remarks>
    /// Replication sends seeds, never meshes. A trunk with a radius taper, then a handful of
    /// branches, each forking near its end, with leaf cards at every tip. Vertex colour's alpha
    /// carries how much each vertex sways. The trunk starts just below y=0, crown above.
    /// </remarks>
    public static class TreeGenerator
    {
        /// <summary>
        /// Tuning for Build, where a null argument gets these defaults; Height and Branches are
        /// bases that Build randomises per seed, not exact values.
        /// </summary>
        public sealed class Settings
        {
            public float Height = 11f;
            public float TrunkRadius = 0.38f;
            /// <summary>
            /// Build adds random.Next(3), so the default 8 gives 8 to 10 branches.
            /// </summary>
            public int Branches = 8;
            public float LeafCardSize = 1.7f;
            /// <summary>
            /// Each branch tip gets this many cards, each twig tip half plus two (integer division,
            /// so 9 gives 6), and the trunk top three more.
            /// </summary>
            public int LeafCardsPerBranch = 9;
        }

        /// <summary>Submesh 0 is bark (opaque), submesh 1 leaves (clipped).</summary>
        public const int BarkSubmesh = 0, LeafSubmesh = 1;

        /// <summary>
        /// Draws happen in one fixed order across this method, Limb and Leaves, so adding, removing
        /// or reordering any draw reshapes the tree produced for every seed.
        /// </summary>
        public static Mesh Build(int seed, Settings settings = null)
        {
            settings ??= new Settings();
            var random = new System.Random(seed);
            float Rand() => (float)random.NextDouble();

            var b = new Builder();

            // Height varies by 15% either way: with the default 11 it lands between 9.35 and
            // 12.65.
            float height = settings.Height * (0.85f + Rand() * 0.3f);
            // Up to 0.06 per horizontal axis; it is scaled by t squared times height below, so the
            // base stays put and the top drifts most.
            var lean = new Vector3(Rand() - 0.5f, 0f, Rand() - 0.5f) * 0.12f;

            // The trunk spine, ever so slightly bent.
            const int segs = 10;
            var trunk = new List<Vector3>();
            for (int i = 0; i <= segs; i++)
            {
                float t = (float)i / segs;
                // The wobble takes the seed itself as a phase, not a random draw, and is scaled by
                // t so it vanishes at the base.
                var wander = new Vector3(Mathf.Sin(t * 5f + seed) * 0.12f, 0f, Mathf.Cos(t * 4f + seed * 0.7f) * 0.12f) * t;
                // y runs from -0.6 at t=0 to the full height at t=1, sinking the trunk foot just
                // below ground.
                trunk.Add(new Vector3(0f, -0.6f + t * (height + 0.6f), 0f) + lean * (t * t * height) + wander);
            }

            // Bark tiles by metres along the stem, and a whole number of times around it.
            System.Func<float, float> TrunkRadius = t => settings.TrunkRadius * (1f - t * 0.72f) * (1f + 0.6f * Mathf.Exp(-t * 18f));
            // Sway grows as 0.05 t², so the trunk foot has alpha 0 and stays anchored.
            Tube(b, trunk, TrunkRadius, sides: 10, barkTile: 1.4f,
                sway: t => 0.05f * t * t, uOffset: 0f);

            // Branches up the upper trunk, golden-angle spread from each other.
            int branches = settings.Branches + random.Next(3);
            // The golden angle in radians, about 137.5 degrees, so consecutive branches never line
            // up around the trunk.
            float golden = 2.39996f;
            float turn = Rand() * Mathf.PI * 2f;
            for (int i = 0; i < branches; i++)
            {
                // Branches climb with i across 35% to 92% of the trunk, each jittered by up to
                // half an even slot.
                float t = Mathf.Lerp(0.35f, 0.92f, (i + Rand() * 0.5f) / branches);
                var joint = PointOn(trunk, t);

                float a = turn + i * golden;
                var outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Higher branches rise more steeply, 0.45 to 1.1 plus up to 0.3.
                float rise = Mathf.Lerp(0.45f, 1.1f, t) + Rand() * 0.3f;
                // outward is a horizontal unit vector, so direction is never vertical and the
                // cross product at the fork twist is never zero.
                var direction = (outward + Vector3.up * rise).normalized;
                // Lower branches are longer: 42% of height at t=0 falling to 22% at t=1, then
                // ±20%.
                float length = height * Mathf.Lerp(0.42f, 0.22f, t) * (0.8f + Rand() * 0.4f);

                // A branch starts at 55% of the trunk radius where it joins and tapers to 15% of
                // that at its tip.
                float radius = TrunkRadius(t) * 0.55f;
                var limb = Limb(joint, direction, length, random, segments: 6);
                // Sway starts from the branch's height on the trunk and climbs by 0.25 along it;
                // twigs and leaves build on this, so motion grows outward.
                float baseSway = 0.05f + t * 0.1f;
                Tube(b, limb, s => radius * (1f - s * 0.85f), sides: 6, barkTile: 1.1f,
                    sway: s => baseSway + s * 0.25f, uOffset: 0.2f + i * 0.13f);

                // Twigs fork off the branch's outer stretch, thinner and shorter, each with its
                // own tuft of leaves.
                int forks = 2 + random.Next(3);
                for (int j = 0; j < forks; j++)
                {
                    // Fork points sit between 40% and 85% along the branch, ordered by j.
                    float ft = Mathf.Lerp(0.4f, 0.85f, (j + Rand()) / forks);
                    var forkBase = PointOn(limb, ft);
                    // Off to a random side of the branch.
                    var twist = Vector3.Cross(direction, Vector3.up).normalized * (Rand() < 0.5f ? 1f : -1f);
                    var forkDirection = (direction + twist * (0.6f + Rand() * 0.6f) + Vector3.up * 0.3f).normalized;
                    float forkLength = length * (0.35f + Rand() * 0.25f);
                    var twig = Limb(forkBase, forkDirection, forkLength, random, segments: 3);
                    // Equals the branch radius at the fork point, times 0.6.
                    float twigRadius = radius * (1f - ft * 0.85f) * 0.6f;
                    // Equals the branch's sway at the fork point, so the twig base moves with the
                    // branch where it joins.
                    float twigBase = baseSway + ft * 0.25f;
                    Tube(b, twig, s => twigRadius * (1f - s * 0.8f), sides: 4, barkTile: 0.8f,
                        sway: s => twigBase + s * 0.2f, uOffset: Rand());
                    Leaves(b, twig[twig.Count - 1], forkDirection, settings.LeafCardsPerBranch / 2 + 2,
                        settings.LeafCardSize, twigBase + 0.3f, random);
                }

                // The branch's own tuft is added after all its twigs, which fixes where its draws
                // fall in the sequence.
                Leaves(b, limb[limb.Count - 1], direction, settings.LeafCardsPerBranch,
                    settings.LeafCardSize, baseSway + 0.35f, random);
            }

            // A crown of leaves at the very top, so the tip never shows skeletal.
            Leaves(b, trunk[trunk.Count - 1], Vector3.up, settings.LeafCardsPerBranch + 3,
                settings.LeafCardSize * 1.1f, 0.3f, random);

            var mesh = new Mesh { name = $"Tree {seed}" };
            // The default 16-bit index format cannot address more vertices than 65535, so large
            // trees switch to 32-bit indices.
            if (b.Vertices.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(b.Vertices);
            mesh.SetNormals(b.Normals);
            mesh.SetUVs(0, b.Uvs);
            mesh.SetColors(b.Colors);
            // The submesh count must be set before SetTriangles can fill submesh 1.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(b.Triangles[BarkSubmesh], BarkSubmesh);
            mesh.SetTriangles(b.Triangles[LeafSubmesh], LeafSubmesh);
            // Tangents are derived from the positions, normals and UVs already set, so this comes
            // after them.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A little seeded bush: several stems arching up and out from one root, each with a
        /// small tuft of leaves.
        /// </summary>
        public static Mesh BuildBush(int seed, float height = 1.1f)
        {
            var random = new System.Random(seed);
            var b = new Builder();
            // Five to seven stems.
            int stems = 5 + random.Next(3);
            for (int i = 0; i < stems; i++)
            {
                float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                // Horizontal 0.6 against vertical 1 tilts each stem about 31 degrees from upright
                // before Limb's wobble.
                var direction = (new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.6f + Vector3.up).normalized;
                // Stem length is 60% to 100% of height, starting just below ground.
                var stem = Limb(new Vector3(0f, -0.05f, 0f), direction, height * (0.6f + (float)random.NextDouble() * 0.4f), random, segments: 3);
                Tube(b, stem, s => 0.025f * (1f - s * 0.7f), sides: 4, barkTile: 0.4f,
                    sway: s => s * 0.06f, uOffset: (float)random.NextDouble());
                // Card size is 65% of the bush height, five cards per stem.
                Leaves(b, stem[stem.Count - 1], direction, 5, height * 0.65f, 0.08f, random);
            }

            var mesh = new Mesh { name = $"Bush {seed}" };
            mesh.SetVertices(b.Vertices);
            mesh.SetNormals(b.Normals);
            mesh.SetUVs(0, b.Uvs);
            mesh.SetColors(b.Colors);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(b.Triangles[BarkSubmesh], BarkSubmesh);
            mesh.SetTriangles(b.Triangles[LeafSubmesh], LeafSubmesh);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Returns segments + 1 points. Each step is length / segments along a normalised
        /// direction, so the polyline's total length is exactly length; each step draws three
        /// random numbers.
        /// </summary>
        static List<Vector3> Limb(Vector3 start, Vector3 direction, float length, System.Random random, int segments)
        {
            var points = new List<Vector3> { start };
            var at = start;
            var dir = direction;
            for (int i = 1; i <= segments; i++)
            {
                // Each stretch bends a little on its own, with a slight pull upward.
                var wobble = new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.35f, (float)random.NextDouble() - 0.5f) * 0.35f;
                dir = (dir + wobble + Vector3.up * 0.08f).normalized;
                at += dir * (length / segments);
                points.Add(at);
            }
            return points;
        }

        static Vector3 PointOn(List<Vector3> spine, float t)
        {
            // Maps t to a position between points by index, not by distance. Clamping i to Count -
            // 2 lets t=1 land on the last point. With 11 trunk points, t=0.5 gives u=5, i=5,
            // exactly the sixth point. The spine needs at least two points.
            float u = Mathf.Clamp01(t) * (spine.Count - 1);
            int i = Mathf.Min(spine.Count - 2, Mathf.FloorToInt(u));
            return Vector3.Lerp(spine[i], spine[i + 1], u - i);
        }

        /// <summary>A tube along a spine, with a ring of vertices at each spine point.</summary>
        static void Tube(Builder b, List<Vector3> spine, Func<float, float> radius, int sides,
            float barkTile, Func<float, float> sway, float uOffset)
        {
            // Index of this tube's first vertex, which the triangle pass offsets from.
            int start = b.Vertices.Count;
            float distance = 0f;
            for (int i = 0; i < spine.Count; i++)
            {
                float t = (float)i / (spine.Count - 1);
                if (i > 0) distance += Vector3.Distance(spine[i - 1], spine[i]);

                // Central difference inside the spine, one-sided at either end.
                var tangent = (spine[Mathf.Min(i + 1, spine.Count - 1)] - spine[Mathf.Max(i - 1, 0)]).normalized;
                // Keeps the cross product away from a near-parallel pair on near-vertical
                // stretches.
                var helper = Mathf.Abs(tangent.y) > 0.95f ? Vector3.forward : Vector3.up;
                var normal = Vector3.Cross(tangent, helper).normalized;
                var binormal = Vector3.Cross(normal, tangent);

                // A floor keeps thin tips from collapsing to a point.
                float r = Mathf.Max(0.01f, radius(t));
                float circumference = 2f * Mathf.PI * r;
                // sides + 1 vertices per ring: the last repeats the first position so u can reach
                // the full wrap at the seam.
                for (int s = 0; s <= sides; s++)
                {
                    float angle = s * Mathf.PI * 2f / sides;
                    var radial = normal * Mathf.Cos(angle) + binormal * Mathf.Sin(angle);
                    b.Vertices.Add(spine[i] + radial * r);
                    b.Normals.Add(radial);
                    // U repeats a whole number of times round: round(circumference / barkTile +
                    // 0.5), at least 1. At the trunk foot, 3.82 / 1.4 = 2.73, plus 0.5 is 3.23,
                    // giving 3. V is the distance along the spine over barkTile.
                    b.Uvs.Add(new Vector2(uOffset + (float)s / sides * Mathf.Max(1f, Mathf.Round(circumference / barkTile + 0.5f)),
                        distance / barkTile));
                    b.Colors.Add(new Color(1f, 1f, 1f, sway(t)));
                }
            }

            int row = sides + 1;
            for (int i = 0; i < spine.Count - 1; i++)
                for (int s = 0; s < sides; s++)
                {
                    // a is a ring vertex and c the one directly above it on the next ring.
                    int a = start + i * row + s, c = a + row;
                    // Two triangles per quad between neighbouring rings.
                    b.Triangles[TreeGenerator.BarkSubmesh].AddRange(new[] { a, c, a + 1, a + 1, c, c + 1 });
                }
        }

        /// <summary>Alpha-tested cards at the limb ends, each leaning outward.</summary>
        static void Leaves(Builder b, Vector3 centre, Vector3 direction, int cards, float size, float sway, System.Random random)
        {
            for (int i = 0; i < cards; i++)
            {
                // Scatter within a box 1.3 × size wide, y biased upward, pushed 0.3 × size along
                // the limb direction.
                var offset = new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.3f, (float)random.NextDouble() - 0.5f) * size * 1.3f
                    + direction * size * 0.3f;
                var at = centre + offset;
                float scale = size * (0.7f + (float)random.NextDouble() * 0.6f);
                float yaw = (float)random.NextDouble() * 360f;
                // Pitch from -35 to 70 degrees, any yaw, roll within ±20.
                var rot = Quaternion.Euler(Mathf.Lerp(-35f, 70f, (float)random.NextDouble()), yaw, ((float)random.NextDouble() - 0.5f) * 40f);
                var right = rot * Vector3.right * (scale * 0.5f);
                var up = rot * Vector3.up * (scale * 0.5f);
                // All four corners share a normal pointing out from the tuft centre and up, so
                // shading follows the tuft rather than each card's facing.
                var normal = (offset.normalized + Vector3.up * 0.8f).normalized;

                int v = b.Vertices.Count;
                var corners = new[] { at - right - up, at + right - up, at + right + up, at - right + up };
                var uvs = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
                for (int k = 0; k < 4; k++)
                {
                    b.Vertices.Add(corners[k]);
                    b.Normals.Add(normal);
                    b.Uvs.Add(uvs[k]);
                    // Upper corners sway more than the lower ones.
                    b.Colors.Add(new Color(1f, 1f, 1f, sway * (k < 2 ? 0.8f : 1.15f)));
                }
                // Two triangles over corners 0-1-2-3, wound opposite to the corner order.
                b.Triangles[TreeGenerator.LeafSubmesh].AddRange(new[] { v, v + 2, v + 1, v, v + 3, v + 2 });
            }
        }

        /// <summary>
        /// Vertices, Normals, Uvs and Colors are parallel, one entry per vertex; Triangles holds
        /// one index list per submesh, indexed by BarkSubmesh and LeafSubmesh.
        /// </summary>
        sealed class Builder
        {
            public readonly List<Vector3> Vertices = new(), Normals = new();
            public readonly List<Vector2> Uvs = new();
            public readonly List<Color> Colors = new();
            public readonly List<int>[] Triangles = { new(), new() };
        }
    }
}
