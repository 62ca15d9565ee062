using UnityEngine;

namespace Prinodex.Core
{
    /// <summary>
    /// Anything you can get off while it's still moving. Coming into a ship's
    /// bumper rim is why this isn't just a body that's parented.
    /// </summary>
    public interface ITravelling
    {
        /// <summary>
        /// Whether the thing is moving right now; the summary above says it can still be got off.
        /// </summary>
        bool Travelling { get; }

        /// Aboard: the trolley, the ship or the train. The boat's covered deck is
        /// a vehicle too and isn't this: sitting out on the water has to be just
        /// leaving it, or it isn't there to be reached.
        bool OnlyInOpenSky { get; }
    }
}
