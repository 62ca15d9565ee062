using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>
    /// Making a ship on the spot, with no editor: pure edits to a
    /// <see cref="ShipBlueprint"/>, shared by the in-world shipwright (the hammer)
    /// and by tests. Grid positions are plan squares; y is the level.
    /// </summary>
    public static class BlueprintEdits
    {
        /// <summary>Cells a handmade ship's deck may carry (the slice area).</summary>
        public const int SliceMaxCells = 6;

        /// <summary>Cells a shipyard ship's deck may carry, both
        /// yards. Shared by the frame editor, the strip's count and both loads.</summary>
        public const int LargeMaxCells = 24;

        public const float OffsetStep = 0.5f;

        /// <summary>
        /// A deep copy made by a round trip through JSON, so trial edits on it never touch the
        /// original.
        /// </summary>
        public static ShipBlueprint Clone(ShipBlueprint blueprint) => ShipBlueprint.FromJson(blueprint.ToJson(false));

        /// <summary>
        /// Adds a floor: a deck square (y = 0), a new level up, or a hold down
        /// (hull section, inside it). The frame must stay one connected piece.
        /// <paramref name="maxCells"/> is the deck cells the yard gives
        /// (the yard's own count — 6 at the slice yard, more at the
        /// large one); levels go from two down to two up.
        /// </summary>
        public static bool AddCell(ShipBlueprint blueprint, int x, int y, int z, int maxCells, out string error, System.Nullable<UnityEngine.RectInt> area = null)
        {
            error = null;
            // Checks run in order and the first failure is the one reported; on success error
            // stays null.
            if (!InBuildArea(x, z, area)) return Fail("That's outside the build area.", out error);
            if (y < ShipBlueprint.MinLevel || y > ShipBlueprint.MaxLevel) return Fail($"Levels go from {ShipBlueprint.MinLevel} to {ShipBlueprint.MaxLevel}.", out error);
            if (blueprint.HasCell(x, y, z)) return Fail("There's already a cell there.", out error);
            // The total limit counts cells on every level, holds and upper decks included.
            if (blueprint.Cells.Count >= ShipBlueprint.MaxTotalCells) return Fail($"This frame is at its limit of {ShipBlueprint.MaxTotalCells} cells.", out error);
            if (y == 0)
            {
                // Only main-deck cells (y = 0) count against maxCells; holds and upper levels are
                // limited only by the total.
                if (blueprint.Cells.FindAll(c => c.Y == 0).Count >= maxCells) return Fail($"The main deck is at its limit of {maxCells} cells.", out error);
                // The first deck cell may go anywhere in the area; every later one needs a side
                // neighbour on the deck itself.
                if (blueprint.Cells.Exists(c => c.Y == 0) && !HasNeighbour(blueprint, x, z)) return Fail("New cells must join the frame on one side.", out error);
            }
            else if (y < 0)
            {
                // A hold needs a cell directly above it, so a square at y = -2 needs one at y =
                // -1, which in turn needs a deck cell.
                if (!blueprint.HasCell(x, y + 1, z)) return Fail("A hold goes under a cell (inside the hull).", out error);
            }
            else if (!blueprint.HasCell(x, y - 1, z)) return Fail("An upper deck goes on top of a cell.", out error);
            // A cell with a level on top can't keep a roof (ToggleRoof refuses one), so the new
            // level takes the roof off the cell below.
            var below = blueprint.CellIndex(x, y - 1, z);
            if (below >= 0 && blueprint.Cells[below].Roof)
            {
                var cell = blueprint.Cells[below];
                cell.Roof = cell.Flat = false;
                blueprint.Cells[below] = cell;
            }
            // FrameCell takes (x, z, y), not this method's (x, y, z) order.
            blueprint.Cells.Add(new FrameCell(x, z, y));
            blueprint.TidyFaces();
            return true;
        }

        /// <summary>Removes a cell, taking off anything that stood on it.</summary>
        public static bool RemoveCell(ShipBlueprint blueprint, int x, int y, int z, out string error)
        {
            error = null;
            var index = blueprint.CellIndex(x, y, z);
            if (index < 0) return Fail("There's no cell there.", out error);
            // Levels come off from the outside in: an upper deck before the cell under it, a hold
            // before the cell over it; a deck cell is checked both ways.
            if (y >= 0 && blueprint.HasCell(x, y + 1, z)) return Fail("Take away the level above it first.", out error);
            if (y <= 0 && blueprint.HasCell(x, y - 1, z)) return Fail("Take away the hold under it first.", out error);
            if (y == 0)   // the deck must stay one piece
            {
                // The removal is tried on a copy. A split is spotted by the text "join up" in
                // Validate's messages, so rewording that message breaks this check. Taking away
                // the last deck cell is allowed.
                var test = Clone(blueprint);
                test.Cells.RemoveAt(test.CellIndex(x, 0, z));
                if (test.Cells.Exists(c => c.Y == 0) && test.Validate().Exists(e => e.Contains("join up")))
                    return Fail("Removing that cell would split the frame in two.", out error);
            }
            blueprint.Cells.RemoveAt(index);
            blueprint.Parts.RemoveAll(p => p.X == x && p.Y == y && p.Z == z);
            // Stairs one level down at the same square, which lead up into this cell, go with it.
            blueprint.Parts.RemoveAll(p => ShipParts.IsStairs(p.Type) && p.X == x && p.Y == y - 1 && p.Z == z);
            blueprint.TidyFaces();
            return true;
        }

        /// <summary>Sets the hull's shape, each value kept within its fixed limits.</summary>
        public static void SetShape(ShipBlueprint blueprint, float depth, float bowTaper, float sternTaper, float keelInset, float sheer, float rocker)
        {
            // These limits match the ranges of the editor's shape sliders.
            blueprint.Sheer = Mathf.Clamp(sheer, 0f, 2f);
            blueprint.Rocker = Mathf.Clamp(rocker, 0f, 3f);
            blueprint.Depth = Mathf.Clamp(depth, 0.8f, 4f);
            blueprint.BowTaper = Mathf.Clamp(bowTaper, 0f, 0.9f);
            blueprint.SternTaper = Mathf.Clamp(sternTaper, 0f, 0.9f);
            blueprint.KeelInset = Mathf.Clamp(keelInset, 0f, 0.6f);
        }

        /// <summary>
        /// Puts a part on a cell. Offsets snap to the plank grid and stay within the
        /// cell; a new helm replaces the old one; stairs keep to the middle of the
        /// cell across their run.
        /// </summary>
        public static bool PlacePart(ShipBlueprint blueprint, string type, int x, int y, int z, float offsetX, float offsetZ, byte facing, out string error)
        {
            error = null;
            // "cargo" is refused here even though it is a known part type.
            if (!ShipParts.IsKnown(type) || type == "cargo")
                return Fail($"Unknown part '{type}'.", out error);
            if (ShipParts.IsFromInventory(type))
                return Fail("That's set on the ship from your inventory.", out error);
            if (!blueprint.HasCell(x, y, z))
                return Fail("Parts go on a frame cell.", out error);
            // Offsets run from -2 to 2 about the cell's middle; 2.3 snaps to 2.5, then clamps to
            // 2.
            const float half = 2f;
            var part = new PartPlacement
            {
                Type = type, X = x, Y = y, Z = z, Facing = (byte)(facing % 4),
                OffsetX = Mathf.Clamp(Snap(offsetX), -half, half),
                OffsetZ = Mathf.Clamp(Snap(offsetZ), -half, half)
            };
            if (ShipParts.IsStairs(type))
            {
                // How far stairs may slide across their run. A width of 2 gives 2 - 1 - 0.05 =
                // 0.95. The clamp comes after snapping, so the offset can end up off the 0.5 grid.
                var across = Mathf.Max(0f, half - ShipParts.StairWidth(type) * 0.5f - 0.05f);
                // Even facings run along z, so the stairs are centred in z and slide in x; odd
                // facings are the other way round.
                if (part.Facing % 2 == 0) { part.OffsetX = Mathf.Clamp(part.OffsetX, -across, across); part.OffsetZ = 0f; }
                else { part.OffsetZ = Mathf.Clamp(part.OffsetZ, -across, across); part.OffsetX = 0f; }
            }
            var problem = blueprint.PartProblem(part);
            if (problem != null) return Fail(problem, out error);
            // The old helm is removed only after the new one has passed PartProblem, so a refused
            // helm leaves the old one in place.
            if (type == "helm") blueprint.Parts.RemoveAll(p => p.Type == "helm");   // one wheel
            blueprint.Parts.Add(part);
            return true;
        }

        /// <summary>Takes the part near an offset on a cell.</summary>
        public static bool RemovePartNear(ShipBlueprint blueprint, int x, int y, int z, float offsetX, float offsetZ, out string error)
        {
            error = null;
            var best = -1;
            // Only parts within 1.5 of the offset count; with <=, a tie goes to the later part in
            // the list.
            var bestDistance = 1.5f;
            for (var i = 0; i < blueprint.Parts.Count; i++)
            {
                var part = blueprint.Parts[i];
                if (part.X != x || part.Y != y || part.Z != z) continue;
                var distance = Vector2.Distance(new Vector2(part.OffsetX, part.OffsetZ), new Vector2(offsetX, offsetZ));
                if (distance <= bestDistance) { best = i; bestDistance = distance; }
            }
            if (best < 0) return Fail("There's no part there.", out error);
            blueprint.Parts.RemoveAt(best);
            return true;
        }

        /// <summary>Moves a face to its next allowed look.</summary>
        public static bool CycleFace(ShipBlueprint blueprint, int x, int y, int z, HullSide side, bool reset, out string error)
        {
            error = null;
            var spot = blueprint.SpotOf(x, y, z, side);
            if (spot == FaceSpot.None) return Fail("There's no cell there.", out error);
            if (spot == FaceSpot.DeckJoin) return Fail("Nothing stands between two open-deck cells.", out error);   // nothing to cycle, now or ever
            if (spot == FaceSpot.Bulkhead) return Fail("A hold's side towards the inside of the hull is always a wall.", out error);
            var kinds = ShipBlueprint.AllowedKinds(spot);
            // If the current kind is not in the allowed list, IndexOf gives -1 and the cycle
            // starts at kinds[0].
            var next = reset ? kinds[0]
                : kinds[(System.Array.IndexOf(kinds, blueprint.FaceAt(x, y, z, side)) + 1) % kinds.Length];
            // A kind equal to the spot's default is stored as Default rather than as the explicit
            // kind.
            blueprint.SetFace(x, y, z, side, next == ShipBlueprint.DefaultKind(spot) ? FaceKind.Default : next);
            // A face change can leave the helm badly placed. That is reported as a note while the
            // edit still returns true, so a non-null error here is not a failure.
            foreach (var part in blueprint.Parts)
                if (part.Type == "helm")
                {
                    var problem = blueprint.PartProblem(part);
                    if (problem != null) error = "Note: " + problem;
                }
            return true;
        }

        /// <summary>Gives a level a roof, makes a roof flat, or takes it off: a deck
        /// cell with open sky above it only (between decks is the deck over it).</summary>
        public static bool ToggleRoof(ShipBlueprint blueprint, int x, int y, int z, out string error)
        {
            error = null;
            var index = blueprint.CellIndex(x, y, z);
            if (index < 0) return Fail("There's no cell there.", out error);
            if (y < 0 || blueprint.HasCell(x, y + 1, z)) return Fail("Only a cell with open sky above can have a roof.", out error);
            var cell = blueprint.Cells[index];
            // Three states in turn: no roof, then a roof, then a flat roof, then no roof again.
            if (!cell.Roof) { cell.Roof = true; cell.Flat = false; }
            else if (!cell.Flat) cell.Flat = true;
            else cell.Roof = cell.Flat = false;
            blueprint.Cells[index] = cell;
            blueprint.TidyFaces();
            return true;
        }

        /// <summary>
        /// Makes a hull of a material (wood is the base hull, the others lay over
        /// it). The deck's cell, or the whole deck when <paramref name="room"/> is
        /// on — a deck or level is made of one material, like a roof; holds and
        /// upper decks are one cell each.
        /// </summary>
        public static bool PaintCell(ShipBlueprint blueprint, int x, int y, int z, string material, bool room, out string error)
        {
            error = null;
            if (!HullMaterials.IsKnown(material)) return Fail("A hull can't be built from that.", out error);
            var at = blueprint.CellIndex(x, y, z);
            if (at < 0) return Fail("There's no cell there.", out error);
            var value = material == "wood" ? null : material;   // wood is the base hull, stored as nothing
            var paintedAny = false;
            var cells = room ? LevelAround(blueprint, x, y, z) : new List<int> { at };
            foreach (var index in cells)
            {
                var cell = blueprint.Cells[index];
                // Cells already of this material are skipped and don't count as painted.
                if (HullMaterials.Of(cell) == material) continue;
                cell.Material = value;
                blueprint.Cells[index] = cell;
                paintedAny = true;
            }
            // Fail runs only when no cell changed, because || stops at true.
            return paintedAny || Fail($"That's already {Prinodex.Combat.Items.Name(material)}.", out error);
        }

        /// <summary>The deck cells a level holds, from one cell out (one material per
        /// deck; different levels are allowed to differ, like a roofed deck).</summary>
        static List<int> LevelAround(ShipBlueprint blueprint, int x, int y, int z)
        {
            // Flood fill over side neighbours on level y only, starting from a cell the caller has
            // already found. Pieces of the same level not joined to it are left out.
            var found = new List<int>();
            var seen = new HashSet<(int, int)> { (x, z) };
            var queue = new Queue<(int, int)>();
            queue.Enqueue((x, z));
            while (queue.Count > 0)
            {
                var (cx, cz) = queue.Dequeue();
                found.Add(blueprint.CellIndex(cx, y, cz));
                foreach (var (nx, nz) in new[] { (cx + 1, cz), (cx - 1, cz), (cx, cz + 1), (cx, cz - 1) })
                    if (blueprint.HasCell(nx, y, nz) && seen.Add((nx, nz))) queue.Enqueue((nx, nz));
            }
            return found;
        }

        /// <summary>
        /// The ship's own problems, then what can't be launched: without a helm,
        /// an engine, a lift core, or lift to hold it, and without an engine aimed
        /// forward it has no way to move at all (the stats' own numbers: no lift,
        /// stays; no forward thrust, stuck).
        /// </summary>
        public static List<string> LaunchProblems(ShipBlueprint blueprint)
        {
            var problems = blueprint.Validate();
            // An empty frame reports only Validate's own problems.
            if (blueprint.Cells.Count == 0) return problems;
            foreach (var (type, need) in new[] { ("helm", "a helm"), ("engine", "an engine"), ("lift_core", "a lift core") })
                if (!blueprint.Parts.Exists(p => p.Type == type)) problems.Add($"Needs {need}.");
            var stats = ShipStats.Compute(blueprint, null);
            // Only checked when there is a core; with none, "Needs a lift core" already says so.
            // The thrust check below follows the same rule for engines.
            if (stats.LiftCores > 0 && !stats.CanStayUp)
                problems.Add($"Not enough lift: {stats.Lift:F1} t of lift for {stats.Mass:F1} t of ship. Add a lift core or lighten it.");
            if (stats.Engines > 0 && stats.Thrust <= 0f)
                problems.Add("No forward thrust: turn an engine to face the bow.");
            return problems;
        }

        /// <summary>Cells on the slice-sized islands — the default build area.</summary>
        public static readonly RectInt BuildArea = new RectInt(-2, -2, 4, 5);

        /// <summary>The big yard's build area.</summary>
        public static readonly RectInt LargeBuildArea = new RectInt(-3, -4, 5, 8);

        public static bool InBuildArea(int x, int z, System.Nullable<RectInt> area = null)
        {
            // RectInt's xMax and yMax are exclusive. BuildArea (-2, -2, 4, 5) allows x -2..1 and z
            // -2..2; LargeBuildArea allows x -3..1 and z -4..3.
            var box = area ?? BuildArea;   // the slice's island; a larger one passes its own
            return x >= box.xMin && x < box.xMax && z >= box.yMin && z < box.yMax;
        }

        /// <summary>
        /// Only looks at neighbours on the main deck (y = 0).
        /// </summary>
        static bool HasNeighbour(ShipBlueprint blueprint, int x, int z)
            => blueprint.HasCell(x + 1, 0, z) || blueprint.HasCell(x - 1, 0, z)
               || blueprint.HasCell(x, 0, z + 1) || blueprint.HasCell(x, 0, z - 1);

        /// <summary>
        /// Mathf.Round sends halves to the even number, so 0.25 snaps to 0, 0.75 snaps to 1.0 and
        /// 0.74 snaps to 0.5.
        /// </summary>
        static float Snap(float value) => Mathf.Round(value / OffsetStep) * OffsetStep;

        /// <summary>
        /// Always returns false, so "return Fail(...)" sets the message and fails in one step.
        /// </summary>
        static bool Fail(string message, out string error)
        {
            error = message;
            return false;
        }
    }

    /// <summary>
    /// The movement tunables — what the tuning workbench at a shipwright
    /// ring sets per world. A small serialisable object; the defaults are the old
    /// compile-time consts, so a world with no tuning file flies as before.
    /// </summary>
    [System.Serializable]
    public sealed class FlightTuning
    {
        // ---- Speed ----
        [Header("Speed")]
        [Tooltip("Reverse is weaker than forward.")]
        public float ReverseShare = 0.3f;

        [Tooltip("Air drag, the same in every direction (no keel, so turns slide): coefficient × airspeed^power, m/s², for every ship alike. Top speed is (thrust / mass / coefficient)^(1 / power): doubling thrust gives about +32% (design/ship-reference.md, flight stage F1).")]
        public float DragCoefficient = 0.007f;
        /// <summary>
        /// With the power at 2.5, doubling thrust raises top speed by 2^(1/2.5) ≈ 1.32.
        /// </summary>
        public float DragPower = 2.5f;

        // ---- Turning ----
        [Header("Turning (flight stage F4)")]
        [Tooltip("The helm is a torque: at full wheel and speed it would hold a ship of the reference mass turning this fast, degrees per second (it builds up and dies away through the angular drag).")]
        public float MaxTurnRate = 12f;

        [Tooltip("Share of the helm's torque at a standstill; it grows to full at HelmFullSpeed (the reference's wings).")]
        public float TurnAtRest = 0.33f;

        [Tooltip("Airspeed at which the helm has its full torque, m/s.")]
        public float HelmFullSpeed = 10f;

        [Tooltip("Uneven engines: the wheel trims engine power side to side by this share (wheel to starboard, the port engines push harder), so ships with engines spread wide turn tighter under power.")]
        public float DifferentialShare = 0.2f;

        [Tooltip("How heavy a ship feels to a grapple rope pulling on it: kg per tonne of build (a 12 t sloop is 300 kg, so the rope's 400 N moves it at 1.3 m/s²).")]
        public float RopeMassPerTonne = 25f;

        [Tooltip("Mass at which turning is normal; heavier ships turn slower.")]
        public float ReferenceMass = 12f;

        // ---- Lift ----
        [Header("Lift")]
        [Tooltip("Gravity on ships, m/s². The lift cores cancel it exactly, up to what they can hold (flight stage F2).")]
        public float Gravity = 9.81f;

        [Tooltip("What the lift lever asks of the cores at full, up or down, m/s² (on top of cancelling gravity).")]
        public float ClimbAcceleration = 1f;

        [Tooltip("The lever's ask is dropped once the ship moves faster than this up or down, m/s. Nothing holds height: let go and the ship keeps its vertical speed, slowed only by the air.")]
        public float MaxClimbSpeed = 2f;

        [Tooltip("With the lift lever at rest the cores take out vertical speed at this rate, per second, so the ship holds its height (the owner: easier lift; design/fine-yachts.md). 0 turns it off.")]
        public float LevelOffRate = 1.5f;

        [Tooltip("Seconds the cores take to ease to a new lift.")]
        public float LiftSmoothing = 0.16f;

        [Tooltip("Ships that sink this low are lost.")]
        public float LostHeight = -150f;

        // ---- Rotation (a free body, it can capsize) ----
        [Header("Rotation (flight stage F3: a free body, it can capsize)")]
        [Tooltip("Self-righting: the hull's up swings back to the world's up at this × sin(tilt), rad/s², the same for every ship (so a push tips a light ship more but every ship rights alike); nothing exactly upside down. Works while the ship has lift.")]
        public float RightingStrength = 0.8f;

        [Tooltip("Angular drag on every axis, per second (the reference's 1).")]
        public float AngularDrag = 1f;

        [Tooltip("Random rocking in rough air, degrees/s² per m/s of wind (less for heavier ships).")]
        public float Turbulence = 1.5f;

        // ---- Wind and weight ----
        [Header("Wind and weight (flight stage F5)")]
        [Tooltip("Heavy ships feel less wind (the reference's up to 75% less): full wind up to WindLightMass tonnes, the most taken off by WindHeavyMass (our ships weigh about three times the reference's).")]
        public float HeavyWindReduction = 0.75f;
        /// <summary>
        /// Tonnes: a ship of 14 t or less feels the full wind, and by 30 t the whole
        /// HeavyWindReduction is taken off.
        /// </summary>
        public float WindLightMass = 14f;
        public float WindHeavyMass = 30f;

        [Tooltip("A grapple rope's turning pull on a ship is capped at this, rad/s².")]
        public float MaxRopeSpin = 0.3f;

        // ---- Collisions ----
        [Header("Collisions")]
        [Tooltip("Bounce off islands and ships: 0 = stop dead, 1 = full bounce.")]
        public float Restitution = 0.2f;

        [Tooltip("Share of sliding speed lost per tick while scraping along something.")]
        public float ScrapeFriction = 0.1f;

        /// <summary>Reads a tuning file over the defaults. Returns the defaults when
        /// the path is empty or the file is absent (logging a warning); file fields
        /// that are missing keep their defaults.</summary>
        public static FlightTuning Load(string path)
        {
            // Defaults are set first, so fields missing from the file keep them.
            var tuning = new FlightTuning();
            // A null or empty path gives the defaults without any log line.
            if (string.IsNullOrEmpty(path)) return tuning;
            if (!System.IO.File.Exists(path))
            {
                Debug.LogWarning("[Prinodex] Flight tuning file not found: " + path + ". Using defaults.");
                return tuning;
            }
            // FromJsonOverwrite only writes the fields present in the JSON.
            JsonUtility.FromJsonOverwrite(System.IO.File.ReadAllText(path), tuning);
            Debug.Log("[Prinodex] Flight tuning loaded from " + path + ".");
            return tuning;
        }

        /// <summary>Writes the current defaults as a tuning file at <paramref name="path"/>
        /// (pretty-printed; parent directories are not created).</summary>
        public static void WriteDefaults(string path)
        {
            // Writes a fresh default object, not any loaded values, and replaces an existing file.
            System.IO.File.WriteAllText(path, JsonUtility.ToJson(new FlightTuning(), true));
        }
    }
}
