using System.Collections.Generic;

namespace Prinodex.World.Plan
{
    /// <summary>One wall: a segment between two zones, or of the world's rim.</summary>
    public sealed class WallLine
    {
        public int Id;
        public WallKind Kind;
        public bool TwoWay;
        public int From;   // the zone whose wall this is
        public int To;     // the zone across it; -1 rims the whole world
        public float X1, Z1, X2, Z2;

        public bool Edge => Kind == WallKind.Edge;

        public float Length => (float)System.Math.Sqrt((X2 - X1) * (X2 - X1) + (Z2 - Z1) * (Z2 - Z1));

        /// <summary>How far a point is from this wall's segment.</summary>
        public float DistanceTo(float x, float z)
        {
            double dx = X2 - X1, dz = Z2 - Z1;
            // t is the projection onto the segment, clamped to its ends. For a zero-length segment
            // the 1e-6 floor keeps the division finite, and the result is the distance to (X1,
            // Z1).
            double t = System.Math.Max(0, System.Math.Min(1,
                ((x - X1) * dx + (z - Z1) * dz) / System.Math.Max(1e-6, dx * dx + dz * dz)));
            double ex = x - (X1 + dx * t), ez = z - (Z1 + dz * t);
            return (float)System.Math.Sqrt(ex * ex + ez * ez);
        }
    }

    /// <summary>
    /// The walls drawn as lines rather than areas. A wall has many corners and no
    /// interior, so painting it whole costs a draw over every metre of it and
    /// says no more than the line does.
    /// </summary>
    public static class WallLines
    {
        private struct Corner
        {
            public double X, Z;
            public int Across;   // the zone across the edge after it; -1 on the rim
        }

        public static List<WallLine> From(WorldPlanData plan)
        {
            var lines = new List<WallLine>();
            foreach (ZonePlan zone in plan.Zones)
            {
                List<Corner> cell = Cell(plan, zone);
                for (int i = 0; i < cell.Count; i++)
                {
                    // The modulo closes the polygon. A corner's Across names the zone across the
                    // edge that leaves it.
                    Corner p = cell[i], q = cell[(i + 1) % cell.Count];
                    // Every zone draws its own rim edges. Rim pieces under a metre are dropped,
                    // and Id is set from lines.Count, so only added lines consume an Id.
                    if (p.Across < 0) { var rim = Ring(plan, p, q); rim.From = zone.Id; rim.Id = lines.Count; if (rim.Length >= 1) lines.Add(rim); continue; }
                    // The zone with the lower Id draws a shared wall, so it appears once.
                    if (p.Across <= zone.Id) continue;   // each party to a wall draws it once

                    // This assumes each zone's Id equals its index in plan.Zones.
                    ZonePlan across = plan.Zones[p.Across];
                    WallLine wall = Make(zone, across, p, q);
                    if (wall == null || wall.Length < 1) continue;
                    wall.Id = lines.Count;
                    lines.Add(wall);
                }
            }
            return lines;
        }

        private static WallLine Make(ZonePlan a, ZonePlan b, Corner p, Corner q)
        {
            int low = System.Math.Min(a.Tier, b.Tier), high = System.Math.Max(a.Tier, b.Tier);
            if (high == 1) return null;   // no wall between two zones of the bottom tier

            // Equal tiers, or a highest tier of 2, give Wind. Otherwise a highest tier of 3 gives
            // Storm and anything higher gives Sand. For example, tiers 2 and 3 give Storm, and
            // tiers 3 and 3 give a two-way Wind wall.
            var kind = low == high || high == 2 ? WallKind.Wind : high == 3 ? WallKind.Storm : WallKind.Sand;
            // From is always the lower-tier zone. On a tie it is a, the zone with the lower Id.
            ZonePlan wind = a.Tier <= b.Tier ? a : b, calm = wind == a ? b : a;
            return new WallLine { Kind = kind, TwoWay = low == high, From = wind.Id, To = calm.Id, X1 = (float)p.X, Z1 = (float)p.Z, X2 = (float)q.X, Z2 = (float)q.Z };
        }

        /// <summary>
        /// A ring the length of the rim's edge, pushed out so it keeps its bearing
        /// past every corner — a ring on the square outline would be cut in four
        /// by its own corners. The corner ends draw to where the edge turns.
        /// </summary>
        private static WallLine Ring(WorldPlanData plan, Corner p, Corner q)
        {
            double half = plan.MapSize * 0.5;
            double depth = WallTuning.For(WallKind.Edge).Depth;
            double dx = q.X - p.X, dz = q.Z - p.Z, len = System.Math.Sqrt(dx * dx + dz * dz);
            // The length floor keeps a zero-length edge from dividing by zero.
            dx /= System.Math.Max(len, 1e-6); dz /= System.Math.Max(len, 1e-6);

            // The outward normal points to whichever map side the edge lies on. An edge running
            // mostly along Z is pushed by the sign of X, otherwise by the sign of Z.
            double ox = System.Math.Abs(dx) < System.Math.Abs(dz) ? System.Math.Sign(p.X) : 0;
            double oz = ox == 0 ? System.Math.Sign(p.Z) : 0;

            bool AtCorner(Corner c) => System.Math.Abs(System.Math.Abs(c.X) - half) < 1
                                    && System.Math.Abs(System.Math.Abs(c.Z) - half) < 1;
            double ext1 = AtCorner(p) ? depth : 0, ext2 = AtCorner(q) ? depth : 0;

            // For the bottom edge, (-half,-half) to (half,-half), the normal is (0,-1). With Edge
            // depth 1200 the line sits 600 outside the rim and reaches 1200 past each map corner.
            return new WallLine
            {
                Kind = WallKind.Edge, To = -1,
                X1 = (float)(p.X - dx * ext1 + ox * depth * 0.5), Z1 = (float)(p.Z - dz * ext1 + oz * depth * 0.5),
                X2 = (float)(q.X + dx * ext2 + ox * depth * 0.5), Z2 = (float)(q.Z + dz * ext2 + oz * depth * 0.5),
            };
        }

        /// <summary>A zone's cell as a polygon, cut by the perpendicular bisector of every other zone.</summary>
        private static List<Corner> Cell(WorldPlanData plan, ZonePlan zone)
        {
            double half = plan.MapSize * 0.5;
            // The cell starts as the whole square map, with every edge on the rim.
            List<Corner> cell = new List<Corner>
            {
                new Corner { X = -half, Z = -half, Across = -1 },
                new Corner { X =  half, Z = -half, Across = -1 },
                new Corner { X =  half, Z =  half, Across = -1 },
                new Corner { X = -half, Z =  half, Across = -1 },
            };

            // Clipping once per other zone gives about n² cuts when every zone is built.
            foreach (ZonePlan other in plan.Zones)
            {
                if (other == zone) continue;
                cell = Cut(cell, zone, other);
            }
            return cell;
        }

        private static List<Corner> Cut(List<Corner> cell, ZonePlan keep, ZonePlan other)
        {
            // positive where a point is closer to the *other* zone
            double Side(Corner k) => (k.X - keep.X) * (k.X - keep.X) + (k.Z - keep.Z) * (k.Z - keep.Z)
                                   - (k.X - other.X) * (k.X - other.X) - (k.Z - other.Z) * (k.Z - other.Z);

            // Clipping a convex polygon by one line adds at most one corner.
            List<Corner> next = new List<Corner>(cell.Count + 1);
            for (int i = 0; i < cell.Count; i++)
            {
                Corner a = cell[i], b = cell[(i + 1) % cell.Count];
                double sa = Side(a), sb = Side(b);
                // Corners exactly on the bisector count as kept.
                if (sa <= 0) next.Add(a);
                if ((sa <= 0) != (sb <= 0))
                {
                    // The signs of sa and sb differ here, so sa - sb is never zero and t lies
                    // between 0 and 1.
                    double t = sa / (sa - sb);
                    // An edge entering the kept side starts the new bisector edge, which faces
                    // other. An edge leaving it keeps a's Across for the remainder.
                    next.Add(new Corner { X = a.X + (b.X - a.X) * t, Z = a.Z + (b.Z - a.Z) * t, Across = sa <= 0 ? other.Id : a.Across });
                }
            }
            return next;
        }
    }

    /// <summary>A wall type's nature: its grip on the air, how far it is felt, and how it bites.</summary>
    public readonly struct WallTuning
    {
        public readonly string Name;
        /// <summary>Steady push, metres per second per metre of wall.</summary>
        public readonly float Wind;
        /// <summary>How far across a wall it is felt. Calm is what remains past it.</summary>
        public readonly float Depth;
        /// <summary>Storminess of the gust over the steady push.</summary>
        public readonly float Gust;
        /// <summary>Sideways force across the wall, beside what pins it back.</summary>
        public readonly float CrossGust;
        /// <summary>How rough the general air gets near a wall.</summary>
        public readonly float Turbulence;
        /// <summary>How much the push grows towards the top.</summary>
        public readonly float Deepen;
        /// <summary>How often it strikes, per second in the open.</summary>
        public readonly float Strikes;
        /// <summary>Cold a second while it blows.</summary>
        public readonly float Scours;

        public const float Bottom = -1300f;   // the lowest an island stands
        public const float Top = 4000f;       // the climb's ceiling

        public WallTuning(string name, float wind, float depth, float gust, float crossGust, float turbulence, float deepen = 1f, float strikes = 0f, float scours = 0f)
        {
            Name = name; Wind = wind; Depth = depth; Gust = gust;
            CrossGust = crossGust; Turbulence = turbulence; Deepen = deepen;
            Strikes = strikes; Scours = scours;
        }

        public static WallTuning For(WallKind kind)
        {
            switch (kind)
            {
                // The edge storm's depth equals RiseTo, 1200.
                case WallKind.Edge:  return new WallTuning("the edge storm", 20, RiseTo,  0.40f,  8, 6, 3,  30, 0);
                case WallKind.Storm: return new WallTuning("the storm wall", 13, 160,     0.6f,   7, 5, 1,  6,  0);
                case WallKind.Sand:  return new WallTuning("the sand wall",  15, 200,     0.5f,   5, 4, 1,  0,  3);
                default:             return new WallTuning("the wind wall",   9, 120,     0.6f,   5, 3, 1,  0,  0);
            }
        }

        public const float RiseFrom = 600f;   // where the air starts getting rougher
        public const float RiseTimes = 4f;    // how much rougher the air is at the top of the rise

        public const float RiseTo = 1200f;

        /// <summary>How much faster and rougher the air is at a height: 1 below RiseFrom, easing up to RiseTimes at RiseTo.</summary>
        public static float Rise(float y)
        {
            // This is a smoothstep. At y = 900, f = 0.5 and the rise is 1 + 3 × 0.5 = 2.5.
            float f = System.Math.Max(0f, System.Math.Min(1f, (y - RiseFrom) / (RiseTo - RiseFrom)));
            return 1f + (RiseTimes - 1f) * f * f * (3f - 2f * f);
        }
    }
}
