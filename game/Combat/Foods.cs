using System.Linq;

namespace Prinodex.Combat
{
    /// <summary>
    /// What you can eat from the wild, and which biome grows each kind.
    /// </summary>
    public static class Foods
    {
        /// <summary>What it grows on: a bush, a tree, or the ground.</summary>
        public enum Plant : byte { Bush, Tree, Ground }

        /// <summary>One kind of food: its id and names, where it grows and at what level,
        /// how many a gathering gives, its colour and what it's like.</summary>
        public sealed class Food
        {
            /// <summary>
            /// Id is the key Of() looks up; Name and PlantName are the words shown to players.
            /// </summary>
            public string Id, Name, Biome, PlantName, About;
            public int Level, Amount;
            public Plant Plant;
            /// <summary>
            /// Colour is a "#rrggbb" hex string, as every entry in All gives it.
            /// </summary>
            public string Colour;
        }

        /// <summary>
        /// Each constant must match its entry's Id in All exactly. Berries has no constant and is
        /// only written out as "berries" in All.
        /// </summary>
        public const string WildOnion = "wild_onion", Apple = "apple", Blueberries = "blueberries",
            PineNuts = "pine_nuts", Pear = "pear", Hazelnuts = "hazelnuts",
            EdibleCaps = "edible_caps", WildHoney = "wild_honey",
            Bilberries = "bilberries", Thornpear = "thornpear", Emberfruit = "emberfruit";

        /// <summary>Every food, from the meadow's up through what only the Ashfall holds.</summary>
        public static readonly Food[] All =
        {
            F("berries", "berries", "Meadow", 1, Plant.Bush, "berry bush", 3, "#c42a3c", "Picked from bushes. A little food; foxes like them too."),
            F(WildOnion, "wild onion", "Meadow", 1, Plant.Ground, "wild onion", 2, "#e6dcc0", "Pulled from meadow grass. Sharp, and more filling than berries."),
            F(Apple, "apple", "Blossom", 2, Plant.Tree, "apple tree", 4, "#d8463a", "From the apple trees of blossom islands."),
            F(Blueberries, "blueberries", "Pinewood", 3, Plant.Bush, "blueberry bush", 3, "#3c4f9a", "From low bushes under the pines."),
            F(PineNuts, "pine nuts", "Pinewood", 3, Plant.Tree, "nut pine", 4, "#a8794a", "Shelled from the cones of a nut pine. Rich and filling."),
            F(Pear, "pear", "Autumn", 4, Plant.Tree, "pear tree", 4, "#c8b442", "From the pear trees of autumn islands."),
            F(Hazelnuts, "hazelnuts", "Autumn", 4, Plant.Bush, "hazel", 3, "#8a5a32", "From hazel bushes in autumn woods."),
            F(EdibleCaps, "edible caps", "MushroomWood", 5, Plant.Ground, "edible caps", 3, "#d9b38c", "The small mushrooms that are safe to eat, from under the giant fungus."),
            F(WildHoney, "wild honey", "Highland", 7, Plant.Ground, "wild bees' nest", 2, "#e8a422", "Taken from a wild bees' nest in the highland heather. Heals well."),
            F(Bilberries, "bilberries", "Highland", 7, Plant.Bush, "bilberry bush", 3, "#4a3466", "From the low bushes of the highland slopes."),
            F(Thornpear, "thornpear", "Deadwood", 8, Plant.Bush, "thornpear", 3, "#9ab04a", "The fruit of a thorny bush that grows among dead trees. Sweet under the spines."),
            F(Emberfruit, "emberfruit", "Ashfall", 9, Plant.Bush, "ember bush", 3, "#f05a1e", "A hot, glowing fruit from bushes that grow in the ash. The best food in the wild."),
        };

        /// <summary>
        /// Level comes before plant and amount after plantName; swapping two ints here would still
        /// compile but mix up level and yield.
        /// </summary>
        private static Food
            F(string id, string name, string biome, int level, Plant plant, string plantName,
                int amount, string colour, string about) => new Food
                {
                    Id = id, Name = name, Biome = biome, Level = level, Plant = plant, PlantName = plantName,
                    Amount = amount, Colour = colour, About = about,
                };

        /// <summary>
        /// A linear search where the first match wins, so ids must be unique. Returns null for an
        /// unknown or null id.
        /// </summary>
        public static Food Of(string id) => All.FirstOrDefault(f => f.Id == id);

        /// <summary>
        /// True only for ids listed in All.
        /// </summary>
        public static bool IsFood(string id) => Of(id) != null;

        /// <summary>What an island of this biome grows: its own, or the meadow's if it's
        /// a biome this doesn't list.</summary>
        public static Food[] In(string biome)
        {
            Food[] of = All.Where(f => f.Biome == biome).ToArray();
            // The biome match is exact and case-sensitive, so a misspelt biome silently gets the
            // meadow's berries and wild onion.
            return of.Length > 0 ? of : All.Where(f => f.Biome == "Meadow").ToArray();
        }

        /// <summary>What eating one is worth, more the higher the level of where it grows.</summary>
        public static Items.Food Eaten(Food f) => new Items.Food(4 + 4f * f.Level, 5.5f + f.Level * .5f, 8 + 4f * f.Level);
    }
}
