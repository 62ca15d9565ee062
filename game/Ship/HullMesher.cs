using System;
using System.Collections.Generic;
using Prinodex.World;
using UnityEngine;

namespace Prinodex.Ship
{
    // Turns a blueprint into hull geometry: the plated hull with its keel and stems, the decks, the walls
    // and their openings, pitched roofs, and a separate mesh of beams framing all of it.
    public static class HullMesher
    {
        // The opening cut by a door
        private const float OpeningHalfWidth = 0.6f;

        // A window's sill above the deck it looks out from, its head, a door's head, a porthole's half
        // width, a wheelhouse window's size, and the fine hull's own windows
        private const float WindowSill = 1f;
        private const float WindowTop = 1.9f;
        private const float DoorTop = 2.6f;
        private const float PortholeHalf = 0.45f;
        private const float WheelhouseHalfWidth = 1.1f;
        private const float WheelhouseSill = 0.95f;
        private const float WheelhouseTop = 2.15f;
        private const float FineWindowHalf = 0.8f;
        private const float FineWindowSill = 0.8f;
        private const float FineWindowTop = 2.25f;
        private const float FineWheelhouseHalf = 1.5f;
        private const float FineWheelhouseTop = 2.5f;

        // The openings cut through the hull itself
        private const float PortHalfWidth = 0.5f;
        private const float PortSill = 1f;
        private const float PortTop = 1.8f;

        // How far a corner under the deck sits in from the skin, and the height of a fine hull's panelling
        private const float LiningInset = 0.15f;
        private const float FinePanelling = 0.8f;

        // Submesh 0 is the deck. Every material other than wood adds three more submeshes after
        // these - plain, warm and pale plating in that material
        public const int DeckSubmesh = 0;
        public const int HullSubmesh = 1;
        public const int MetalSubmesh = 2;
        public const int BottomSubmesh = 3;
        public const int WarmSubmesh = 4;

        public const int PaleSubmesh = 5;
        public const int PaintSubmesh = 6;
        public const int CopperSubmesh = 7;
        public const int StoneSubmesh = 8;
        public const int SlateSubmesh = 9;

        public const int PlasterSubmesh = 10;
        /// <summary>
        /// The fixed submeshes; material submeshes start at this index.
        /// </summary>
        private const int HullSubmeshes = 11;

        // Detail mesh submeshes
        public const int DetailDark = 0;
        public const int DetailAccent = 1;

        // Separate mesh: beams the welding must never merge into a flat plate
        public const int FrameWood = 0;
        public const int FrameIron = 1;
        public const int FrameAccent = 2;
        public const int FrameStone = 3;

        private const float PlankWidth = 0.4f;
        private const float Beam = 0.3f;

        // How far the middle rings bulge out past a straight line from deck to keel
        private const float BellyBulge = 0.42f;

        // How much of the hold depth the bow and stern are drawn in by, and how far the keel rises
        // toward the sides
        private const float HoldShaping = 0.4f;
        private const float BilgeRise = 0.35f;

        // How many strips a fine hull's plain side is cut into
        private const int FineSteps = 6;

        private static void BuildLevels(Shape shape, LowPolyMesh mesh, LowPolyMesh detail, LowPolyMesh frame,
            LowPolyMesh blockers, LowPolyMesh glass, Result result, int cut)
        {
            var blueprint = shape.Blueprint;
            float deckThickness = ShipBlueprint.FloorThickness;

            var holes = new Dictionary<(int, int, int), List<Rect>>();
            foreach (var part in blueprint.Parts)
            {
                if (!ShipParts.IsStairs(part.Type)) continue;
                // A stair on level y cuts its hole in the floor of level y + 1. Several stairs in
                // one cell each add a rectangle.
                var key = (part.X, part.Y + 1, part.Z);
                if (!holes.TryGetValue(key, out var hs)) holes[key] = hs = new List<Rect>();
                hs.Add(ShipParts.StairHole(part));
            }

            foreach (var cell in blueprint.Cells)
            {
                // Levels above `cut` are left out. The cut level itself still gets its floor and
                // walls, but no roof.
                if (cell.Y > cut) continue;
                int x = cell.X, y = cell.Y, z = cell.Z;
                float floor = ShipBlueprint.FloorY(y);
                holes.TryGetValue((x, y, z), out var stairHoles);
                var f = FloorCorners(shape, x, y, z, floor);

                // Every level above the main deck counts as having something below it, so its
                // underside is always drawn. The main deck has one only over a hold cell.
                bool hasCellBelow = blueprint.HasCell(x, y - 1, z) || y > 0;
                Slab(mesh, detail, f, stairHoles, x, z, hasCellBelow, plainCeiling: shape.Fine,
                    roomFloor: shape.Fine && blueprint.IsEnclosed(x, y, z),
                    paint: s => shape.MaterialSubmesh(x, y, z, s));

                // A joist under a floor with nothing cut through it; a fine hull's only on every other cell
                if (hasCellBelow && (stairHoles == null || stairHoles.Count == 0)
                    && (!shape.Fine || (z + (y > 0 ? 1 : 0)) % 2 == 0))
                {
                    // A cell with a stair hole gets no joist. On a fine hull the parity shifts by
                    // one above the main deck, so joists alternate between levels.
                    CeilingBeam(frame, f, shape.Fine ? 0.13f : 0.2f);
                }

                // The deck's edge wherever the level has no neighbouring cell
                if (y > 0)
                {
                    // The main deck's outline is the hull's, so only upper levels get their own
                    // deck edges.
                    SlabEdges(mesh, shape.Fine, (g, height) => RoomCorner(shape, x, y, z, g, height), x, z, floor,
                        side => !blueprint.HasCell(x + side.Step().Item1, y, z + side.Step().Item2));
                }

                if (cell.Roof && y < cut)
                {
                    float ceilingTop = blueprint.CeilingOf(x, y, z);
                    var c = new[]
                    {
                        RoomCorner(shape, x, y, z, (x, z), ceilingTop), RoomCorner(shape, x, y, z, (x + 1, z), ceilingTop),
                        RoomCorner(shape, x, y, z, (x + 1, z + 1), ceilingTop), RoomCorner(shape, x, y, z, (x, z + 1), ceilingTop)
                    };
                    if (cell.Flat)
                    {
                        // A flat roof is a deck of its own, with its edge closed wherever no roof goes on
                        Slab(mesh, detail, c, null, x, z, true,
                            paint: s => shape.MaterialSubmesh(x, y, z, s));

                        SlabEdges(mesh, shape.Fine, (g, height) => RoomCorner(shape, x, y, z, g, height),
                            x, z, ceilingTop, side =>
                                !blueprint.IsRoofed(x + side.Step().Item1, y, z + side.Step().Item2));
                    }

                    CeilingBeam(frame, c);
                    if (cell.Flat)
                    {
                        // A flat roof's open edges, wherever the cell beside it has no flat roof
                        foreach (HullSide side in Enum.GetValues(typeof(HullSide)))
                        {
                            var step = side.Step();
                            int dx = step.Item1, dz = step.Item2;
                            int ni = blueprint.CellIndex(x + dx, y, z + dz);
                            if (ni < 0 || !blueprint.Cells[ni].Roof || !blueprint.Cells[ni].Flat)
                            {
                                // Open edges use the roof's own corners, so rails follow an inset
                                // cabin's roof line.
                                var (ca, cb) = SideCorners(x, z, side);
                                result.Edges.Add((RoomCorner(shape, x, y, z, ca, ceilingTop),
                                    RoomCorner(shape, x, y, z, cb, ceilingTop), cell, side));
                            }
                        }
                    }

                    // A beam along every side of the roof that meets an unroofed cell
                    foreach (HullSide side in Enum.GetValues(typeof(HullSide)))
                    {
                        var step = side.Step();
                        int dx = step.Item1, dz = step.Item2;
                        if (blueprint.IsRoofed(x + dx, y, z + dz)) continue;
                        var (ca, cb) = SideCorners(x, z, side);
                        // Set 0.05 out along the side, so the beam lies on the roof's outer face.
                        var n = SideNormal(side) * 0.05f;
                        BeamBetween(frame, RoomCorner(shape, x, y, z, ca, ceilingTop) + n,
                            RoomCorner(shape, x, y, z, cb, ceilingTop) + n, 0.22f, FrameWood);
                    }
                }

                foreach (HullSide side in Enum.GetValues(typeof(HullSide)))
                {
                    var step = side.Step();
                    // A shared face belongs to the cell that has it as its Port or Stern side. The
                    // neighbour skips the same face as its Starboard or Bow side, so each face is
                    // built once.
                    int dx = step.Item1, dz = step.Item2;
                    // A face between two cells is built once, from the cell on its port or stern side
                    if (blueprint.HasCell(x + dx, y, z + dz) && (side == HullSide.Starboard || side == HullSide.Bow))
                        continue;

                    var spot = blueprint.SpotOf(x, y, z, side);
                    var kind = blueprint.FaceAt(x, y, z, side);
                    var (a, b) = SideCorners(x, z, side);
                    switch (spot)
                    {
                        case FaceSpot.Hull:
                            // Below the main deck, a hull face is lined from the floor up to the
                            // underside of the deck above.
                            Lining(mesh, frame, shape, a, b, floor, floor + ShipBlueprint.LevelHeight - deckThickness,
                                SideNormal(side), kind == FaceKind.Window || kind == FaceKind.Gunport);
                            break;

                        case FaceSpot.Rail:
                            // `continue` moves to the next side: a rail spot with no rail gets no
                            // edge.
                            if (kind != FaceKind.Rail) continue;
                            AddEdges(shape, result, a, b, floor, cell, side, y);
                            break;

                        case FaceSpot.CabinOutside:
                        case FaceSpot.CabinToDeck:
                        case FaceSpot.Between:
                        case FaceSpot.Bulkhead:
                            if (kind != FaceKind.Wall && kind != FaceKind.Window && kind != FaceKind.Door)
                            {
                                // An inset cabin side with no wall still gets its walkway edge.
                                if (spot == FaceSpot.CabinOutside && blueprint.IsInset(x, y, z, side))
                                    AddEdges(shape, result, a, b, floor, cell, side, 0);
                                break;
                            }

                            // Which way is out of the cabin, for a wall between a cabin and the open
                            var outside = spot == FaceSpot.CabinOutside || spot == FaceSpot.CabinToDeck
                                ? (blueprint.IsEnclosed(x, y, z) ? SideNormal(side) : -SideNormal(side))
                                : Vector3.zero;

                            // The wall is built from the enclosed cell's side
                            bool inboard = blueprint.IsEnclosed(x, y, z);
                            // Corners, paint and posts come from the enclosed cell. When this cell
                            // is the open one, the neighbour is used, with the side reversed to be
                            // seen from there.
                            var room = (rx: inboard ? x : x + dx, rz: inboard ? z : z + dz);
                            var roomSide = room.rx == x && room.rz == z ? side : Opposite(side);

                            // Hash of the cell and side picks the wall's plating, the same on
                            // every build.
                            Wall(mesh, detail, frame, blockers, glass, result, shape.Fine,
                                (g, height) => RoomCorner(shape, room.rx, y, room.rz, g, height), a, b,
                                floor, WallHead(blueprint, x, y, z, side), kind, SideNormal(side),
                                outside, Hash(x * 3 + y, z * 5 - y, (byte)side),
                                PostAt(blueprint, room.rx, y, room.rz, roomSide, a, outside),
                                PostAt(blueprint, room.rx, y, room.rz, roomSide, b, outside),
                                s => shape.MaterialSubmesh(room.rx, y, room.rz, s));
                            // Passing level 0 makes AddEdges use the un-inset deck corners rather
                            // than the room's. On the plain hull, and at a fine hull's ends, the
                            // rail stands at the deck edge outside the walkway.
                            if (blueprint.IsInset(x, y, z, side))
                                AddEdges(shape, result, a, b, floor, cell, side, 0);
                            break;
                    }
                }
            }

            // Roofs, lanterns and rails run after every cell is built, and each applies `cut`
            // itself.
            PitchedRoofs(mesh, frame, shape, cut);
            Lanterns(shape, holes, result, cut);
            StairRails(frame, blockers, shape, cut);
        }

        // The edges of a deck open to the air, for rails and the like. On a fine hull's main deck the
        // long sides follow its curve in strips instead of running as one straight edge
        private static void AddEdges(Shape shape, Result result, (int, int) a, (int, int) b, float floor,
            FrameCell cell, HullSide side, int level)
        {
            if (level > 0 && shape.Fine)
            {
                result.Edges.Add((RoomCorner(shape, cell.X, level, cell.Z, a, floor),
                    RoomCorner(shape, cell.X, level, cell.Z, b, floor), cell, side));
                return;
            }
            if (!shape.Fine || level != 0 || side == HullSide.Bow || side == HullSide.Stern)
            {
                result.Edges.Add((shape.CornerAt(a.Item1, a.Item2, floor), shape.CornerAt(b.Item1, b.Item2, floor),
                    cell, side));
                return;
            }
            // The same strip count FineSide uses, so the edge meets the curved deck fan. A side
            // with a hull opening is a single strip in both.
            int strakes = HullOpenings(shape.Blueprint, cell.X, cell.Z, side).Count == 0 ? FineSteps : 1;
            for (int r = 0; r < strakes; r++)
                result.Edges.Add((shape.FineRing(a, b, (float)r / strakes, 0),
                    shape.FineRing(a, b, (r + 1f) / strakes, 0), cell, side));
        }

        /// <summary>
        /// Stern, and any other value, maps to Bow.
        /// </summary>
        private static HullSide Opposite(HullSide side) => side switch
        {
            HullSide.Port => HullSide.Starboard,
            HullSide.Starboard => HullSide.Port,
            HullSide.Bow => HullSide.Stern,
            _ => HullSide.Bow
        };

        // The width of the post at a wall's end: thinner where another cabin wall runs on beside it
        private static float PostAt(ShipBlueprint blueprint, int rx, int y, int rz, HullSide roomSide,
            (int, int) corner, Vector3 outside)
        {
            // A zero `outside` means a wall between two cabins or a bulkhead.
            if (outside == Vector3.zero) return 0.22f;
            (int ox, int oz) = roomSide == HullSide.Port || roomSide == HullSide.Starboard
                ? (rx, corner.Item2 == rz ? rz - 1 : rz + 1) : (corner.Item1 == rx ? rx - 1 : rx + 1, rz);
            // The cell beside the room, past this corner along the wall. A port or starboard wall
            // runs along z, so a corner at rz looks to rz - 1 and one at rz + 1 looks to rz + 1. A
            // bow or stern wall does the same in x. The wall is back to back only if that cell has
            // a wall, window or door on the same side.
            bool backToBack = blueprint.IsEnclosed(ox, y, oz)
                && (blueprint.SpotOf(ox, y, oz, roomSide) == FaceSpot.CabinOutside
                    || blueprint.SpotOf(ox, y, oz, roomSide) == FaceSpot.CabinToDeck)
                && (blueprint.FaceAt(ox, y, oz, roomSide) == FaceKind.Wall
                    || blueprint.FaceAt(ox, y, oz, roomSide) == FaceKind.Window
                    || blueprint.FaceAt(ox, y, oz, roomSide) == FaceKind.Door);
            // Wall tests these widths against 0.2. 0.22 and 0.32 count as full posts and give a
            // fine hull the wide column; 0.16 gives a slim one.
            return backToBack ? 0.16f : 0.32f;
        }

        private static void StairRails(LowPolyMesh frame, LowPolyMesh blockers, Shape shape, int cut)
        {
            var blueprint = shape.Blueprint;
            foreach (var part in blueprint.Parts)
            {
                // Only stairs whose upper level is built and not above the cut get rails.
                if (!ShipParts.IsStairs(part.Type) || part.Y + 1 > cut || !blueprint.HasCell(part.X, part.Y + 1, part.Z))
                    continue;
                var hole = ShipParts.StairHole(part);
                var f = FloorCorners(shape, part.X, part.Y + 1, part.Z, ShipBlueprint.FloorY(part.Y + 1));
                // Corner k to k + 1 runs along yMin for k = 0, xMax for 1, yMax for 2 and xMin for
                // 3. So facing 0 leaves the yMax side open. A negative Facing gives a negative
                // remainder and falls to the last arm.
                var corners = new[] { FloorAt(f, hole.xMin, hole.yMin), FloorAt(f, hole.xMax, hole.yMin),
                    FloorAt(f, hole.xMax, hole.yMax), FloorAt(f, hole.xMin, hole.yMax) };
                // The side of the hole the stair comes up through gets no rail
                int climb = (part.Facing % 4) switch { 0 => 2, 1 => 1, 2 => 0, _ => 3 };
                var center = (corners[0] + corners[1] + corners[2] + corners[3]) * 0.25f;
                for (int k = 0; k < 4; k++)
                {
                    if (k == climb) continue;
                    var inner = corners[k];
                    var outer = corners[(k + 1) % 4];
                    // n points from the side toward the hole's middle, so subtracting it sets the
                    // rail 0.05 back onto the floor.
                    var n = ((center - (inner + outer) * 0.5f).normalized) * 0.05f;
                    inner -= n;
                    outer -= n;
                    var rise = Vector3.up * 1f;
                    BeamBetween(frame, inner, inner + rise, 0.1f, FrameWood);
                    BeamBetween(frame, outer, outer + rise, 0.1f, FrameWood);
                    BeamBetween(frame, inner + rise, outer + rise, 0.09f, FrameWood);
                    BeamBetween(frame, inner + rise * 0.5f, outer + rise * 0.5f, 0.06f, FrameWood);
                    foreach (var face in new[] { n, -n })
                        blockers.Quad(inner, outer, outer + rise, inner + rise, 0, face);
                }
            }
        }

        // A pitched roof over each connected patch of pitched cells: one roof over a patch that fills its
        // bounding rectangle, one per cell otherwise
        private static void PitchedRoofs(LowPolyMesh mesh, LowPolyMesh frame, Shape shape, int cut)
        {
            var blueprint = shape.Blueprint;
            var visited = new HashSet<(int, int, int)>();
            foreach (var cell in blueprint.Cells)
            {
                if (cell.Y >= cut || !blueprint.IsPitched(cell.X, cell.Y, cell.Z)
                    || !visited.Add((cell.X, cell.Y, cell.Z))) continue;

                var region = new List<(int, int)>();
                var queue = new Queue<(int, int)>();
                queue.Enqueue((cell.X, cell.Z));
                while (queue.Count > 0)
                {
                    var (rx, rz) = queue.Dequeue();
                    region.Add((rx, rz));
                    foreach (HullSide side in Enum.GetValues(typeof(HullSide)))
                    {
                        var (dx, dz) = side.Step();
                        // `visited` includes the level, so the same x and z on another level
                        // starts a separate patch.
                        if (!blueprint.IsPitched(rx + dx, cell.Y, rz + dz) || !visited.Add((rx + dx, cell.Y, rz + dz)))
                            continue;
                        queue.Enqueue((rx + dx, rz + dz));
                    }
                }

                int x0 = int.MaxValue, x1 = int.MinValue, z0 = int.MaxValue, z1 = int.MinValue;
                foreach (var (rx, rz) in region)
                {
                    x0 = Mathf.Min(x0, rx);
                    x1 = Mathf.Max(x1, rx);
                    z0 = Mathf.Min(z0, rz);
                    z1 = Mathf.Max(z1, rz);
                }

                // The ridge runs along the longer side of the box, along Z on a tie. A ragged
                // patch's single-cell roofs all share this direction.
                bool alongZ = z1 - z0 >= x1 - x0;
                // The whole patch takes the ceiling height of the cell it was found from.
                float top = blueprint.CeilingOf(cell.X, cell.Y, cell.Z);
                // The cells are distinct, so the count equals the bounding area only when the
                // patch fills a rectangle. An L of five cells in a 2 by 3 box gets five
                // single-cell roofs.
                if (region.Count == (x1 - x0 + 1) * (z1 - z0 + 1))
                    PitchedRoof(mesh, frame, shape, cell.Y, x0, z0, x1 + 1, z1 + 1, top, alongZ);
                else
                    // A ragged patch gets a roof over each cell
                    foreach (var (rx, rz) in region)
                        PitchedRoof(mesh, frame, shape, cell.Y, rx, rz, rx + 1, rz + 1, top, alongZ);
            }
        }

        private static void PitchedRoof(LowPolyMesh mesh, LowPolyMesh frame, Shape shape, int y,
            int x0, int z0, int x1, int z1, float top, bool alongZ)
        {
            // Each corner is taken from the cell that owns it, so an inset cabin's roof follows
            // its pulled-in walls.
            var nw = RoomCorner(shape, x0, y, z0, (x0, z0), top);
            var ne = RoomCorner(shape, x1 - 1, y, z0, (x1, z0), top);
            var se = RoomCorner(shape, x1 - 1, y, z1 - 1, (x1, z1), top);
            var sw = RoomCorner(shape, x0, y, z1 - 1, (x0, z1), top);
            // With alongZ the gable ends are the z0 edge (nw, ne) and the z1 edge (sw, se), and
            // the ridge runs along Z. Otherwise the gables are the x0 and x1 edges.
            var ridgeA = nw;
            var eave1 = alongZ ? ne : sw;   // the other corner of the first gable end
            var ridgeB = alongZ ? sw : ne;
            var eave2 = se;                 // the other corner of the second gable end
            var c1 = (ridgeA + eave1) * 0.5f;
            var c2 = (ridgeB + eave2) * 0.5f;

            var along = Mathf.Min(Vector3.Distance(ridgeA, eave1), Vector3.Distance(ridgeB, eave2));
            // Ridge height is a share of the gable's width, 0.45 on the plain hull and 0.26 on the
            // fine one, capped at MaxRidge. A gable 4 wide rises 1.8 plain or 1.04 fine, if the
            // cap allows.
            float rise = Mathf.Min(along * (shape.Fine ? 0.26f : PortholeHalf), ShipBlueprint.MaxRidge);
            var ridge1 = c1 + Vector3.up * rise;
            var ridge2 = c2 + Vector3.up * rise;

            var across = Flat(c2 - c1);
            // `drop` pushes the roof 0.4 past each gable end along the ridge. The first end's
            // points move back and the second end's move forward.
            var drop = across * 0.4f;

            // The eaves reach out past the walls and sink with the slope
            float drop2 = 0.4f * rise / Mathf.Max(0.5f, along * 0.5f);
            // drop2 carries the slope on past the wall. The eave reaches 0.4 further out, so it
            // sinks 0.4 times the rise over half the gable width. A rise of 1.8 over a gable 4
            // wide sinks it 0.36. The 0.5 floor keeps a tiny gable from dividing by almost
            // nothing.
            Vector3 Eave(Vector3 corner, Vector3 middle) => corner + Flat(corner - middle) * 0.4f
                + Vector3.down * drop2;
            var e1a = Eave(ridgeA, c1) - drop;
            var e1b = Eave(ridgeB, c2) + drop;
            var e2a = Eave(eave1, c1) - drop;
            var e2b = Eave(eave2, c2) + drop;
            var r1 = ridge1 - drop;
            var r2 = ridge2 + drop;

            // Both slopes, with a painted underside a little below each, and their rims
            const float skin = 0.1f;
            var nv1 = Flat(ridgeA - c1) + Vector3.up;
            var nv2 = Flat(eave1 - c1) + Vector3.up;
            var coursed = shape.Fine ? SlateSubmesh : BottomSubmesh;
            mesh.Quad(e1a, e1b, r2, r1, coursed, nv1);
            mesh.Quad(e1a + skin * Vector3.down, e1b + skin * Vector3.down, r2 + skin * Vector3.down,
                r1 + skin * Vector3.down, WarmSubmesh, -nv1);
            mesh.Quad(e2a, e2b, r2, r1, coursed, nv2);
            mesh.Quad(e2a + skin * Vector3.down, e2b + skin * Vector3.down, r2 + skin * Vector3.down,
                r1 + skin * Vector3.down, WarmSubmesh, -nv2);

            foreach (var (a, b) in new[] { (e1a, e1b), (e2a, e2b), (e1a, r1), (e2a, r1), (e1b, r2), (e2b, r2) })
            {
                // The rim faces away from the roof's middle: a + b - c1 - c2 is twice the offset
                // from the roof's centre to the rim's midpoint.
                mesh.Quad(a, b, b + skin * Vector3.down, a + skin * Vector3.down, coursed,
                    Flat(a + b - c1 - c2));
            }

            // The gable ends, facing both ways
            var weather = shape.Fine ? StoneSubmesh : HullSubmesh;
            // Each gable is drawn twice with opposite normals: weathered outside and warm inside.
            mesh.Triangle(ridgeA, eave1, ridge1, weather, -across);
            mesh.Triangle(ridgeB, eave2, ridge2, weather, across);
            mesh.Triangle(ridgeA, eave1, ridge1, WarmSubmesh, across);
            mesh.Triangle(ridgeB, eave2, ridge2, WarmSubmesh, -across);

            // Rafters along the slopes, one per cell
            int steps = Mathf.Max(1, alongZ ? z1 - z0 : x1 - x0);
            var sag = Vector3.down * 0.2f;
            // i runs from 0 to steps inclusive, so a roof three cells long gets four rafter pairs.
            // The 0.2 sag keeps them under the skin.
            for (int i = 0; i <= steps; i++)
            {
                float u = (float)i / steps;
                var peak = Vector3.Lerp(ridge1, ridge2, u) + sag;
                BeamBetween(frame, Vector3.Lerp(ridgeA, ridgeB, u) + sag, peak, 0.14f, FrameWood);
                BeamBetween(frame, Vector3.Lerp(eave1, eave2, u) + sag, peak, 0.14f, FrameWood);
            }

            // The ridge beam under the roof and one over it, the eaves and the gable rims
            BeamBetween(frame, ridge1 + sag, ridge2 + sag, 0.18f, FrameWood);
            // This beam runs r1 to r2, so it covers the full length, including both overhangs.
            BeamBetween(frame, r1 + Vector3.up * 0.07f, r2 + Vector3.up * 0.07f, 0.2f, FrameWood);
            BeamBetween(frame, e1a, e1b, 0.12f, FrameWood);
            BeamBetween(frame, e2a, e2b, 0.12f, FrameWood);
            foreach (var (a, b) in new[] { (e1a, r1), (e2a, r1), (e1b, r2), (e2b, r2) })
                BeamBetween(frame, a, b, 0.12f, FrameWood);
        }

        private static Vector3 RoomCorner(Shape shape, int x, int y, int z, (int x, int z) g, float height)
        {
            // A cabin set in from the deck edge has its corners pulled in on each inset side
            var pos = shape.CornerAt(g.x, g.z, height);
            var blueprint = shape.Blueprint;
            foreach (var side in new[] { g.x == x ? HullSide.Port : HullSide.Starboard, g.z == z ? HullSide.Stern : HullSide.Bow })
            {
                if (blueprint.IsInset(x, y, z, side))
                    pos -= SideNormal(side) * ShipBlueprint.Walkway;
            }
            return pos;
        }

        private static Vector3 Flat(Vector3 v)
        {
            // A vertical vector flattens to zero, and normalizing zero gives zero.
            v.y = 0;
            return v.normalized;
        }

        // A timber along the underside of a deck, across the middle of the cell
        private static void CeilingBeam(LowPolyMesh frame, Vector3[] f, float width = 0.2f) =>
            BeamBetween(frame, (f[0] + f[3]) * 0.5f + Vector3.down * (0.2f + width * 0.5f),
                (f[1] + f[2]) * 0.5f + Vector3.down * (0.2f + width * 0.5f), width, FrameWood);

        // A lantern under the ceiling of each room: one near its middle, or a row along a fine hull's long rooms
        private static void Lanterns(Shape shape, Dictionary<(int, int, int), List<Rect>> holes, Result result, int cut)
        {
            var blueprint = shape.Blueprint;
            var cells = new HashSet<(int, int, int)>();
            foreach (FrameCell start in blueprint.Cells)
            {
                // `cells` marks every cell of a room once the room is done, so each room is
                // handled from its first cell only.
                if (start.Y > cut || cells.Contains((start.X, start.Y, start.Z)) || !blueprint.IsEnclosed(start.X, start.Y, start.Z)) continue;
                var room = blueprint.RoomOf(start.X, start.Y, start.Z);
                var middle = Vector2.zero;
                foreach (var c in room)
                {
                    cells.Add((c.X, c.Y, c.Z));
                    middle += new Vector2(c.X, c.Z) / room.Count;
                }

                if (shape.Fine && room.Count > 6)
                {
                    // a long room carries its lanterns on every other cell down its middle column
                    int bottom = int.MaxValue, top = int.MinValue;
                    foreach (FrameCell c in room)
                    { bottom = Mathf.Min(bottom, c.Z); top = Mathf.Max(top, c.Z); }
                    // `line` picks the parity that includes the top (largest Z) row. Z from 3 to 8
                    // gives lanterns at 4, 6 and 8; Z from 3 to 7 gives 3, 5 and 7.
                    int line = (top - bottom) % 2 == 0 ? 0 : 1;
                    // The column nearest the room's mean X, with a .5 rounding to the even number.
                    // A room with no cell in that column gets no lanterns.
                    int beam = Mathf.RoundToInt(middle.x);
                    foreach (FrameCell c in room)
                        if (c.X == beam && (c.Z - bottom) % 2 == line && !holes.ContainsKey((c.X, c.Y + 1, c.Z)))
                            result.Lanterns.Add(CellCentre(blueprint, c.X, c.Y, c.Z) +
                                Vector3.up * (blueprint.CeilingOf(c.X, c.Y, c.Z) - ShipBlueprint.FloorY(c.Y) - 0.2f));
                    continue;
                }

                FrameCell? best = null;
                float nearest = float.MaxValue;
                foreach (var c in room)
                {
                    // Cells under a stair hole above, or holding a stair, are passed over. Ties
                    // keep the first cell found, and a room with no free cell gets no lantern.
                    if (holes.ContainsKey((c.X, c.Y + 1, c.Z)) || blueprint.Parts.Exists(p => ShipParts.IsStairs(p.Type) && p.X == c.X && p.Y == c.Y && p.Z == c.Z)) continue;
                    float distance = (new Vector2(c.X, c.Z) - middle).sqrMagnitude;
                    if (distance >= nearest) continue;
                    best = c;
                    nearest = distance;
                }
                if (best is not FrameCell cell) continue;
                // A helm cell's lantern moves 1.7 toward the stern.
                var aft = blueprint.Parts.Exists(p => p.Type == "helm" && p.X == cell.X && p.Y == cell.Y && p.Z == cell.Z) ? Vector3.back * 1.7f : Vector3.zero;
                // CellCentre already adds the floor height, so this lantern, like those in the
                // long-room row, hangs 0.2 below the ceiling.
                result.Lanterns.Add(CellCentre(blueprint, cell.X, cell.Y, cell.Z) + aft +
                    Vector3.up * (blueprint.CeilingOf(cell.X, cell.Y, cell.Z) - ShipBlueprint.FloorY(cell.Y) - 0.2f));
            }
        }

        // The wall holds up to the higher of the two ceilings either side of it, and at least to the next floor
        private static float WallTop(ShipBlueprint blueprint, int x, int y, int z, HullSide side)
        {
            var (dx, dz) = side.Step();
            var top = ShipBlueprint.FloorY(y + 1);
            if (blueprint.IsEnclosed(x, y, z))
                top = Mathf.Max(top, blueprint.CeilingOf(x, y, z));
            if (blueprint.IsEnclosed(x + dx, y, z + dz))
                top = Mathf.Max(top, blueprint.CeilingOf(x + dx, y, z + dz));
            return top;
        }

        // The head the wall's timbers are cut to: a wall under the eaves of a pitched roof runs up to
        // the roof, any other stops a deck's thickness short of its top
        private static float WallHead(ShipBlueprint blueprint, int x, int y, int z, HullSide side)
        {
            var (dx, dz) = side.Step();
            var top = WallTop(blueprint, x, y, z, side);

            // The 0.01 test only accepts a pitched ceiling that set WallTop. A low pitched cell
            // beside a taller room still gets a plain head.
            bool UnderEaves(int cx, int cz) => blueprint.IsPitched(cx, y, cz)
                && Mathf.Abs(blueprint.CeilingOf(cx, y, cz) - top) < 0.01f;
            return UnderEaves(x, z) || UnderEaves(x + dx, z + dz) ? top : top - ShipBlueprint.FloorThickness;
        }

        // The four floor corners of a cell; on a fine hull's upper levels pulled in where the cabin is inset
        private static Vector3[] FloorCorners(Shape shape, int x, int level, int z, float y)
        {
            // The main deck and the plain hull use the un-inset corners.
            if (level <= 0 || !shape.Fine)
                return new[] { shape.CornerAt(x, z, y), shape.CornerAt(x + 1, z, y),
                    shape.CornerAt(x + 1, z + 1, y), shape.CornerAt(x, z + 1, y) };
            return new[] { RoomCorner(shape, x, level, z, (x, z), y), RoomCorner(shape, x, level, z, (x + 1, z), y),
                RoomCorner(shape, x, level, z, (x + 1, z + 1), y), RoomCorner(shape, x, level, z, (x, z + 1), y) };
        }

        // A point on a floor panel by its fractions across and along the cell
        private static Vector3 FloorAt(Vector3[] f, float u, float v) =>
            Vector3.Lerp(Vector3.Lerp(f[0], f[1], u), Vector3.Lerp(f[3], f[2], u), v);

        // A floor panel from its four corners, with a hole or holes cut out where a stairwell goes down
        private static void Slab(LowPolyMesh mesh, LowPolyMesh detail, Vector3[] f, List<Rect> holes,
            int cellX, int cellZ, bool underside,
            bool top = true, bool plainCeiling = false, bool roomFloor = false, Func<int, int> paint = null)
        {
            // The underside hangs a deck's thickness below the top
            var under = Vector3.down * ShipBlueprint.FloorThickness;
            int deckBase = roomFloor ? WarmSubmesh : DeckSubmesh;
            // `paint` turns DeckSubmesh into the cell material's plain submesh and WarmSubmesh
            // into its warm one. The ceiling isn't painted.
            if (paint != null) deckBase = paint(deckBase);
            int ceilBase = plainCeiling ? PlasterSubmesh : WarmSubmesh;

            // A floor with a hole gets no plank or ceiling seams.
            if (holes == null || holes.Count == 0)
            {
                if (top) mesh.Quad(f[0], f[1], f[2], f[3], deckBase, Vector3.up);
                if (underside) mesh.Quad(f[0] + under, f[1] + under, f[2] + under, f[3] + under, ceilBase, Vector3.down);
                // Plank seams on the deck, and four seams across an unplastered ceiling
                if (top) DeckPlanks(detail, f[0], f[1], f[2], f[3], cellX, cellZ, roomFloor);
                // The seams sit 0.005 below the underside, just off its face.
                for (int i = 1; underside && i < 5 && !plainCeiling; i++)
                    Strip(detail, Vector3.Lerp(f[0], f[1], i / 5f) + under + Vector3.down * 0.005f,
                        Vector3.Lerp(f[3], f[2], i / 5f) + under + Vector3.down * 0.005f, 0.015f, Vector3.down, DetailDark);
                return;
            }

            // Gridlines through the cell's edges and every side of each stairwell; every grid square
            // not inside a hole is floor
            var xLine = new List<float> { 0f, 1f };
            var yLine = new List<float> { 0f, 1f };
            foreach (var h in holes) { xLine.Add(h.xMin); xLine.Add(h.xMax); yLine.Add(h.yMin); yLine.Add(h.yMax); }
            xLine.Sort();
            yLine.Sort();
            for (int i = 0; i + 1 < xLine.Count; i++)
                for (int j = 0; j + 1 < yLine.Count; j++)
                {
                    float u0 = xLine[i], u1 = xLine[i + 1], v0 = yLine[j], v1 = yLine[j + 1];
                    if (u1 - u0 < 1e-4f || v1 - v0 < 1e-4f) continue;
                    var mid = new Vector2((u0 + u1) * 0.5f, (v0 + v1) * 0.5f);
                    // Every square lies wholly inside or outside each hole, so testing its middle
                    // is enough.
                    if (holes.Exists(h => h.Contains(mid))) continue;
                    var a = FloorAt(f, u0, v0);
                    var b = FloorAt(f, u1, v0);
                    var c = FloorAt(f, u1, v1);
                    var dd = FloorAt(f, u0, v1);
                    mesh.Quad(a, b, c, dd, deckBase, Vector3.up);
                    if (underside) mesh.Quad(a + under, b + under, c + under, dd + under, ceilBase, Vector3.down);
                }
            // The sides of each hole, facing into it
            foreach (var h in holes)
            {
                var o = new[] { FloorAt(f, h.xMin, h.yMin), FloorAt(f, h.xMax, h.yMin),
                    FloorAt(f, h.xMax, h.yMax), FloorAt(f, h.xMin, h.yMax) };
                var middle = (o[0] + o[1] + o[2] + o[3]) * 0.25f;
                for (int k = 0; k < 4; k++)
                {
                    var p = o[k];
                    var q = o[(k + 1) % 4];
                    mesh.Quad(p, q, q + under, p + under, HullSubmesh, middle - (p + q) * 0.5f);
                }
            }
        }

        // The outer edge of a deck, a deck's thickness deep, on every side that is exposed
        private static void SlabEdges(LowPolyMesh mesh, bool fine, Func<(int, int), float, Vector3> corner,
            int x, int z, float top, Func<HullSide, bool> exposed)
        {
            var under = Vector3.down * ShipBlueprint.FloorThickness;
            foreach (HullSide side in Enum.GetValues(typeof(HullSide)))
                if (exposed(side))
                {
                    var (a, b) = SideCorners(x, z, side);
                    var ta = corner(a, top);
                    var tb = corner(b, top);
                    mesh.Quad(ta, tb, tb + under, ta + under, fine ? StoneSubmesh : HullSubmesh, SideNormal(side));
                }
        }

        // A cabin wall, two-sided, with its door or window cut out of it, plank seams, and the frame around it
        private static void Wall(LowPolyMesh mesh, LowPolyMesh detail, LowPolyMesh frame, LowPolyMesh blockers,
            LowPolyMesh glass, Result result, bool fine,
            Func<(int, int), float, Vector3> corner, (int, int) a, (int, int) b,
            float floor, float ceiling, FaceKind kind, Vector3 normal, Vector3 outside,
            float tone, float postA, float postB, Func<int, int> paint = null)
        {
            var a0 = corner(a, floor);
            var b0 = corner(b, floor);
            var a1 = corner(a, ceiling);
            var b1 = corner(b, ceiling);
            Vector3 At(float us, float v) => Vector3.Lerp(Vector3.Lerp(a0, b0, us), Vector3.Lerp(a1, b1, us), v);

            // The 0.5 floor keeps half / width finite. A door on a wall 2 wide spans 0.2 to 0.8 of
            // it.
            float width = Mathf.Max(0.5f, Vector3.Distance(a0, b0));
            float height = ceiling - floor;

            // tone comes from Hash, so a wall's plating is the same on every build.
            int skin = tone < 0.55f ? HullSubmesh : tone < 0.8f ? WarmSubmesh : PaleSubmesh;
            if (paint != null) skin = paint(skin);
            bool wing = outside != Vector3.zero;

            // A window facing the bow from outside is the helm's; the others are portholes on the plain
            // hull and wide panes on the fine one
            bool helm = kind == FaceKind.Window && wing && outside.z > 0.7f;
            bool hole = kind == FaceKind.Window && wing && !helm && !fine;
            bool pane = kind == FaceKind.Window && wing && !helm && fine;
            float half = helm ? fine ? FineWheelhouseHalf : WheelhouseHalfWidth
                : hole ? PortholeHalf
                : pane ? FineWindowHalf
                : OpeningHalfWidth;
            float sill = helm ? WheelhouseSill : pane ? FineWindowSill : WindowSill;
            float head = helm ? fine ? FineWheelhouseTop : WheelhouseTop : hole ? WindowTop
                : pane ? FineWindowTop : WindowTop;
            var panels = new List<(float, float, float, float)>();
            bool holeIsIn = kind == FaceKind.Window || kind == FaceKind.Door;
            float left = 0.5f - half / width, right = 0.5f + half / width;
            // A door has no sill piece. Heights become fractions of the wall, so a 2.6 head on a
            // 2.8 wall sits at 0.93.
            float sillV = kind == FaceKind.Window ? sill / height : 0;
            float headV = (kind == FaceKind.Window ? head : DoorTop) / height;
            if (!holeIsIn)
                panels.Add((0, 1, 0, 1));
            else
            {
                // Around an opening: full-height pieces either side, a piece under a window's
                // sill, and one above the head.
                panels.Add((0, left, 0, 1));
                panels.Add((right, 1, 0, 1));
                if (sillV > 0)
                    panels.Add((left, right, 0, sillV));
                panels.Add((left, right, headV, 1));
            }

            foreach (var (us0, us1, v0, v1) in panels)
                foreach (var side in new[] { normal, -normal })
                {
                    var fore = side * 0.01f;
                    // Only the face of a fine wall that looks out of the cabin is stone. Its other
                    // face, and both faces of an inner wall, are panelled.
                    bool seen = fine && outside != Vector3.zero && Vector3.Dot(side, outside) > 0.5f;
                    if (fine && !seen)
                    {
                        // A fine hull's inside: panelling below a dado line, plaster above it
                        float cs = FinePanelling / height;
                        if (v0 < cs)
                            mesh.Quad(At(us0, v0), At(us1, v0), At(us1, Mathf.Min(v1, cs)),
                                At(us0, Mathf.Min(v1, cs)), WarmSubmesh, side);
                        if (v1 > cs)
                            mesh.Quad(At(us0, Mathf.Max(v0, cs)), At(us1, Mathf.Max(v0, cs)),
                                At(us1, v1), At(us0, v1), PlasterSubmesh, side);
                        if (v0 < cs && v1 > cs)
                            Strip(detail, At(us0, cs) + fore, At(us1, cs) + fore, 0.02f, side, DetailDark);
                        continue;
                    }

                    mesh.Quad(At(us0, v0), At(us1, v0), At(us1, v1), At(us0, v1),
                        seen ? StoneSubmesh : skin, side);
                    if (seen)
                    {
                        // A fine hull's outside is coursed stone
                        var o = side * 0.01f;
                        // Course lines every 0.9 up the wall, each dropped within 0.05 of the
                        // panel's bottom or top, so none lies on a cut edge.
                        for (float v = Mathf.Ceil(v0 * height / 0.9f) * 0.9f;
                            v < v1 * height - 0.05f; v += 0.9f)
                            if (v > v0 * height + 0.05f)
                                Strip(detail, At(us0, v / height) + o, At(us1, v / height) + o, 0.009f, side, DetailDark);
                        continue;
                    }

                    // Worked: a panel from 0 to 2.4 high gets seams at 0.5, 1.0, 1.5 and 2.0.
                    for (float z = Mathf.Ceil(v0 * height / 0.5f) * 0.5f; z < v1 * height - 0.05f; z += 0.5f)
                        if (z > v0 * height + 0.05f)
                            Strip(detail, At(us0, z / height) + side * 0.01f, At(us1, z / height) + side * 0.01f,
                                0.015f, side, DetailDark);
                }

            if (fine && outside != Vector3.zero)
            {
                // Columns outside the wall's ends, a lintel and a cornice over it, and a plinth along its foot
                var swell = postA > 0.2f ? 0.46f : Beam;
                var other = postB > 0.2f ? 0.46f : Beam;
                // A full post (above 0.2) gets a 0.46 column and a slim one gets Beam (0.3). Each
                // column stands out from the wall by 0.62 of its width.
                Column(frame, a0 + outside * (swell * 0.62f), a1 + outside * (swell * 0.62f), swell);
                Column(frame, b0 + outside * (other * 0.62f), b1 + outside * (other * 0.62f), other);
                if (postA > 0.2f) BeamBetween(frame, a0 - outside * 0.06f, a1 - outside * 0.06f, 0.1f, FrameWood);
                if (postB > 0.2f) BeamBetween(frame, b0 - outside * 0.06f, b1 - outside * 0.06f, 0.1f, FrameWood);
                BeamBetween(frame, a1 - outside * 0.08f + Vector3.down * 0.05f,
                    b1 - outside * 0.08f + Vector3.down * 0.05f, 0.1f, FrameWood);
                BeamBetween(frame, a1 + outside * 0.14f, b1 + outside * 0.14f, 0.34f, FrameStone);
                BeamBetween(frame, a1 + outside * 0.24f + Vector3.down * 0.22f,
                    b1 + outside * 0.24f + Vector3.down * 0.22f, 0.07f, FrameIron);
                var rail = outside * 0.05f + Vector3.up * 0.1f;
                if (kind == FaceKind.Door)
                {
                    // The plinth is gapped for the door
                    BeamBetween(frame, At(0, 0) + rail, At(left, 0) + rail, 0.26f, FrameStone);
                    BeamBetween(frame, At(right, 0) + rail, At(1, 0) + rail, 0.26f, FrameStone);
                }
                else
                    BeamBetween(frame, At(0, 0) + rail, At(1, 0) + rail, 0.26f, FrameStone);
            }
            else if (fine)
            {
                BeamBetween(frame, a1, b1, 0.1f, FrameWood);
            }
            else
            {
                BeamBetween(frame, a0, a1, postA, FrameWood);
                BeamBetween(frame, b0, b1, postB, FrameWood);
                BeamBetween(frame, a1, b1, 0.18f, FrameWood);
            }

            // On the plain hull's outside, a trim beam under the head and a skirting along the foot
            if (outside != Vector3.zero && !fine)
            {
                var flush = outside * 0.08f;
                BeamBetween(frame, a1 + flush + Vector3.down * 0.14f, b1 + flush + Vector3.down * 0.14f, 0.16f, FrameAccent);
                var knee = flush + Vector3.up * 0.1f;
                if (kind == FaceKind.Door)
                {
                    BeamBetween(frame, At(0, 0) + knee, At(left, 0) + knee, 0.18f, FrameWood);
                    BeamBetween(frame, At(right, 0) + knee, At(1, 0) + knee, 0.18f, FrameWood);
                }
                else
                    BeamBetween(frame, At(0, 0) + knee, At(1, 0) + knee, 0.18f, FrameWood);
            }

            if (!holeIsIn) return;

            if (kind == FaceKind.Door)
            {
                BeamBetween(frame, At(left, sillV), At(left, headV), 0.12f, FrameWood);
                BeamBetween(frame, At(right, sillV), At(right, headV), 0.12f, FrameWood);
                BeamBetween(frame, At(left, headV), At(right, headV), 0.12f, FrameWood);
                // The door's record: its foot, the unit direction across the opening, the wall's
                // normal, the opening's width, and a height of 2.56.
                var foot = At(left, 0);
                // Where the door hangs: its foot, the way across it, the wall's normal, its width and height
                result.Doors.Add((foot, (At(right, 0) - foot).normalized, normal,
                    Vector3.Distance(foot, At(right, 0)), 2.56f));
                return;
            }

            // A window blocks passage from both sides
            foreach (var side in new[] { normal, -normal })
                blockers.Quad(At(left, sillV), At(right, sillV), At(right, headV), At(left, headV), 0, side);

            // A porthole, seen from outside with glass and from inside without
            if (hole)
            {
                // The outside porthole has glass set back into the wall. The inside one faces the
                // other way with no glass, so the ring shows from both sides. Portholes skip the
                // iron frame below.
                Porthole(mesh, frame, glass, At(left, sillV), At(right, sillV), At(right, headV), At(left, headV),
                    outside, -outside * 0.1f, 1);

                Porthole(mesh, frame, null, At(left, sillV), At(right, sillV), At(right, headV), At(left, headV),
                    -outside, outside * 0.1f, 1);
                return;
            }

            BeamBetween(frame, At(left, sillV), At(left, headV), 0.1f, FrameIron);
            BeamBetween(frame, At(right, sillV), At(right, headV), 0.1f, FrameIron);
            BeamBetween(frame, At(left, headV), At(right, headV), 0.1f, FrameIron);
            BeamBetween(frame, At(left, sillV), At(right, sillV), 0.1f, FrameIron);

            // A helm window is divided in three, any other in two
            foreach (float us in helm ? new[] { Mathf.Lerp(left, right, 1f / 3), Mathf.Lerp(left, right, 2f / 3) } : new[] { 0.5f })
                BeamBetween(frame, At(us, sillV), At(us, headV), 0.05f, FrameIron);
            // Only a wall with an outside gets glass. A window between cabins has its frame and
            // mullions only.
            if (outside != Vector3.zero)
            {
                glass.Quad(At(left, sillV), At(right, sillV), At(right, headV), At(left, headV), 0, outside);
                BeamBetween(frame, At(left - 0.03f, sillV) + outside * 0.08f, At(right + 0.03f, sillV) + outside * 0.08f,
                    0.1f, FrameWood);
            }
        }

        // A stone column: a square base, a tapering shaft, a flared neck and a square cap
        private static void Column(LowPolyMesh frame, Vector3 foot, Vector3 head, float width)
        {
            float half = width * 0.5f;
            var up = (head - foot).normalized;
            // Base box 0.18 tall. The shaft runs to Beam below the head, narrowing from 0.92 to
            // 0.76 of the half width. The neck flares to 1.12, under a 0.14 cap.
            PartMeshes.Box(frame, foot + up * 0.09f, new Vector3(width * 1.25f, 0.18f, width * 1.25f), FrameStone);
            PartMeshes.Prism(frame, foot + up * 0.18f, head - up * Beam, half * 0.92f, half * 0.76f, 8, FrameStone);
            PartMeshes.Prism(frame, head - up * Beam, head - up * 0.14f, half * 0.76f, half * 1.12f, 8, FrameStone);
            PartMeshes.Box(frame, head - up * 0.08f, new Vector3(width * 1.2f, 0.14f, width * 1.2f), FrameStone);
        }

        // The inside of the hull below the deck, in rows from ceiling to floor, with posts at its ends
        private static void Lining(LowPolyMesh mesh, LowPolyMesh frame, Shape shape, (int, int) a, (int, int) b,
            float floor, float ceiling, Vector3 outward, bool opening)
        {
            Vector3 P(float us, float y) => Vector3.Lerp(shape.CornerAt(a.Item1, a.Item2, y),
                shape.CornerAt(b.Item1, b.Item2, y), us);
            // Rows at thirds of the height, plus the fine hull's panelling line and an opening's sill and head
            var rows = new List<float> { ceiling, Mathf.Lerp(ceiling, floor, 1f / 3), Mathf.Lerp(ceiling, floor, 2f / 3), floor };
            if (shape.Fine) rows.Add(floor + FinePanelling);
            // PortSill and WindowSill are both 1, and the head here is PortTop. The lining's gap
            // lines up with the hull cut, and OpeningSpan is shared too.
            if (opening) rows.AddRange(new[] { floor + WindowSill, floor + PortTop });
            // Rows sorts the list in place and merges heights within 1e-3, so a panelling line
            // that falls on a third makes no sliver row.
            rows = Rows(rows);
            var (openLeft, openRight) = OpeningSpan(shape, a, b);

            for (int i = 0; i + 1 < rows.Count; i++)
            {
                float high = rows[i], low = rows[i + 1];
                // On a fine hull, rows above the panelling line are plaster and rows below it are
                // warm.
                int inside = shape.Fine && low >= floor + FinePanelling - 0.001f ? PlasterSubmesh : WarmSubmesh;
                if (opening && high <= floor + PortTop + 1e-3f && low >= floor + WindowSill - 1e-3f)
                {
                    // The rows level with the opening leave it clear
                    mesh.Quad(P(0, high), P(openLeft, high), P(openLeft, low), P(0, low), inside, -outward);
                    mesh.Quad(P(openRight, high), P(1, high), P(1, low), P(openRight, low), inside, -outward);
                }
                else
                {
                    mesh.Quad(P(0, high), P(1, high), P(1, low), P(0, low), inside,
                    -outward);
                }

                // A post at each end; on a fine hull only on every other corner
                var post = shape.Fine ? 0.12f : 0.2f;
                // On a fine hull, only corners with even z get posts.
                if (!shape.Fine || a.Item2 % 2 == 0)
                    BeamBetween(frame, P(0, high) - outward * 0.08f, P(0, low) - outward * 0.08f, post, FrameWood);
                if (!shape.Fine || b.Item2 % 2 == 0)
                    BeamBetween(frame, P(1, high) - outward * 0.08f, P(1, low) - outward * 0.08f, post, FrameWood);
            }

            // A rail along the top of the fine hull's panelling
            if (shape.Fine)
                BeamBetween(frame, P(0, floor + FinePanelling) - outward * 0.03f,
                    P(1, floor + FinePanelling) - outward * 0.03f, 0.05f, FrameWood);
        }

        // The windows and gunports a stretch of hull has on one side, on the levels below the deck
        private static List<(FaceKind kind, float low, float high)> HullOpenings(ShipBlueprint blueprint, int x, int z,
            HullSide side)
        {
            var openings = new List<(FaceKind, float, float)>();
            // Only the two levels under the main deck, -1 and -2, are checked. Each opening runs
            // from 1 to 1.8 above that level's floor.
            for (int y = -1; y >= -2; y--)
            {
                if (!blueprint.HasCell(x, y, z) || blueprint.SpotOf(x, y, z, side) != FaceSpot.Hull) continue;
                var kind = blueprint.FaceAt(x, y, z, side);
                if (kind == FaceKind.Window || kind == FaceKind.Gunport)
                    openings.Add((blueprint.FaceAt(x, y, z, side),
                        ShipBlueprint.FloorY(y) + PortSill, ShipBlueprint.FloorY(y) + PortTop));
            }
            return openings;
        }

        // Where a hull opening starts and ends along a stretch of hull, as fractions of its length
        private static (float, float) OpeningSpan(Shape shape, (int, int) a, (int, int) b)
        {
            // Measured on the deck corners, with a floor of 1.2. A 0.5 half width over a stretch 2
            // wide gives 0.25 to 0.75, and never wider than 0.083 to 0.917.
            float width = Mathf.Max(1.2f, Vector3.Distance(shape.Top(a.Item1, a.Item2), shape.Top(b.Item1, b.Item2)));
            float left = 0.5f - PortHalfWidth / width;
            float right = 0.5f + PortHalfWidth / width;
            return (left, right);
        }

        // Row heights, highest first, one where two fall on the same height
        private static List<float> Rows(List<float> heights)
        {
            heights.Sort();
            heights.Reverse();
            var rows = new List<float>();
            foreach (var height in heights)
                if (rows.Count == 0 || rows[rows.Count - 1] - height > 1e-3f)
                    rows.Add(height);
            return rows;
        }

        // A stretch of hull with openings cut through it: its skin in rows around the openings, the
        // reveal of each opening, and a porthole or a framed gunport with its lid in each
        private static void CutSide(LowPolyMesh mesh, LowPolyMesh frame, LowPolyMesh blockers, LowPolyMesh glass, Shape shape,
            (int, int) a, (int, int) b, Vector3 outward, FrameCell cell, HullSide side,
            List<(FaceKind kind, float low, float high)> openings)
        {
            Vector3 P(float us, float y) => Vector3.Lerp(shape.HullAt(a.Item1, a.Item2, y), shape.HullAt(b.Item1, b.Item2, y), us);

            // Rows at every ring of the hull, and at each opening's sill and head
            var ys = new List<float>();
            // Rows at every ring of both corners keep each quad level at one height, while the
            // skin bends between rings.
            for (int ring = 0; ring <= 3; ring++)
            {
                ys.Add(shape.Ring(a.Item1, a.Item2, ring).y);
                ys.Add(shape.Ring(b.Item1, b.Item2, ring).y);
            }
            foreach (var opening in openings)
            {
                ys.Add(opening.low);
                ys.Add(opening.high);
            }
            ys = Rows(ys);
            var (openLeft, openRight) = OpeningSpan(shape, a, b);
            for (int i = 0; i + 1 < ys.Count; i++)
            {
                float high = ys[i], low = ys[i + 1];
                // The same formula as Side's strakes. Adding HullSubmeshes to the side keeps these
                // values apart from Hash(x, z, side), and the row index varies each row.
                float plate = Hash(cell.X * 7 + i, cell.Z * 5 - i, (byte)side + HullSubmeshes);
                // A fine hull's skin is banded by height; the plain hull's rows vary at random
                int skin = shape.Fine ? shape.FineSkin(high, low)
                    : shape.MaterialSubmesh(cell.X, 0, cell.Z, plate < 0.55f ? HullSubmesh : plate < 0.8f ? WarmSubmesh : PaleSubmesh);

                // The rows level with an opening leave it clear
                if (openings.Exists(o => high <= o.high + 1e-3f && low >= o.low - 1e-3f))
                {
                    mesh.Quad(P(0, high), P(openLeft, high), P(openLeft, low), P(0, low), skin, outward);
                    mesh.Quad(P(openRight, high), P(1, high), P(1, low), P(openRight, low), skin, outward);
                    continue;
                }

                mesh.Quad(P(0, high), P(1, high), P(1, low), P(0, low), skin, outward);
            }

            // The reveal goes back LiningInset, the same inset CornerAt gives the lining, so the
            // two meet.
            var back = -(shape.Outward(a.Item1, a.Item2) + shape.Outward(b.Item1, b.Item2)).normalized * LiningInset;
            foreach (var (kind, sill, head) in openings)
            {
                var topA = P(openLeft, sill);
                var topB = P(openRight, sill);
                var botB = P(openRight, head);
                var botA = P(openLeft, head);

                // The reveal: sill, soffit and both sides, back to the lining
                mesh.Quad(topA, topB, topB + back, topA + back, HullSubmesh, Vector3.up);
                mesh.Quad(botA, botB, botB + back, botA + back, HullSubmesh, Vector3.down);
                mesh.Quad(topA, botA, botA + back, topA + back, HullSubmesh, topB - topA);
                mesh.Quad(topB, botB, botB + back, topB + back, HullSubmesh, topA - topB);

                var pull = outward * 0.04f;
                if (kind == FaceKind.Window)
                {
                    // Fine fill is PaintSubmesh (6); plain fill is HullSubmesh (1).
                    Porthole(mesh, frame, glass, topA, topB, botB, botA, outward, back, shape.Fine ? 6 : 1);

                    // It blocks passage half way into the reveal
                    var into = back * 0.5f;
                    foreach (var face in new[] { outward, -outward })
                        blockers.Quad(topA + into, topB + into, botB + into, botA + into, 0, face);
                }
                else
                {
                    int rim = shape.Fine ? FrameIron : FrameWood;
                    BeamBetween(frame, topA + pull, topB + pull, 0.12f, rim);
                    BeamBetween(frame, topB + pull, botB + pull, 0.12f, rim);
                    BeamBetween(frame, botB + pull, botA + pull, 0.12f, rim);
                    BeamBetween(frame, botA + pull, topA + pull, 0.12f, rim);

                    // The gunport's lid, propped open from its head
                    var lintel = outward * 0.55f + Vector3.up * (OpeningHalfWidth);
                    // The lid hangs from the head, 0.55 out and OpeningHalfWidth (0.6) up, drawn
                    // from both sides.
                    foreach (var face in new[] { outward + Vector3.up, -(outward + Vector3.up) })
                        mesh.Quad(botA + pull, botB + pull, botB + pull + lintel, botA + pull + lintel,
                            shape.Fine ? PaintSubmesh : BottomSubmesh, face);
                    BeamBetween(frame, botA + pull + lintel, botB + pull + lintel, 0.08f, FrameIron);
                }
            }
        }

        // A round window in a square cut: the ring between the cut and the circle filled in, with a
        // triangle into each of the cut's corners, an iron ring around the circle, and a glass disc set
        // back along `inward`
        private static void Porthole(LowPolyMesh mesh, LowPolyMesh frame, LowPolyMesh glass,
            Vector3 o00, Vector3 o10, Vector3 o11, Vector3 o01, Vector3 outward, Vector3 inward, int fill = 1)
        {
            const int segments = 20;
            var centre = (o00 + o10 + o11 + o01) * 0.25f;
            // right and up average opposite sides, so a slightly skewed cut still gives one pair
            // of axes.
            var right = (o10 - o00 + o11 - o01) * 0.5f;
            var up = (o01 - o00 + o11 - o10) * 0.5f;
            float hw = right.magnitude * 0.5f, hh = up.magnitude * 0.5f;
            right.Normalize();
            up.Normalize();

            // The circle takes 0.92 of the smaller half, so a band of fill always remains. A cut
            // 1.0 wide and 0.8 high gets radius 0.368.
            float radius = Mathf.Min(hw, hh) * 0.92f;

            // Where a ray from the centre at this angle leaves the square cut
            Vector3 Edge(float angle)
            {
                float dx = Mathf.Cos(angle), dy = Mathf.Sin(angle);
                // Ray against the rectangle: the nearer of the two side hits. An axis the ray runs
                // almost parallel to is left out.
                float t = Mathf.Min(Mathf.Abs(dx) > 1e-4f ? hw / Mathf.Abs(dx) : float.MaxValue,
                    Mathf.Abs(dy) > 1e-4f ? hh / Mathf.Abs(dy) : float.MaxValue);
                return centre + (right * dx + up * dy) * t;
            }

            Vector3 Circle(float angle) =>
                centre + (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius;

            // The cut's four corners, by their angle from the centre
            var corners = new[]
            {
                (Mathf.Atan2(hh, hw), centre + right * hw + up * hh),
                (Mathf.PI - Mathf.Atan2(hh, hw), centre - right * hw + up * hh),
                (Mathf.PI + Mathf.Atan2(hh, hw), centre - right * hw - up * hh),
                (2 * Mathf.PI - Mathf.Atan2(hh, hw), centre + right * hw - up * hh)
            };

            for (int i = 0; i < segments; i++)
            {
                float a0 = i * 2f * Mathf.PI / segments, a1 = (i + 1) * 2f * Mathf.PI / segments;
                mesh.Quad(Circle(a0), Edge(a0), Edge(a1), Circle(a1), fill, outward);
                // A corner that lies strictly inside a segment's angle would be cut off by the
                // quad between the two edge points, so a triangle fills it. A corner exactly on a
                // segment boundary is already reached by Edge. With 20 segments of 18 degrees
                // each, a square cut's corners at 45 degrees fall mid-segment.
                foreach (var (angle, corner) in corners)
                    if (angle > a0 && angle < a1)
                        mesh.Triangle(Edge(a0), corner, Edge(a1), fill, outward);
            }

            PartMeshes.Ring(frame, centre + outward * (0.04f), outward, radius + 0.03f, 0.08f, segments, FrameIron);
            if (glass == null) return;

            // The disc sits Beam (0.3) times `inward` behind the opening. With no glass mesh, only
            // the fill and the ring are drawn.
            var sink = inward * Beam;
            for (int i = 0; i < segments; i++)
                glass.Triangle(centre + sink, Circle(i * 2f * Mathf.PI / segments) + sink,
                    Circle((i + 1) * 2f * Mathf.PI / segments) + sink, 0, outward);
        }

        public static Vector3 GridOrigin(ShipBlueprint blueprint)
        {
            int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
            foreach (var c in blueprint.Cells)
            {
                minX = Mathf.Min(minX, c.X); maxX = Mathf.Max(maxX, c.X + 1);
                minZ = Mathf.Min(minZ, c.Z); maxZ = Mathf.Max(maxZ, c.Z + 1);
            }
            // The centre of the bounding box of every cell on every level, in world units with y
            // 0. With no cells the sum is int.MaxValue + int.MinValue = -1, so the origin lands
            // half a cell off zero.
            return new Vector3((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f) * ShipBlueprint.CellSize;
        }

        // How deep the hull's bottom lies at a distance across from the centreline: deepest at the
        // keel and rising toward the sides
        public static float BottomDepthAt(ShipBlueprint blueprint, float across)
        {
            var origin = GridOrigin(blueprint);
            float halfAcross = 0f;
            foreach (var cell in blueprint.Cells)
            {
                if (cell.Y != 0) continue;
                halfAcross = Mathf.Max(halfAcross, Mathf.Abs(cell.X * ShipBlueprint.CellSize - origin.x));
                halfAcross = Mathf.Max(halfAcross, Mathf.Abs((cell.X + 1) * ShipBlueprint.CellSize - origin.x));
            }
            // `across` is scaled up by 1 / (1 - KeelInset), as Keel scales a deck x down by 1 -
            // KeelInset. The 0.05 floor keeps an inset near 1 from blowing up. A half width of 3,
            // inset 0.5 and across 1 give t = 2/3 and a rise of 0.156 * Depth.
            float span = Mathf.Abs(across) / Mathf.Max(0.05f, 1f - blueprint.KeelInset);
            float t = halfAcross > 0.01f ? Mathf.Clamp01(span / halfAcross) : 0f;
            return blueprint.HullDepth - blueprint.Depth * BilgeRise * t * t;
        }

        // How high the sheer rises at a point along the hull: nothing amidships, rising toward both
        // ends, less toward the stern than the bow
        public static float SheerAt(ShipBlueprint blueprint, float z)
        {
            if (blueprint.Sheer <= 0f) return 0f;
            var origin = GridOrigin(blueprint);
            float minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var cell in blueprint.Cells)
            {
                if (cell.Y != 0) continue;
                minZ = Mathf.Min(minZ, cell.Z * ShipBlueprint.CellSize - origin.z);
                maxZ = Mathf.Max(maxZ, (cell.Z + 1) * ShipBlueprint.CellSize - origin.z);
            }
            float middle = (minZ + maxZ) * 0.5f;
            // Full sheer at the bow end and 0.65 of it at the stern. Halfway from the middle to
            // the bow gives 0.25 * Sheer.
            return blueprint.Sheer * EndShare(z, minZ, maxZ) * (z >= middle ? 1f : 0.65f);
        }

        // 0 at the middle of the length, rising quadratically to 1 at either end
        private static float EndShare(float z, float minZ, float maxZ)
        {
            float half = (maxZ - minZ) * 0.5f;
            // A length under 0.02 counts as all middle.
            float across = half > 0.01f ? Mathf.Clamp01(Mathf.Abs(z - (minZ + maxZ) * 0.5f) / half) : 0f;
            return across * across;
        }

        // The keel point under a grid corner
        public static Vector3 KeelAt(ShipBlueprint blueprint, int gx, int gz) => new Shape(blueprint).Keel(gx, gz);

        // The centre of a cell on the main deck, warped along with a fine hull
        public static Vector3 CellCentre(ShipBlueprint blueprint, int x, int z)
        {
            var at = new Vector3((x + 0.5f) * ShipBlueprint.CellSize, 0, (z + 0.5f) * ShipBlueprint.CellSize)
                - GridOrigin(blueprint);
            // Warped with the main deck's Z range, as Shape does.
            if (!blueprint.Fine) return at;

            float minZ = float.MaxValue, maxZ = float.MinValue;
            var origin = GridOrigin(blueprint);
            foreach (var cell in blueprint.Cells)
            {
                if (cell.Y != 0) continue;
                minZ = Mathf.Min(minZ, cell.Z * ShipBlueprint.CellSize - origin.z);
                maxZ = Mathf.Max(maxZ, (cell.Z + 1) * ShipBlueprint.CellSize - origin.z);
            }
            return FineWarp(at, minZ, maxZ);
        }

        // A fine hull's width along its length, 0 at the stern and 1 at the bow: full amidships,
        // narrowing a little toward the stern and almost to a point at the bow
        private static float FineBeam(float along)
        {
            float bow = Mathf.Clamp01((along - 0.5f) / 0.5f);
            float stern = Mathf.Clamp01((0.5f - along) / 0.5f);
            // The width is 0.62 at the stern end, about 0.803 at three quarters, and 0.03 at the
            // bow.
            if (along < 0.5f)
                return 1f - 0.38f * stern * stern;
            return 1f - 0.97f * Mathf.Pow(bow, 2.3f);
        }

        // Narrows a point to a fine hull's lines, drawing the bow out and the stern in
        private static Vector3 FineWarp(Vector3 p, float minZ, float maxZ)
        {
            float length = Mathf.Max(0.01f, maxZ - minZ);
            float along = (p.z - minZ) / length;
            p.x *= FineBeam(along);
            float bow = Mathf.Clamp01((along - 0.7f) / 0.3f);
            float stern = Mathf.Clamp01((0.2f - along) / 0.2f);
            // Past 0.7 of the length, points move toward the bow, up to 0.12 of the length at the
            // very end. Below 0.2 they move aft, up to 0.05 of the length. Both use the unwarped
            // position.
            p.z += 0.12f * length * bow * bow - 0.05f * length * stern * stern;
            return p;
        }

        // The deck point at a grid corner
        public static Vector3 DeckCorner(ShipBlueprint blueprint, int gx, int gz) => new Shape(blueprint).Top(gx, gz);

        // The centre of a cell's floor on any level
        public static Vector3 CellCentre(ShipBlueprint blueprint, int x, int y, int z) =>
            CellCentre(blueprint, x, z) + Vector3.up * ShipBlueprint.FloorY(y);

        public static FrameCell CellAt(ShipBlueprint blueprint, Vector3 local)
        {
            // A point up to 0.5 below a level's floor counts as on that level. A level with no
            // cells falls back to every cell by 3D distance.
            int level = Mathf.FloorToInt((local.y + 0.5f) / ShipBlueprint.LevelHeight);
            bool levelHasCells = blueprint.Cells.Exists(c => c.Y == level);
            // Reads Cells[0] first, so the blueprint needs at least one cell.
            FrameCell best = blueprint.Cells[0];
            var bestDistance = float.MaxValue;
            foreach (var c in blueprint.Cells)
            {
                if (levelHasCells && c.Y != level) continue;
                var centre = CellCentre(blueprint, c.X, c.Y, c.Z);
                var delta = new Vector2(centre.x - local.x, centre.z - local.z).sqrMagnitude
                    + (levelHasCells ? 0f : (centre.y - local.y) * (centre.y - local.y));
                if (delta >= bestDistance) continue;
                best = c;
                bestDistance = delta;
            }
            return best;
        }

        /// <summary>
        /// Port and starboard sides run along z, bow and stern along x. The default arm covers
        /// Stern.
        /// </summary>
        private static ((int, int), (int, int)) SideCorners(int x, int z, HullSide side) => side switch
        {
            HullSide.Port => ((x, z), (x, z + 1)),
            HullSide.Starboard => ((x + 1, z), (x + 1, z + 1)),
            HullSide.Bow => ((x, z + 1), (x + 1, z + 1)),
            _ => ((x, z), (x + 1, z))
        };

        private static Vector3 SideNormal(HullSide side)
        {
            var (dx, dz) = side.Step();
            return new Vector3(dx, 0, dz);
        }

        // The hull of a blueprint: its bottom and sides from the main deck's outline, the keel and
        // stems, and then every level built on top
        public static Result Build(ShipBlueprint blueprint, int cut = int.MaxValue)
        {
            var result = new Result();

            var shape = new Shape(blueprint);
            float depth = shape.Depth;
            float keelDepth = shape.KeelDepth;
            float minZ = shape.MinZ;
            float maxZ = shape.MaxZ;
            // Eleven fixed submeshes plus three per non-wood material.
            var mesh = new LowPolyMesh(HullSubmeshes + shape.Materials.Count * 3);
            result.Materials = shape.Materials.ToArray();
            var detail = new LowPolyMesh(2);
            var frame = new LowPolyMesh(4);
            var blockers = new LowPolyMesh(1);
            var glass = new LowPolyMesh(1);

            // The plain hull's corners that get a frame post down their rings
            var corners = new HashSet<(int, int)>();

            foreach (var cell in blueprint.Cells)
            {
                if (cell.Y != 0) continue;
                int x = cell.X, z = cell.Z;

                var a = shape.Top(x, z);
                var b = shape.Top(x + 1, z);
                var c = shape.Top(x + 1, z + 1);
                var d = shape.Top(x, z + 1);
                mesh.Quad(shape.Keel(x, z), shape.Keel(x + 1, z), shape.Keel(x + 1, z + 1), shape.Keel(x, z + 1),
                    shape.Fine ? CopperSubmesh : BottomSubmesh, Vector3.down);
                result.CellCentres[(x, z)] = (a + b + c + d) * 0.25f;

                // Only stretches on the main deck's outline get hull sides.
                if (!shape.Has(x - 1, z)) Side((x, z), (x, z + 1), Vector3.left, cell, HullSide.Port);
                if (!shape.Has(x + 1, z)) Side((x + 1, z), (x + 1, z + 1), Vector3.right, cell, HullSide.Starboard);
                if (!shape.Has(x, z + 1)) Side((x, z + 1), (x + 1, z + 1), Vector3.forward, cell, HullSide.Bow);
                if (!shape.Has(x, z - 1)) Side((x, z), (x + 1, z), Vector3.back, cell, HullSide.Stern);
            }

            // This runs after every side, so `corners` is complete. A corner shared by two
            // stretches gets one post. Fine hulls never add corners.
            foreach (var corner in corners)
            {
                // A post down each hull corner from deck to keel, with knuckles at its bends
                var out_ = shape.Outward(corner.Item1, corner.Item2) * 0.12f;
                for (int k = 0; k < 3; k++)
                    BeamBetween(frame, shape.Ring(corner.Item1, corner.Item2, k) + out_,
                        shape.Ring(corner.Item1, corner.Item2, k + 1) + out_, 0.27f, FrameWood);
                // Knuckles at the deck, the first bend and the keel; the bend at ring 2 has none.
                foreach (int k in new[] { 0, 1, 3 })
                    Knuckle(frame, shape.Ring(corner.Item1, corner.Item2, k) + out_, 0.255f);
            }

            if (shape.Fine) FineStem(shape, frame);
            else KeelAndStems();
            // BuildLevels runs after the hull, so its edges and doors follow in `result`.
            BuildLevels(shape, mesh, detail, frame, blockers, glass, result, cut);

            result.Mesh = mesh.ToMesh("Hull " + blueprint.Name);
            result.Detail = detail.ToMesh("Hull Detail " + blueprint.Name);
            result.Frame = frame.ToMesh("Hull Frame " + blueprint.Name);
            result.Blockers = blockers.ToMesh("Hull Blockers " + blueprint.Name);
            result.Glass = glass.ToMesh("Hull Glass " + blueprint.Name);
            return result;

            // A hull side along a stretch of the deck's outline: its strakes, their detail and the
            // beams along them
            void Side((int, int) ga, (int, int) gb, Vector3 outward, FrameCell cell, HullSide side)
            {
                if (shape.Fine)
                {
                    FineSide(shape, mesh, frame, blockers, glass, ga, gb, outward, cell, side);
                    return;
                }
                corners.Add(ga);
                corners.Add(gb);
                var openings = HullOpenings(blueprint, cell.X, cell.Z, side);
                if (openings.Count > 0)
                    CutSide(mesh, frame, blockers, glass, shape, ga, gb, outward, cell, side, openings);
                // A metal-plated stretch is riveted; on a wooden one the bottom strake is sometimes metal
                bool plated = shape.Plated(cell.X, 0, cell.Z);
                // About 40% of wooden stretches get a metal bottom strake, chosen by Hash so it
                // stays put between builds.
                bool tarred = !plated && Hash(cell.X, cell.Z, (byte)side) < 0.4f;
                // A stretch with openings takes its skin from CutSide and skips these strakes.
                for (int i = 0; i < 3 && openings.Count == 0; i++)
                {
                    var a = shape.Ring(ga.Item1, ga.Item2, i);
                    var b = shape.Ring(gb.Item1, gb.Item2, i);
                    var lowB = shape.Ring(gb.Item1, gb.Item2, i + 1);
                    var lowA = shape.Ring(ga.Item1, ga.Item2, i + 1);
                    // The top strake's normal tilts up by 0.3, and the next two tilt down by 0.7
                    // and 1.1.
                    var normal = (outward + (i == 0 ? Vector3.up * Beam : Vector3.down * (Beam + 0.4f * i))).normalized;

                    bool copper = tarred && i == 2;
                    var plate = Hash(cell.X * 7 + i, cell.Z * 5 - i, (byte)side + HullSubmeshes);
                    int skin = shape.MaterialSubmesh(cell.X, 0, cell.Z,
                        plate < 0.55f ? HullSubmesh : plate < 0.8f ? WarmSubmesh : PaleSubmesh);
                    mesh.Quad(a, b, lowB, lowA, copper ? MetalSubmesh : skin, normal);
                    if (copper || plated) Rivets(detail, a, b, lowB, lowA, normal);
                    else Boards(detail, a, b, lowB, lowA, normal, i == 0);
                }

                // Wales along the deck edge, the bilge and the keel, gapped around any opening
                foreach (int i in new[] { 0, 1, 3 })
                {
                    var a = shape.Ring(ga.Item1, ga.Item2, i);
                    var b = shape.Ring(gb.Item1, gb.Item2, i);
                    var outSet = (outward * 0.6f + (i == 3 ? Vector3.down * 0.5f : Vector3.zero)).normalized
                        * 0.105f;
                    var (openLeft, openRight) = OpeningSpan(shape, ga, gb);
                    float height = (a.y + b.y) * 0.5f;
                    // A wale within 0.25 of an opening's sill or head is gapped 0.04 past each
                    // side of the opening.
                    if (openings.Exists(o => height > o.low - 0.25f && height < o.high + 0.25f))
                    {
                        BeamBetween(frame, a + outSet, Vector3.Lerp(a, b, openLeft - 0.04f) + outSet,
                            Beam, FrameWood);
                        BeamBetween(frame, Vector3.Lerp(a, b, openRight + 0.04f) + outSet, b + outSet,
                            Beam, FrameWood);
                    }
                    else
                    {
                        BeamBetween(frame, a + outSet, b + outSet, Beam, FrameWood);
                    }
                }
            }

            // The plain hull's keel beam, with a stem curving up at the bow and a sternpost at the stern
            void KeelAndStems()
            {
                var bow = new Vector3(0f, -depth - 0.09f, maxZ - keelDepth * 0.6f);
                var stern = new Vector3(0f, -depth - 0.09f, minZ + keelDepth * 0.3f);
                BeamBetween(frame, stern, bow, 0.36f, FrameWood);

                // Seven points from the keel's fore end round to 2.75 above the deck. The segments
                // thin from 0.45 wide at the foot to 0.27 at the top.
                var stem = new[]
                {
                    bow,
                    new Vector3(0f, -depth * 0.55f, maxZ + 0.3f),
                    new Vector3(0f, -0.1f, maxZ + 1f),
                    new Vector3(0f, 0.9f, maxZ + 1.5f),
                    new Vector3(0f, 1.9f, maxZ + 1.65f),
                    new Vector3(0f, 2.6f, maxZ + 1.35f),
                    new Vector3(0f, 2.75f, maxZ + 0.9f)
                };
                // Thinning as it climbs
                for (int i = 0; i + 1 < stem.Length; i++)
                    BeamBetween(frame, stem[i], stem[i + 1], 0.3f * (1.5f - 0.12f * i), FrameWood);
                Knuckle(frame, stem[stem.Length - 1], 0.48f);

                var sternpost = new[]
                {
                    stern,
                    new Vector3(0f, -depth * 0.45f, minZ - 0.3f),
                    new Vector3(0f, 0.6f, minZ - 0.6f),
                    new Vector3(0f, 1.4f, minZ - 0.55f)
                };
                for (int i = 0; i + 1 < sternpost.Length; i++)
                    BeamBetween(frame, sternpost[i], sternpost[i + 1], 0.315f, FrameWood);
                Knuckle(frame, sternpost[sternpost.Length - 1], 0.3f);
            }
        }

        // A fine hull's side along a stretch of the outline: its skin in strips following the hull's
        // curve, and two wales along it gapped around any opening
        private static void FineSide(Shape shape, LowPolyMesh mesh, LowPolyMesh frame, LowPolyMesh blockers, LowPolyMesh glass,
            (int, int) a, (int, int) b, Vector3 outward, FrameCell cell, HullSide side)
        {
            var openings = HullOpenings(shape.Blueprint, cell.X, cell.Z, side);
            if (openings.Count > 0) CutSide(mesh, frame, blockers, glass, shape, a, b, outward, cell, side, openings);

            // A plain long side is cut into strips so it follows the curve
            int steps = openings.Count == 0 && (side == HullSide.Port || side == HullSide.Starboard) ? FineSteps : 1;
            // Six strips follow the curve on a long side without openings; ends and cut sides are
            // one strip, matching AddEdges. deckMiddle is the straight deck edge's midpoint, and
            // each fan runs from it to one strip of the curved edge.
            var deckMiddle = (shape.Top(a.Item1, a.Item2) + shape.Top(b.Item1, b.Item2)) * 0.5f;
            for (int strip = 0; strip < steps; strip++)
            {
                float lo = (float)strip / steps, hi = (strip + 1f) / steps;
                if (openings.Count == 0)
                    for (int lap = 0; lap < 3; lap++)
                    {
                        var p = shape.FineRing(a, b, lo, lap);
                        var q = shape.FineRing(a, b, hi, lap);
                        var r = shape.FineRing(a, b, hi, lap + 1);
                        var s = shape.FineRing(a, b, lo, lap + 1);
                        mesh.Quad(p, q, r, s, shape.FineSkin((p.y + q.y) * 0.5f, (s.y + r.y) * 0.5f), outward);
                    }

                // And a fan of deck filling the curve out past the straight edge
                if (steps > 1)
                    mesh.Triangle(deckMiddle, shape.FineRing(a, b, lo, 0), shape.FineRing(a, b, hi, 0),
                        shape.MaterialSubmesh(cell.X, 0, cell.Z, DeckSubmesh), Vector3.up);
            }
            var (openLeft, openRight) = OpeningSpan(shape, a, b);
            // The top wale sits 0.16 below the deck, 0.2 wide, in FrameWood (0). The second runs
            // along ring 2, 0.08 wide, in FrameIron (1). Either is gapped within 0.2 of an
            // opening.
            foreach (var (lap, drop, width, submesh) in new[] { (0, 0.16f, 0.2f, 0), (2, 0f, 0.08f, 1) })
                for (int strip = 0; strip < steps; strip++)
                {
                    float st0 = (float)strip / steps, st1 = (strip + 1f) / steps;
                    var from = shape.FineRing(a, b, st0, lap) + Vector3.down * drop + outward * 0.07f;
                    var to = shape.FineRing(a, b, st1, lap) + Vector3.down * drop + outward * 0.07f;
                    if (!openings.Exists(o => (from.y + to.y) * 0.5f > o.low - 0.2f && (from.y + to.y) * 0.5f < o.high + 0.2f))
                    {
                        BeamBetween(frame, from, to, width, submesh);
                        continue;
                    }

                    // The wale is gapped around the opening
                    var foot = Vector3.Lerp(from, to, openLeft - 0.03f);
                    var head = Vector3.Lerp(from, to, openRight + 0.03f);
                    BeamBetween(frame, from, foot, width, submesh);
                    BeamBetween(frame, head, to, width, submesh);
                }
        }

        // A fine hull's keel, following the keel line under whatever is the lowest level above it, a
        // stem curving up to the bow, a bowsprit with its fittings, and a flagstaff at the stern
        private static void FineStem(Shape shape, LowPolyMesh frame)
        {
            // Scans every cell in rows gz - 1 and gz, at any x, for the lowest level over this
            // grid row.
            int Lowest(int gz)
            {
                int y = 0;
                foreach (FrameCell cell in shape.Blueprint.Cells)
                    if (cell.Z >= gz - 1 && cell.Z <= gz)
                        y = Mathf.Min(y, cell.Y);
                return y;
            }

            // Origin.x over CellSize is the centreline's grid x, so the keel runs at x 0.
            float x = shape.Origin.x / ShipBlueprint.CellSize;
            int minR = Mathf.RoundToInt((shape.MinZ + shape.Origin.z) / ShipBlueprint.CellSize);
            int maxR = Mathf.RoundToInt((shape.MaxZ + shape.Origin.z) / ShipBlueprint.CellSize);
            var out_ = Vector3.down * 0.08f;
            for (int gz = minR; gz < maxR; gz++)
                BeamBetween(frame, shape.FineKeel(x, gz, Lowest(gz)) + out_,
                    shape.FineKeel(x, gz + 1, Lowest(gz + 1)) + out_, 0.26f, FrameIron);

            var stem = shape.TopAt(x, maxR);
            var low = shape.FineKeel(x, maxR, 0) + out_;
            Vector3 at = low;

            // The stem up to the deck in four segments, bowing forward
            for (int seg = 1; seg <= 4; seg++)
            {
                float u = seg / 4f;
                // The forward bow is sin(u * pi) * 0.35: nothing at either end and 0.35 at the
                // middle point.
                var next = Vector3.Lerp(low, stem, u)
                    + Vector3.forward * (Mathf.Sin(u * Mathf.PI) * 0.35f);
                BeamBetween(frame, at, next, 0.22f, FrameIron);
                at = next;
            }

            // A bowsprit over the bow, with an iron post under it and a fitting at its tip
            var up = Vector3.up * (shape.Blueprint.Sheer + 0.5f);
            // The bowsprit's heel is 1.6 aft of the stem and its tip 2.8 forward and 0.55 above
            // it, both lifted by Sheer + 0.5.
            var mast = stem + up + new Vector3(0, 0.55f, 2.8f);
            BeamBetween(frame, stem + up + Vector3.back * 1.6f + Vector3.down * 0.05f, mast, 0.16f, FrameWood);
            PartMeshes.Prism(frame, stem, stem + up, 0.1f, 0.13f, 8, FrameIron);
            PartMeshes.Prism(frame, mast + new Vector3(0, -0.06f, -0.18f), mast + new Vector3(0, 0.06f, 0.18f), 0.1f, 0.16f, 6, FrameIron);

            // A flagstaff raked back over the stern
            var poop = shape.TopAt(x, minR);
            BeamBetween(frame, poop + Vector3.forward * Beam, poop + new Vector3(0, 2.6f, -0.2f), 0.07f, FrameIron);
        }

        // Deterministic 0-1 value, the same for each (a, b, c) - used to vary a face's plating without
        // it changing between builds
        private static float Hash(int a, int b, int c)
        {
            // Integer products wrap on overflow (C# arithmetic is unchecked by default) and `>>`
            // on an int keeps the sign, so any inputs hash. The low 24 bits divided by 2^24 - 1
            // give a value from 0 to 1 inclusive.
            int h = a * 374761393 + b * 668265263 + c * 1442695041;
            int mix = (h ^ (h >> 13)) * 1274126177;
            return ((mix ^ (mix >> 16)) & 0xFFFFFF) / 16777215f;
        }

        // A six-sided beam along any 3D segment
        private static void BeamBetween(LowPolyMesh mesh, Vector3 a, Vector3 b, float width, int submesh)
        {
            const int beamFaces = 6;
            var axis = b - a;
            // A segment shorter than 1e-3 draws nothing.
            if (axis.sqrMagnitude < 1e-6f) return;
            var dir = axis.normalized;
            // A near-vertical axis takes `right` as its helper, because a cross product with a
            // nearly parallel `up` would collapse.
            var helper = Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up;
            var u = Vector3.Cross(dir, helper).normalized;
            var v = Vector3.Cross(dir, u);
            float halfWidth = width * 0.5f;
            var near = new Vector3[beamFaces];
            var far = new Vector3[beamFaces];
            for (int i = 0; i < beamFaces; i++)
            {
                // The half-step offset puts vertices at 30, 90, ... degrees, so a flat face, not a
                // vertex, points along u.
                float angle = (i + 0.5f) * Mathf.PI * 2f / beamFaces;
                var offset = (u * Mathf.Cos(angle) + v * Mathf.Sin(angle)) * halfWidth;
                near[i] = a + offset;
                far[i] = b + offset;
            }

            for (int i = 0; i < beamFaces; i++)
            {
                int j = (i + 1) % beamFaces;
                var outward = (near[i] + near[j]) * 0.5f - a;
                mesh.Quad(near[i], near[j], far[j], far[i], submesh, outward);
            }
            for (int i = 1; i + 1 < beamFaces; i++) // fan out the two end caps
            {
                mesh.Triangle(near[0], near[i], near[i + 1], submesh, -dir);
                mesh.Triangle(far[0], far[i], far[i + 1], submesh, dir);
            }
        }

        // A rounded knob where a frame's beams meet at a bend
        private static void Knuckle(LowPolyMesh mesh, Vector3 at, float size) =>
            mesh.Blob(at, Vector3.one * (size * 0.75f), new System.Random(0), 0f, HullSubmesh, -1);

        // Plank seams on a deck: a seam between every course and a butt joint across each, staggered
        // from course to course and from cell to cell; a wide floor has half as many courses
        private static void DeckPlanks(LowPolyMesh detail, Vector3 t0, Vector3 t1, Vector3 t2, Vector3 t3,
            int cellX, int cellZ, bool wide = false)
        {
            // Seams stand 0.004 above the deck rather than in its plane.
            const float proud = 0.004f;
            // Ten courses, or five on a wide room floor.
            int courses = Mathf.Max(1, Mathf.RoundToInt(10f / (wide ? 2f : 1f)));

            Vector3 At(float u, float v) =>
                Vector3.Lerp(Vector3.Lerp(t0, t1, u), Vector3.Lerp(t3, t2, u), v) + Vector3.up * proud;

            for (int i = 0; i < courses; i++)
            {
                float u0 = (float)i / courses;
                if (i > 0) Strip(detail, At(u0, 0f), At(u0, 1f), 0.014f, Vector3.up, DetailDark);
                // The joint falls within 0.1 to 0.9 of the course, shifted per course and per
                // cell. Course 1 of cell (0, 0) joints at 0.396.
                float joint = Mathf.Repeat(i * 0.37f + cellZ * 0.5f + cellX * 0.21f, 1f) * 0.8f + 0.1f;
                float u1 = (i + 1f) / courses;
                Strip(detail, At(u0, joint), At(u1, joint), 0.014f, Vector3.up, DetailDark);
            }
        }

        // Bands across a wooden strake: a wide accent band near the top of the top strake, and two thin
        // dark seams on every strake
        private static void Boards(LowPolyMesh detail, Vector3 topA, Vector3 topB, Vector3 lowB, Vector3 lowA,
            Vector3 outward, bool band)
        {
            var normal = Vector3.Cross(topB - topA, lowA - topA).normalized;
            // The normal comes from the corners' winding and is flipped to agree with `outward`,
            // whichever way the corners run.
            if (Vector3.Dot(normal, outward) < 0f) normal = -normal;

            Vector3 At(float along, float down, float proud) =>
                Vector3.Lerp(Vector3.Lerp(topA, topB, along), Vector3.Lerp(lowA, lowB, along), down) + normal * proud;

            // The top strake gets an accent band from 0.18 to 0.42 down, with seams at 0.62 and
            // 0.82. Other strakes have seams at the thirds. Each seam is 0.035 deep.
            if (band)
                Band(detail, At(0f, 0.18f, 0.02f), At(1f, 0.18f, 0.02f),
                    At(1f, 0.42f, 0.02f), At(0f, 0.42f, 0.02f), normal, DetailAccent);
            foreach (float level in band ? new[] { 0.62f, 0.82f } : new[] { 0.33f, 0.66f })
                Band(detail, At(0f, level, 0.01f), At(1f, level, 0.01f), At(1f, level + 0.035f, 0.01f),
                    At(0f, level + 0.035f, 0.01f), normal, DetailDark);
        }

        // Two rows of rivets along a metal strake, near its top and its bottom
        private static void Rivets(LowPolyMesh detail, Vector3 topA, Vector3 topB, Vector3 lowB, Vector3 lowA,
            Vector3 outward)
        {
            var normal = Vector3.Cross(topB - topA, lowA - topA).normalized;
            if (Vector3.Dot(normal, outward) < 0f) normal = -normal;
            // One rivet per 0.6 along, at least two. A strake 2 long gets three per row, at 1/6,
            // 1/2 and 5/6.
            int nails = Mathf.Max(2, Mathf.RoundToInt(Vector3.Distance(topA, topB) / 0.6f));
            foreach (float level in new[] { 0.15f, 0.85f })
                for (int n = 0; n < nails; n++)
                {
                    float along = (n + 0.5f) / nails;
                    Vector3 at = Vector3.Lerp(Vector3.Lerp(topA, topB, along),
                            Vector3.Lerp(lowA, lowB, along), level) + normal * 0.02f;
                    detail.Blob(at, Vector3.one * 0.06f, new System.Random(0), 0f, DetailDark, -1);
                }
        }

        // A band laid on a face, with its two long edges turned back into the face
        private static void Band(LowPolyMesh detail, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal,
            int submesh)
        {
            detail.Quad(a, b, c, d, submesh, normal);
            // The long edges turn 0.05 back into the face.
            var inset = normal * -0.05f;
            detail.Quad(a, b, b + inset, a + inset, submesh, (a - d).normalized);
            detail.Quad(d, c, c + inset, d + inset, submesh, (d - a).normalized);
        }

        // A thin strip along an edge, lying flat against the face `up` points out of
        private static void Strip(LowPolyMesh detail, Vector3 a, Vector3 b, float half, Vector3 up, int submesh)
        {
            // The strip is 2 * half wide, so 0.015 gives 0.03.
            var across = Vector3.Cross(up, b - a).normalized * half;
            detail.Quad(a - across, a + across, b + across, b - across, submesh, up);
        }

        public sealed class Result
        {
            public Mesh Mesh;
            public Mesh Detail;
            public Mesh Frame;
            public Mesh Blockers;
            public Mesh Glass;
            public string[] Materials = new string[0];
            /// <summary>
            /// Doors hold foot, direction across, wall normal, width and height. Edges hold start,
            /// end, cell and side.
            /// </summary>
            public readonly List<(Vector3, Vector3, Vector3, float, float)> Doors = new List<(Vector3, Vector3, Vector3, float, float)>();
            public readonly List<Vector3> Lanterns = new List<Vector3>();
            public readonly List<(Vector3, Vector3, FrameCell, HullSide)> Edges = new List<(Vector3, Vector3, FrameCell, HullSide)>();
            /// <summary>
            /// Main-deck cells by (x, z), each the mean of its four deck corners.
            /// </summary>
            public readonly Dictionary<(int, int), Vector3> CellCentres = new Dictionary<(int, int), Vector3>();
        }

        // The hull's lines, worked out once from the blueprint: where the deck, the keel and the rings
        // between them lie at every grid corner of the main deck's outline
        private sealed class Shape
        {
            public readonly ShipBlueprint Blueprint;
            public readonly Vector3 Origin;
            public readonly float Depth;
            public readonly float Holds;
            public readonly float KeelDepth;
            public readonly float HalfWidth;
            public readonly float MinZ;
            public readonly float MaxZ;
            private readonly float _spineStern;
            private readonly float _spineBow;

            // How far the bow and stern are drawn in
            private float Shaping => KeelDepth + Holds * HoldShaping;

            // The submesh for a cell's plain, warm or pale plating in the cell's own material
            public int MaterialSubmesh(int x, int y, int z, int own)
            {
                // Wood cells are never put in _materials, so they keep the fixed submesh passed
                // in.
                if (!_materials.TryGetValue((x, y, z), out var material)) return own;
                int kind = own == PaleSubmesh ? 2 : own == WarmSubmesh ? 1 : 0;
                // Material submeshes follow the eleven fixed ones, three per material in
                // Materials' order. The second listed material's warm plating is 11 + 1 * 3 + 1 =
                // 15. Any `own` other than warm or pale maps to the plain one, DeckSubmesh
                // included.
                return HullSubmeshes + Materials.IndexOf(material) * 3 + kind;
            }

            public bool Plated(int x, int y, int z) =>
                _materials.TryGetValue((x, y, z), out var material) && HullMaterials.IsMetal(material);

            private readonly HashSet<(int, int)> _cells = new HashSet<(int, int)>();
            private readonly HashSet<(int, int)> _bowCorners = new HashSet<(int, int)>();
            private readonly HashSet<(int, int)> _sternCorners = new HashSet<(int, int)>();
            public readonly List<string> Materials = new List<string>();
            private readonly Dictionary<(int, int, int), string> _materials = new Dictionary<(int, int, int), string>();

            public Shape(ShipBlueprint blueprint)
            {
                Blueprint = blueprint;
                foreach (var id in HullMaterials.All)
                {
                    // Materials lists every non-wood material in use, in HullMaterials.All's
                    // order. Build sizes the hull mesh by its count, so every index
                    // MaterialSubmesh returns has a submesh.
                    if (id != "wood" && blueprint.Cells.Exists(c => HullMaterials.Of(c) == id))
                        Materials.Add(id);
                }
                foreach (var cell in blueprint.Cells)
                {
                    if (HullMaterials.Of(cell) != "wood")
                        _materials[(cell.X, cell.Y, cell.Z)] = HullMaterials.Of(cell);
                }

                const float size = ShipBlueprint.CellSize;
                Origin = GridOrigin(blueprint);
                Holds = ShipBlueprint.LevelHeight * blueprint.HoldLevels;
                KeelDepth = blueprint.Depth;
                Depth = Holds + KeelDepth;
                foreach (var cell in blueprint.Cells)
                {
                    if (cell.Y == 0)
                        _cells.Add((cell.X, cell.Z));
                }

                MinZ = float.MaxValue;
                MaxZ = float.MinValue;
                foreach (var (x, z) in _cells)
                {
                    if (!_cells.Contains((x, z + 1)))
                    {
                        _bowCorners.Add((x, z + 1));
                        _bowCorners.Add((x + 1, z + 1));
                    }
                    if (!_cells.Contains((x, z - 1)))
                    {
                        _sternCorners.Add((x, z));
                        _sternCorners.Add((x + 1, z));
                    }
                    MinZ = Mathf.Min(MinZ, z * size - Origin.z);
                    MaxZ = Mathf.Max(MaxZ, (z + 1) * size - Origin.z);
                    // HalfWidth starts at 0 and takes the farthest main-deck cell edge from the
                    // centre.
                    HalfWidth = Mathf.Max(HalfWidth, Mathf.Abs(x * size - Origin.x), Mathf.Abs((x + 1) * size - Origin.x));
                }
                // The spine stops half a cell short of each end.
                _spineStern = MinZ + size * 0.5f;
                _spineBow = MaxZ - size * 0.5f;
            }

            public bool Has(int x, int z) => _cells.Contains((x, z));

            public bool Fine => Blueprint.Fine;

            // A fine hull's deck point at any grid position
            public Vector3 TopAt(float gx, float gz) =>
                FineWarp(new Vector3(gx * ShipBlueprint.CellSize, 0f, gz * ShipBlueprint.CellSize) - Origin, MinZ, MaxZ);

            // A fine hull's keel point: narrow, rising toward both ends, and always below the lowest
            // level built over it
            public Vector3 FineKeel(float gx, int gz, int lowest)
            {
                var p = TopAt(gx, gz);
                float along = (gz * ShipBlueprint.CellSize - Origin.z - MinZ) / Mathf.Max(0.01f, MaxZ - MinZ);
                // `across` uses the deck x before narrowing, so the bilge rise follows the deck's
                // width.
                float across = HalfWidth > 0.01f ? Mathf.Clamp01(Mathf.Abs(p.x) / HalfWidth) : 0f;
                float length = MaxZ - MinZ;
                // The keel is never wider than 0.45 of the deck, however small KeelInset is.
                p.x *= 1f - Mathf.Max(Blueprint.KeelInset, 0.55f);
                p.y = -Holds - KeelDepth * (1f - BilgeRise * across * across);
                // 0.3 under the lowest level's floor, or -0.7 with only the main deck over it.
                float ceiling = lowest < 0 ? ShipBlueprint.FloorY(lowest) - 0.3f : -0.7f;
                float bow = Mathf.Clamp01((along - 0.55f) / 0.45f);
                float stern = Mathf.Clamp01((0.3f - along) / 0.3f);
                float rise = Mathf.Max(bow * bow, stern * stern * 0.9f);
                // Toward the ends the keel lifts toward -0.45: from 0.55 of the length to the bow,
                // and below 0.3 toward the stern at 0.9 strength. Min keeps it under the ceiling
                // either way.
                p.y = Mathf.Min(Mathf.Lerp(p.y, -0.45f, rise), ceiling);
                // The keel's ends tuck in: 0.2 of the length back at the bow and 0.11 forward at
                // the stern.
                p.z += -0.2f * length * bow * bow + 0.11f * length * stern * stern;
                return p;
            }

            // A point on one of a fine hull's rings, a fraction `t` of the way between two grid corners
            public Vector3 FineRing((int, int) a, (int, int) b, float t, int ring)
            {
                var top = TopAt(Mathf.Lerp(a.Item1, b.Item1, t), Mathf.Lerp(a.Item2, b.Item2, t));
                var keel = Vector3.Lerp(Keel(a.Item1, a.Item2), Keel(b.Item1, b.Item2), t);
                switch (ring)
                {
                    case 0:
                        return top;
                    case 1:
                        // TopAt gives y 0, so keel.y * 0.36 is 0.36 of the way down. Ring 2 is at
                        // 0.76, drawn in to 0.85 of the width.
                        return new Vector3(top.x * 0.98f, keel.y * 0.36f, Mathf.Lerp(top.z, keel.z, 0.36f));
                    case 2:
                        return new Vector3(top.x * 0.85f, keel.y * 0.76f, Mathf.Lerp(top.z, keel.z, 0.76f));
                    default:
                        return keel;
                }
            }

            // A fine hull is painted above and coppered below
            public int FineSkin(float high, float low) =>
                (high + low) * 0.5f < -Depth * 0.56f ? CopperSubmesh : PaintSubmesh;

            /// <summary>
            /// A corner is inside only when all four cells around it are main-deck cells.
            /// </summary>
            public bool OnOutline(int gx, int gz) =>
                !Has(gx - 1, gz - 1) || !Has(gx, gz - 1) || !Has(gx - 1, gz) || !Has(gx, gz);

            // The deck point at a grid corner, tapered in at the bow and stern
            public Vector3 Top(int gx, int gz)
            {
                if (Fine) return TopAt(gx, gz);
                var p = new Vector3(gx * ShipBlueprint.CellSize, 0f, gz * ShipBlueprint.CellSize) - Origin;
                // A corner that is both bow and stern, as on a ship one cell long, takes the bow
                // taper.
                if (_bowCorners.Contains((gx, gz)))
                    p.x = Mathf.Lerp(p.x, 0f, Blueprint.BowTaper);
                else if (_sternCorners.Contains((gx, gz)))
                    p.x = Mathf.Lerp(p.x, 0f, Blueprint.SternTaper);
                return p;
            }

            // The keel point under a grid corner
            public Vector3 Keel(int gx, int gz)
            {
                if (Fine)
                {
                    int lowest = 0;
                    foreach (var cell in Blueprint.Cells)
                    {
                        if (cell.X >= gx - 1 && cell.X <= gx && cell.Z >= gz - 1 && cell.Z <= gz)
                            lowest = Mathf.Min(lowest, cell.Y);
                    }
                    return FineKeel(gx, gz, lowest);
                }
                var p = Top(gx, gz);
                float across = HalfWidth > 0.01f ? Mathf.Clamp01(Mathf.Abs(p.x) / HalfWidth) : 0f;
                p.x *= 1f - Blueprint.KeelInset;
                // `across` comes from the deck x before the keel inset.
                p.y = -Holds - KeelDepth * (1f - BilgeRise * across * across);
                // The rocker lifts the keel toward the ends, never above the lowest level built over it
                p.y = Mathf.Max(p.y, Mathf.Min(p.y + Blueprint.Rocker * EndShare(p.z, MinZ, MaxZ), HighestKeel(gx, gz)));
                // Bow corners move aft by 0.6 of Shaping and stern corners forward by 0.3, drawing
                // the keel's ends in.
                if (_bowCorners.Contains((gx, gz)))
                    p.z -= Shaping * 0.6f;
                else if (_sternCorners.Contains((gx, gz)))
                    p.z += Shaping * 0.3f;
                return p;
            }

            // The highest the keel may rise under a grid corner: below the lowest level built over it
            private float HighestKeel(int gx, int gz)
            {
                int lowest = 0;
                foreach (var cell in Blueprint.Cells)
                {
                    if (cell.X >= gx - 1 && cell.X <= gx && cell.Z >= gz - 1 && cell.Z <= gz)
                        lowest = Mathf.Min(lowest, cell.Y);
                }
                // -0.8 where no level lies below the main deck, otherwise 0.3 under the lowest
                // floor. FineKeel uses -0.7 in the first case.
                if (lowest >= 0) return -0.8f;
                return ShipBlueprint.FloorY(lowest) - 0.3f;
            }

            // Outward from the hull's spine, a line down the middle short of either end
            public Vector3 Outward(int gx, int gz)
            {
                var top = Top(gx, gz);
                // The spine runs along the centreline from half a cell in from the stern to half a
                // cell in from the bow. The direction is taken from the nearest spine point, so
                // middle corners point sideways and end corners fan out. A point on the spine
                // itself goes forward or back by the sign of z.
                var flat = new Vector3(top.x, 0f, top.z - Mathf.Clamp(top.z, _spineStern, _spineBow));
                if (flat.sqrMagnitude > 1e-4f) return flat.normalized;
                return top.z >= 0f ? Vector3.forward : Vector3.back;
            }

            // The four rings down the hull at a grid corner: deck, two bulging between, and keel
            public Vector3 Ring(int gx, int gz, int ring)
            {
                if (Fine) return FineRing((gx, gz), (gx, gz), 0f, ring);
                var top = Top(gx, gz);
                var keel = Keel(gx, gz);
                float bulge = BellyBulge * Shaping;
                switch (ring)
                {
                    case 0:
                        return top;
                    case 1:
                        // Ring 1 is 0.35 of the way down with the full bulge, and ring 2 is 0.75
                        // with 0.55 of it. The bulge is 0.42 of Shaping.
                        return Vector3.Lerp(top, keel, 0.35f) + Outward(gx, gz) * bulge;
                    case 2:
                        return Vector3.Lerp(top, keel, 0.75f) + Outward(gx, gz) * (bulge * 0.55f);
                    default:
                        return keel;
                }
            }

            // The hull's skin at a height, between the rings above and below it
            public Vector3 HullAt(int gx, int gz, float y)
            {
                var prev = Ring(gx, gz, 0);
                for (int ring = 1; ring <= 3; ring++)
                {
                    var next = Ring(gx, gz, ring);
                    // Rings are walked top to bottom. A height below the keel returns the keel,
                    // and two rings at the same height give the upper one.
                    if (y >= next.y)
                        return Vector3.Lerp(prev, next, prev.y - next.y > 1e-4f ? (prev.y - y) / (prev.y - next.y) : 0f);
                    prev = next;
                }
                return prev;
            }

            // A grid corner at a height: on the deck's footprint above the deck and inside the hull,
            // just inside the skin below the deck on the outline
            public Vector3 CornerAt(int gx, int gz, float y)
            {
                // Above -0.001, or off the outline, the point stands on the deck footprint. An
                // outline corner below the deck follows the skin, 0.15 in from it.
                if (y > -0.001f || !OnOutline(gx, gz))
                {
                    var top = Top(gx, gz);
                    top.y = y;
                    return top;
                }
                var hull = HullAt(gx, gz, y);
                var inset = -Outward(gx, gz) * LiningInset;
                return new Vector3(hull.x + inset.x, y, hull.z + inset.z);
            }
        }
    }
}
