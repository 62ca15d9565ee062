using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>What a blueprint flies like, worked out from its cells, its parts and what they are made of:
    /// its mass, the lift and thrust it has, where its weight sits and how hard it is to turn. Given the parts'
    /// health shares (ShipHealth), a damaged part counts for what still works of it, so a broken engine pushes
    /// nothing and a broken lift core holds nothing up. All in the ship's own frame: x to starboard, z to the bow.</summary>
    public struct ShipStats
    {
        /// <summary>A cell weighs what went into it: this many tonnes for each unit of its cost
        /// (HullMaterials.Cost), times its material's weight.</summary>
        public const float TonnesPerCost = 0.15f;

        /// <summary>Tonnes, hull and parts.</summary>
        public float Mass { get; private set; }
        /// <summary>Tonnes the lift cores can hold up.</summary>
        public float Lift { get; private set; }
        /// <summary>The engines' push towards the bow at full throttle, kN (less for those turned away).</summary>
        public float Thrust { get; private set; }
        /// <summary>The engines' push to starboard at full throttle, kN (engines turned to a side).</summary>
        public float SideThrust { get; private set; }
        /// <summary>Where the weight sits, metres from the ship's origin.</summary>
        public Vector3 CentreOfMass { get; private set; }
        /// <summary>How hard the ship is to swing about each of its axes through the centre of mass, t·m².</summary>
        public float PitchInertia { get; private set; }
        public float YawInertia { get; private set; }
        public float RollInertia { get; private set; }
        /// <summary>The turn the engines put on the ship at full throttle, from pushing off the centre of mass, kN·m
        /// (positive to starboard).</summary>
        public float YawTorque { get; private set; }
        /// <summary>The engines' forward push times how far each stands out from the centre of mass, kN·m: what
        /// the wheel's differential works with.</summary>
        public float EngineSpread { get; private set; }
        /// <summary>How many lift cores and engines are fitted, whole or not.</summary>
        public int LiftCores { get; private set; }
        public int Engines { get; private set; }
        /// <summary>The lean the ship settles to, in degrees: x the pitch (bow down positive), y the roll (starboard
        /// up positive), from the centre of mass standing off the centre of lift, over the ship's length for the
        /// pitch and its beam for the roll.</summary>
        public Vector2 Trim { get; private set; }

        /// <summary>Whether the lift holds the ship's weight.</summary>
        public bool CanStayUp => Lift >= Mass;

        /// <summary>Lift over mass: 1 holds it exactly.</summary>
        public float LiftRatio => Mass > 0f ? Lift / Mass : 0f;

        /// <summary>Where full throttle levels off against the air's drag (coefficient × speed^power), m/s.</summary>
        public float TopSpeed(float dragCoefficient, float dragPower) =>
            Mass <= 0f || Thrust <= 0f ? 0f : Mathf.Pow(Thrust / Mass / dragCoefficient, 1f / dragPower);

        /// <summary>The stats of a blueprint, with each part counted by its health share (null: all whole).</summary>
        public static ShipStats Compute(ShipBlueprint blueprint, IReadOnlyList<float> partShares)
        {
            var stats = new ShipStats();
            // With no blueprint or no cells, every stat stays zero and the centre-of-mass division
            // below is never reached.
            if (blueprint == null || blueprint.Cells.Count == 0) return stats;

            // Every weight and where it sits; a cell is a 4 m square slab, a part a point.
            var weights = new List<(float mass, Vector3 at, bool slab)>();
            // Cell mass example: cost 10 at material weight 2 gives 0.15 × 10 × 2 = 3 t.
            foreach (var cell in blueprint.Cells)
                weights.Add((TonnesPerCost * HullMaterials.Cost(cell) * HullMaterials.Weight(HullMaterials.Of(cell)),
                    HullMesher.CellCentre(blueprint, cell.X, cell.Y, cell.Z), true));

            var pushes = new List<(Vector3 at, Vector3 push)>();
            var liftAt = Vector3.zero;
            for (int i = 0; i < blueprint.Parts.Count; i++)
            {
                var part = blueprint.Parts[i];
                var own = ShipParts.Stats(part.Type);
                var at = HullMesher.CellCentre(blueprint, part.X, part.Y, part.Z) + new Vector3(part.OffsetX, 0f, part.OffsetZ);
                weights.Add((own.Mass, at, false));
                // Engines and lift cores are counted whole or broken. Their lift and thrust,
                // below, are scaled by what still works.
                if (part.Type == ShipParts.Engine) stats.Engines++;
                if (part.Type == ShipParts.LiftCore) stats.LiftCores++;
                // A part past the end of the shares list counts whole, and so does every part when
                // the list is null.
                float working = partShares != null && i < partShares.Count ? ShipDamage.Working(partShares[i]) : 1f;
                stats.Lift += own.Lift * working;
                // A lift-weighted sum of positions: divided by Lift further down, it gives the
                // centre of lift.
                liftAt += at * (own.Lift * working);
                // Facings are whole quarter turns: a rotation's rounding would leave a sideways engine a crumb of thrust ahead.
                var ahead = Quaternion.Euler(0f, part.Facing * 90f, 0f) * Vector3.forward;
                // With rounding, Facing 1 turns forward into (1, 0, 0), so that engine's whole
                // thrust goes to starboard and none ahead.
                if (own.Thrust > 0f)
                    pushes.Add((at, new Vector3(Mathf.Round(ahead.x), 0f, Mathf.Round(ahead.z)) * (own.Thrust * working)));
            }

            var moment = Vector3.zero;
            foreach (var (mass, at, _) in weights)
            {
                stats.Mass += mass;
                moment += at * mass;
            }
            var centre = moment / stats.Mass;
            stats.CentreOfMass = centre;

            foreach (var (mass, at, slab) in weights)
            {
                var r = at - centre;
                // A slab's own spread about its middle, m·a²/12 along each side it spans.
                float own = slab ? mass * ShipBlueprint.CellSize * ShipBlueprint.CellSize / 12f : 0f;
                // Parallel-axis sums. Pitch turns about x, so only the y and z offsets count; yaw
                // turns about y, roll about z.
                stats.PitchInertia += mass * (r.y * r.y + r.z * r.z) + own;
                stats.YawInertia += mass * (r.x * r.x + r.z * r.z) + 2f * own;
                stats.RollInertia += mass * (r.x * r.x + r.y * r.y) + own;
            }

            foreach (var (at, push) in pushes)
            {
                stats.Thrust += push.z;
                stats.SideThrust += push.x;
                // An engine 2 m to starboard of the centre pushing 10 kN ahead gives −2 × 10 = −20
                // kN·m, turning the bow to port.
                stats.YawTorque += Vector3.Cross(at - centre, push).y;
                // Both values are absolute, so an engine pushing astern adds to the spread as much
                // as one pushing ahead.
                stats.EngineSpread += Mathf.Abs(push.z) * Mathf.Abs(at.x - centre.x);
            }

            // Without lift there is no centre of lift, and Trim stays zero.
            if (stats.Lift > 0f)
            {
                // The hull bears the weight off the lift along its length and across its beam, as a hull in
                // the water does on its length and breadth: the longer it is, the less an offset tips it.
                int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
                foreach (var cell in blueprint.Cells)
                {
                    minX = Mathf.Min(minX, cell.X); maxX = Mathf.Max(maxX, cell.X);
                    minZ = Mathf.Min(minZ, cell.Z); maxZ = Mathf.Max(maxZ, cell.Z);
                }
                var off = centre - liftAt / stats.Lift;
                // The extent counts cells inclusively: cells 0 to 4 along z make a length of 5
                // cell sizes.
                float length = (maxZ - minZ + 1) * ShipBlueprint.CellSize, beam = (maxX - minX + 1) * ShipBlueprint.CellSize;
                // Example: a centre of mass 2 m towards the bow of the centre of lift, on a 20 m
                // hull, gives atan(2/20) ≈ 5.7° bow down. Weight to starboard gives a negative
                // roll, starboard down.
                stats.Trim = new Vector2(Mathf.Atan2(off.z, length), -Mathf.Atan2(off.x, beam)) * Mathf.Rad2Deg;
            }
            return stats;
        }
    }
}
