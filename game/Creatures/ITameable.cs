/*
 * Declares the contract for a tameable creature: read-only state properties plus one method that
 * turns an offering on or off.
 */
using FishNet.Connection;

namespace Prinodex.Creatures
{
    public interface ITameable
    {
        bool Tamed { get; }
        float Trust { get; }
        bool Visible { get; }
        string Called { get; }
        string CalledHidden { get; }
        string BaitName { get; }
        string[] Bait { get; }
        /// <summary>
        /// The caller connection defaults to null, so code without a FishNet connection at hand can
        /// omit it.
        /// </summary>
        void SetOffering(bool offering, NetworkConnection caller = null);
    }
}
