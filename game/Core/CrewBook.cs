using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Prinodex.Core
{
    /// <summary>Who sails with whom, and the codes that get them together.</summary>
    /// <remarks>
    /// Nothing in it knows what an id looks like: a member is whatever string the caller identifies them by.
    /// </remarks>
    public sealed class CrewBook
    {
        /// <summary>
        /// Join and Load both enforce this cap, but Create does not, since a new crew starts with
        /// one member.
        /// </summary>
        public const int MaxMembers = 10;

        /// <summary>
        /// Every crew id kept here also has a member list with at least one entry, a code and a
        /// captain, and each member's id here matches the list they appear in.
        /// </summary>
        private readonly Dictionary<string, int> _crewOf = new Dictionary<string, int>();
        private readonly Dictionary<int, string> _codeOf = new Dictionary<int, string>();
        private readonly Dictionary<int, List<string>> _members = new Dictionary<int, List<string>>();
        private readonly Dictionary<int, string> _captainOf = new Dictionary<int, string>();
        /// <summary>
        /// Names are not removed when a member leaves, so a member who rejoins keeps the name they
        /// were shown under.
        /// </summary>
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>();
        /// <summary>
        /// Ids start at 1 because 0 means "in no crew" in CrewOf. Ids only ever go up, so an
        /// emptied crew's id is never handed out again.
        /// </summary>
        private int _next = 1;

        public CrewBook(int seed) { }

        /// <summary>0 when the member is nobody's.</summary>
        public int CrewOf(string member) => member != null && _crewOf.TryGetValue(member, out int c) ? c : 0;

        /// <summary>Null for a crew that no longer exists.</summary>
        public string CodeOf(int crew) => _codeOf.TryGetValue(crew, out string c) ? c : null;

        /// <summary>Empty for a crew that no longer exists, never null: every caller wants to iterate.</summary>
        public IReadOnlyList<string> Members(int crew) => _members.TryGetValue(crew, out var m) ? m : Array.Empty<string>();

        public string CaptainOf(int crew) => _captainOf.TryGetValue(crew, out string c) ? c : null;

        /// <summary>The name a member is shown under, so a crew isn't a list of ids.</summary>
        public string NameOf(string member) => member != null && _names.TryGetValue(member, out string n) ? n : null;

        public void SetName(string member, string name) { if (member != null && !string.IsNullOrEmpty(name)) _names[member] = name; }

        /// <summary>Every crew that exists, and its code.</summary>
        public IEnumerable<KeyValuePair<int, string>> Codes => _codeOf;

        /// <summary>Everyone who is in a crew, and which one.</summary>
        public IEnumerable<KeyValuePair<string, int>> Memberships => _crewOf;

        /// <summary>Whether the two sail together. A member is always in their own crew, even without one.</summary>
        public bool SameCrew(string a, string b)
            => a != null && b != null && (a == b || (CrewOf(a) is int c && c != 0 && c == CrewOf(b)));

        /// <summary>Leaving first, whatever they were in: a member is in one crew at a time.</summary>
        public int Create(string member, string name = null)
        {
            // This may delete the member's old crew if they were its last member.
            Leave(member);
            SetName(member, name);
            int id = _next++;
            _codeOf[id] = NewCode();
            // Add expects this list to exist already, so it must be created before Add is called.
            _members[id] = new List<string>();
            _captainOf[id] = member;
            Add(member, id);
            return id;
        }

        /// <summary>Why it couldn't be joined, or null. <paramref name="crew"/> is what it was joined as.</summary>
        public string Join(string member, string code, out int crew, string name = null)
        {
            crew = 0;
            string c = Normalise(code);
            if (c.Length == 0) return "Type a crew's code to join it.";
            // Codes are unique, so at most one crew matches.
            foreach (var pair in _codeOf) if (pair.Value == c) crew = pair.Key;
            if (crew == 0) return "No crew has that code.";
            // This is checked before the full check, so a full crew still reports that the member
            // is already in it.
            if (CrewOf(member) == crew) return "You're already in that crew.";
            // Both rejections happen before Leave, so a failed join leaves the member in their
            // current crew.
            if (Members(crew).Count >= MaxMembers) return $"That crew is full ({MaxMembers}).";
            Leave(member);
            SetName(member, name);
            Add(member, crew);
            return null;
        }

        /// <summary>Leaving, or being removed. A crew with nobody in it is gone, and its code with it; a
        /// captain who leaves hands over to the first member left.</summary>
        public void Leave(string member)
        {
            int crew = CrewOf(member);
            if (crew == 0) return;
            _crewOf.Remove(member);
            // This list always exists here because a nonzero CrewOf implies the crew exists.
            var list = _members[crew];
            list.Remove(member);
            if (list.Count == 0) { _members.Remove(crew); _codeOf.Remove(crew); _captainOf.Remove(crew); return; }
            // Add appends, so list[0] is the longest-standing member who is still in the crew.
            if (_captainOf[crew] == member) _captainOf[crew] = list[0];
        }

        /// <summary>Why it can't be done, or null. Only the captain can remove a member.</summary>
        public string Remove(string captain, string member)
        {
            int crew = CrewOf(captain);
            if (crew == 0 || CaptainOf(crew) != captain) return "Only the captain can remove someone.";
            // The captain cannot remove themselves. Going through Leave instead hands the
            // captaincy over.
            if (member == captain) return "Leave the crew instead.";
            if (CrewOf(member) != crew) return "They're not in your crew.";
            Leave(member);
            return null;
        }

        public string MakeCaptain(string captain, string member)
        {
            int crew = CrewOf(captain);
            if (crew == 0 || CaptainOf(crew) != captain) return "Only the captain can hand over the captaincy.";
            if (CrewOf(member) != crew || member == captain) return "They're not another member of your crew.";
            _captainOf[crew] = member;
            return null;
        }

        /// <summary>A new code. Anyone who still has the old one can no longer join with it.</summary>
        public string ChangeCode(string captain)
        {
            int crew = CrewOf(captain);
            if (crew == 0 || CaptainOf(crew) != captain) return "Only the captain can change the code.";
            // NewCode avoids every code in use, including this crew's old one, so the new code
            // always differs from it.
            _codeOf[crew] = NewCode();
            return null;
        }

        /// <summary>Uppercased, without spaces or dashes: what the player typed is judged, not trusted.</summary>
        public static string Normalise(string code)
        {
            // Null and empty both give "". Join rejects that, and Load skips it because its length
            // is not CodeLength.
            if (string.IsNullOrEmpty(code)) return "";
            var sb = new System.Text.StringBuilder();
            // The invariant upper-casing keeps the result the same under any culture. For example,
            // "ab-c d" becomes "ABCD".
            foreach (char c in code.ToUpperInvariant())
                if (!char.IsWhiteSpace(c) && c != '-') sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// This does not leave the old crew. Callers call Leave first and make sure the crew's list
        /// exists.
        /// </summary>
        private void Add(string member, int crew) { _crewOf[member] = crew; _members[crew].Add(member); }
        private string NewCode()
        {
            char[] c;
            string code;
            // There are 32 letters in 5 places, which gives 33,554,432 codes. The loop draws again
            // on any collision with a code in use.
            do { c = new char[CodeLength]; for (int i = 0; i < c.Length; i++) c[i] = CodeLetters[RandomNumberGenerator.GetInt32(CodeLetters.Length)]; code = new string(c); }
            while (_codeOf.ContainsValue(code));
            return code;
        }

        /// <summary>
        /// What has to survive between sessions: each crew's id, code, captain, members and their names,
        /// sorted by id.
        /// </summary>
        public Saved Save()
        {
            var s = new Saved();
            foreach (var crew in _members)
            {
                // Every crew in _members has a code and a captain, so these lookups don't throw.
                var c = new SavedCrew { Id = crew.Key, Code = _codeOf[crew.Key], Captain = _captainOf[crew.Key] };
                // Members and Names are parallel lists. A member with no name is saved as "",
                // which SetName ignores when the save is loaded.
                foreach (string member in crew.Value) { c.Members.Add(member); c.Names.Add(NameOf(member) ?? ""); }
                s.Crews.Add(c);
            }
            // Dictionary order is not guaranteed, so sorting keeps the saved output stable.
            s.Crews.Sort((a, b) => a.Id.CompareTo(b.Id));
            return s;
        }

        public void Load(Saved saved)
        {
            // _names is not cleared, so names from before the load survive unless the save
            // overwrites them.
            _crewOf.Clear(); _codeOf.Clear(); _members.Clear(); _captainOf.Clear(); _next = 1;
            if (saved?.Crews == null) return;
            foreach (var c in saved.Crews)
            {
                string code = Normalise(c.Code);
                // A crew is skipped if its id is 0 or below, if its id is a repeat, if its code is
                // the wrong length, or if its code is already taken.
                if (c.Id <= 0 || _members.ContainsKey(c.Id) || code.Length != CodeLength || _codeOf.ContainsValue(code)) continue;
                var members = new List<string>();
                // Only the first MaxMembers accepted members are kept, and the rest are dropped.
                for (int i = 0; i < (c.Members?.Count ?? 0) && members.Count < MaxMembers; i++)
                {
                    string m = c.Members[i];
                    // A member listed in two crews stays in the first one loaded.
                    if (string.IsNullOrEmpty(m) || _crewOf.ContainsKey(m)) continue;
                    members.Add(m);
                    _crewOf[m] = c.Id;
                    // Names are indexed by the saved position i, so skipped members don't shift
                    // the names of the others.
                    if (c.Names != null && i < c.Names.Count) SetName(m, c.Names[i]);
                }
                // A crew with no loadable members is dropped, just as Leave removes an emptied
                // crew.
                if (members.Count == 0) continue;
                _members[c.Id] = members;
                _codeOf[c.Id] = code;
                // A captain who isn't among the members loaded gives way to the first of them.
                _captainOf[c.Id] = members.Contains(c.Captain) ? c.Captain : members[0];
                // This moves _next past the highest loaded id, so new crews never collide with
                // loaded ones.
                _next = Math.Max(_next, c.Id + 1);
            }
        }

        /// <summary>On disk — the ids the players are keyed by are in here, which is the whole reason a crew
        /// still knows who its members are after everyone's left.</summary>
        [Serializable] public sealed class Saved { public List<SavedCrew> Crews = new List<SavedCrew>(); }
        [Serializable] public sealed class SavedCrew { public int Id; public string Code, Captain; public List<string> Members = new List<string>(), Names = new List<string>(); }

        /// <summary>No look-alikes (no I, O, 0 or 1), since the code is <i>typed</i>.</summary>
        public const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// Load rejects any saved code of a different length, so changing this drops those crews.
        /// </summary>
        public const int CodeLength = 5;
    }
}
