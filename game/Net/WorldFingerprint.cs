using System.Linq;
using FishNet.Managing;
using UnityEngine;

namespace Prinodex.Net
{
    /// <summary>
    /// A short hash of the loaded scene objects' scene ids, so a browser can tell whether a
    /// server runs the same world. FNV-1a 64 bit, because String.GetHashCode is randomized
    /// per process.
    /// </summary>
    public static class WorldFingerprint
    {
        /// <summary>
        /// Cached after the first read, so scenes loaded later don't change it.
        /// </summary>
        static string _current;

        /// <summary>The fingerprint, computed once.</summary>
        public static string Current => _current ?? (_current = Compute());

        static string Compute()
        {
            // SceneId isn't public. If the field isn't found every id reads as 0, and only the
            // object count still varies.
            var field = typeof(FishNet.Object.NetworkObject).GetField("SceneId",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            ulong[] ids = Object.FindObjectsByType<FishNet.Object.NetworkObject>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(n => n.IsSceneObject)
                .Select(n => field != null ? (ulong)field.GetValue(n) : 0UL)
                .OrderBy(id => id)
                .ToArray();

            // FNV-1a 64-bit offset basis. The multiplier below is the FNV 64-bit prime. Bytes are
            // fed low byte first.
            ulong hash = 14695981039346656037UL;
            void Add(ulong value)
            {
                unchecked
                {
                    for (int b = 0; b < 8; b++)
                    {
                        hash ^= (value >> (8 * b)) & 0xFF;
                        hash *= 1099511628211UL;
                    }
                }
            }

            // The count goes in first, ahead of the ids.
            Add((ulong)ids.Length);
            foreach (ulong id in ids) Add(id);

            // Only the low 32 bits are kept, written as 8 hex digits.
            string fingerprint = (hash & 0xFFFFFFFFUL).ToString("x8");
            Debug.Log($"[Prinodex] World fingerprint {fingerprint} ({ids.Length} scene objects).");

            return fingerprint;
        }
    }
}
