using UnityEngine;

namespace Prinodex.World.Isle
{
    public sealed partial class IsleShape
    {
        // The one rule, from a column's two heights and its distance inside the
        // outline: rock between the bottom and the top and inside the outline, whose
        // face the cliff noise roughens into overhangs; the caves and the hollow's
        // chasm cut out of that, and the ledge, the arches and the spans put back.
        // Positive is rock, about the metres to the nearest face; negative is air.
        private float Density(float top, float bottom, float edge, float x, float y, float z)
        {
            var cliff = edge + _cliff.Fractal(x / 18f, y / 12f, z / 18f, 3, 0.5f) * 5f;
            var d = Mathf.Min(Mathf.Min(top - y, y - bottom), cliff);
            if (_layout.Caves.Count > 0)
                d = Mathf.Min(d, -CaveAir(x, y, z));
            if (_hollow != null && _hollowBox.Contains(new Vector3(x, y, z)))
            {
                d = Mathf.Min(d, -HollowAir(x, y, z));
                // Put back only after the chasm is carved; the other order would let HollowAir cut
                // the ledge and arches away.
                d = Mathf.Max(d, Mathf.Max(LedgeRock(x, y, z), ArchRock(x, y, z)));
            }
            // Spans come last, so no cave or chasm cuts through them.
            foreach (var span in _layout.Spans)
                d = Mathf.Max(d, SpanRock(span, x, y, z));
            return d;
        }
    }
}
