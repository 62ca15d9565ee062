using System.Linq;

namespace Prinodex.Core
{
    /// <summary>What a character name may be, in one place so the server and the client's
    /// early check agree. Plain letters and numbers plus spaces, hyphens and apostrophes.
    /// Names that pass for staff or the game, and slurs, are blocked.</summary>
    public static class NameRules
    {
        static readonly string[] Blocked = { "admin", "moderator", "official", "prinodex", "developer", "fuck", "shit", "cunt", "nigg", "fag", "rape", "nazi", "hitler", "whore", "slut", "bitch", "retard" };

        /// <summary>
        /// Splits on spaces only. Runs of spaces become one, while a tab stays in and then fails
        /// Check.
        /// </summary>
        public static string Tidy(string name) => string.Join(" ",
            (name ?? "").Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries));

        /// <summary>
        /// Keeps only letters and digits, in lower case, so "Ann-Marie" and "annmarie" share the
        /// key "annmarie".
        /// </summary>
        public static string Key(string name) => new string(Tidy(name).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        static bool Plain(char c) => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');

        public static string Check(string name)
        {
            name = Tidy(name);
            if (name.Length < CharacterLook.NameMin) return $"A name needs at least {CharacterLook.NameMin} characters.";
            if (name.Length > CharacterLook.NameMax) return $"A name can have at most {CharacterLook.NameMax} characters.";
            if (!name.All(c => Plain(c) || c == ' ' || c == '-' || c == '\'')) return "Use only letters, numbers, spaces, hyphens and apostrophes.";
            if (!char.IsLetter(name[0])) return "A name has to start with a letter.";
            // No two of space, hyphen or apostrophe may stand together: "O'Neil" passes,
            // "Ann--Marie" doesn't.
            for (int i = 1; i < name.Length; i++)
                if (!Plain(name[i]) && !Plain(name[i - 1])) return "Put a letter between spaces, hyphens and apostrophes.";
            if (!Plain(name[name.Length - 1])) return "A name has to end with a letter or number.";
            var key = Key(name);
            // Matched on the key, so spaces or punctuation inside a blocked word don't get it
            // past, even inside a longer word.
            if (Blocked.Any(key.Contains)) return "That name isn't allowed.";
            return null;
        }
    }
}
