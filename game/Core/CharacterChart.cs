using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Core
{
    /// <summary>What a character has seen of the world, kept with them: islands sighted,
    /// islands visited, and the kinds of thing noted where. The shape is what gets
    /// serialised.</summary>
    [System.Serializable]
    public sealed class CharacterChart
    {
        /// <summary>Notes of one kind inside this many metres of each other count as one.</summary>
        public const float SameSpot = 3f;

        public List<int> Seen = new List<int>();
        public List<int> Visited = new List<int>();
        public List<ChartNote> Notes = new List<ChartNote>();

        public bool HasSeen(int island) => Seen.Contains(island);
        public bool HasVisited(int island) => Visited.Contains(island);

        public bool MarkSeen(int island)
        {
            if (Seen.Contains(island)) return false;
            Seen.Add(island);
            return true;
        }

        /// <summary>
        /// Visiting also marks the island seen, so Visited stays within Seen.
        /// </summary>
        public bool MarkVisited(int island)
        {
            MarkSeen(island);
            if (Visited.Contains(island)) return false;
            Visited.Add(island);
            return true;
        }

        /// <summary>
        /// Distances are compared squared, so a note closer than 3 m (9 when squared) matches.
        /// Notes exactly 3 m apart do not.
        /// </summary>
        public bool HasNote(byte kind, Vector3 at)
        {
            foreach (var note in Notes)
                if (note.Kind == kind && (note.At - at).sqrMagnitude < SameSpot * SameSpot)
                    return true;
            return false;
        }

        public bool Note(int island, byte kind, Vector3 at)
        {
            // A note also marks its island seen, even when the note itself is a duplicate and
            // isn't added.
            MarkSeen(island);
            if (HasNote(kind, at)) return false;
            Notes.Add(new ChartNote { Island = island, Kind = kind, At = at });
            return true;
        }

        /// <summary>Takes on the other's sighted islands and notes. Returns what was new:
        /// islands added, notes added.</summary>
        public (int islands, int notes) Merge(CharacterChart other)
        {
            if (other == null) return (0, 0);
            int islands = 0, notes = 0;
            // Visited isn't taken over. A merge shares what was sighted, not where this character
            // has been.
            foreach (var island in other.Seen)
                if (MarkSeen(island)) islands++;
            foreach (var note in other.Notes)
                if (Note(note.Island, note.Kind, note.At)) notes++;
            return (islands, notes);
        }

        /// <summary>
        /// The copy gets fresh lists, so adding to or removing from them leaves this chart's lists
        /// as they were.
        /// </summary>
        public CharacterChart Copy() => new CharacterChart
        {
            Seen = new List<int>(Seen),
            Visited = new List<int>(Visited),
            Notes = new List<ChartNote>(Notes),
        };

        /// <summary>For loading records written before charts existed, after a read has
        /// slipped a missing array through. Returns the chart itself for chaining.</summary>
        public static CharacterChart Mend(CharacterChart chart)
        {
            if (chart == null) chart = new CharacterChart();
            chart.Seen ??= new List<int>();
            chart.Visited ??= new List<int>();
            chart.Notes ??= new List<ChartNote>();
            return chart;
        }
    }
}
