/*
 * Builds villages as flat lists of named, placed pieces. Village walks a ring and calls House once
 * per house, which builds that house in its own frame: centred on the origin, with its door wall
 * on +z. Merge then turns and moves each house onto the ring, and Village adds stalls, goods and
 * fences. House draws on Roof, Rubble and Contents, and all of them pull from the one
 * System.Random passed in. So the same seed gives the same village, but adding, removing or
 * reordering any draw changes everything generated after it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.World.Isle
{
    public static class VillagePlan
    {
        /// <summary>
        /// height of one storey; wall rows, corner stacks and the roof base (storeys * Storey) step
        /// by it.
        /// </summary>
        private const float Storey = 3f;
        /// <summary>
        /// fences stand at VillageRadius - 9 = 27 from the centre, outside the ring of houses at
        /// about 23.
        /// </summary>
        public const float VillageRadius = 36f;

        /// <summary>
        /// uniform in [a, b), since NextDouble never reaches 1.
        /// </summary>
        private static float Range(System.Random random, float a, float b)
        {
            return a + (float)random.NextDouble() * (b - a);
        }

        /// <summary>
        /// true with probability p; p of 0 or less never passes, 1 or more always does.
        /// </summary>
        private static bool Chance(System.Random random, float p)
        {
            return random.NextDouble() < p;
        }
        /// <summary>
        /// each item is equally likely, so listing an item twice doubles its odds.
        /// </summary>
        private static T Pick<T>(System.Random random, params T[] items)
        {
            return items[random.Next(items.Length)];
        }

        /// <summary>
        /// a null scale becomes Vector3.one; pieces default to no collision and not grounded.
        /// </summary>
        private static PlacedPiece Piece(string name, Vector3 position, Quaternion rotation, PieceHit hit = PieceHit.None, bool grounded = false, Vector3? scale = null)
        {
            return new PlacedPiece { Name = name, Position = position, Rotation = rotation, Scale = scale ?? Vector3.one, Hit = hit, Grounded = grounded };
        }

        /// <summary>
        /// ridge height above the wall tops by width tier: 4 gives 3.6, 6 gives 4.75, 8 or more
        /// gives 5.8.
        /// </summary>
        private static float RidgeRise(int width)
        {
            return width <= 4 ? 3.6f : width <= 6 ? 4.75f : 5.8f;
        }

        /// <summary>
        /// width and depth are metres on a 2 m grid, so width / 2 wall cells run across the front
        /// and back and depth / 2 down each side; decay raises the odds of missing floor, rubble in
        /// place of walls, a missing or ajar door, fewer shutters, a ruined roof, fallen furniture
        /// and more ivy.
        /// </summary>
        public static List<PlacedPiece> House(System.Random random, int width, int depth, int storeys, float decay)
        {
            var pieces = new List<PlacedPiece>();
            bool brick = Chance(random, 0.4f);
            string wall = brick ? "UnevenBrick" : "Plaster";
            int cells = width / 2;
            int ranks = depth / 2;
            float top = storeys * Storey;
            // only the ground storey of the front wall gets the doorway at this cell; Contents
            // also uses it to keep the entrance clear.
            int doorCell = random.Next(cells);

            string floor = Pick(random, "Floor_WoodDark", "Floor_WoodLight", "Floor_UnevenBrick");
            // tiles sit at cell centres, so width 6 gives x of -2, 0 and 2; each is left out with
            // chance decay * 0.25.
            for (int i = 0; i < cells; i++)
                for (int j = 0; j < ranks; j++)
                    if (!Chance(random, decay * 0.25f))
                        pieces.Add(Piece(floor, new Vector3(-width * 0.5f + 1f + i * 2f, 0.12f, -depth * 0.5f + 1f + j * 2f), Quaternion.identity));

            // one entry per side: outward normal, direction along the wall, cell count, distance
            // from the centre, and whether it holds the door (only the +z front does).
            var walls = new (Vector3 outward, Vector3 along, int count, float offset, bool door)[]
            {
                (Vector3.forward, Vector3.right, cells, depth * 0.5f, true),
                (Vector3.back, Vector3.right, cells, depth * 0.5f, false),
                (Vector3.right, Vector3.forward, ranks, width * 0.5f, false),
                (Vector3.left, Vector3.forward, ranks, width * 0.5f, false)
            };

            // points just above each surviving top-storey wall, with its side's normal, where ivy
            // can hang.
            var wallTops = new List<(Vector3 at, Vector3 outward)>();
            foreach (var face in walls)
            {
                // leaning walls should be characteristic, not the norm.
                float lean = decay > 0.55f && Chance(random, 0.35f) ? Range(random, 2f, 6f) : 0f;
                Vector3 pivot = face.outward * face.offset;
                // the tilt turns about a horizontal axis lying along the wall through its base
                // centre, so the whole side leans as one; a lean of 0 gives the identity.
                Quaternion tilt = Quaternion.AngleAxis(lean, Vector3.Cross(Vector3.up, face.outward));
                // rotates a point about pivot by the side's tilt; wall, door and shutter positions
                // on this side all pass through it.
                Vector3 Tilted(Vector3 o) { return pivot + tilt * (o - pivot); }
                var facing = Quaternion.LookRotation(face.outward);
                for (int cell = 0; cell < face.count; cell++)
                {
                    for (int storey = 0; storey < storeys; storey++)
                    {
                        // cell centre along the wall: count 3 gives -2, 0 and 2, lining up with
                        // the floor tiles.
                        float along = -face.count + 1f + cell * 2f;
                        Vector3 position = pivot + face.along * along + Vector3.up * (storey * Storey);
                        // a crumbling house is loose stone here and there.
                        bool isDoor = face.door && cell == doorCell && storey == 0;
                        // upper storeys crumble more: at decay 0.5 a ground slot turns to rubble
                        // at 15% and an upper one at 27.5%, never the doorway; a rubbled slot
                        // leaves no wall and no ivy point.
                        if (!isDoor && Chance(random, decay * (storey == 0 ? 0.3f : 0.55f)))
                        {
                            // 5 to 12 bricks land 0.5 to 1.8 m outside the wall.
                            Rubble(pieces, random, position + face.outward * Range(random, 0.5f, 1.8f), 5 + random.Next(8));
                            continue;
                        }
                        Quaternion rotation = tilt * facing;
                        if (isDoor)
                        {
                            bool round = Chance(random, 0.5f);
                            pieces.Add(Piece("Wall_" + wall + "_Door_" + (round ? "Round" : "Flat"), Tilted(position), rotation, PieceHit.Doorway, true));
                            double open = random.NextDouble();
                            // the leaf survives only when open beats decay * 0.8, and the same
                            // draw sets its pose: at decay 0.5, open 0.7 gives a shut door, 0.5 an
                            // ajar one, 0.3 none.
                            if (open > decay * 0.8f)
                            {
                                // a shut door (open above 0.6) keeps a box hit; an ajar one turns
                                // -105 to -35 degrees and gets PieceHit.None.
                                float heave = open > 0.6f ? 0f : Range(random, -105f, -35f);
                                pieces.Add(Piece("Door_" + Pick(random, 1, 2) + (round ? "_Round" : "_Flat"), Tilted(position + Vector3.up * 0.02f + face.along * 0.56f), rotation * Quaternion.Euler(0f, heave, 0f), heave == 0f ? PieceHit.Box : PieceHit.None));
                            }
                        }
                        else
                        {
                            double choice = random.NextDouble();
                            string piece;
                            // below 0.42 the slot is a window wall; plaster takes a wood-grid wall
                            // from 0.42 to 0.6; anything else is a straight wall, so brick goes
                            // straight for all of 0.42 and up.
                            if (choice < 0.42f)
                            {
                                string window = Pick(random, "Wide_Flat", "Wide_Round", "Thin_Round");
                                piece = "Wall_" + wall + "_Window_" + window;
                                // shutter odds fall from 0.5 when sound to 0.2 at decay 1; only
                                // the wide flat window can get closed shutters.
                                if (Chance(random, 0.5f - decay * 0.3f))
                                    pieces.Add(Piece((window == "Wide_Flat" ? Pick(random, "WindowShutters_Wide_Flat_Open", "WindowShutters_Wide_Flat_Closed") : window == "Wide_Round" ? "WindowShutters_Wide_Round_Open" : "WindowShutters_Thin_Round_Open"), Tilted(position), rotation));
                            }
                            else piece = !brick && choice < 0.6f ? "Wall_Plaster_WoodGrid" : "Wall_" + wall + "_Straight";
                            // window walls add this piece too, after their shutters; only
                            // ground-storey walls are grounded.
                            pieces.Add(Piece(piece, Tilted(position), rotation, PieceHit.Box, storey == 0));
                            // 3 m above the top wall's base and tilted with the side, so ivy
                            // follows a leaning wall.
                            if (storey == storeys - 1) wallTops.Add((Tilted(position + Vector3.up * 3f), face.outward));
                        }
                    }
                }
            }

            // one post per corner per storey, turned to face diagonally outward and then back 45
            // degrees; posts do not lean with the walls.
            foreach (float side in new[] { -width * 0.5f, width * 0.5f })
                foreach (float end in new[] { -depth * 0.5f, depth * 0.5f })
                    for (int storey = 0; storey < storeys; storey++)
                        pieces.Add(Piece(brick ? "Corner_Exterior_Brick" : "Corner_Exterior_Wood",
                            new Vector3(side, storey * Storey, end),
                            Quaternion.LookRotation(new Vector3(Mathf.Sign(side), 0f, Mathf.Sign(end))) * Quaternion.Euler(0f, -45f, 0f),
                            PieceHit.Box, storey == 0));

            Roof(pieces, random, width, depth, top, decay);
            Contents(pieces, random, width, depth, decay, doorCell);

            // ivy hangs from the tops of the upper walls, more of it the more the house has decayed.
            int vines = Mathf.RoundToInt(decay * wallTops.Count * 0.6f) + (Chance(random, 0.5f) ? 1 : 0);
            // picks are with replacement, so one wall top can carry several vines. For example,
            // decay 0.5 with 10 tops gives 3 vines plus one on a coin flip. The count check ends
            // the loop when no top-storey wall survived, since there is nothing to index.
            for (int i = 0; i < vines && wallTops.Count > 0; i++)
            {
                var (at, outward) = wallTops[random.Next(wallTops.Count)];
                pieces.Add(Piece(Pick(random, "Prop_Vine1", "Prop_Vine2", "Prop_Vine4", "Prop_Vine5"), at + outward * 0.14f - Vector3.up * 0.1f, Quaternion.LookRotation(outward)));
            }
            return pieces;
        }

        /// <summary>
        /// decay jittered by ±0.15 picks one of three roofs: below 0.3 intact tiles, above 0.75 a
        /// fallen roof, otherwise a bare timber frame with a tile patch; decay from 0.15 to 0.45
        /// can fall either side of the first cutoff.
        /// </summary>
        private static void Roof(List<PlacedPiece> pieces, System.Random random, int width, int depth, float top, float decay)
        {
            float style = decay + Range(random, -0.15f, 0.15f);
            // gable names carry only the width, and Roof_Front_Brick4, 6 and 8 cover the widths in
            // HouseSizes.
            string gable = "Roof_Front_Brick" + width;
            Vector3 at = Vector3.up * top;
            if (style < 0.3f)
            {
                // the whole intact roof is one piece named by footprint, such as
                // Roof_RoundTiles_6x8.
                pieces.Add(Piece("Roof_RoundTiles_" + width + "x" + depth, at, Quaternion.identity, PieceHit.Box));
                pieces.Add(Piece(gable, at + Vector3.forward * (depth * 0.5f), Quaternion.identity));
                pieces.Add(Piece(gable, at + Vector3.back * (depth * 0.5f), Quaternion.LookRotation(Vector3.back)));
                if (Chance(random, 0.5f))
                    pieces.Add(Piece(Pick(random, "Prop_Chimney", "Prop_Chimney2"), new Vector3(width * 0.2f, top + 0.2f, Range(random, -depth * 0.3f, depth * 0.3f)), Quaternion.identity));
            }
            else if (style > 0.75f)
            {
                if (Chance(random, 0.4f)) pieces.Add(Piece(gable, at + Vector3.forward * (depth * 0.5f), Quaternion.identity));
                // 6 + width tiles lie strewn at y 0.35, on the floor rather than at top, within
                // 80% of the footprint, tipped up to 14 degrees and spun freely.
                for (int i = 0; i < 6 + width; i++)
                    pieces.Add(Piece("Roof_Modular_RoundTiles", new Vector3(Range(random, -width * 0.4f, width * 0.4f), 0.35f, Range(random, -depth * 0.4f, depth * 0.4f)), Quaternion.Euler(Range(random, -14f, 14f), Range(random, 0f, 360f), Range(random, -14f, 14f))));
            }
            else
            {
                // wood corner pieces laid along the ridge and down both slopes make a gable roof.
                pieces.Add(Piece(gable, at + Vector3.forward * (depth * 0.5f), Quaternion.identity));
                pieces.Add(Piece(gable, at + Vector3.back * (depth * 0.5f), Quaternion.LookRotation(Vector3.back)));
                float rise = RidgeRise(width);
                Vector3 ridge = at + Vector3.up * (rise - 0.25f);
                // turned 90 degrees about x, the piece lies along z from the back end, 0.25 below
                // ridge height; a y scale of depth / 3 stretches it, 2.67 for depth 8.
                pieces.Add(Piece("Corner_Exterior_Wood", ridge + Vector3.back * (depth * 0.5f), Quaternion.Euler(90f, 0f, 0f), PieceHit.None, false, new Vector3(1f, depth / 3f, 1f)));
                // rafters start 0.5 outside each side wall and 0.3 below top, and climb rise + 0.3
                // to reach the ridge; for width 6 the run and rise are 3.5 and 5.05, making slope
                // about 6.14.
                float overhang = width * 0.5f + 0.5f;
                Vector2 runRise = new Vector2(overhang, rise + 0.3f);
                float slope = runRise.magnitude;
                foreach (float side in new[] { -1f, 1f })
                {
                    // the unit vector from a rafter's foot inward and up to the ridge; the
                    // rafter's up is turned onto it, and a y scale of slope / 3 stretches it.
                    Vector3 down = new Vector3(-side * runRise.x, runRise.y, 0f) / slope;
                    for (float along = -depth * 0.5f + 1f; along < depth * 0.5f; along += 2f)
                        if (Chance(random, 0.85f))
                            pieces.Add(Piece("Corner_Exterior_Wood", at + new Vector3(side * overhang, -0.3f, along), Quaternion.FromToRotation(Vector3.up, down), PieceHit.None, false, new Vector3(1f, slope / 3f, 1f)));
                }
                // a patch of tiles on one slope, thinning out towards the ridge.
                float lean = Chance(random, 0.5f) ? -1f : 1f;
                // the patch runs along z from a start in the back half for 35% to 55% of the
                // depth.
                float from = Range(random, -depth * 0.5f, 0f);
                float to = from + depth * Range(random, 0.35f, 0.55f);
                Vector3 wornDown = new Vector3(-lean * runRise.x, runRise.y, 0f) / slope;
                // normal is at right angles to wornDown (their dot product is zero) and points off
                // the roof, so tiles lie flat on the slope, 0.08 clear of the rafters.
                Vector3 normal = new Vector3(lean * runRise.y, runRise.x, 0f) / slope;
                // rows lie 2 m apart up the slope from 1 m above the eave, so slope 6.14 gives 3
                // rows; the skip chance of 0.12, 0.22, 0.32 by row thins the tiles upward, with
                // tiles 0.66 apart along z.
                int slopes = Mathf.FloorToInt(slope / 2f);
                for (int row = 0; row < slopes; row++)
                    for (float run = from; run < to; run += 0.66f)
                        if (!Chance(random, 0.12f + row * 0.1f))
                        {
                            var tile = at + new Vector3(lean * overhang, -0.3f, run) + wornDown * (1f + row * 2f) + normal * 0.08f;
                            pieces.Add(Piece("Roof_Modular_RoundTiles", tile, Quaternion.LookRotation(wornDown, normal)));
                        }
            }
        }

        /// <summary>
        /// y is forced to 0.1, so rubble from an upper storey still lands on the ground; bricks
        /// spread ±1 m, turn freely, scale 0.9 to 1.5 and have no hit.
        /// </summary>
        private static void Rubble(List<PlacedPiece> pieces, System.Random random, Vector3 at, int count)
        {
            at.y = 0.1f;
            for (int i = 0; i < count; i++)
                pieces.Add(Piece(Pick(random, "Prop_Brick1", "Prop_Brick2", "Prop_Brick3", "Prop_Brick4"), at + new Vector3(Range(random, -1f, 1f), Range(random, 0f, 0.25f), Range(random, -1f, 1f)), Quaternion.Euler(Range(random, 0f, 360f), Range(random, 0f, 360f), Range(random, 0f, 360f)), PieceHit.None, false, Vector3.one * Range(random, 0.9f, 1.5f)));
        }

        private static void Contents(List<PlacedPiece> pieces, System.Random random, int width, int depth, float decay, int doorCell)
        {
            var junk = new[] { "Table_Large", "Bed_Twin1", "Bed_Twin2", "Bookcase_2", "Cabinet", "Workbench", "Barrel", "Barrel_Apples", "Crate_Wooden", "Nightstand_Shelf", "Cauldron", "Bench" };
            var clutter = new[] { "Chair_1", "Stool", "Bucket_Wooden_1", "Vase_Rubble_Medium", "Rope_2" };
            // the door cell's centre x, from the same formula as the floor tiles and the front
            // wall.
            float doorX = -width * 0.5f + 1f + doorCell * 2f;
            var spots = new List<(Vector3 at, float yaw)>();
            // back-wall spots lie every 2.4 m and 0.9 in from the wall: width 6 gives x of -1.6
            // and 0.8.
            for (float x = -width * 0.5f + 1.4f; x < width * 0.5f - 1f; x += 2.4f)
                spots.Add((new Vector3(x, 0.14f, -depth * 0.5f + 0.9f), 0f));
            // side spots lie every 2.6 m, facing inward (yaw 90 on the left, -90 on the right),
            // and stop 1.8 short of the front.
            for (float z = -depth * 0.5f + 2.6f; z < depth * 0.5f - 1.8f; z += 2.6f)
            {
                spots.Add((new Vector3(-width * 0.5f + 0.9f, 0.14f, z), 90f));
                spots.Add((new Vector3(width * 0.5f - 0.9f, 0.14f, z), -90f));
            }
            foreach (var (at, yaw) in spots)
            {
                if (Chance(random, 0.35f)) continue;
                // a spot within 1.2 of the door's x and within 2.5 of the front wall stays empty,
                // keeping the doorway clear.
                if (Mathf.Abs(at.x - doorX) < 1.2f && at.z > depth * 0.5f - 2.5f) continue;
                string name = junk[random.Next(junk.Length)];
                // a fallen piece is tipped 88 degrees about z, turned up to 40 further, lifted 0.3
                // and left without a hit.
                bool fallen = Chance(random, decay * 0.3f);
                var rotation = Quaternion.Euler(0f, yaw + Range(random, -8f, 8f) + (fallen ? Range(random, -40f, 40f) : 0f), fallen ? 88f : 0f);
                pieces.Add(Piece(name, at + (fallen ? Vector3.up * 0.3f : Vector3.zero), rotation, fallen ? PieceHit.None : PieceHit.Box));
            }
            // the bound is drawn again on every pass, so the loop ends at the first draw not above
            // i: one clutter piece is always placed, four at most, kept to the middle and back of
            // the room.
            for (int i = 0; i < 1 + random.Next(4); i++)
                pieces.Add(Piece(clutter[random.Next(clutter.Length)], new Vector3(Range(random, -width * 0.3f, width * 0.3f), 0.14f, Range(random, -depth * 0.3f, depth * 0.1f)), Quaternion.Euler(Chance(random, 0.4f) ? 90f : 0f, Range(random, 0f, 360f), 0f)));
        }

        /// <summary>
        /// the house front (+z) is turned by arc + 180, so every door faces the ring's centre.
        /// </summary>
        public static List<PlacedPiece> Village(System.Random random, float decay)
        {
            var pieces = new List<PlacedPiece>();
            // the houses stand one after another around a ring.
            float arc = Range(random, 0f, 360f);
            // the houses go once around, stopping 14 degrees short of the starting bearing.
            float end = arc + 360f - 14f;
            var houses = new List<(float bearing, float reach)>();
            while (arc < end)
            {
                var (width, depth) = HouseSizes[random.Next(HouseSizes.Length)];
                // half the footprint diagonal, a radius that covers the house however it is
                // turned.
                float reach = Mathf.Sqrt(width * width + depth * depth) * 0.5f;
                // 57.29578 converts radians to degrees, so step is the angle spanned by reach + 2
                // m at radius 23; a 6x8 house has reach 5 and a step of about 17.4 degrees. arc
                // advances one step to a house's centre and one past it, leaving about 4 m of arc
                // between neighbours.
                float step = 57.29578f * (reach + 2f) / 23f;
                arc += step;
                // a house whose far side would pass the starting bearing (end + 14) is dropped.
                if (arc + step > end + 14f) break;
                Quaternion faceOut = Quaternion.Euler(0f, arc + 180f, 0f);
                Vector3 at = Quaternion.Euler(0f, arc, 0f) * Vector3.forward * (23f + Range(random, -1.5f, 1.5f));
                // a second storey, only ever on the wider houses.
                int storeys = width >= 6 && Chance(random, 0.3f) ? 2 : 1;
                // each house gets the village decay ±0.3, clamped to 0..1.
                float ruin = Mathf.Clamp01(decay + Range(random, -0.3f, 0.3f));
                // the house's yaw is jittered ±8 degrees before Merge places it.
                Merge(House(random, width, depth, storeys, ruin), at, faceOut * Quaternion.Euler(0f, Range(random, -8f, 8f), 0f), ref pieces);
                houses.Add((arc, reach));
                // a quarter of the gaps get 18 degrees more.
                arc += step + (Chance(random, 0.25f) ? 18f : 0f);
            }
            // stalls and goods scattered over the yard inside the ring.
            var scatter = new[] { "Stall_Empty", "Stall_Empty", "Stall_Cart_Empty", "Prop_Wagon", "Barrel", "Barrel", "Prop_Crate", "Crate_Wooden", "FarmCrate_Apple", "FarmCrate_Empty", "Bench" };
            // 6 to 11 tries, placed 3 to 12 m out with bearing in radians; a try within 4.5 m of
            // an accepted spot is dropped, so fewer may appear.
            int goods = 6 + random.Next(6);
            var taken = new List<Vector2>();
            for (int i = 0; i < goods; i++)
            {
                float bearing = Range(random, 0f, Mathf.PI * 2f);
                float distance = Range(random, 3f, 12f);
                // Stall_Empty and Barrel are listed twice, doubling their odds.
                string name = scatter[random.Next(scatter.Length)];
                var spot = new Vector2(Mathf.Cos(bearing), Mathf.Sin(bearing)) * distance;
                if (taken.Exists(t => Vector2.Distance(t, spot) < 4.5f)) continue;
                taken.Add(spot);
                // the larger pieces are solid and stand on the ground; the rest are loose.
                bool solid = name == "Stall_Empty" || name == "Stall_Cart_Empty" || name == "Prop_Wagon" || name == "Barrel" || name == "Prop_Crate" || name == "Crate_Wooden" || name == "Bench";
                pieces.Add(Piece(name, new Vector3(Mathf.Cos(bearing) * distance, 0.02f, Mathf.Sin(bearing) * distance), Quaternion.Euler(0f, Range(random, 0f, 360f), 0f), solid ? PieceHit.Box : PieceHit.None, solid));
            }
            // fences filling some of the gaps between neighbouring houses.
            for (int i = 0; i < houses.Count; i++)
            {
                // each house pairs with the next around the ring, the last with the first; with
                // one house it pairs with itself.
                if (!Chance(random, 0.45f)) continue;
                // the fence starts 1 m of arc past this house's reach and ends 1 m before the next
                // house's reach, both turned into degrees at radius 23.
                float from = houses[i].bearing + Mathf.Rad2Deg * (houses[i].reach + 1f) / 23f;
                float to = houses[(i + 1) % houses.Count].bearing - Mathf.Rad2Deg * (houses[(i + 1) % houses.Count].reach + 1f) / 23f;
                // across the wrap from the last house to the first, to falls below from and gets a
                // full turn added.
                if (to < from) to += 360f;
                const float pitch = 4.350235f;
                // a run is capped at 40 degrees, with one panel per pitch and a quarter of them
                // left out.
                for (float bearing = from; bearing < to && bearing < from + 40f; bearing += pitch)
                {
                    if (Chance(random, 0.25f)) continue;
                    // turned to bearing + 90 so each panel runs along the ring, tilted a few
                    // degrees.
                    Vector3 at = Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * (VillageRadius - 9f);
                    pieces.Add(Piece("Prop_WoodenFence_Single", at, Quaternion.Euler(Range(random, -6f, 6f), bearing + 90f, Range(random, -5f, 5f)), PieceHit.Box));
                }
            }
            return pieces;
        }

        /// <summary>
        /// positions are turned about the house origin and then offset by at, and turn is applied
        /// before each piece's own rotation.
        /// </summary>
        private static void Merge(IEnumerable<PlacedPiece> from, Vector3 at, Quaternion turn, ref List<PlacedPiece> to)
        {
            foreach (var piece in from)
            {
                var moved = piece;
                moved.Position = at + turn * piece.Position;
                moved.Rotation = turn * piece.Rotation;
                to.Add(moved);
            }
        }

        /// <summary>
        /// includes each name House and Roof build by joining strings, such as Roof_RoundTiles_
        /// with every HouseSizes footprint.
        /// </summary>
        public static readonly string[] VillagePieces =
        {
            "Wall_Plaster_Straight", "Wall_Plaster_WoodGrid", "Wall_Plaster_Door_Flat", "Wall_Plaster_Door_Round",
            "Wall_Plaster_Window_Wide_Flat", "Wall_Plaster_Window_Wide_Round", "Wall_Plaster_Window_Thin_Round",
            "Wall_UnevenBrick_Straight", "Wall_UnevenBrick_Door_Flat", "Wall_UnevenBrick_Door_Round",
            "Wall_UnevenBrick_Window_Wide_Flat", "Wall_UnevenBrick_Window_Wide_Round", "Wall_UnevenBrick_Window_Thin_Round",
            "Corner_Exterior_Wood", "Corner_Exterior_Brick",
            "Floor_WoodDark", "Floor_WoodLight", "Floor_UnevenBrick",
            "Door_1_Flat", "Door_1_Round", "Door_2_Flat", "Door_2_Round",
            "WindowShutters_Wide_Flat_Open", "WindowShutters_Wide_Round_Open", "WindowShutters_Thin_Round_Open", "WindowShutters_Wide_Flat_Closed",
            "Roof_RoundTiles_4x4", "Roof_RoundTiles_4x6", "Roof_RoundTiles_4x8", "Roof_RoundTiles_6x6", "Roof_RoundTiles_6x8",
            "Roof_RoundTiles_6x10", "Roof_RoundTiles_6x12", "Roof_RoundTiles_8x8", "Roof_RoundTiles_8x10", "Roof_RoundTiles_8x12",
            "Roof_Front_Brick4", "Roof_Front_Brick6", "Roof_Front_Brick8", "Roof_Modular_RoundTiles",
            "Prop_Chimney", "Prop_Chimney2", "Prop_Brick1", "Prop_Brick2", "Prop_Brick3", "Prop_Brick4",
            "Prop_Crate", "Prop_Wagon", "Prop_WoodenFence_Single", "Prop_WoodenFence_Extension1",
            "Prop_Vine1", "Prop_Vine2", "Prop_Vine4", "Prop_Vine5", "Prop_Vine6", "Prop_Vine9"
        };

        /// <summary>
        /// includes each furniture and clutter name that Contents draws from.
        /// </summary>
        public static readonly string[] PropPieces =
        {
            "Table_Large", "Chair_1", "Stool", "Bench", "Bookcase_2", "Cabinet", "Bed_Twin1", "Bed_Twin2",
            "Barrel", "Barrel_Apples", "Crate_Wooden", "Workbench", "Stall_Empty", "Stall_Cart_Empty", "FarmCrate_Empty", "FarmCrate_Apple",
            "Bucket_Wooden_1", "Vase_Rubble_Medium", "Nightstand_Shelf", "Rope_2", "Cauldron", "Crate_Metal", "Bucket_Metal", "Chain_Coil", "Anvil", "WeaponStand", "Shield_Wooden"
        };

        /// <summary>
        /// (width, depth) footprints; widths are only 4, 6 and 8, so the 2 m cells divide evenly
        /// and each width has a ridge tier and a gable name.
        /// </summary>
        private static readonly (int, int)[] HouseSizes = { (4, 4), (4, 6), (4, 8), (6, 6), (6, 8), (6, 10), (6, 12), (8, 8), (8, 10), (8, 12) };
    }
}
