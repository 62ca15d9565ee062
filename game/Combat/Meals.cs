using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Prinodex.Combat
{
    /// <summary>
    /// Hearth cooking. Each dish gives one of four buffs (Hearty, Well fed,
    /// Quick hands, Sturdy), scaled by the level of its best ingredient. This is
    /// pure data and arithmetic with no UI, so offline checks cover the rules.
    /// </summary>
    public static class Meals
    {
        /// <summary>The four buff temperaments, plus None for a plain dish.</summary>
        public enum Buff : byte { None, Hearty, WellFed, QuickHands, Sturdy }

        /// <summary>A dish: its ingredients (name + count), its level, its buff, and what it actually is.</summary>
        public sealed class Meal
        {
            public string Id, Name, About;
            public int Level;
            public Buff Buff;
            /// <summary>
            /// The int in each pair is a count, not a level. Recipes.Cook passes these pairs
            /// straight on as recipe inputs.
            /// </summary>
            public (string Ingredient, int Level)[] Ingredients;
        }

        /// <summary>Meal item ids.</summary>
        public const string OnionStew = "meal_onion_stew";
        public const string BakedApples = "meal_baked_apples";
        public const string PotRoast = "meal_pot_roast";
        public const string PineNutCakes = "meal_pine_nut_cakes";
        public const string Crumble = "meal_crumble";
        public const string MushroomBroth = "meal_mushroom_broth";
        public const string GlazedMutton = "meal_glazed_mutton";
        public const string BilberryTart = "meal_bilberry_tart";
        public const string ThornpearStew = "meal_thornpear_stew";
        public const string EmberStrider = "meal_ember_strider";

        /// <summary>
        /// A dish's level is the highest level among its ingredients, so one strong ingredient
        /// lifts the whole dish. Ids that IngredientLevel does not know count as 0. Enumerable.Max
        /// throws on an empty list, so every dish needs at least one ingredient.
        /// </summary>
        private static Meal M(string id, string name, Buff buff, string about,
            params (string, int)[] ingredients) => new Meal
            {
                Id = id, Name = name, Buff = buff, About = about, Ingredients = ingredients,
                Level = ingredients.Max(i => IngredientLevel(i.Item1))
            };

        /// <summary>The full list, dish by dish in the order the work menu shows it.</summary>
        public static readonly Meal[] All =
        {
            M(OnionStew, "onion stew", Buff.None, "Meat and onions, stewed slowly in the pot.",
                ("cooked_meat", 1), ("wild_onion", 2)),
            M(BakedApples, "baked apples", Buff.None, "Apples baked soft with berries.",
                ("apple", 2), ("berries", 2)),
            M(PotRoast, "venison pot roast", Buff.Hearty, "Stag meat roasted with onion and apple.",
                ("cooked_venison", 1), ("wild_onion", 2), ("apple", 1)),
            M(PineNutCakes, "pine nut cakes", Buff.WellFed, "Dense little cakes of pine nuts and blueberries.",
                ("pine_nuts", 3), ("blueberries", 2)),
            M(Crumble, "hazel and pear crumble", Buff.QuickHands, "Pears under a crust of crushed hazelnuts.",
                ("hazelnuts", 2), ("pear", 2)),
            M(MushroomBroth, "mushroom broth", Buff.Sturdy, "A deep broth of caps, meat and onion.",
                ("edible_caps", 3), ("cooked_meat", 1), ("wild_onion", 1)),
            M(GlazedMutton, "honey-glazed mutton", Buff.Hearty, "Ram's meat glazed with wild honey.",
                ("cooked_mutton", 1), ("wild_honey", 1)),
            M(BilberryTart, "bilberry tart", Buff.QuickHands, "Bilberries and honey in a hazelnut case.",
                ("bilberries", 2), ("wild_honey", 1), ("hazelnuts", 1)),
            M(ThornpearStew, "thornpear stew", Buff.Sturdy, "Thornpear, mutton and caps: sweet, sharp and heavy.",
                ("thornpear", 2), ("cooked_mutton", 1), ("edible_caps", 1)),
            M(EmberStrider, "ember-spiced strider", Buff.WellFed, "Strider meat with emberfruit and pine nuts. Warms you right through.",
                ("cooked_strider", 1), ("emberfruit", 1), ("pine_nuts", 1)),
        };

        /// <summary>The dish a meal id names, or null for any other item id.</summary>
        public static Meal Of(string id) => id == null ? null : All.FirstOrDefault(m => m.Id == id);

        public static bool IsMeal(string id) => Of(id) != null;

        /// <summary>
        /// An ingredient's level. Meat is level 1, venison 2, mutton 7 and
        /// strider 9, the same raw or cooked. Foraged food has its own Level.
        /// Unknown ids are level 0.
        /// </summary>
        public static int IngredientLevel(string item) => item switch
        {
            "raw_meat" or "cooked_meat" => 1,
            "venison" or "cooked_venison" => 2,
            "mutton" or "cooked_mutton" => 7,
            "strider_meat" or "cooked_strider" => 9,
            _ => Foods.Of(item)?.Level ?? 0,
        };

        /// <summary>
        /// The highest ingredient level the owned nodes let you cook. It is 3 by
        /// default, and 6, 8 or 10 with ingredients II, III or IV.
        /// </summary>
        public static int WorkLevel(ICollection<string> owned) =>
            owned.Contains("provisions.ingredients_iv") ? 10
            : owned.Contains("provisions.ingredients_iii") ? 8
            : owned.Contains("provisions.ingredients_ii") ? 6 : 3;

        /// <summary>The cheapest knowledge node that lets you cook this ingredient level (null below level 4).</summary>
        public static string WorkingFor(int level) =>
            level <= 3 ? null
            : level <= 6 ? "provisions.ingredients_ii"
            : level <= 8 ? "provisions.ingredients_iii" : "provisions.ingredients_iv";

        /// <summary>The knowledge node that unlocks learning this dish as a recipe.</summary>
        public static string NodeFor(Meal meal) =>
            meal.Buff != Buff.None ? "provisions.hearty_meals" : "provisions.camp_cooking";

        /// <summary>
        /// What the meal gives once eaten. Heal is the best ingredient's heal
        /// plus 15, and at least 30 + 8 per level. Hunger is the best ingredient's
        /// hunger plus 10, and at least 50 + 5 per level. Both are capped at 100.
        /// </summary>
        public static Items.Food Eaten(Meal meal)
        {
            // Ingredients that are not food count as 0, so a dish with no known food falls back to
            // the level floors below.
            float Best(Func<Items.Food, float> of) => meal.Ingredients.Max(i =>
                Items.TryGetFood(i.Ingredient, out var f) ? of(f) : 0f);
            // For example, a level 2 dish whose best heal is 40 gets max(30 + 16, 40 + 15) = 55.
            // Its hunger floor is 50 + 10 = 60.
            float heal = Mathf.Max(30f + 8f * meal.Level, Best(f => f.Heal) + 15f);
            float hunger = Mathf.Max(50f + 5f * meal.Level, Best(f => f.Hunger) + 10f);
            // Heal and hunger are capped at the vitals maxima, so a high level dish cannot go past
            // them.
            return new Items.Food(Mathf.Min(VitalsRules.MaxHealth, heal), 12f + meal.Level, Mathf.Min(VitalsRules.MaxHunger, hunger));
        }

        /// <summary>The buff's span in seconds ((5 + Level) min), a quarter longer when seasoned.</summary>
        public static float Duration(int level, bool seasoned) =>
            (5f + level) * 60f * (seasoned ? 1.25f : 1f);

        /// <summary>The multiplier a buff applies, scaled by its dish's level (1 when the buff is None).</summary>
        public static float Factor(Buff buff, int level) => buff switch
        {
            Buff.Hearty => 2f + 0.25f * level,       // regeneration speed
            Buff.WellFed => 0.6f - 0.03f * level,    // hunger drain
            Buff.QuickHands => 0.85f - 0.015f * level, // pick / chop / harvest time
            Buff.Sturdy => 0.9f - 0.01f * level,     // damage taken
            _ => 1f,
        };

        /// <summary>
        /// None gives an empty name. Summary only asks for a name when the dish has a buff.
        /// </summary>
        public static string Name(Buff buff) => buff switch
        {
            Buff.Hearty => "Hearty",
            Buff.WellFed => "Well fed",
            Buff.QuickHands => "Quick hands",
            Buff.Sturdy => "Sturdy",
            _ => "",
        };

        /// <summary>A plain-language effect line for the buff strip tooltip.</summary>
        public static string Describe(Buff buff, int level)
        {
            // The percentages come from 1 - factor. Well fed at level 9 is 0.6 - 0.27 = 0.33,
            // shown as 67% slower. Quick hands at level 2 is 0.82, shown as 18% quicker. Hearty at
            // level 2 shows 2.5 times.
            float factor = Factor(buff, level);
            return buff switch
            {
                Buff.Hearty => $"health comes back {factor:0.##} times as fast",
                Buff.WellFed => $"hunger drains {Mathf.RoundToInt((1f - factor) * 100f)}% slower",
                Buff.QuickHands => $"gathering is {Mathf.RoundToInt((1f - factor) * 100f)}% quicker",
                Buff.Sturdy => $"you take {Mathf.RoundToInt((1f - factor) * 100f)}% less damage",
                _ => "",
            };
        }

        /// <summary>A work-menu subtitle: what you'd eat, and (for a meal that makes one) the buff and for how long.</summary>
        public static string Summary(Meal meal)
        {
            var eaten = Eaten(meal);
            var lines = new List<string>();
            // The menu shows the unseasoned span in whole minutes, so a level 7 dish reads 12 min.
            // Plain dishes get no buff sentence at all.
            if (meal.Buff != Buff.None)
                lines.Add($"{Name(meal.Buff)} for {Duration(meal.Level, false) / 60f:0} min: {Describe(meal.Buff, meal.Level)}.");
            return $"{meal.About} Level {meal.Level} meal: heals {eaten.Heal:0}, fills {eaten.Hunger:0}." + (lines.Count > 0 ? " " + string.Join(" ", lines) : "");
        }

        /// <summary>How many buffs you may carry at once: 2 after Gourmand, else 1.</summary>
        public static int MostBuffs(ICollection<string> owned) =>
            owned.Contains("provisions.gourmand") ? 2 : 1;

        /// <summary>
        /// Where a new buff goes on the buff strip. If you already carry that
        /// buff, the result is its index, so it is refreshed. If there is still
        /// room under the cap, the result is -1, and the caller adds it. Otherwise
        /// the result is the index of the buff with the fewest seconds left,
        /// which the new one replaces. The lists are parallel, index 0 first.
        /// </summary>
        public static int Slot(IReadOnlyList<Buff> have, IReadOnlyList<float> ends, Buff incoming, int most)
        {
            // A buff you already carry is refreshed in place. This is checked before the cap, so a
            // repeat never pushes another buff out.
            for (int i = 0; i < have.Count; i++)
                if (have[i] == incoming)
                    return i;
            // A cap of 0 or less still allows one buff.
            if (have.Count < Mathf.Max(1, most))
                return -1;
            // Reaching here means have holds at least one entry, so index 0 is valid. ends must be
            // at least as long as have. The strict < keeps the lower index on a tie.
            int weakest = 0;
            for (int i = 1; i < have.Count; i++)
                if (ends[i] < ends[weakest])
                    weakest = i;
            return weakest;
        }
    }
}
