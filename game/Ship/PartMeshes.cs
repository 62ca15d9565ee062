using Prinodex.World;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>Chunky-primitive helpers for ship and cannon meshes — boxes, sided cylinders/prisms
    /// and rings, all flat-shaded into a <see cref="LowPolyMesh"/> submesh.</summary>
    public static class PartMeshes
    {
        /// <summary>Box of the given size about its centre, optionally rotated.</summary>
        public static void Box(LowPolyMesh mesh, Vector3 centre, Vector3 size, int submesh = 0,
            Quaternion? rotation = null)
        {
            // A null rotation means the box stays axis-aligned.
            var r = rotation ?? Quaternion.identity;
            var h = size * 0.5f;

            // Maps a corner of the unit cube (each axis ±1) to world space. For size (2, 4, 6), h
            // is (1, 2, 3), so P(+1, +1, +1) is centre + r·(1, 2, 3).
            Vector3 P(float x, float y, float z) => centre + r * new Vector3(x * h.x, y * h.y, z * h.z);

            var p = new Vector3[]
            {
                P(-1, -1, -1), P(+1, -1, -1), P(+1, -1, +1), P(-1, -1, +1),   // bottom 0-3
                P(-1, +1, -1), P(+1, +1, -1), P(+1, +1, +1), P(-1, +1, +1),   // top 4-7
            };

            // Each face passes its own normal, turned with the box, so flat shading follows the
            // rotation.
            mesh.Quad(p[4], p[5], p[6], p[7], submesh, r * Vector3.up);
            mesh.Quad(p[0], p[1], p[2], p[3], submesh, r * Vector3.down);
            mesh.Quad(p[0], p[1], p[5], p[4], submesh, r * Vector3.back);
            mesh.Quad(p[3], p[2], p[6], p[7], submesh, r * Vector3.forward);
            mesh.Quad(p[0], p[3], p[7], p[4], submesh, r * Vector3.left);
            mesh.Quad(p[1], p[2], p[6], p[5], submesh, r * Vector3.right);
        }

        /// <summary>Sided tapered cylinder between two points, radii at each end.</summary>
        public static void Prism(LowPolyMesh mesh, Vector3 a, Vector3 b, float ra, float rb, int sides,
            int submesh, bool caps = true)
        {
            var axis = b - a;
            // With a and b at the same point there is no axis to build around, so nothing is
            // drawn. This also means a zero-length Gem or a Disc with a zero normal draws nothing.
            if (axis.sqrMagnitude < 1e-8f) return;
            var w = axis.normalized;
            // The helper vector switches to right when the axis is within about 26° of vertical
            // (|dot| > 0.9). Otherwise the cross product would shrink towards zero. u and v are
            // unit vectors, square to each other and to w.
            var u = Vector3.Cross(w, Mathf.Abs(Vector3.Dot(w, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up).normalized;
            var v = Vector3.Cross(w, u);

            var ringA = new Vector3[sides];
            var ringB = new Vector3[sides];
            for (var k = 0; k < sides; k++)
            {
                // The half-step offset puts a flat face, not a corner, towards u. With 4 sides the
                // corners sit at 45°, 135°, 225° and 315°.
                var angle = (k + 0.5f) * Mathf.PI * 2f / sides;
                var offset = u * Mathf.Cos(angle) + v * Mathf.Sin(angle);
                ringA[k] = a + offset * ra;
                ringB[k] = b + offset * rb;
            }

            for (var k = 0; k < sides; k++)
            {
                var k1 = (k + 1) % sides;
                // The facet normal points from the axis to the middle of the edge. On a pointed
                // a-end (ra 0) that vector is zero, so the b-end ring supplies it.
                var n = ((ringA[k] + ringA[k1]) * 0.5f - a);
                if (n.sqrMagnitude < 1e-8f) n = ((ringB[k] + ringB[k1]) * 0.5f - b);
                mesh.Quad(ringA[k], ringA[k1], ringB[k1], ringB[k], submesh, n);
            }

            if (!caps) return;
            // Each cap is a fan from ring[0], sides − 2 triangles. A pointed end has no area and
            // gets no cap.
            for (var k = 1; k + 1 < sides; k++)
            {
                if (ra > 0.0001f) mesh.Triangle(ringA[0], ringA[k], ringA[k + 1], submesh, -w);
                if (rb > 0.0001f) mesh.Triangle(ringB[0], ringB[k], ringB[k + 1], submesh, w);
            }
        }

        /// <summary>A ring (torus-less hoop) around an axis — used for the circular gunports. A
        /// flat hoop of radius <paramref name="radius"/>, thickness <paramref name="thickness"/> about its rim.</summary>
        public static void Ring(LowPolyMesh mesh, Vector3 centre, Vector3 normal, float radius, float thickness,
            int segments, int submesh = 0)
        {
            var n = normal.normalized;
            var u = Vector3.Cross(n, Mathf.Abs(Vector3.Dot(n, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up).normalized;
            var v = Vector3.Cross(n, u);
            const int RingSides = 5;

            for (var k = 0; k < segments; k++)
            {
                var a0 = k * Mathf.PI * 2f / segments;
                var a1 = (k + 1) * Mathf.PI * 2f / segments;
                var o0 = u * Mathf.Cos(a0) + v * Mathf.Sin(a0);
                var o1 = u * Mathf.Cos(a1) + v * Mathf.Sin(a1);
                var p0 = centre + o0 * radius;
                var p1 = centre + o1 * radius;
                // A short five-sided tube segment per step around the rim, flat-shaded facets.
                var axis = (p1 - p0).normalized * (thickness * 0.5f);
                Prism(mesh, p0 - axis, p1 + axis, thickness * 0.5f, thickness * 0.5f, RingSides, submesh, caps: true);
            }
        }

        /// <summary>A bipyramid "gem" about an axis — the cannon's charged/power barrel light.</summary>
        public static void Gem(LowPolyMesh mesh, Vector3 centre, Vector3 axis, float height, float radius,
            int sides, int submesh)
        {
            var a = axis.normalized;
            var top = centre + a * (height * 0.5f);
            var bottom = centre - a * (height * 0.5f);
            // Two cones with their bases at centre, one pointing each way. Caps stay off because
            // the bases face each other inside the gem.
            Prism(mesh, centre, top, radius, 0f, sides, submesh, caps: false);
            Prism(mesh, centre, bottom, radius, 0f, sides, submesh, caps: false);
        }

        /// <summary>Flat disc (e.g. a mounting plate), thin in <paramref name="normal"/>.</summary>
        public static void Disc(LowPolyMesh mesh, Vector3 centre, Vector3 normal, float radius, int sides, int submesh)
        {
            var n = normal.normalized;
            // A prism only 0.02 m thick, centred on centre.
            Prism(mesh, centre - n * 0.01f, centre + n * 0.01f, radius, radius, sides, submesh);
        }
    }
}
