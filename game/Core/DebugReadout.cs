using System.Collections.Generic;

namespace Prinodex.Core
{
    /// <summary>
    /// The lines the developer overlay shows, keyed so that whatever reports one can replace or remove its own.
    /// </summary>
    public static class DebugReadout
    {
        private static readonly SortedDictionary<string, string> Entries = new SortedDictionary<string, string>();

        /// <summary>
        /// Setting a key again replaces its line instead of adding another. Removing an absent key
        /// does nothing.
        /// </summary>
        public static void Set(string key, string line) => Entries[key] = line;
        public static void Remove(string key) => Entries.Remove(key);

        /// <summary>Sorted by key, so every machine's overlay reads the same way down.</summary>
        public static IEnumerable<string> Lines => Entries.Values;
    }
}
