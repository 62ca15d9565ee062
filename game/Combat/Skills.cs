using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Prinodex.Combat
{
    /// <summary>
    /// The skills, and what one level of each is worth.
    ///
    /// Every skill goes from 1 to <see cref="MaxLevel"/>.
    /// </summary>
    public static class Skills
    {
        public const string Woodcutting = "woodcutting";
        public const string Mining = "mining";
        public const string Foraging = "foraging";
        public const string Hunting = "hunting";
        public const string Cooking = "cooking";
        public const string Carpentry = "carpentry";
        public const string Metalwork = "metalwork";
        public const string Tailoring = "tailoring";

        public static readonly string[] All =
        {
            Woodcutting, Mining, Foraging, Hunting, Cooking, Carpentry, Metalwork, Tailoring,
        };

        /// <summary>
        /// "mining" becomes "Mining"; null or empty gives "".
        /// </summary>
        public static string Name(string skill) => string.IsNullOrEmpty(skill)
            ? "" : char.ToUpperInvariant(skill[0]) + skill.Substring(1);

        public static string Describe(string skill) => skill switch
        {
            Woodcutting => "Salvaging trees: faster, and more wood from each.",
            Mining => "Mining veins: faster, and more ore from each.",
            Foraging => "Picking berries and wild food: more from each bush.",
            Hunting => "Butchering carcasses: more meat and hide.",
            Cooking => "Cooking at a fire or stove: a chance of an extra portion.",
            Carpentry => "Making things from wood: faster.",
            Metalwork => "Smelting and making things from metal: faster, and a chance of an extra bar.",
            Tailoring => "Making clothes: nothing to make yet.",
            _ => "",
        };

        /// <summary>The practice a skill needs before it has reached <paramref name="level"/>: nothing for level 1, then a curve that climbs ever more steeply, so the last levels take longest.</summary>
        public static int PracticeFor(int level) => level <= 1
            ? 0
            : Mathf.RoundToInt(100 * Mathf.Pow(Mathf.Min(level, MaxLevel) - 1, 2.5f));

        /// <summary>1 to MaxLevel.</summary>
        public static int LevelOf(int practice)
        {
            int level = 1;
            while (level < MaxLevel && practice >= PracticeFor(level + 1)) level++;
            return level;
        }

        /// <summary>How far through the current level, 0 to 1.</summary>
        public static float Through(int practice)
        {
            int level = LevelOf(practice);
            // PracticeFor(MaxLevel + 1) equals PracticeFor(MaxLevel), so without this return the
            // division below would be by zero.
            if (level >= MaxLevel) return 1;
            int from = PracticeFor(level);
            return Mathf.Clamp01((float)(practice - from) / (PracticeFor(level + 1) - from));
        }

        /// <summary>The practice a piece of work earns: more for work of a higher level.</summary>
        public static int Practice(int workLevel) => 8 + 4 * Mathf.Clamp(workLevel, 1, MaxLevel);

        public const int MaxLevel = 10;

        /// <summary>How long work takes at a level, as a share: 1 at level 1, 0.64 at 10.</summary>
        public static float Faster(int level) => 1 - 0.04f * (Mathf.Clamp(level, 1, MaxLevel) - 1);

        /// <summary>What a level adds to yield, 1.0 to 1.45 between levels 1 and 10.</summary>
        public static int MoreYield(int amount, int level, System.Random random)
        {
            // Rounds up at random by the fraction, so the average matches the scaled amount: 3 at
            // level 5 is 3.6, giving 4 six times in ten.
            float scaled = amount * (1 + 0.05f * (Mathf.Clamp(level, 1, MaxLevel) - 1));
            int whole = Mathf.FloorToInt(scaled);
            return whole + (random.NextDouble() < scaled - whole ? 1 : 0);
        }

        /// <summary>How often a level adds an extra, 0 at 1, 0.27 at 10.</summary>
        public static float ExtraChance(int level) => 0.03f * (Mathf.Clamp(level, 1, MaxLevel) - 1);

        /// <summary>Which skill a recipe counts towards: cooking for food, metalwork for smelting and for making metal, otherwise carpentry or metalwork by whether wood or metal goes in more, and none for recycling or a recipe with neither.</summary>
        public static string ForRecipe(Recipes.Recipe recipe)
        {
            // The kind is checked first, so a cooking or smelting recipe keeps its skill whatever
            // its output is made of.
            switch (recipe.Kind)
            {
                case Recipes.Kind.Cooking:
                case Recipes.Kind.Meal:
                    return Cooking;
                case Recipes.Kind.Smelting:
                    return Metalwork;
                case Recipes.Kind.Recycling:
                    return null;
            }

            var made = Materials.Of(recipe.Output);
            // Making a metal item is metalwork even when more wood goes in.
            if (made?.Kind == Materials.Kind.Metal) return Metalwork;

            int wood = QuantityIn(recipe, Materials.Kind.Wood), metal = QuantityIn(recipe, Materials.Kind.Metal);
            // A tie, including equal amounts of both, goes to carpentry.
            if (wood != 0 || metal != 0) return wood < metal ? Metalwork : Carpentry;
            return null;
        }

        /// <summary>How good a piece of work is: the best material or ingredient that went into it, or 1.</summary>
        public static int WorkLevel(IEnumerable<string> items) => items.Aggregate(1, (level, item) =>
            Mathf.Max(level, Materials.Of(item)?.Level ?? Meals.IngredientLevel(item)));

        /// <summary>
        /// The any_wood and any_metal placeholders count towards their kind as well as named
        /// materials.
        /// </summary>
        static int QuantityIn(Recipes.Recipe recipe, Materials.Kind kind) => recipe.Inputs
            .Where(i => (kind == Materials.Kind.Wood ? i.item == "any_wood" : i.item == "any_metal")
                || (Materials.Of(i.item) is { } material && material.Kind == kind))
            .Sum(i => i.count);
    }
}
