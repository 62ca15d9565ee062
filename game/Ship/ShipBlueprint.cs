using System;
using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>A whole ship, as data: a grid of frame cells (each 4 m, with up to two deck levels, the lower one hanging below the hull as a hold), a hull shape, the fixed parts placed on it, and what stands on the sides of its cells (faces). ShipGeometry turns this into meshes and colliders. Blueprint versions (1: one deck, rail openings): files written in an older version upgrade as they load (ShipBlueprint.FromJson).</summary>
    [System.Serializable]
    public sealed class ShipBlueprint
    {
        public const int CurrentVersion = 2;
        public const float CellSize = 4f;
        /// <summary>
        /// Limits only main-deck (level 0) cells; MaxTotalCells counts every level.
        /// </summary>
        public const int MaxCells = 24;
        public const int MaxTotalCells = 60;
        /// <summary>
        /// Cell X and Z must each lie within −16..16.
        /// </summary>
        public const int MaxCoordinate = 16;
        /// <summary>How many metres from one deck to the next.</summary>
        public const float LevelHeight = 3f;
        public const float FloorThickness = 0.2f;
        /// <summary>From the floor to the roof of a cell with open sky (4.0 minus the floor, 3.8 above the level).</summary>
        public const float RoofedHeight = 3.8f;
        /// <summary>The eaves under a hip roof: the same 0.2 beam above a 2.8 m wall below.</summary>
        public const float EavesHeight = 3f;
        public const int MinLevel = -2;
        public const int MaxLevel = 2;

        public int Version = CurrentVersion;
        public string Name = "Unnamed ship";

        [Header("Hull shape")]
        /// <summary>How deep the hull is below the lowest floor (the main deck, or the lowest hold).</summary>
        [Tooltip("Hull depth below the lowest floor (the main deck, or the lowest hold), metres.")]
        public float Depth = 1.8f;

        /// <summary>How much narrower the bow is at the front (0 square to 0.9 a needle).</summary>
        [Tooltip("How much the bow narrows towards the centreline, 0 (square) to 0.9 (sharp).")]
        public float BowTaper = 0.6f;

        [Tooltip("How much the stern narrows, 0 to 0.9.")]
        public float SternTaper = 0.15f;

        /// <summary>How much narrower the bottom is than the deck (0 a box keel to 0.6 a deep V).</summary>
        [Tooltip("How much narrower the bottom is than the deck, 0 to 0.6.")]
        public float KeelInset = 0.3f;

        [Tooltip("How far the main deck's bulwarks and rails climb towards the bow, metres (0 to 2; the stern climbs 65% of it).")]
        public float Sheer;
        [Tooltip("How far the keel rises towards the bow and stern, metres (0 to 3); it stays under any hold's floor.")]
        public float Rocker;
        [Tooltip("The hull's lines: 0 the round tub with its visible frame (design/ship-look.md), 1 a yacht's fine, painted lines (design/fine-yachts.md).")]
        public int Lines;

        public bool Fine => Lines == 1;
        public const float MaxRidge = 2.2f;
        public const float Walkway = 1.4f;

        public List<FrameCell> Cells = new List<FrameCell>();
        public List<PartPlacement> Parts = new List<PartPlacement>();

        /// <summary>What stands on the sides of cells: walls, windows, doors, gunports, or an opening in the rail. Sides that aren't listed have the default face (rail, open, wall).</summary>
        [Tooltip("What stands on the sides of cells, where it isn't the default.")]
        public List<CellFace> Faces = new List<CellFace>();

        /// <summary>Version 1 only: gaps in the main deck's railing (now faces).</summary>
        [Tooltip("Version 1 only: gaps in the main deck's railing (now faces).")]
        public List<RailOpening> Openings = new List<RailOpening>();

        public string ToJson(bool pretty = false) => JsonUtility.ToJson(this, pretty);

        public static ShipBlueprint FromJson(string json)
        {
            var blueprint = JsonUtility.FromJson<ShipBlueprint>(json);
            // Every load runs Upgrade, so even current-version files get null lists replaced. A
            // null parse result is passed straight back.
            blueprint?.Upgrade();
            return blueprint;
        }

        /// <summary>Old blueprints keep working: version 1 openings become faces, missing lists are empty.</summary>
        public void Upgrade()
        {
            Faces ??= new List<CellFace>();
            Openings ??= new List<RailOpening>();
            // Version 1 had a single deck, so each opening becomes an Open face on level 0.
            foreach (var opening in Openings)
                SetFace(opening.X, 0, opening.Z, opening.Side, FaceKind.Open);
            // Cleared so that running Upgrade again adds nothing.
            Openings.Clear();
            // A version newer than CurrentVersion is left as it is, and Validate reports it.
            if (Version < CurrentVersion) Version = CurrentVersion;
        }

        public bool HasCell(int x, int y, int z)
        {
            foreach (var cell in Cells)
                if (cell.X == x && cell.Y == y && cell.Z == z) return true;
            return false;
        }

        /// <summary>
        /// Returns −1 when there is no such cell; with duplicate cells, the first one wins.
        /// </summary>
        public int CellIndex(int x, int y, int z) =>
            Cells.FindIndex(c => c.X == x && c.Y == y && c.Z == z);

        /// <summary>Height of a level's floor relative to the main deck: 0 the main deck, 3 the cabins', -3 the first hold's.</summary>
        public static float FloorY(int level) => level * LevelHeight;

        /// <summary>How many levels hang below the main deck: 0 with no holds, up to 2.</summary>
        public int HoldLevels
        {
            get
            {
                // Starts at 0, so a ship with no holds gives 0 whatever its upper levels. Cells at
                // −2 give 2, so with Depth 1.8, HullDepth is 1.8 + 6 = 7.8.
                int lowest = 0;
                foreach (var c in Cells) lowest = Mathf.Min(lowest, c.Y);
                return -lowest;
            }
        }

        /// <summary>The hull's total depth: the blueprint's depth plus a level per hold.</summary>
        public float HullDepth => Depth + LevelHeight * HoldLevels;

        public bool IsRoofed(int x, int y, int z)
        {
            int i = CellIndex(x, y, z);
            return i >= 0 && Cells[i].Roof;
        }

        /// <summary>A roofed cell with pitched faces (a hip roof); cells marked flat keep flat roofs.</summary>
        public bool IsPitched(int x, int y, int z)
        {
            int i = CellIndex(x, y, z);
            return i >= 0 && Cells[i].Roof && !Cells[i].Flat;
        }

        /// <summary>True when a cell's eaves step in on a side: either the cell across that way is taller than this one, or the side is inboard of the deck's outside edge (the laddered cap steps up a level to its crown, and on a fine hull it tapers). Steps face inboard on every side: cabin top to deck wall, interior steps between levels, roofs over walkway decks, and a fine hull's laddered caps.</summary>
        public bool IsInset(int x, int y, int z, HullSide side)
        {
            var (dx, dz) = side.Step();
            if (Fine)
                return y > 0 ? !HasCell(x + dx, y, z + dz) && IsInset(x, 0, z, side)
                    : y == 0 && IsEnclosed(x, 0, z) && !HasCell(x + dx, 0, z + dz) && IsEnclosed(x - dx, 0, z - dz);
            return y == 0 && IsRoofed(x, 0, z) && !HasCell(x + dx, 0, z + dz) && IsRoofed(x - dx, 0, z - dz);
        }

        /// <summary>
        /// Examples: a pitched cell on level 1 tops out at 3 + 3 = 6, a flat-roofed one at 6.8, an
        /// unroofed one at 6.
        /// </summary>
        public float CeilingOf(int x, int y, int z) =>
            FloorY(y) + (IsPitched(x, y, z) ? EavesHeight : IsRoofed(x, y, z) ? RoofedHeight : LevelHeight);

        /// <summary>A cell with something over it: a hold, a cell with another level above it, or a roofed cell.</summary>
        public bool IsEnclosed(int x, int y, int z) =>
            HasCell(x, y, z) && (y < 0 || HasCell(x, y + 1, z) || IsRoofed(x, y, z));

        /// <summary>What a side of a cell is classed as, by what's around it: between two enclosed cells (or two holds), a join of two open decks, or an enclosed cell against an open one; with a cell on one side only, a hold's side is the hull, or a bulkhead where the main deck runs on above the empty side, and on a deck it is a cabin's outside or the rail.</summary>
        public FaceSpot SpotOf(int x, int y, int z, HullSide side)
        {
            var (dx, dz) = side.Step();
            bool here = HasCell(x, y, z), there = HasCell(x + dx, y, z + dz);
            if (!here && !there) return FaceSpot.None;
            int bx, bz, ox, oz;
            if (here && there)
            {
                if (y < 0) return FaceSpot.Between;                             // a hold's shared side
                bool mineEn = IsEnclosed(x, y, z), theirEn = IsEnclosed(x + dx, y, z + dz);
                return mineEn && theirEn ? FaceSpot.Between
                    : !mineEn && !theirEn ? FaceSpot.DeckJoin : FaceSpot.CabinToDeck;
            }
            // (bx, bz) is the cell that exists and (ox, oz) the empty one beyond.
            if (!here) { (bx, bz) = (x + dx, z + dz); (ox, oz) = (x, z); }
            else { (bx, bz) = (x, z); (ox, oz) = (x + dx, z + dz); }
            // A hold at any depth checks the main deck (level 0) above the empty side, not the
            // level directly above it.
            if (y < 0) return HasCell(ox, 0, oz) ? FaceSpot.Bulkhead : FaceSpot.Hull;   // a hold's outside is the hull, unless the main deck runs on above it
            return IsEnclosed(bx, y, bz) ? FaceSpot.CabinOutside : FaceSpot.Rail;
        }

        /// <summary>The standing face of a side with nothing set on it: a rail on a deck's edge, a wall on a cabin's outside or a bulkhead, open elsewhere.</summary>
        public static FaceKind DefaultKind(FaceSpot spot) =>
            spot == FaceSpot.Rail ? FaceKind.Rail : spot is FaceSpot.CabinOutside or FaceSpot.CabinToDeck or FaceSpot.Bulkhead ? FaceKind.Wall : FaceKind.Open;

        /// <summary>What can stand on a side of each kind.</summary>
        public static FaceKind[] AllowedKinds(FaceSpot spot) => spot switch
        {
            FaceSpot.Rail => new[] { FaceKind.Rail, FaceKind.Open },
            FaceSpot.CabinOutside or FaceSpot.CabinToDeck => new[] { FaceKind.Wall, FaceKind.Window, FaceKind.Door, FaceKind.Open },
            FaceSpot.Between => new[] { FaceKind.Open, FaceKind.Wall, FaceKind.Window, FaceKind.Door },
            FaceSpot.Bulkhead => new[] { FaceKind.Wall },
            FaceSpot.Hull => new[] { FaceKind.Open, FaceKind.Window, FaceKind.Gunport },
            _ => new[] { FaceKind.Open },
        };

        /// <summary>A side seen from outside the cell across it: the same border by either way it's named.</summary>
        public static (int x, int z, HullSide side) Canonical(int x, int z, HullSide side) =>
            side switch
            {
                HullSide.Starboard => (x + 1, z, HullSide.Port),
                HullSide.Bow => (x, z + 1, HullSide.Stern),
                _ => (x, z, side),
            };

        public FaceKind FaceAt(int x, int y, int z, HullSide side)
        {
            var spot = SpotOf(x, y, z, side);
            var (cx, cz, cs) = Canonical(x, z, side);
            foreach (var face in Faces)
                if (face.X == cx && face.Y == y && face.Z == cz && face.Side == cs)
                    return Array.IndexOf(AllowedKinds(spot), face.Kind) >= 0 ? face.Kind : DefaultKind(spot);
            return DefaultKind(spot);
        }

        /// <summary>Sets what stands on a side; setting it to the default removes the entry.</summary>
        public void SetFace(int x, int y, int z, HullSide side, FaceKind kind)
        {
            var (cx, cz, cs) = Canonical(x, z, side);
            // Clears every entry for this border, so Faces holds at most one per side.
            Faces.RemoveAll(f => f.X == cx && f.Y == y && f.Z == cz && f.Side == cs);
            // Only FaceKind.Default removes the entry outright. A kind equal to DefaultKind(spot)
            // is still stored until TidyFaces runs.
            if (kind == FaceKind.Default) return;
            Faces.Add(new CellFace { X = cx, Y = y, Z = cz, Side = cs, Kind = kind });
        }

        /// <summary>Drops entries the grid makes pointless: on a side with no cell, the default, or not allowed there.</summary>
        public void TidyFaces()
        {
            Faces.RemoveAll(f =>
            {
                var spot = SpotOf(f.X, f.Y, f.Z, f.Side);
                return spot == FaceSpot.None || f.Kind == DefaultKind(spot) || Array.IndexOf(AllowedKinds(spot), f.Kind) < 0;
            });
        }

        /// <summary>The connected cells of the same level linked through openings ("between" sides with open faces), nearest first: a room is the quarterdeck, the forecastle, a cabin, a hold.</summary>
        public List<FrameCell> RoomOf(int x, int y, int z)
        {
            var found = new List<FrameCell>();
            // An open deck belongs to no room, so the list is empty.
            if (!IsEnclosed(x, y, z)) return found;
            var seenRooms = new HashSet<(int, int)> { (x, z) };
            var queue = new Queue<(int, int)>(); queue.Enqueue((x, z));
            while (queue.Count > 0)
            {
                var (cx, cz) = queue.Dequeue();
                // The index is always found: Between needs both cells to exist, and the start was
                // checked as enclosed.
                found.Add(Cells[CellIndex(cx, y, cz)]);
                foreach (HullSide side in Enum.GetValues(typeof(HullSide)))
                {
                    var (dx, dz) = side.Step();
                    var next = (cx + dx, cz + dz);
                    if (!seenRooms.Contains(next) && SpotOf(cx, y, cz, side) == FaceSpot.Between && FaceAt(cx, y, cz, side) == FaceKind.Open)
                    { seenRooms.Add(next); queue.Enqueue(next); }
                }
            }
            return found;
        }

        public List<string> Validate()
        {
            var problems = new List<string>();
            if (Version < 1 || Version > CurrentVersion) problems.Add($"Unsupported version {Version}.");
            // Later checks need at least one cell, and a main-deck cell in particular, so
            // validation stops here.
            if (Cells == null || Cells.Count == 0) { problems.Add("A ship needs at least one frame cell."); return problems; }
            int deck = Cells.FindAll(c => c.Y == 0).Count;
            if (deck == 0) { problems.Add("A ship needs at least one cell on the main deck."); return problems; }
            if (deck > MaxCells) problems.Add($"Too many cells on the main deck: {deck} (max {MaxCells}).");
            if (Cells.Count > MaxTotalCells) problems.Add($"Too many cells: {Cells.Count} (max {MaxTotalCells}).");
            if (Depth < 0.8f || Depth > 4f) problems.Add($"Depth {Depth} is outside 0.8-4 m.");
            if (BowTaper < 0f || BowTaper > 0.9f) problems.Add($"Bow taper {BowTaper} is outside 0-0.9.");
            if (SternTaper < 0f || SternTaper > 0.9f) problems.Add($"Stern taper {SternTaper} is outside 0-0.9.");
            if (KeelInset < 0f || KeelInset > 0.6f) problems.Add($"Keel inset {KeelInset} is outside 0-0.6.");
            if (Sheer < 0f || Sheer > 2f) problems.Add($"Sheer {Sheer} is outside 0-2 m.");
            if (Rocker < 0f || Rocker > 3f) problems.Add($"Rocker {Rocker} is outside 0-3 m.");
            if (Lines < 0 || Lines > 1) problems.Add($"Hull lines {Lines} is unknown.");

            var seen = new HashSet<(int, int, int)>();
            foreach (var cell in Cells)
            {
                if (cell.Y < MinLevel || cell.Y > MaxLevel) problems.Add($"Cell ({cell.X}, {cell.Y}, {cell.Z}): levels go from {MinLevel} to {MaxLevel}.");
                if (Math.Abs(cell.X) > MaxCoordinate || Math.Abs(cell.Z) > MaxCoordinate)
                    problems.Add($"Cell ({cell.X}, {cell.Y}, {cell.Z}) is outside the grid.");
                if (!seen.Add((cell.X, cell.Y, cell.Z))) problems.Add($"Cell ({cell.X}, {cell.Y}, {cell.Z}) appears twice.");
                // A −2 hold therefore needs a −1 hold above it, which in turn needs a main-deck
                // cell.
                if (cell.Y < 0 && !HasCell(cell.X, cell.Y + 1, cell.Z))
                    problems.Add($"Cell ({cell.X}, {cell.Y}, {cell.Z}): a hold has to sit under a cell.");
                if (cell.Y > 0 && !HasCell(cell.X, cell.Y - 1, cell.Z))
                    problems.Add($"Cell ({cell.X}, {cell.Y}, {cell.Z}): an upper deck has to stand on a cell.");
                if (cell.Roof && (cell.Y < 0 || HasCell(cell.X, cell.Y + 1, cell.Z)))
                    problems.Add($"Cell ({cell.X}, {cell.Y}, {cell.Z}): only a cell with open sky above can have a roof.");
                if (!string.IsNullOrEmpty(cell.Material) && !HullMaterials.IsKnown(cell.Material))
                    problems.Add($"Cell ({cell.X}, {cell.Y}, {cell.Z}): a hull can't be built from '{cell.Material}'.");
            }
            // Connectivity is tested on the main deck only; the level checks above tie holds and
            // upper decks to it.
            if (!IsConnected()) problems.Add("All frame cells must join up into one hull.");

            // Offsets may reach ±2 m from the cell centre, i.e. its edge.
            float reach = ShipBlueprint.CellSize / 2f;
            int helms = 0;
            foreach (var part in Parts ?? new List<PartPlacement>())
            {
                if (!ShipParts.IsKnown(part.Type)) problems.Add($"Unknown part type '{part.Type}'.");
                if (!HasCell(part.X, part.Y, part.Z))
                    problems.Add($"Part '{part.Type}' is on ({part.X}, {part.Y}, {part.Z}), where there's no cell.");
                else
                {
                    string problem = PartProblem(part);
                    if (problem != null) problems.Add(problem);
                }
                if (Mathf.Abs(part.OffsetX) > reach || Mathf.Abs(part.OffsetZ) > reach)
                    problems.Add($"Part '{part.Type}' is placed outside its cell.");
                if (part.Facing > 3) problems.Add($"Part '{part.Type}' has facing {part.Facing} (0-3).");
                if (part.Type == "helm") helms++;
            }
            if (helms > 1) problems.Add("A ship can have only one helm.");

            foreach (var face in Faces ?? new List<CellFace>())
            {
                var spot = SpotOf(face.X, face.Y, face.Z, face.Side);
                if (spot == FaceSpot.None) problems.Add($"A {face.Kind.ToString().ToLowerInvariant()} on ({face.X}, {face.Y}, {face.Z}) {face.Side}, where there's no cell.");
                else if (face.Kind != FaceKind.Open && Array.IndexOf(AllowedKinds(spot), face.Kind) < 0)
                    problems.Add($"A {face.Kind.ToString().ToLowerInvariant()} can't go on ({face.X}, {face.Y}, {face.Z}) {face.Side}.");
            }
            return problems;
        }

        /// <summary>Why a part can't stand where it does, or null if it can. Engines need open sky (except on a fine hull) and no hold under their pod; a helm in a room needs a window to look out of; stairs climb to a level that exists and run alongside their cell.</summary>
        public string PartProblem(PartPlacement p)
        {
            bool open = !IsEnclosed(p.X, p.Y, p.Z);
            switch (p.Type)
            {
                case "engine":
                    if (!open && !Fine) return "An engine needs open sky above it (an open deck).";
                    if (PodOverHold(p)) return "An engine's pod hangs under the deck behind it, here into a hold: set it at the hull's edge, or away from the hold.";
                    break;
                case "lift_core":
                    if (p.Y != 0) return "The lift core goes on the main deck (it hangs below the hull).";
                    break;
                case "cabin":
                    if (p.Y != 0 || !open) return "The old cabin part only goes on an open main deck.";
                    break;
                case "helm":
                    if (!open && !CanSeeOut(p)) return "A helm in a room needs a window (or an opening) ahead or to its sides.";
                    break;
                case "stairs":
                case "ladder":
                case "wide_stairs":
                {
                    if (!HasCell(p.X, p.Y + 1, p.Z)) return "Stairs need a level above them to climb to.";
                    // How far stairs may sit off centre across their cell. For a 1.2 m wide stair:
                    // 2 − 0.6 − 0.05 = 1.35, never below 0.
                    float half = Mathf.Max(0f, CellSize / 2f - ShipParts.StairWidth(p.Type) / 2f - 0.05f);
                    // Facings 0 and 2 run bow–stern, so X is across and Z lengthwise. The 0.01
                    // margins absorb float error.
                    bool along = p.Facing % 2 == 0;
                    float across = along ? p.OffsetX : p.OffsetZ, lengthwise = along ? p.OffsetZ : p.OffsetX;
                    if (Mathf.Abs(across) > half + 0.01f || Mathf.Abs(lengthwise) > 0.01f) return "Stairs run the length of their cell, along one side of it.";
                    break;
                }
            }
            return null;
        }

        /// <summary>True when any of the points an engine's pod reaches under its deck lies over a cell on the level below.</summary>
        private bool PodOverHold(PartPlacement engine)
        {
            // The opposite of the facing: the pod extends behind the engine, e.g. facing 0 (bow)
            // steps towards −z.
            var forward = (engine.Facing % 4) switch { 0 => (0, -1), 1 => (-1, 0), 2 => (0, 1), _ => (1, 0) };
            foreach (float along in new[] { 0.4f, 1.3f, ShipBlueprint.MaxRidge })
            {
                // Adding 0.5 before flooring rounds to the nearest cell. With OffsetZ −1 at 2.2 m
                // back, (−3.2)/4 = −0.8 gives −0.3, which floors to −1, the cell behind.
                int x = engine.X + Mathf.FloorToInt(0.5f + (engine.OffsetX + forward.Item1 * along) / CellSize);
                int z = engine.Z + Mathf.FloorToInt(0.5f + (engine.OffsetZ + forward.Item2 * along) / CellSize);
                // For a main-deck engine this checks level −1, the first hold.
                if (HasCell(x, engine.Y - 1, z)) return true;
            }
            return false;
        }

        private bool CanSeeOut(PartPlacement helm)
        {
            var ahead = HullSideOf(helm.Facing);
            // Ahead, right (+1) and left (+3), never behind. Byte wrap is harmless: 255 + 1 gives
            // 0, and both reduce to the same side mod 4.
            var directions = new[] { ahead, HullSideOf((byte)(helm.Facing + 1)), HullSideOf((byte)(helm.Facing + 3)) };
            foreach (var cell in RoomOf(helm.X, helm.Y, helm.Z))
                foreach (var side in directions)
                {
                    var spot = SpotOf(cell.X, cell.Y, cell.Z, side);
                    // Only sides to the outside or to an open deck count. A Between side or a
                    // hold's hull side never lets the helm see out.
                    if ((spot == FaceSpot.CabinOutside || spot == FaceSpot.CabinToDeck) && FaceAt(cell.X, cell.Y, cell.Z, side) != FaceKind.Wall)
                        return true;
                }
            return false;
        }

        public static HullSide HullSideOf(byte facing) => (facing % 4) switch
        {
            0 => HullSide.Bow, 1 => HullSide.Starboard, 2 => HullSide.Stern, _ => HullSide.Port,
        };

        /// <summary>True if a main deck cell's side has no main deck cell beyond it.</summary>
        public bool IsExposed(int x, int z, HullSide side)
        {
            var (dx, dz) = side.Step();
            // Always checks the main deck, level 0.
            return !HasCell(x + dx, 0, z + dz);
        }

        private bool IsConnected()
        {
            var cells = new HashSet<(int, int)>();
            foreach (var cell in Cells)
                if (cell.Y == 0) cells.Add((cell.X, cell.Z));
            // Guards the Find below, which would otherwise return a default cell.
            if (cells.Count == 0) return false;
            var first = Cells.Find(c => c.Y == 0);
            var visited = new HashSet<(int, int)> { (first.X, first.Z) };
            var queue = new Queue<(int, int)>(); queue.Enqueue((first.X, first.Z));
            while (queue.Count > 0)
            {
                var (x, z) = queue.Dequeue();
                foreach (var next in new[] { (x + 1, z), (x - 1, z), (x, z + 1), (x, z - 1) })
                    if (cells.Contains(next) && visited.Add(next)) queue.Enqueue(next);
            }
            return visited.Count == cells.Count;
        }
    }

    [Serializable]
    public struct FrameCell
    {
        public int X;
        /// <summary>0 the main deck, 1 its cabins' floors, -1 an upper hold, -2 a lower one (each hold hangs directly below a cell above).</summary>
        public int Y;
        public int Z;
        /// <summary>A roof over the cell (only a cell with open sky above can have one).</summary>
        public bool Roof;
        /// <summary>Keeps a roofed cell's roof flat instead of a hip roof.</summary>
        public bool Flat;
        /// <summary>The hull material for this cell, a HullMaterials name; null or empty for the default.</summary>
        public string Material;

        /// <summary>
        /// Note the argument order (x, z, y), with y last and defaulting to the main deck.
        /// </summary>
        public FrameCell(int x, int z, int y = 0) { X = x; Y = y; Z = z; Roof = false; Flat = false; Material = null; }
    }

    public static class HullSideExtensions
    {
        /// <summary>The cell step towards this side of the hull: port -x, starboard +x, bow +z, stern -z.</summary>
        public static (int x, int z) Step(this HullSide side) => side switch
        {
            HullSide.Port => (-1, 0), HullSide.Starboard => (1, 0), HullSide.Bow => (0, 1), _ => (0, -1),
        };
    }
}
