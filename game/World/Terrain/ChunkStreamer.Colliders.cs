using Prinodex.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Prinodex.World.Terrain
{
    public sealed partial class ChunkStreamer
    {
        /// Which cells need a solid: those within ColliderRadius of a focus (`ChunkFocus.All`)
        /// or a warm point, or of the way a moving one goes in the next LookAheadSeconds.
        /// A cell right by one, or in the way it goes (walking or faster), is urgent and
        /// built before the rest. A cell nobody comes near again gives its collider back.
        void UpdateColliders()
        {
            _near.Clear();
            var dt = Time.deltaTime;
            foreach (var t in ChunkFocus.All) Near(t, dt);
            foreach (var t in _warm) Near(t, dt);
            // Entries for transforms that come and go pile up here. Once there are more than eight
            // spare, all are dropped, and each point then goes one frame without look-ahead.
            if (_lastFocus.Count > ChunkFocus.All.Count + _warm.Count + 8) _lastFocus.Clear();
            // There is nothing to build and nothing to give back.
            if (_near.Count == 0 && !_anyCollider) return;

            foreach (var c in _chunks) { c.NeedsCollider = false; c.Urgent = false; c.UrgentDistance = float.MaxValue; }
            foreach (var (at, ahead, radius) in _near)
            {
                var keep = radius * 1.25f; // a cell keeps its collider a little past where it gets one
                foreach (var c in Within(Vector3.Min(at, ahead) - Vector3.one * keep, Vector3.Max(at, ahead) + Vector3.one * keep))
                {
                    if (c.Empty) continue;
                    var d = DistanceToSegment(c.Box, at, ahead);
                    // With radius 40, a cell gets a collider within 40 m of the path and keeps it
                    // out to 50 m.
                    if (d > radius && !(c.HasCollider && d <= keep)) continue;
                    c.NeedsCollider = true;
                    var here = Mathf.Sqrt(c.Box.SqrDistance(at));
                    // A cell turns urgent by its nearness now or its nearness to the path, but it
                    // is ordered by its distance now only.
                    if (here < EmergencyDistance || d < EmergencyDistance)
                    {
                        c.Urgent = true;
                        c.UrgentDistance = Mathf.Min(c.UrgentDistance, here);
                    }
                }
            }

            _anyCollider = false;
            foreach (var c in _chunks)
            {
                if (c.Empty) continue;
                // This counts cells by need, not by built collider, so a cell still waiting stops
                // the early return next frame.
                if (c.NeedsCollider) { _anyCollider = true; continue; }
                if (!c.HasCollider) continue;
                if (c.Collider != null) c.Collider.sharedMesh = null;
                // When the solid is the visual object itself it is kept, and only the link to it
                // is cleared.
                if (c.Solid != null && c.Solid != c.Visual) Object.Destroy(c.Solid);
                c.Solid = null;
                c.HasCollider = false;
            }
        }

        /// A focus or warm point in the owner's space, and where it will be LookAheadSeconds
        /// on at the speed it came since the last frame; a jump further than a collider's
        /// reach in one frame was a teleport, and leads nowhere.
        void Near(Transform t, float dt)
        {
            if (t == null) return;
            var at = _owner.InverseTransformPoint(t.position);
            var ahead = at;
            // The dt > 0 test guards the division when time stands still. A move of 2 m in 0.02 s
            // with LookAheadSeconds 0.5 reaches 50 m ahead.
            if (_lastFocus.TryGetValue(t, out var last) && dt > 0f && (at - last).magnitude < _options.ColliderRadius)
                ahead = at + (at - last) / dt * LookAheadSeconds;
            _lastFocus[t] = at;
            if (DistanceToSegment(_bounds, at, ahead) > _options.ColliderRadius) return; // nowhere near this island
            _near.Add((at, ahead, _options.ColliderRadius));
        }
    }
}
