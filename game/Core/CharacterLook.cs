/*
 * Holds a character's appearance as a copyable value and moves it between three forms: a seeded
 * random roll, a pipe-separated string, and a clamped struct whose indices all fall inside the
 * tables below. TryDecode always passes its result through Clamped, so anything read back from
 * text is in range. Local chooses the client's own look from launch arguments first, then from
 * PlayerPrefs, rolling and storing a new one only when nothing decodes.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Prinodex.Core
{
    /// <summary>How a character looks. A flat, copyable set of choices: body, skin tone,
    /// hair style and colour, outfit and colourway, a beard, a hood, and a name. It encodes
    /// to nothing but a few integers and a name.</summary>
    [Serializable]
    public struct CharacterLook : IEquatable<CharacterLook>
    {
        public const byte CurrentVersion = 1;
        public const int HairStyles = 6, Outfits = 3, Colourways = 2;
        public const int NameMin = 3, NameMax = 16;

        /// <summary>
        /// Zero marks a look that was never filled in: IsSet tests it and TryDecode refuses it.
        /// </summary>
        public byte Version;
        public bool Female;
        /// <summary>
        /// Skin and HairColour index SkinTones and HairColours; HairStyle and Outfit index the name
        /// arrays.
        /// </summary>
        public byte Skin, HairStyle, HairColour, Outfit, Colourway;
        public bool Beard, Hood;
        public string Name;

        public static readonly string[] HairStyleNames = { "Bald", "Parted", "Buzzed", "Cropped", "Long", "Buns" };

        /// <summary>The hair styles open to each body.</summary>
        public static int[] HairStylesFor(bool female) => female ? new[] { 0, 1, 4, 5 } : new[] { 0, 1, 2, 3, 4 };
        public static readonly string[] OutfitNames = { "Ranger", "Peasant", "Sport" };

        public bool IsSet => Version != 0;

        public static CharacterLook Random(int seed)
        {
            // The seed is mixed before use, so one seed always rolls the same look.
            var r = new System.Random(seed * 7919 + 101);
            bool female = r.Next(2) == 0;
            // One roll in eight is bald; otherwise hair is drawn evenly from the body's styles
            // after style 0, e.g. female draws from {1, 4, 5} with r.Next(3). Only male bodies can
            // roll a beard, and the name starts empty.
            return new CharacterLook
            {
                Version = CurrentVersion,
                Female = female,
                Skin = (byte)r.Next(SkinTones.Length),
                HairStyle = (byte)(r.Next(8) == 0 ? 0 : HairStylesFor(female).Skip(1).ElementAt(r.Next(HairStylesFor(female).Length - 1))),
                HairColour = (byte)r.Next(HairColours.Length),
                Beard = !female && r.Next(2) == 0,
                Outfit = (byte)r.Next(Outfits),
                Colourway = (byte)r.Next(Colourways),
                Hood = r.Next(4) == 0,
                Name = "",
            };
        }

        /// <summary>
        /// Works on a copy, so the original is left as it was. Each index is cut to its last valid
        /// value. A style the body can't wear falls back to 4 for female and 1 for male, e.g.
        /// female style 2 becomes 4. The name is only trimmed and cut to NameMax; NameRules is not
        /// applied here.
        /// </summary>
        public CharacterLook Clamped()
        {
            var look = this;
            look.Version = CurrentVersion;
            look.Skin = (byte)Mathf.Min(Skin, SkinTones.Length - 1);
            look.HairStyle = (byte)Mathf.Min(HairStyle, HairStyles - 1);
            if (Array.IndexOf(HairStylesFor(Female), look.HairStyle) < 0)
                look.HairStyle = (byte)(Female ? 4 : 1);
            look.HairColour = (byte)Mathf.Min(HairColour, HairColours.Length - 1);
            look.Outfit = (byte)Mathf.Min(Outfit, Outfits - 1);
            look.Colourway = (byte)Mathf.Min(Colourway, Colourways - 1);
            look.Beard = Beard && !Female;
            look.Name = (Name ?? "").Trim();
            if (look.Name.Length > NameMax) look.Name = look.Name.Substring(0, NameMax);
            return look;
        }

        /// <summary>
        /// Pipes are stripped from the name so the text always splits back into exactly ten parts,
        /// e.g. Lab encodes as "1|0|4|1|2|0|0|0|0|".
        /// </summary>
        public string Encode() => string.Join("|", Version, Female ? 1 : 0, Skin, HairStyle, HairColour, Outfit, Colourway, Beard ? 1 : 0, Hood ? 1 : 0, (Name ?? "").Replace("|", ""));

        /// <summary>
        /// Fails on fewer than ten parts or on a version that is missing or zero. A field that
        /// won't parse becomes 0, and only "1" counts as true. Parts past the tenth are ignored.
        /// </summary>
        public static bool TryDecode(string text, out CharacterLook look)
        {
            look = default;
            var parts = (text ?? "").Split('|');
            byte B(int i) => byte.TryParse(parts[i], out var v) ? v : (byte)0;
            if (parts.Length < 10 || !byte.TryParse(parts[0], out var version) || version == 0) return false;
            look = new CharacterLook { Version = version, Female = parts[1] == "1", Skin = B(2),
                HairStyle = B(3), HairColour = B(4), Outfit = B(5), Colourway = B(6),
                Beard = parts[7] == "1", Hood = parts[8] == "1", Name = parts[9] }.Clamped();
            return true;
        }

        /// <summary>A known look to put on for tests, shots and the lab: pale skin and
        /// obvious hair, so anything placed on it can be seen against the face.</summary>
        public static CharacterLook Lab => new CharacterLook { Version = CurrentVersion, Skin = 4, HairStyle = 1, HairColour = 2, Name = "" };

        /// <summary>How this client dresses itself. A lab launch gets the fixed look, a launch
        /// with a look seed the seeded one, and otherwise the look is kept between runs,
        /// rolled once for a new install.</summary>
        public static CharacterLook Local()
        {
            // Order sets precedence: lab launch, then look seed, then the stored look, then a
            // fresh roll.
            var args = LaunchArgs.Current;
            if (args.PlayerLab) return Lab;
            if (args.LookSeed != null) return Random(args.LookSeed.Value);
            if (TryDecode(PlayerPrefs.GetString(LocalKey, ""), out var kept)) return kept;
            // The roll is stored at once, so later runs decode the same look instead of rolling
            // again.
            var rolled = Random(Environment.TickCount);
            PlayerPrefs.SetString(LocalKey, rolled.Encode());
            PlayerPrefs.Save();
            return rolled;
        }

        const string LocalKey = "Prinodex.Look";

        /// <summary>
        /// A null name and an empty one compare equal.
        /// </summary>
        public bool Equals(CharacterLook o) => Version == o.Version && Female == o.Female && Skin == o.Skin
            && HairStyle == o.HairStyle && HairColour == o.HairColour && Outfit == o.Outfit
            && Colourway == o.Colourway && Beard == o.Beard && Hood == o.Hood && (Name ?? "") == (o.Name ?? "");
        public override bool Equals(object obj) => obj is CharacterLook look && Equals(look);
        /// <summary>
        /// HashCode.Combine takes at most eight values, so the last three are combined first and
        /// passed in as one.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Version, Female, Skin, HairStyle, HairColour, Outfit, Colourway, HashCode.Combine(Beard, Hood, Name));

        /// <summary>
        /// Leaves out Version and Name.
        /// </summary>
        public override string ToString() => $"{(Female ? "female" : "male")} skin {Skin} hair {HairStyle}/{HairColour}{(Beard ? " beard" : "")} outfit {Outfit}/{Colourway}{(Hood ? " hood" : "")}";

        /// <summary>Skin tones from lightest to deepest.</summary>
        public static readonly Color[] SkinTones =
        {
            new Color(1.00f, 1.00f, 1.00f),
            new Color(0.98f, 0.97f, 0.95f),
            new Color(0.95f, 0.92f, 0.89f),
            new Color(0.91f, 0.86f, 0.81f),
            new Color(0.85f, 0.79f, 0.72f),
            new Color(0.77f, 0.69f, 0.61f),
            new Color(0.68f, 0.59f, 0.50f),
            new Color(0.59f, 0.49f, 0.42f),
            new Color(0.50f, 0.41f, 0.34f),
            new Color(0.41f, 0.33f, 0.27f),
            new Color(0.32f, 0.26f, 0.22f),
            new Color(0.25f, 0.20f, 0.17f),
        };

        /// <summary>Hair colours: browns, reds and blondes, then greys.</summary>
        public static readonly Color[] HairColours =
        {
            new Color(0.12f, 0.10f, 0.09f),
            new Color(0.28f, 0.18f, 0.11f),
            new Color(0.53f, 0.33f, 0.19f),
            new Color(0.79f, 0.54f, 0.33f),
            new Color(0.70f, 0.26f, 0.12f),
            new Color(1.09f, 0.49f, 0.18f),
            new Color(1.09f, 0.82f, 0.47f),
            new Color(1.49f, 1.23f, 0.74f),
            new Color(1.61f, 1.54f, 1.33f),
            new Color(0.88f, 0.88f, 0.88f),
            new Color(1.58f, 1.58f, 1.54f),
            new Color(0.35f, 0.35f, 0.37f),
        };

        public static readonly Color PaleSkin = new Color(0.93f, 0.71f, 0.57f);
    }
}
