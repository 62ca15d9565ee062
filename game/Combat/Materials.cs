using System;
using System.Collections.Generic;
using System.Linq;

namespace Prinodex.Combat
{
    /// <summary>
    /// The ten-step material ladder: ten woods and ten metals, each with one good
    /// stat and one bad one, plus the ores the metals come from.
    ///
    /// This is pure data and pure functions, keyed by item id, so it can be
    /// tested without Unity.
    /// </summary>
    public static class Materials
    {
        /// <summary>
        /// One step on the ladder. Smelts names the metal an ore makes. It is
        /// null for the one ore with no furnace recipe.
        /// </summary>
        public sealed class Material
        {
            /// <summary>
            /// Good and Bad are set only for woods and metals. Smelts is set only for ores.
            /// </summary>
            public string Id, Name, Colour, From, Good, Bad, Smelts;
            public Kind Kind;
            public int Level;
        }

        public enum Kind : byte { Wood, Metal, Ore }

        /// <summary>Category ids fix and repair inputs accept in place of a named material.</summary>
        public const string AnyWood = "any_wood";
        public const string AnyMetal = "any_metal";

        /// <summary>
        /// Material item ids. Level 1 keeps the old item ids (wood/metal). Every
        /// level above gets a new id.
        /// </summary>
        public const string Greenalder = "wood";
        public const string Blushwood = "blushwood";
        public const string Needlefir = "needlefir";
        public const string RussetOak = "russet_oak";
        public const string Capwood = "capwood";
        public const string Knotwillow = "knotwillow";
        public const string Greyspar = "greyspar";
        public const string Boneash = "boneash";
        public const string Cinderheart = "cinderheart";
        public const string Skyroot = "skyroot";
        /// <summary>
        /// Like greenalder, level 1 metal keeps the old plain id.
        /// </summary>
        public const string ScrapIron = "metal";
        public const string Copper = "copper";
        public const string Tin = "tin";
        public const string Bronze = "bronze";
        public const string Iron = "iron";
        public const string Darklead = "darklead";
        public const string Stormsilver = "stormsilver";
        public const string Steel = "steel";
        public const string Driftore = "driftore";
        public const string Sunsteel = "sunsteel";
        public const string CopperOre = "copper_ore";
        public const string TinOre = "tin_ore";
        public const string IronOre = "iron_ore";
        public const string DarkleadOre = "darklead_ore";
        public const string StormsilverOre = "stormsilver_ore";
        public const string DriftoreOre = "driftore_ore";
        public const string AshCrystal = "ash_crystal";

        private static Material Wood(string id, string name, int level, string colour,
            string from, string good, string bad) => new Material
            {
                Id = id, Name = name, Kind = Kind.Wood, Level = level, Colour = colour,
                From = from, Good = good, Bad = bad
            };

        private static Material Metal(string id, string name, int level, string colour,
            string from, string good, string bad) => new Material
            {
                Id = id, Name = name, Kind = Kind.Metal, Level = level, Colour = colour,
                From = from, Good = good, Bad = bad
            };

        /// <summary>
        /// Ores carry no Good or Bad, and Describe never reads them for ores.
        /// </summary>
        private static Material Ore(string id, string name, int level, string colour,
            string from, string smelts) => new Material
            {
                Id = id, Name = name, Kind = Kind.Ore, Level = level, Colour = colour,
                From = from, Smelts = smelts
            };

        /// <summary>
        /// The ladder in order: woods 1-10, then metals 1-10, then the ores the
        /// metals above scrap come from. Colours are set so every material reads
        /// as itself without its icon.
        /// </summary>
        public static readonly Material[] All =
        {
            Wood(Greenalder, "greenalder", 1, "#d9c48f", "Meadow trees",
                "cheap and plentiful", "weak, and weathers badly"),
            Wood(Blushwood, "blushwood", 2, "#e8b9b4", "Blossom trees",
                "very light", "brittle"),
            Wood(Needlefir, "needlefir", 3, "#d6a85a", "Pinewood trees",
                "light and fairly strong", "burns easily"),
            Wood(RussetOak, "russet oak", 4, "#8e4f33", "Autumn trees",
                "tough", "heavy"),
            Wood(Capwood, "capwood", 5, "#ece3cf", "the giant fungus of mushroom woods",
                "extremely light", "soft: it dents easily"),
            Wood(Knotwillow, "knotwillow", 6, "#5b3a4f", "the twisted trees of mushroom woods",
                "flexes, and takes ramming well", "costs more to work"),
            Wood(Greyspar, "greyspar", 7, "#a9aeb2", "Highland pines",
                "strong for its weight, and weatherproof", "the trees are sparse"),
            Wood(Boneash, "boneash", 8, "#ede6d6", "Deadwood trees",
                "very light and hard", "shatters under cannon fire"),
            Wood(Cinderheart, "cinderheart", 9, "#3a302c", "Ashfall trees",
                "fire and lightning proof", "very heavy"),
            Wood(Skyroot, "skyroot", 10, "#5c4f9e", "the great trees of the farthest zone",
                "the best strength for its weight", "few trees, slow to grow back"),
            Metal(ScrapIron, "scrap iron", 1, "#8d8f94", "recycling old metal tech",
                "no mining needed", "heavy and weak"),
            Metal(Copper, "copper", 2, "#c87a4a", "smelting copper ore",
                "coils and instruments", "soft, and draws lightning"),
            Metal(Tin, "tin", 3, "#c9cfd4", "smelting tin ore",
                "light", "very soft: mostly for alloys"),
            Metal(Bronze, "bronze", 4, "#b08a4c", "alloying copper and tin at a part crafter",
                "an all-rounder that doesn't rust", "has to be alloyed"),
            Metal(Iron, "iron", 5, "#6e7075", "smelting iron ore",
                "strong", "heavy, and rust-swarms love it"),
            Metal(Darklead, "darklead", 6, "#3f4552", "smelting darklead ore",
                "ballast and armour", "extremely heavy"),
            Metal(Stormsilver, "stormsilver", 7, "#cfd8e6", "smelting stormsilver ore",
                "shields against lightning", "weak as structure"),
            Metal(Steel, "steel", 8, "#8a97a6", "alloying iron and darklead at a part crafter",
                "very strong", "heavy and costly"),
            Metal(Driftore, "driftore", 9, "#a8d2e8", "smelting driftore ore",
                "nearly weightless: lift cores", "weak"),
            Metal(Sunsteel, "sunsteel", 10, "#e0b860", "alloying steel and ash crystal at a part crafter",
                "the best overall", "needs materials from far apart"),
            Ore(CopperOre, "copper ore", 2, "#b8693e", "veins in tier 1 and 2 rock", Copper),
            Ore(TinOre, "tin ore", 3, "#b3bcc4", "veins in tier 1 and 2 rock", Tin),
            Ore(IronOre, "iron ore", 5, "#8a5a48", "veins in tier 2 and 3 rock", Iron),
            Ore(DarkleadOre, "darklead ore", 6, "#454b58", "veins in tier 3 and 4 rock", Darklead),
            Ore(StormsilverOre, "stormsilver ore", 7, "#c4cfe0", "veins in tier 3 rock", Stormsilver),
            Ore(DriftoreOre, "driftore ore", 9, "#9cc9e2", "veins in tier 4 rock", Driftore),
            Ore(AshCrystal, "ash crystal", 10, "#f0c26a", "crystal veins in tier 4 rock", null),
        };

        /// <summary>
        /// Built on the first Of call. ToDictionary throws on a repeated Id, so every entry in All
        /// must have a unique id.
        /// </summary>
        private static Dictionary<string, Material> _byId;

        /// <summary>
        /// The null check is needed because TryGetValue throws on a null key. An unknown id also
        /// gives null.
        /// </summary>
        public static Material Of(string id) =>
            id != null && (_byId ??= All.ToDictionary(m => m.Id)).TryGetValue(id, out var material) ? material : null;

        public static bool IsAny(string input) => input == AnyWood || input == AnyMetal;

        /// <summary>
        /// Whether a ledger entry pays an input slot of this shape (fix, repair and
        /// service). A plain material pays exactly itself. A category pays any
        /// material of its kind, so "bring any wood" needs no stored levels.
        /// </summary>
        public static bool Pays(string input, string item)
        {
            // The exact match comes first, so a category string also pays for itself.
            if (input == item)
                return true;
            // Unknown ids give null, which never equals a kind. Ores never pay either category,
            // since they are Kind.Ore.
            if (input == AnyWood)
                return Of(item)?.Kind == Kind.Wood;
            if (input == AnyMetal)
                return Of(item)?.Kind == Kind.Metal;
            return false;
        }

        /// <summary>Every material an input slot accepts, lowest level first.</summary>
        public static IEnumerable<string> PaidFrom(string input) =>
            input switch
            {
                AnyWood => All.Where(m => m.Kind == Kind.Wood).OrderBy(m => m.Level).Select(m => m.Id),
                AnyMetal => All.Where(m => m.Kind == Kind.Metal).OrderBy(m => m.Level).Select(m => m.Id),
                _ => new[] { input },
            };

        /// <summary>
        /// The wood a tree gives. Meadow ground gives greenalder. Tinted ground
        /// gives that zone's own wood. Mushroom woods give capwood or knotwillow,
        /// depending on what kind of fungus stands there.
        /// </summary>
        public static string WoodFor(string biome, string plant) => biome switch
        {
            "Blossom" => Blushwood,
            "Pinewood" => Needlefir,
            "Autumn" => RussetOak,
            "MushroomWood" => plant != null && plant.StartsWith("GiantFungus")
                ? Capwood : Knotwillow,
            "Highland" => Greyspar,
            "Deadwood" => Boneash,
            "Ashfall" => Cinderheart,
            _ => Greenalder,
        };

        /// <summary>
        /// The ores that vein a tier's rock, each with its weight for a weighted
        /// roll in the world reader. Tiers 1 and below share one list, and tiers
        /// above 3 share another.
        /// </summary>
        public static (string ore, float weight)[] OresIn(int tier) => tier switch
        {
            <= 1 => new[] { (CopperOre, 3f), (TinOre, 2f) },
            2 => new[] { (CopperOre, 1f), (TinOre, 2f), (IronOre, 3f) },
            3 => new[] { (IronOre, 2f), (DarkleadOre, 2f), (StormsilverOre, 2f) },
            _ => new[] { (DarkleadOre, 2f), (DriftoreOre, 3f), (AshCrystal, 1.5f) },
        };

        /// <summary>
        /// The branch with no Smelts covers only ash crystal. For woods and metals, the level 1 ids
        /// "wood" and "metal" serve as the kind word, as in "Level 4 wood". Of(m.Smelts) relies on
        /// every ore's Smelts naming an entry in All.
        /// </summary>
        public static string Describe(Material m) => m.Kind == Kind.Ore
            ? m.Smelts != null
                ? $"Level {m.Level} ore, from {m.From}. Smelt it into {Of(m.Smelts).Name} at a furnace."
                : $"Level {m.Level}, from {m.From}. Alloyed with steel into sunsteel at a part crafter."
            : $"Level {m.Level} {(m.Kind == Kind.Wood ? Greenalder : ScrapIron)}, from {m.From}. Good: {m.Good}. Bad: {m.Bad}.";
    }
}
