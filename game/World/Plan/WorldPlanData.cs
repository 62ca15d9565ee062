using UnityEngine;

namespace Prinodex.World.Plan
{
    [System.Serializable]
    public sealed class ZonePlan
    {
        public int Id;
        public string Name;
        public int Tier;        // 1 arena, 2 realm, 3 overworld, 4 enchanted
        public float X, Z;
    }

    [System.Serializable]
    public sealed class IslandPlan
    {
        public int Id;
        public string Name;
        public int Zone;
        public int Tier;
        public float X, Y, Z;
        public float Across;          // diameter, m — the board, not every peak
        public string Size;
        public string Shape;          // IsleForm
        public string Biome;
        public string Theme;
        public string Signature;
        public int Sites;
        public int Chests;
        public int Seed;
        public bool Landmark;
        public bool Locked;
    }

    /// <summary>
    /// The world as a board: zones and islands with positions, altitudes and a size each.
    /// No geometry.
    /// </summary>
    [System.Serializable]
    public sealed class WorldPlanData
    {
        public int Seed;
        public float MapSize;
        /// <summary>
        /// These start empty rather than null, so a fresh plan has nothing to walk. With no zones
        /// ZoneAt returns 0, which is not a valid index.
        /// </summary>
        public ZonePlan[] Zones = new ZonePlan[0];
        public IslandPlan[] Islands = new IslandPlan[0];

        /// <summary>Which zone owns a point: the one with the nearest centre.</summary>
        public int ZoneAt(float x, float z)
        {
            int best = 0;
            float bestD = float.MaxValue;
            for (int i = 0; i < Zones.Length; i++)
            {
                float dx = Zones[i].X - x, dz = Zones[i].Z - z, d = dx * dx + dz * dz;
                // The comparison is strict, so on a tie the lower index wins.
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// How far a point is from the nearest border of the zone that owns it.
        /// </summary>
        public float WallDistance(float x, float z)
        {
            int mine = ZoneAt(x, z);
            ZonePlan own = Zones[mine];
            float across = float.MaxValue;

            for (int i = 0; i < Zones.Length; i++)
            {
                if (i == mine) continue;
                ZonePlan other = Zones[i];
                double span = System.Math.Sqrt((other.X - own.X) * (other.X - own.X) + (other.Z - own.Z) * (other.Z - own.Z));
                // This is the distance from the point to the bisector of the two centres:
                // (|p-other|² - |p-own|²) / (2·span). With own at (0,0), other at (1000,0) and the
                // point at (200,0): (640000 - 40000) / 2000 = 300. With a single zone the result
                // stays float.MaxValue.
                double offset = ((other.X - x) * (other.X - x) + (other.Z - z) * (other.Z - z)
                               - (own.X - x) * (own.X - x) - (own.Z - z) * (own.Z - z)) / (2 * span);
                across = System.Math.Min(across, (float)offset);
            }
            return across;
        }

        public static float Gap(IslandPlan a, IslandPlan b)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            // Measured rim to rim in the X-Z plane, ignoring height. Centres 500 m apart with
            // Across 200 and 300 give 250; touching or overlapping discs give 0.
            return System.Math.Max(0, (float)System.Math.Sqrt(dx * dx + dz * dz) - (a.Across + b.Across) * 0.5f);
        }

        /// <summary>True where no wall stands between two islands: the same zone, or both on the bottom tier.</summary>
        public bool NoWallBetween(IslandPlan a, IslandPlan b)
        {
            return a.Zone == b.Zone || (a.Tier == 1 && b.Tier == 1);
        }

        /// <summary>
        /// Whether you can leave one island for another and touch down at all:
        /// no wall between, and 8.8m of glide for every metre of drop past the first 20.
        /// </summary>
        public bool CanGlide(IslandPlan from, IslandPlan to)
        {
            // The drop runs from ground Y to ground Y. An island is excluded from gliding to
            // itself by reference.
            return from != to && NoWallBetween(from, to) && (from.Y - to.Y - WorldPlan.GlideMargin) * WorldPlan.GlideFlared >= Gap(from, to);
        }

        public System.Collections.Generic.IEnumerable<IslandPlan> Nearest(IslandPlan island, int count)
        {
            // This is lazy, so each enumeration filters and re-sorts every island. OrderBy is
            // stable, so equal gaps keep array order. Fewer than count come back when the plan is
            // small.
            return System.Linq.Enumerable.Take(
                System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(Islands, o => o != island), o => Gap(island, o)), count);
        }
    }
}
