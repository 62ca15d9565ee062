using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>
    /// Collides a bumpers-only ship against the solid world by treating the ship's own
    /// boxes as the hull.
    /// </summary>
    public static class ShipCollision
    {
        /// <summary>
        /// Result of one Resolve call. The default value has a zero Normal, so a solve that found
        /// nothing reads as no hit. Push sums every iteration, while Normal and Point come only
        /// from the first iteration that pushed.
        /// </summary>
        public struct Contact
        {
            /// <summary>total push applied to the body this solve</summary>
            public Vector3 Push;
            /// <summary>normal of the deepest penetration when it was first found (for slide/bounce) — ZERO = no hit</summary>
            public Vector3 Normal;
            /// <summary>world centre of the bumper that held that same deepest penetration, in the pose it was tested in</summary>
            public Vector3 Point;
            public bool Hit => Normal != Vector3.zero;
        }

        /// <summary>
        /// Everything except layers 8, 9 and 10.
        /// </summary>
        public static int SolidMask => ~((1 << 8)
            | (1 << 9)
            | (1 << 10));

        /// <summary>
        /// An overlap this shallow or shallower ends the solve. This way a ship resting against
        /// something is not nudged every iteration.
        /// </summary>
        const float ResolveEpsilon = 0.0005f;
        /// <summary>
        /// Each push goes one millimetre past the measured depth so the box ends just clear. A
        /// depth of 0.020 gives a push of 0.021.
        /// </summary>
        const float ResolveSlop = 0.001f;

        /// <summary>
        /// One buffer shared by Resolve and Overlapping. Any overlaps past 32 are dropped by the
        /// NonAlloc query. The ignore callback runs while this buffer is being read, so it must not
        /// call back into either method.
        /// </summary>
        static readonly Collider[] Overlaps = new Collider[32];

        /// <summary>
        /// Sequential depenetration against the solid world. Each iteration pushes the body
        /// out along the normal of the deepest penetration found, until nothing overlaps
        /// or the iterations run out.
        ///
        /// Each iteration recomputes the bumper world centres from the pushed position using the
        /// rotation passed in, so later contacts see the geometry the earlier pushes produced.
        /// </summary>
        public static Contact Resolve(BoxCollider[] bumpers, ref Vector3 position,
            Quaternion rotation, System.Func<Collider, bool> ignore, int iterations = 3)
        {
            Contact c = default;
            // A null or empty bumper array returns the default contact, so Hit is false.
            if (bumpers == null || bumpers.Length == 0) return c;
            // Zero or negative iterations also return the default contact untouched.
            for (int iter = 0; iter < iterations; iter++)
            {
                // Deepest penetration first: only that contact is resolved this iteration.
                float best = 0f;
                // The best depth starts at 0, so a zero-depth touch is never picked and the loop
                // can break on it.
                Vector3 bestNormal = Vector3.zero;
                Vector3 bestPoint = Vector3.zero;
                foreach (var b in bumpers)
                {
                    // A destroyed or unassigned bumper slot is skipped rather than failing the
                    // whole solve.
                    if (b == null) continue;
                    // The pose is rebuilt from the pushed position and the rotation passed in, not
                    // from the transform's current world pose. localPosition is taken as relative
                    // to the ship root, so bumpers are expected to sit directly under it.
                    Vector3 worldPos = position + rotation * b.transform.localPosition;
                    Vector3 boxCentre = BoxAt(b, worldPos, rotation, out Vector3 halfExtents);
                    // Only layers in SolidMask are queried, and trigger colliders are left out.
                    int hits = Physics.OverlapBoxNonAlloc(boxCentre, halfExtents, Overlaps,
                        rotation, SolidMask, QueryTriggerInteraction.Ignore);
                    for (int i = 0; i < hits; i++)
                    {
                        Collider o = Overlaps[i];
                        // The bumper itself and anything the caller rejects, such as the ship's
                        // own colliders, never count.
                        if (o == b || ignore(o)) continue;
                        // ComputePenetration gets the transform's pose (worldPos) because it
                        // applies the collider's own centre and scale itself. boxCentre is only
                        // for the overlap query.
                        if (Physics.ComputePenetration(
                            b, worldPos, rotation,
                            o, o.transform.position, o.transform.rotation,
                            out Vector3 dir, out float dist))
                        {
                            // ComputePenetration yields the minimum translation that
                            // resolves the contact.
                            if (dist > best)
                            {
                                best = dist;
                                bestNormal = dir;
                                bestPoint = boxCentre;
                            }
                        }
                    }
                }
                // This is also where the loop ends when nothing overlapped at all, since best is
                // still 0.
                if (best <= ResolveEpsilon) break;

                Vector3 push = bestNormal * (best + ResolveSlop);
                position += push;
                c.Push += push;
                // Later iterations only push. Slide and bounce see the first deepest contact, not
                // the secondary ones found after it.
                if (c.Normal == Vector3.zero)
                {
                    c.Normal = bestNormal;
                    c.Point = bestPoint;
                }
            }
            return c;
        }

        /// <summary>The bumper's box with its transform at worldPos and rotation: its centre and half extents, the
        /// collider's own centre offset and scale taken in.</summary>
        static Vector3 BoxAt(BoxCollider b, Vector3 worldPos, Quaternion rotation, out Vector3 halfExtents)
        {
            // Half extents take the absolute scale because OverlapBox needs non-negative sizes.
            // The centre offset keeps the signed scale, so a mirrored bumper's offset is mirrored
            // too. Size (2,1,4) at scale (1,-1,0.5) gives half extents (1,0.5,1).
            Vector3 scale = b.transform.lossyScale;
            halfExtents = Vector3.Scale(b.size * 0.5f, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            return worldPos + rotation * Vector3.Scale(b.center, scale);
        }

        /// <summary>
        /// True if any bumper overlaps a solid collider that `ignore`
        /// doesn't reject.
        /// </summary>
        public static bool Overlapping(BoxCollider[] bumpers, Vector3 position,
            Quaternion rotation, System.Func<Collider, bool> ignore)
        {
            // A null array means nothing overlaps. An empty one falls through to false.
            if (bumpers == null) return false;
            foreach (var b in bumpers)
            {
                if (b == null) continue;
                Vector3 boxCentre = BoxAt(b, position + rotation * b.transform.localPosition, rotation, out Vector3 halfExtents);
                int hits = Physics.OverlapBoxNonAlloc(boxCentre, halfExtents, Overlaps,
                    rotation, SolidMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits; i++)
                {
                    Collider o = Overlaps[i];
                    if (o == b || ignore(o)) continue;
                    // The first collider that is not rejected is enough. No depth is computed, so
                    // even a grazing overlap keeps a ship in its clearing state.
                    return true;
                }
            }
            return false;
        }
    }
}
