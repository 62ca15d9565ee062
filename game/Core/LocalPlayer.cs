using UnityEngine;

namespace Prinodex.Core
{
    /// The local player's avatar, for scripts that need it.
    public static class LocalPlayer
    {
        /// <summary>
        /// Null until something assigns it.
        /// </summary>
        public static Transform Transform { get; set; }

        /// <summary>
        /// Defaults to false.
        /// </summary>
        public static bool InputLocked { get; set; }
    }
}
