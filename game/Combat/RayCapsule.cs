using UnityEngine;

namespace Prinodex.Combat
{
    /// <summary>
    /// Whether a ray hits a capsule, and how far along it. Pure geometry.
    /// </summary>
    public static class RayCapsule
    {
        /// <summary>
        /// Does this ray hit this capsule within its length?
        /// </summary>
        /// <param name="origin">Where the ray starts.</param>
        /// <param name="direction">Which way, normalised.</param>
        /// <param name="maxDistance">How long the ray is.</param>
        /// <param name="a">One end of the capsule's axis.</param>
        /// <param name="b">The other end.</param>
        /// <param name="radius">How big it is round that axis.</param>
        /// <param name="distance">How far along the ray it was hit.</param>
        public static bool Intersect(Vector3 origin, Vector3 direction, float maxDistance,
            Vector3 a, Vector3 b, float radius, out float distance)
        {
            var p0 = origin;
            var p1 = origin + direction * maxDistance;
            // The ray is treated as the segment p0 to p1, so s runs 0 to 1 along it and s *
            // maxDistance is a distance; t runs 0 to 1 from a to b the same way.
            var d = p1 - p0;
            var e = b - a;
            var r = p0 - a;

            var dd = Vector3.Dot(d, d);
            var ee = Vector3.Dot(e, e);
            var er = Vector3.Dot(e, r);

            float s, t;
            if (ee <= 1e-8f)
            {
                // The axis is a point, so this is a sphere.
                t = 0f;
                s = Mathf.Clamp01(-Vector3.Dot(d, r) / dd);
            }
            else
            {
                var dr = Vector3.Dot(d, r);
                var de = Vector3.Dot(d, e);
                var denom = dd * ee - de * de;
                // The denominator is zero when the ray and axis are parallel; any s is then as
                // close as another, so 0 is taken and t follows from it.
                s = denom > 1e-8f
                    ? Mathf.Clamp01((de * er - dr * ee) / denom)
                    : 0f;
                t = (de * s + er) / ee;

                // Past either end of the axis the closest point is that end, so clamp t
                // and find the ray's closest point to that end again.
                if (t < 0f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-dr / dd);
                }
                else if (t > 1f)
                {
                    t = 1f;
                    s = Mathf.Clamp01((de - dr) / dd);
                }
            }

            var p = p0 + d * s;
            var q = a + e * t;
            var gap = Vector3.Distance(p, q);
            // A gap exactly equal to the radius, a graze, still counts as a hit.
            if (gap > radius)
            {
                distance = 0f;
                return false;
            }

            // Roughly where the ray enters the capsule.
            distance = Mathf.Max(0f, s * maxDistance - Mathf.Sqrt(radius * radius - gap * gap));
            return true;
        }
    }
}
