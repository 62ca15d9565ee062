using UnityEngine;

namespace Prinodex.Core
{
    /// <summary>
    /// Where to put a player when the scene gave them nowhere.
    /// </summary>
    public static class FallbackSpawn
    {
        /// <summary>
        /// This is a mutable field, not a const, so whatever changes it changes every later
        /// fallback spawn.
        /// </summary>
        public static Vector3 Position = new Vector3(0f, 2f, 0f);
    }
}
