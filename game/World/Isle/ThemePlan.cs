using System;
using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.World.Isle
{
    // The identity - what this little rock is FOR.
    //
    // Each isle claims one theme, and the town is dressed to say it.
    public static class ThemePlan
    {
        // WRECK: the wreck design names, and the pieces named from them.
        public static readonly string[] WreckDesigns = { "Sloop", "Tern", "Meridian", "Bastion" };
        public static string Fore(string design) { return "Wreck_" + design + "_Fore"; }
        public static string Aft(string design) { return "Wreck_" + design + "_Aft"; }
        public static string Bit(string design, int index)
        {
            return string.Format("Wreck_{0}_Bit{1}", design, index);
        }
        public const int BitsPerDesign = 3;

        // Radius of the wreck circle.
        public const float WreckRadius = 34f;

        // SKY YARD: a sky-boat on its cradle, a crane, lumber, scaffolding,
        // benches, and the dead hull's bits to patch from.
        public const string Cradle = "Yard_Cradle";
        public const string Crane = "Yard_Crane";
        public const string Planks = "Yard_Planks";
        public const string Scaffold = "Yard_Scaffold";
        public const float YardRadius = 38f;

        // Height of the cradle's deck, where a kept hull rests.
        public const float CradleTop = 2.7f;

        // The keep: a walled compound with a citadel inside.
        public const float KeepRadius = 40f;

        // RUIN: the pieces the weathered walls, columns and statues are
        // picked from.
        public static readonly string[] RuinPieces =
        {
            "Wall", "Wall_Broken", "Wall_Hole", "Wall_Overgrown",
            "Window_Open", "Window_Bars", "Window_Bars_Overgrown",
            "Wall_Double_Broken", "Wall_ArchRound", "Wall_ArchRound_Broken",
            "Wall_ArchRound_Overgrown", "Wall_ArchGothic", "Column_Round",
            "Column_Round_Short", "Column_Square", "Arch_Round",
            "Floor_Standard", "Stairs_2", "Bricks", "Brick", "Statue_Fox", "Statue_Stag",
        };

        private const float RuinGrid = 2f;                 // snap line
        /// <summary>
        /// Every layout is built from draws taken from random in a fixed order, so one seed always
        /// gives one layout. Adding, removing or reordering a draw changes everything drawn after
        /// it.
        /// </summary>
        private static float Range(System.Random random, float a, float b)
        {
            // The result falls in [a, b), since NextDouble never returns 1.
            return a + (float)random.NextDouble() * (b - a);
        }
        private static bool Chance(System.Random random, float p)
        {
            return random.NextDouble() < p;
        }
        private static T Pick<T>(System.Random random, params T[] items)
        {
            return items[random.Next(items.Length)];
        }
        private static PlacedPiece Piece(string name, Vector3 position,
            Quaternion rotation, PieceHit hit = PieceHit.None)
        {
            return new PlacedPiece
            {
                Name = name,
                Position = position,
                Rotation = rotation,
                Scale = Vector3.one,
                Hit = hit
            };
        }
        // Clutter: props scattered about, some of them lying on their side.
        private static void Strew(List<PlacedPiece> pieces, System.Random random, int count,
            Func<Vector3> where, params string[] names)
        {
            for (int i = 0; i < count; i++)
            {
                // Lying props are turned 90° on x, lifted 0.3 and get no collider. Standing ones
                // sit 0.02 up with a box.
                bool lying = Chance(random, 0.3f);
                Quaternion lean = Quaternion.Euler(lying ? 90f : 0f,
                    Range(random, 0f, 360f), 0f);
                pieces.Add(Piece(Pick(random, names),
                    where() + Vector3.up * (lying ? 0.3f : 0.02f), lean,
                    lying ? PieceHit.None : PieceHit.Box));
            }
        }

        // --- WRECK -------------------------------------------------------------
        // Fore and Aft torn across the deck line, thrown bits among them,
        // and whatever sank with them - crates, barrels.
        public static List<PlacedPiece> Wreck(System.Random random,
            Func<string, Vector3> size)
        {
            List<PlacedPiece> pieces = new List<PlacedPiece>();
            string design = Pick(random, WreckDesigns);
            float foreLength = size(Fore(design)).z;
            float aftLength = size(Aft(design)).z;

            // The torn ends, pulled apart, each with its own heel; the gap
            // between is where the ship split.
            float gap = Range(random, 3f, 9f);
            // Each centre sits half the gap plus half its own length from the middle, so with
            // centred pivots the torn ends face each other gap apart. y sinks each half 1 to 2.2
            // below the ground.
            Vector3 fore = new Vector3(Range(random, -3f, 3f),
                -Range(random, 1f, 2.2f), gap * 0.5f + foreLength * 0.5f);
            Vector3 aft = new Vector3(Range(random, -3f, 3f),
                -Range(random, 1f, 2.2f), -gap * 0.5f - aftLength * 0.5f);
            float heel = Chance(random, 0.5f) ? 1f : -1f;
            pieces.Add(Piece(Fore(design), fore,
                Quaternion.Euler(Range(random, -7f, 4f),
                    Range(random, -16f, 16f), heel * Range(random, 12f, 36f)),
                PieceHit.Mesh));
            // The aft heels the same way as the fore 70% of the time.
            heel = Chance(random, 0.7f) ? heel : -heel;
            pieces.Add(Piece(Aft(design), aft,
                Quaternion.Euler(Range(random, -4f, 7f),
                    Range(random, -20f, 20f), heel * Range(random, 14f, 42f)),
                PieceHit.Mesh));
            // reach is captured by shard, which is declared below the return, so it must be
            // assigned before the first shard() call.
            float reach = Mathf.Max(foreLength, aftLength) + gap;

            // Thrown bits, tipped among the ribs, with no collision.
            int bits = 6 + random.Next(5);
            for (int index = 0; index < bits; index++)
            {
                // The index runs from 0 to BitsPerDesign - 1, so only Bit0 to Bit2 are named.
                pieces.Add(Piece(Bit(design, random.Next(BitsPerDesign)),
                    shard(), Quaternion.Euler(Range(random, -25f, 25f),
                        Range(random, 0f, 360f), Range(random, -25f, 25f)),
                    PieceHit.None));
            }

            // What sank with her.
            Strew(pieces, random, 8 + random.Next(7), shard,
                "Crate_Wooden", "Crate_Metal", "Barrel", "Prop_Crate",
                "Bucket_Metal", "Chain_Coil", "Rope_2", "FarmCrate_Empty");
            return pieces;

            // Ribs lie to either side of the middle line.
            Vector3 shard()
            {
                // x lands at ±6 plus up to ±9, so pieces fall on either side of the middle line,
                // overlapping near it. z is held within ±28.9, inside WreckRadius.
                float at = Range(random, -reach, reach);
                return new Vector3(
                    Range(random, -9f, 9f)
                    + (Chance(random, 0.5f) ? 6f : -6f),
                    0f, Mathf.Clamp(at, -28.900002f, 28.900002f));
            }
        }

        // --- SKY YARD ----------------------------------------------------------
        // Where ships are BUILT: a hull on its cradle, the crane and
        // scaffolding beside it, two worker houses, and the work's lumber,
        // benches and boxes.
        public static List<PlacedPiece> SkyYard(System.Random random, float decay,
            Func<string, Vector3> size)
        {
            List<PlacedPiece> pieces = new List<PlacedPiece>();
            pieces.Add(Piece(Cradle, new Vector3(-11f, 0f, 0f),
                Quaternion.identity, PieceHit.Mesh));
            // The design is picked even when no hull is placed, because the bits strewn below use
            // it.
            string design = Pick(random, "Sloop", "Tern");
            Vector3 cradle = new Vector3(-11f, CradleTop, 0f);
            if (Chance(random, 0.8f))
            {
                bool sternFirst = Chance(random, 0.5f);
                string piece = sternFirst ? Fore(design) : Aft(design);
                // Only one half of the hull goes on the cradle, shifted 0.3 of its length along z:
                // the fore forward, the aft back.
                float along = size(piece).z * 0.5f * (sternFirst ? 0.6f : -0.6f);
                pieces.Add(Piece(piece,
                    cradle + Vector3.forward * along,
                    Quaternion.Euler(Range(random, -2f, 2f), 0f,
                        Range(random, -5f, 5f)), PieceHit.Mesh));
            }
            pieces.Add(Piece(Crane, new Vector3(-1.5f, 0f,
                Range(random, -8f, 8f)),
                Quaternion.Euler(0f, Range(random, -18f, 18f), 0f), PieceHit.Mesh));
            pieces.Add(Piece(Scaffold, new Vector3(-19f, 0f,
                Range(random, -8f, 8f)),
                Quaternion.Euler(0f, 90f + Range(random, -4f, 4f), 0f), PieceHit.Mesh));

            // The worker houses, turned to face the cradle and weathered
            // about as much as the rest of the town, then lumber stacks, and
            // a bench and an anvil after them.
            Action<Vector3> house = (at) =>
            {
                (int width, int depth) plan = Pick(random, (6, 8), (6, 10), (8, 10), (8, 12));
                // The house is built about its own origin, then each part is turned by about -90°
                // and moved to at.
                Quaternion turn = Quaternion.Euler(0f, -90f + Range(random, -6f, 6f), 0f);
                foreach (PlacedPiece part in VillagePlan.House(random, plan.width, plan.depth, 1,
                    Mathf.Clamp01(decay + Range(random, -0.25f, 0.25f))))
                {
                    PlacedPiece moved = part;
                    moved.Position = at + turn * part.Position;
                    moved.Rotation = turn * part.Rotation;
                    pieces.Add(moved);
                }
            };
            house(new Vector3(18f, 0f, -13f));
            house(new Vector3(18f, 0f, 12f));
            Func<Vector3> spot = () => new Vector3(Range(random, 1f, 11f),
                0f, Range(random, -22f, 22f));
            // The bound is drawn anew on every test, so there are 3 to 5 planks, and each test
            // takes another draw from random.
            for (int place = 0; place < 3 + random.Next(3); place++)
            {
                pieces.Add(Piece(Planks, spot(),
                    Quaternion.Euler(0f, Range(random, 0f, 180f), 0f), PieceHit.Box));
            }
            pieces.Add(Piece("Workbench", spot() + Vector3.up * 0.02f,
                Quaternion.Euler(0f, Range(random, 0f, 360f), 0f), PieceHit.Box));
            pieces.Add(Piece("Anvil", spot() + Vector3.up * 0.02f,
                Quaternion.Euler(0f, Range(random, 0f, 360f), 0f), PieceHit.Box));

            // Loose dressing, and what's left of the dead hull.
            Strew(pieces, random, 10 + random.Next(6), spot, "Crate_Metal",
                "Crate_Wooden", "Barrel", "Chain_Coil", "Bucket_Metal", "Prop_Wagon");
            for (int index = 0; index < 5; index++)
            {
                pieces.Add(Piece(Bit(design, random.Next(BitsPerDesign)), spot(),
                    Quaternion.Euler(Range(random, -20f, 20f),
                        Range(random, 0f, 360f), Range(random, -20f, 20f)),
                    PieceHit.None));
            }
            return pieces;
        }

        // --- RUIN --------------------------------------------------------------
        // One run of wall on the snap lines: a gate, windows, a breach with
        // its rubble, and weathered tops where the noise lets it stand.
        private static void WallRun(List<PlacedPiece> pieces, System.Random random,
            Vector3 from, Vector3 along, Vector3 outward, int columns,
            int lowest, int tallest, int gate, int breachFrom, int breachTo)
        {
            Quaternion face = Quaternion.LookRotation(outward);
            float phase = Range(random, 0f, 50f);
            for (int column = 0; column < columns; column++)
            {
                // Each column is RuinGrid wide, and its piece sits at the cell's centre.
                Vector3 at = from + along * (RuinGrid * (column + 0.5f));
                // Height is lerped between lowest and tallest by noise along the run, then
                // jittered by up to 0.6 before rounding. It can land one below lowest or one above
                // tallest, so outer walls get 0 to 4 tiers and citadel walls 1 to 7.
                int height = Mathf.RoundToInt(Mathf.Lerp(lowest, tallest,
                    Mathf.PerlinNoise(phase + column * 0.45f,
                        phase * 0.5f)) + Range(random, -0.6f, 0.6f));
                // The arch goes at at + along, one unit past this column's centre, which is the
                // seam with the next column, and that next column is left empty. For example, with
                // 20 columns the gate is 9, its centre is 2 × 9.5 = 19 from the corner, and 1 more
                // makes 20, the middle of the run.
                if (column == gate)
                {
                    // A gateway under an arch, spanning two columns.
                    pieces.Add(Piece(Pick(random, "Wall_ArchRound",
                        "Wall_ArchRound_Overgrown", "Wall_ArchGothic"),
                        at + along, face, PieceHit.Mesh));
                    continue;
                }
                // Without the gate >= 0 test, a run with no gate (-1) would skip column 0.
                if (column == gate + 1 && gate >= 0)
                {
                    continue; // the second leaf's jamb
                }
                if (column >= breachFrom && column < breachTo)
                {
                    // Where the wall came down: fallen masonry on the ground.
                    for (int rubble = 0; rubble < 3; rubble++)
                    {
                        pieces.Add(Piece(Pick(random, "Bricks", "Brick"),
                            at + along * Range(random, -1f, 1f) +
                            outward * Range(random, -3f, 3f),
                            Quaternion.Euler(0f, Range(random, 0f, 360f), 0f),
                            PieceHit.None));
                    }
                    continue;
                }
                for (int tier = 0; tier < height; tier++)
                {
                    // The top-tier rule is tested first, so a two-tier column never gets a window.
                    // A name listed twice has double the odds.
                    string pick = tier == height - 1
                        ? Pick(random, "Wall_Broken", "Wall_Broken",
                            "Wall_Overgrown", "Wall")
                        : tier == 1
                            ? Pick(random, "Window_Open", "Window_Bars",
                                "Wall", "Wall_Hole", "Window_Bars_Overgrown")
                            : Pick(random, "Wall", "Wall", "Wall_Overgrown",
                                "Wall_Hole");
                    pieces.Add(Piece(pick, at + Vector3.up * (tier * RuinGrid),
                        face, PieceHit.Box));
                }
            }
        }

        public static List<PlacedPiece> KeepWalls(System.Random random, float half)
        {
            List<PlacedPiece> pieces = new List<PlacedPiece>();
            // A RuinGrid of 2 gives one column per unit of half. For example, half 20 gives 20
            // columns spanning the whole side.
            int columns = Mathf.RoundToInt(half * 2f / RuinGrid);
            // From the gate run (the -z side) around the square.
            (Vector3 from, Vector3 along, Vector3 outward)[] walls =
            {
                (new Vector3(-half, 0f, -half), Vector3.right, Vector3.back),
                (new Vector3(half, 0f, -half), Vector3.forward, Vector3.right),
                (new Vector3(half, 0f, half), Vector3.left, Vector3.forward),
                (new Vector3(-half, 0f, half), Vector3.back, Vector3.left),
            };
            for (int wall = 0; wall < walls.Length; wall++)
            {
                // random.Next throws on a negative bound, so columns must be at least 11 (half of
                // about 11 or more). For example, half 20 gives 20 columns, breachFrom 3 to 11,
                // and a breach 3 to 6 columns long, so a breach always ends at least 3 columns
                // short of the run's end. Wall 0 gets -1, which no column matches, so the gate run
                // never breaches.
                int breachFrom = wall == 0 ? -1 : 3 + random.Next(columns - 11);
                WallRun(pieces, random, walls[wall].from, walls[wall].along,
                    walls[wall].outward, columns, 1, 3,
                    wall == 0 ? columns / 2 - 1 : -1,
                    breachFrom, breachFrom < 0 ? -1 : breachFrom + 3 + random.Next(4));
            }
            // The central keep rises over the square, its gate on the same side.
            int citadel = Mathf.RoundToInt(8f * 2f / RuinGrid);
            for (int wall = 0; wall < walls.Length; wall++)
            {
                // Scaling the corners by 8/half puts the citadel corners at ±8, which 8 columns of
                // 2 span exactly. Its gate is column 3, centred on the -z side like the outer
                // gate.
                WallRun(pieces, random, walls[wall].from * (8f / half),
                    walls[wall].along, walls[wall].outward, citadel, 2, 6,
                    wall == 0 ? citadel / 2 - 1 : -1, -1, -1);
            }
            // The citadel's stone bones, standing free.
            foreach (float column in new[] { -8f, 8f })
            {
                foreach (float other in new[] { -8f, 8f })
                {
                    for (int tier = 0; tier < 3; tier++)
                    {
                        // Three tiers 3.99 apart stand at each of the four ±8 corners.
                        pieces.Add(Piece("Column_Square",
                            new Vector3(column, tier * 3.99f, other),
                            Quaternion.identity, PieceHit.Box));
                    }
                }
            }
            // The citadel's stair, climbed inside.
            Quaternion upSouth = Quaternion.Euler(0f, 180f, 0f);
            pieces.Add(Piece("Stairs_2", new Vector3(-6f, 0f, -5f), upSouth, PieceHit.Mesh));
            // Two flights, each 1.78 up, reach the floor at 3.56. The second starts 1.78 higher
            // and 2.02 further along z.
            pieces.Add(Piece("Stairs_2", new Vector3(-6f, 1.78f, -2.98f), upSouth, PieceHit.Mesh));

            // The upper floor, the stair well left open and a few tiles fallen.
            for (float x = -7f; x < 8f; x += 2f)
            {
                for (float z = -7f; z < 8f; z += 2f)
                {
                    // This leaves the well open over the stairs, at x -7 and -5 for z -7, -5 and
                    // -3.
                    if (Mathf.Abs(x - (-6f)) < 2f && z < -1.9f)
                    {
                        continue;
                    }
                    // About one tile in five is left out.
                    if (Chance(random, 0.2f))
                    {
                        continue;
                    }
                    pieces.Add(Piece("Floor_Standard", new Vector3(x, 3.56f, z),
                        Quaternion.identity, PieceHit.Box));
                }
            }
            // A double row of columns runs up the approach from the gate side, 4 apart, stopping
            // short of z -10. For example, half 20 gives rows at -16 and -12.
            for (float z = -half + 4f; z < -10f; z += 4f)
            {
                foreach (float x in new[] { -4f, 4f })
                {
                    pieces.Add(Piece(Chance(random, 0.65f) ? "Column_Round"
                        : "Column_Round_Short",
                        new Vector3(x, 0f, z), Quaternion.identity, PieceHit.Box));
                }
            }
            // A statue off to one side of the citadel.
            pieces.Add(Piece(Pick(random, "Statue_Stag", "Statue_Fox"),
                new Vector3(Pick(random, -15f, 15f), 0f,
                    Range(random, -12f, 16f)),
                Quaternion.Euler(0f, Range(random, 0f, 360f), 0f), PieceHit.Box));
            return pieces;
        }

        // YARD: the keep's stores and arms, strewn in a ring around the citadel.
        public static List<PlacedPiece> KeepYard(System.Random random)
        {
            List<PlacedPiece> pieces = new List<PlacedPiece>();
            Func<Vector3> shelf = () =>
            {
                // The angle and the distance are drawn separately, so every piece lands 13 to 22
                // from the centre.
                float angle = Range(random, 0f, Mathf.PI * 2f);
                float reach = Range(random, 13f, 22f);
                return new Vector3(Mathf.Cos(angle) * reach, 0f, Mathf.Sin(angle) * reach);
            };
            Strew(pieces, random, 5, shelf, "WeaponStand");
            Strew(pieces, random, 10, shelf, "Barrel", "Crate_Wooden",
                "Crate_Metal", "Anvil", "Chain_Coil");
            for (int index = 0; index < 6; index++)
            {
                pieces.Add(Piece("Shield_Wooden", shelf() + Vector3.up * 0.1f,
                    // Shields lie flat on the ground.
                    Quaternion.Euler(90f, Range(random, 0f, 360f), 0f),
                    PieceHit.None));
            }
            return pieces;
        }
    }
}
