using System;
using Prinodex.Ship;
using Prinodex.World;
using UnityEngine;

namespace Prinodex.Player
{
    /// The low-poly meshes of the wreck's interactables: the part-crafter, the crate, the
    /// locker, the old chest and the cache. Built at runtime with the ship-building
    /// `PartMeshes.*`, so they match the ship's look and run anywhere without any art.
    public static class StationLooks
    {
        /// Which look to build: the crafter, the crate or the locker around the wreck.
        public enum Kind
        {
            PartCrafter,
            Crate,
            OldChest,
            Cache,
            Recycler,
            Locker,
            RecyclerAlone,
            Furnace,
            Pack,
        }

        public static GameObject Build(Kind kind, Transform parent, Material[] materials, int seed = 0)
        {
            // Never fewer than five, since the shapes below use material indices up to 4 even when
            // fewer materials are passed.
            var mesh = new LowPolyMesh(Mathf.Max(5, materials.Length));
            // With a fixed seed the same look is built every time. Only the Recycler kinds draw
            // from this generator.
            var random = new System.Random(seed);
            switch (kind)
            {
                case Kind.PartCrafter:
                    PartMeshes.Box(mesh, new Vector3(0f, 0.92f, 0f), new Vector3(1.9f, 0.12f, 0.95f));      // bench top
                    // One leg at each of the four corners under the bench top.
                    foreach (var ex in new[] { -0.82f, 0.82f })
                    foreach (var ez in new[] { -0.38f, 0.38f })
                        PartMeshes.Box(mesh, new Vector3(ex, 0.43f, ez), new Vector3(0.12f, 0.86f, 0.12f), 1); // legs
                    PartMeshes.Box(mesh, new Vector3(0f, 0.3f, 0f), new Vector3(1.6f, 0.06f, 0.75f), 1);     // shelf
                    PartMeshes.Box(mesh, new Vector3(-0.62f, 1.08f, 0.25f), new Vector3(0.26f, 0.2f, 0.18f), 2); // head
                    PartMeshes.Box(mesh, new Vector3(-0.62f, 1.2f, 0.25f), new Vector3(0.34f, 0.05f, 0.08f), 2);  // visor
                    PartMeshes.Ring(mesh, new Vector3(0.45f, 1.22f, -0.1f), Vector3.forward, 0.22f, 0.07f, 10, 2);
                    PartMeshes.Disc(mesh, new Vector3(0.45f, 1.22f, -0.1f), Vector3.forward, 0.1f, 8, 2);
                    PartMeshes.Box(mesh, new Vector3(0.1f, 1.02f, 0.2f), new Vector3(0.4f, 0.08f, 0.22f), 1);   // plank
                    PartMeshes.Box(mesh, new Vector3(0.75f, 1f, 0.3f), new Vector3(0.06f, 0.06f, 0.36f), 2);    // arm
                    break;
                case Kind.Crate:
                    PartMeshes.Box(mesh, new Vector3(0f, 0.42f, 0f), new Vector3(1.2f, 0.84f, 0.8f));
                    foreach (var ex in new[] { -0.45f, 0.45f })
                        PartMeshes.Box(mesh, new Vector3(ex, 0.42f, 0f), new Vector3(0.08f, 0.86f, 0.82f), 2); // straps
                    PartMeshes.Box(mesh, new Vector3(0f, 0.86f, 0f), new Vector3(1.24f, 0.06f, 0.84f), 1);    // lid
                    PartMeshes.Box(mesh, new Vector3(0f, 0.7f, 0.41f), new Vector3(0.16f, 0.14f, 0.04f), 2);  // latch
                    break;
                case Kind.Locker:
                    PartMeshes.Box(mesh, new Vector3(0f, 0.9f, 0f), new Vector3(0.95f, 1.8f, 0.6f));          // body
                    PartMeshes.Box(mesh, new Vector3(0f, 1.82f, 0f), new Vector3(1f, 0.06f, 0.64f), 1);       // top cap
                    PartMeshes.Box(mesh, new Vector3(0f, 0.04f, 0f), new Vector3(1f, 0.08f, 0.64f), 1);       // base
                    PartMeshes.Box(mesh, new Vector3(0f, 0.92f, 0.305f), new Vector3(0.03f, 1.66f, 0.02f), 1); // door seam
                    foreach (var ex in new[] { -0.08f, 0.08f })                                              // handles
                        PartMeshes.Box(mesh, new Vector3(ex, 0.95f, 0.32f), new Vector3(0.03f, 0.16f, 0.04f), 2);
                    foreach (var ex in new[] { -0.24f, 0.24f })                                              // louvres
                        foreach (var ey in new[] { 1.55f, 1.62f, 1.69f })
                            PartMeshes.Box(mesh, new Vector3(ex, ey, 0.305f), new Vector3(0.28f, 0.025f, 0.02f), 1);
                    break;
                case Kind.OldChest:
                    PartMeshes.Box(mesh, new Vector3(0f, 0.35f, 0f), new Vector3(1.1f, 0.7f, 0.68f), 1);
                    PartMeshes.Prism(mesh, new Vector3(-0.55f, 0.72f, 0f), new Vector3(0.55f, 0.72f, 0f),
                        0.34f, 0.34f, 7, 1, true);
                    foreach (var ez in new[] { -0.38f, 0f, 0.38f })
                    {
                        PartMeshes.Box(mesh, new Vector3(ez, 0.35f, 0f), new Vector3(0.07f, 0.72f, 0.7f), 2); // straps
                        PartMeshes.Ring(mesh, new Vector3(ez, 0.72f, 0f), Vector3.right, 0.35f, 0.05f, 9, 2);
                    }
                    PartMeshes.Box(mesh, new Vector3(0f, 0.6f, 0.36f), new Vector3(0.18f, 0.2f, 0.05f), 4);
                    break;
                case Kind.Cache:
                    PartMeshes.Box(mesh, new Vector3(0f, 0.22f, 0f), new Vector3(0.7f, 0.44f, 0.5f));
                    PartMeshes.Box(mesh, new Vector3(0f, 0.46f, 0f), new Vector3(0.74f, 0.06f, 0.54f), 2);
                    PartMeshes.Box(mesh, new Vector3(0f, 0.32f, 0.26f), new Vector3(0.12f, 0.1f, 0.03f), 4);
                    break;
                case Kind.Pack:
                    // The drifter's pack, left where the drifter fell: a slim cone flank—the knapsack
                    // and its tarp roll—with its straps and a salvaged gauge clapped on top.
                    PartMeshes.Prism(mesh, new Vector3(0f, 0f, 0f), new Vector3(0f, 0.3f, 0f),
                        0.36f, 0.3f, 7, 0, true);                                               // flank
                    PartMeshes.Prism(mesh, new Vector3(0f, 0.3f, 0f), new Vector3(0.04f, 0.46f, 0.02f),
                        0.3f, 0.16f, 7, 0, true);                                               // tapered seat
                    PartMeshes.Box(mesh, new Vector3(0f, 0.36f, 0.2f), new Vector3(0.4f, 0.2f, 0.06f), 1);   // flap
                    foreach (var ex in new[] { -0.14f, 0.14f })                                             // straps
                    {
                        PartMeshes.Box(mesh, new Vector3(ex, 0.22f, 0.3f), new Vector3(0.05f, 0.34f, 0.03f), 1);
                        PartMeshes.Box(mesh, new Vector3(ex, 0.28f, 0.33f), new Vector3(0.07f, 0.05f, 0.02f), 2);
                    }
                    PartMeshes.Ring(mesh, new Vector3(0.38f, 0.08f, -0.05f), Vector3.up, 0.12f, 0.025f, 7, 1); // gauge
                    break;
                case Kind.Recycler:
                case Kind.RecyclerAlone:
                    // The only difference is inRock, which Recycler uses to send two runways into
                    // the rock.
                    Recycler(mesh, random, inRock: kind == Kind.Recycler);
                    break;

                case Kind.Furnace:
                    PartMeshes.Box(mesh, new Vector3(0f, 0.08f, 0f), new Vector3(1.5f, 0.16f, 1.4f), 3);          // footing
                    PartMeshes.Prism(mesh, new Vector3(0f, 0.16f, 0f), new Vector3(0f, 1.1f, 0f),
                        0.68f, 0.56f, 8, 3, true);                                                      // tapered body
                    PartMeshes.Prism(mesh, new Vector3(0f, 1.1f, 0f), new Vector3(0f, 1.42f, 0f),
                        0.56f, 0.34f, 8, 3, true);                                                      // upper cone
                    // Hoop radius shrinks with height, to 0.615 at 0.45 and 0.565 at 0.95,
                    // following the body's taper from 0.68 to 0.56.
                    foreach (var ey in new[] { 0.45f, 0.95f })
                        PartMeshes.Ring(mesh, new Vector3(0f, ey, 0f), Vector3.up,
                            0.66f - ey * 0.1f, 0.04f, 8, 2);                                            // hoops
                    PartMeshes.Box(mesh, new Vector3(0f, 0.5f, 0.6f), new Vector3(0.56f, 0.5f, 0.12f), 2); // door
                    PartMeshes.Box(mesh, new Vector3(0f, 0.48f, 0.66f), new Vector3(0.4f, 0.34f, 0.04f), 4);
                    PartMeshes.Box(mesh, new Vector3(0f, 0.2f, 0.72f), new Vector3(0.7f, 0.06f, 0.2f), 3);    // sill
                    PartMeshes.Prism(mesh, new Vector3(0f, 1.42f, 0.08f), new Vector3(0f, 1.66f, 0.08f),
                        0.18f, 0.3f, 6, 2, true);                                                       // funnel
                    PartMeshes.Prism(mesh, new Vector3(0f, 1.2f, -0.42f), new Vector3(0f, 2.6f, -0.42f),
                        0.13f, 0.11f, 6, 2, true);                                                      // stack
                    PartMeshes.Ring(mesh, new Vector3(0f, 2f, -0.42f), Vector3.up, 0.14f, 0.03f, 6, 1);
                    PartMeshes.Ring(mesh, new Vector3(0f, 2.58f, -0.42f), Vector3.up, 0.15f, 0.04f, 6, 2);
                    foreach (float side in new[] { -1f, 1f })
                        PartMeshes.Box(mesh, new Vector3(side * 0.62f, 0.3f, 0.3f), new Vector3(0.22f, 0.16f, 0.5f), 1); // bellows
                    break;
            }
            // The object and its mesh are both named after the kind.
            var go = new GameObject(kind.ToString());
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh.ToMesh(kind.ToString());
            // The order of the materials array is what the material indices used above refer to.
            go.AddComponent<MeshRenderer>().sharedMaterials = materials;
            return go;
        }

        /// The shipwrecker's old scrapper: a leaning stepped mast, a torn sail (notched along its
        /// foot), a rune-bordered hanging lamp with a glass cage, a salvage crane propped against
        /// the timber, scooped crates, a corroded barrel, and cloaking trash along both runways.
        /// `inRock` sends two of the runways up into the ground instead of down off the end.
        private static void Recycler(LowPolyMesh mesh, System.Random random, bool inRock)
        {
            // Every call uses one draw from the seeded generator, so the order of calls fixes the
            // whole layout for a seed. Adding, removing or reordering a call changes every random
            // value after it.
            float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);

            // === runways: sleepers and rusted track rails, each leaning a little off-true ===
            // Two rail pairs start by the crane: usually out off the end of the platform, but
            // where the rock caps the deck they curve up into a kiln shaft it buries instead.
            void Run(Vector3[] points)
            {
                // A closed-profile prism between each pair of path points, in one part so every
                // rail is welded from its own clean box and ingot faces; rust thickens the stub
                // where one point doubles back over the others.
                for (var k = 0; k < points.Length - 1; k++)
                {
                    // Each pair of neighbouring points gives one prism, so n points make n - 1
                    // segments.
                    PartMeshes.Prism(mesh, points[k], points[k + 1], 0.15f, 0.15f, 6, 1, true);
                    // A ring sits at each inner joint, not at the first point. Three points give
                    // two prisms and one ring, at points[1].
                    if (k > 0)
                        PartMeshes.Ring(mesh, points[k], points[k + 1] - points[k], 0.19f, 0.05f, 6, 0);
                }
            }
            // Six rows of two blocks, less the one skipped, make eleven. Row i sits at 0.42 +
            // 0.85i, so row 5 is at 4.67.
            for (var i = 0; i < 6; i++)
                foreach (var side in new[] { -1f, 1f })
                {
                    if (i == 5 && side > 0) continue;                                                    // west lifeline
                    // Only the right-hand block of row 4 is thrown off by 7 degrees of roll with
                    // larger pitch and yaw. The rest stay within about a degree of true. Both
                    // branches draw twice.
                    var tilt = i == 4 && side > 0
                        ? Quaternion.Euler(Range(-4f, 4f), Range(-5f, 5f), -7f)
                        : Quaternion.Euler(0f, Range(-1.5f, 1.5f), Range(-1.2f, 1.2f));
                    PartMeshes.Box(mesh,
                        new Vector3(side * (2.15f + Range(-0.05f, 0.05f)),                         // H
                            0.42f + i * 0.85f, -1.4f + Range(-0.06f, 0.06f)),
                        new Vector3(1.2f + Range(-0.08f, 0.08f), 0.82f, 4f), 3, tilt);
                }

            // === kiln tower: stepped stone mass beside the wrecked hull, tapering to the wheel ===
            PartMeshes.Box(mesh, new Vector3(0f, 2.4f, -2.1f), new Vector3(3.3f, 4.8f, 1.8f), 3);
            // Slightly larger cap with a different orientation: the shape reads as three whole blocks.
            PartMeshes.Box(mesh, new Vector3(0f, 4.72f, -1.25f), new Vector3(3.5f, 0.86f, 3.5f), 3);

            // === kiln mouth: eight stone blocks arched over a dark opening, the middle one the big keystone ===
            var mouthC = new Vector3(0f, 2.35f, 0.3f);
            // i runs from 0 to 8 inclusive, so t steps through 0, 22.5, ... 180 degrees and i = 4
            // is the crown at 90.
            for (var i = 0; i <= 8; i++)
            {
                var t = i / 8f * 180f;
                // Blocks sit on a 1.78 radius around the mouth centre. t = 0 puts one at (1.78,
                // 2.35), and t = 90 puts one at (0, 4.13).
                var block = mouthC + new Vector3(Mathf.Cos(t * Mathf.Deg2Rad), Mathf.Sin(t * Mathf.Deg2Rad), 0f) * 1.78f;
                // Rolling by t - 90 turns each block to follow the curve of the arch.
                PartMeshes.Box(mesh, block,
                    new Vector3(i == 4 ? 0.8f : 0.7f, i == 4 ? 0.82f : 0.62f, i == 4 ? 1f : 0.86f), 3,
                    Quaternion.Euler(Range(-1f, 1f), Range(-1f, 1f), t - 90f + Range(-1f, 1f)));
            }

            // === crane: stone pier bracing the steel mast, fixed rungs on its faces, lamp cradle ===
            var craneBase = new Vector3(0f, 0f, -0.15f);                                                        // base: prism so the mast stands true
            // Three stacked prisms share their end heights, 0.34 and 1.72, so the pier has no
            // seams.
            PartMeshes.Prism(mesh, craneBase + Vector3.up * 0.04f, craneBase + Vector3.up * 0.34f, 1.22f, 1.14f, 8, 1, true);
            PartMeshes.Prism(mesh, craneBase + Vector3.up * 0.34f, craneBase + Vector3.up * 1.72f, 1.04f, 0.94f, 8, 2, true); // footing
            // Narrows from 0.94 to 0.38 to meet the mast, whose trunk starts at 2.14 inside this
            // shoulder.
            PartMeshes.Prism(mesh, craneBase + Vector3.up * 1.72f, craneBase + Vector3.up * 2.2f, 0.94f, 0.38f, 8, 2, true); // braced shoulder
            foreach (var dy in new[] { 0.72f, 1.36f })
                PartMeshes.Ring(mesh, craneBase + Vector3.up * dy, Vector3.up, 1.04f - dy * 0.06f, 0.07f, 8, 1); // banding-ropes
            PartMeshes.Ring(mesh, craneBase + Vector3.up * 1.72f, Vector3.up, 0.95f, 0.05f, 8, 0);              // iron collar
            // Nine teeth at random yaws, so they can overlap or leave gaps.
            for (var k = 0; k < 9; k++)                                                                 // anchor teeth: vertical ridges around the base
            {
                var spin = Range(0f, 360f);
                var out_ = Quaternion.Euler(0f, spin, 0f);
                // The same yaw places the tooth on a 0.98 circle around the base and turns its
                // face outward.
                PartMeshes.Box(mesh, craneBase + out_ * Vector3.forward * 0.98f + Vector3.up * Range(0.75f, 1.35f),
                    new Vector3(Range(0.1f, 0.26f), Range(0.3f, 0.8f), 0.04f), 0, out_);
            }

            PartMeshes.Box(mesh, new Vector3(0f, 0.92f, 0.86f), new Vector3(1.14f, 0.74f, 0.14f), 1);   // plank
            PartMeshes.Box(mesh, new Vector3(0f, 0.74f, 0.94f), new Vector3(0.9f, 0.22f, 0.04f), 4);    // chalk
            for (var k = 0; k < 5; k++)
                PartMeshes.Box(mesh, new Vector3(-0.4f + k * 0.2f, 0.94f, 0.98f),                       // rack bars
                    new Vector3(0.05f, 0.58f, 0.05f), 1);
            PartMeshes.Box(mesh, new Vector3(0f, 0.5f, 1.06f), new Vector3(1.34f, 0.1f, 0.38f), 2);     // counter crossbar

            // mast trunk: a prism handling the lean so no edge kinks
            PartMeshes.Prism(mesh, craneBase + Vector3.up * 2.14f, new Vector3(0f, 3.05f, -0.9f),
                0.34f, 0.38f, 6, 2, true);
            // Starts where the trunk ends, at (0, 3.05, -0.9), so the bent mast stays joined.
            PartMeshes.Prism(mesh, new Vector3(0f, 3.05f, -0.9f), new Vector3(0f, 3.5f, -1.8f),
                0.38f, 0.38f, 6, 3, true);
            // The ring's axis follows the upper segment's direction, 0.45 up and 0.9 back, only
            // roughly.
            PartMeshes.Ring(mesh, new Vector3(0f, 3.05f, -0.9f), new Vector3(0f, 0.8f, -0.6f),
                0.4f, 0.07f, 8, 0);                                                                     // band, steel above

            PartMeshes.Prism(mesh, new Vector3(0.9f, 1.2f, -0.3f), new Vector3(1.32f, 1.2f, -0.65f),    // laid boom
                0.1f, 0.1f, 6, 1, true);
            // Picks up at the boom's end point so the bend is continuous. The counterweight pair
            // below is built the same way.
            PartMeshes.Prism(mesh, new Vector3(1.32f, 1.2f, -0.65f), new Vector3(1.32f, 2.9f, -1.3f),
                0.1f, 0.1f, 6, 1, true);
            PartMeshes.Prism(mesh, new Vector3(-0.92f, 0.55f, -0.4f), new Vector3(-1.34f, 0.55f, -0.75f), // dragged counterweight
                0.13f, 0.13f, 6, 1, true);
            PartMeshes.Prism(mesh, new Vector3(-1.34f, 0.55f, -0.75f), new Vector3(-1.34f, 0.55f, -1.3f),
                0.13f, 0.13f, 6, 1, true);
            PartMeshes.Ring(mesh, new Vector3(-1.3f, 1.2f, 0.1f), Vector3.right, 0.22f, 0.05f, 8, 0);   // hook shackle
            PartMeshes.Prism(mesh, new Vector3(-1.3f, 0.55f, 0.1f), new Vector3(-1.3f, 1.2f, 0.1f),    // rope down to it
                0.05f, 0.05f, 5, 1, true);

            // === runways: two pairs off the end, ending in caked piles; the inland pair inside the rock ===
            if (inRock)
            {
                // With the rock, both runs turn back to z = -4.5 at x = ±6 and stay near their
                // start heights, ending inside the rock.
                Run(new[] { new Vector3(-2.8f, 3.3f, 0.74f), new Vector3(-4.2f, 3.05f, 0.7f), new Vector3(-6f, 3.2f, -4.5f) });
                Run(new[] { new Vector3(2.8f, 0.42f, 0.74f), new Vector3(4.2f, 0.36f, 0.72f), new Vector3(6f, 0.42f, -4.5f) });
            }
            else
            {
                // Without the rock, both runs drop to y = -0.4, below the platform, just past x =
                // ±3.5.
                Run(new[] { new Vector3(-2.8f, 3.3f, 0.74f), new Vector3(-3.5f, 2.3f, 0.7f), new Vector3(-3.5f, -0.4f, 0.7f) });
                Run(new[] { new Vector3(2.8f, 1.1f, 0.74f), new Vector3(3.5f, 0.7f, 0.7f), new Vector3(3.5f, -0.4f, 0.7f) });
            }

            // === trash flanks both inner runways: gaps slide from the far end toward the platform ===
            for (var k = 0; k < 6; k++)
                foreach (var side in new[] { -0.72f, 0.72f })
                {
                    // The skip chance grows with distance. It is 20% at k = 0 and 65% at k = 5, so
                    // gaps gather toward the far end.
                    if (Range(0f, 1f) < 0.2f + k * 0.09f) continue;
                    // Rows step 0.86 out from z = 1.75, so k = 5 lands near z = 6.05. Each row is
                    // 0.04 narrower than the last, going from 1.32 to 1.12.
                    PartMeshes.Box(mesh, new Vector3(side + Range(-0.1f, 0.1f), 0.02f, 1.75f + k * 0.86f + Range(-0.06f, 0.06f)),
                        new Vector3(1.32f - k * 0.04f, 0.1f, 0.78f), 3, // in the fill material, rounded
                        Quaternion.Euler(Range(-3f, 3f), Range(-7f, 7f), Range(-3f, 3f)));
                }
            for (var i = 0; i < 9; i++) // the cloaking stuff
            {
                // Even i go left and odd i go right, so there are five blobs on the left and four
                // on the right.
                var side = i % 2 == 0 ? -1f : 1f;
                mesh.Blob(new Vector3(side * Range(2.8f, 4f), Range(0.04f, 0.14f), Range(0.75f, 2.8f)),
                    Vector3.one * Range(0.1f, 0.3f), random, 0.3f, 3, -1);
            }
            // === the dead lamp: rune cage, stone corona riser, iron suspension, glass cage, finial ===
            PartMeshes.Prism(mesh, new Vector3(3.1f, 0.38f, 2.3f), new Vector3(3.95f, 0.34f, 3.05f), // corona riser
                0.42f, 0.42f, 8, 3, true);
            foreach (var (where, size) in new[]                                                         // rune frame
                     {
                       (new Vector3(0.34f, 2.02f, 0.05f), new Vector3(0.3f, 0.07f, 0.24f)),
                       (new Vector3(-0.72f, 1.8f, 0.42f), new Vector3(0.22f, 0.06f, 0.2f)),
                       (new Vector3(-2.62f, 2.05f, 0.72f), new Vector3(0.28f, 0.1f, 0.14f)),
                       (new Vector3(-2.2f, 2.42f, 0.7f), new Vector3(0.18f, 0.07f, 0.1f)),
                       (new Vector3(2.5f, 1.15f, 0.72f), new Vector3(0.3f, 0.09f, 0.14f)),
                       (new Vector3(1.9f, 3.92f, 0.76f), new Vector3(0.24f, 0.07f, 0.14f))
                     })
                mesh.Blob(where, size, random, 0.2f, 6, -1);
            // Each gem is domeFt tall and 0.22 of that wide, leaning a little off vertical at
            // random.
            foreach (var (where, domeFt) in new[] { (new Vector3(2.92f, 0f, 1.02f), 1.05f),              // finial cluster
                                                    (new Vector3(3.2f, 0f, 0.82f), 0.68f),
                                                    (new Vector3(2.68f, 0f, 1.3f), 0.5f),
                                                    (new Vector3(-3.05f, 0f, 1.05f), 0.72f),
                                                    (new Vector3(-2.82f, 0f, 1.28f), 0.42f) })
                PartMeshes.Gem(mesh, where, new Vector3(Range(-0.25f, 0.25f), 1f, Range(-0.2f, 0.25f)).normalized,
                    domeFt, domeFt * 0.22f, 5, 5);
            // Tapers to a point at zero radius, hanging len below topY with a 0.02 drift in x.
            foreach (var (deckX, topY, len) in new[] { (1f, 3.46f, 0.72f), (-0.55f, 3.76f, 0.46f) })    // dead iron strays
                PartMeshes.Prism(mesh, new Vector3(deckX, topY, 0.3f), new Vector3(deckX + 0.02f, topY - len, 0.3f),
                    0.13f, 0f, 5, 3, false);
        }
    }
}
