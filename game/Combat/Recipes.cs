/*
 * Builds the whole recipe table once, when the class is first used. Hand-written station and
 * workbench recipes come first, then alloy, recycling and smelting recipes made by small helpers
 * that take names, levels and yields from Materials and Items, then cooking recipes, and last one
 * recipe for each entry of Meals.All made by Cook. Each recipe holds its inputs as item-id and
 * count pairs, an output id and count, a time in seconds, an optional node to unlock and a
 * description for players. Get finds a recipe by id. The helpers run inside the initializer of
 * All, so Materials, Items and Meals must already answer for every id named here when Recipes is
 * first touched.
 */
using System;
using System.Linq;

namespace Prinodex.Combat
{
    /// <summary>
    /// Every craftable, and what it costs. Pure data.
    ///
    /// Inputs and outputs are item ids; any_wood and any_metal are wildcards for any
    /// wood and any metal.
    /// </summary>
    public static class Recipes
    {
        /// <summary>
        /// Skills.ForRecipe reads this: Cooking and Meal count towards cooking, Smelting towards
        /// metalwork and Recycling towards no skill. Crafting and PartCrafter recipes are judged by
        /// their output and inputs instead. The alloy recipes are built with PartCrafter.
        /// </summary>
        public enum Kind { Crafting, Cooking, PartCrafter, Recycling, Smelting, Meal }

        /// <summary>
        /// A class with public mutable fields. All and Get hand out these same instances, so a
        /// change made to one recipe is seen by every caller.
        /// </summary>
        public sealed class Recipe
        {
            /// <summary>
            /// Get matches on Id alone. Name and Description are text shown to players. Helpers
            /// build ids from a prefix and an item id, such as smelt_iron_ore or
            /// recycle_brass_valve.
            /// </summary>
            public string Id, Name, Description;
            /// <summary>
            /// Drives which skill the recipe trains, through Skills.ForRecipe.
            /// </summary>
            public Kind Kind;

            /// <summary>What goes in. any_wood and any_metal are wildcards.</summary>
            public (string item, int count)[] Inputs;

            /// <summary>
            /// An item id, not a recipe id. For most recipes it equals the Id, but not for all:
            /// pistol_rounds outputs pistol_ammo, and every recycling recipe outputs metal.
            /// </summary>
            public string Output;
            /// <summary>
            /// Defaults to 1, so only recipes that make a stack set it. For example, pistol_rounds
            /// turns 2 of any metal into 12 pistol_ammo, and cannonballs turns 6 into 4.
            /// </summary>
            public int OutputCount = 1;

            /// <summary>How long making it takes, in seconds.</summary>
            public float Seconds;

            /// <summary>The node that has to be unlocked first. Null if none.</summary>
            public string Node;
        }

        /// <summary>
        /// Concat puts every meal recipe after all the listed ones, and ToArray builds the array
        /// once, so Meals.All is read only at this moment. Meals added to it later never show up
        /// here. Because Get takes the first match, a listed recipe would hide a meal that has the
        /// same id.
        /// </summary>
        public static readonly Recipe[] All = new[]
        {
            new Recipe
            {
                // any_wood can be met by any wood, and a recipe with no Node, like this one, needs
                // nothing unlocked.
                Id = "campfire", Name = "Campfire", Kind = Kind.Crafting,
                Inputs = new[] { ("any_wood", 20) }, Output = "campfire", Seconds = 5,
                Description = "A ring of stones and a stack of logs. Place it from the hotbar, then cook at it.",
            },
            new Recipe
            {
                Id = "part_crafter", Name = "Part crafter", Kind = Kind.Crafting,
                Inputs = new[] { ("any_wood", 40) }, Output = "part_crafter", Seconds = 6,
                Description = "A workbench to place: the reviver, crates, rounds, the pistol and the glider are made at it.",
            },
            new Recipe
            {
                Id = "slipway", Name = "Slipway", Kind = Kind.Crafting,
                Inputs = new[] { ("any_wood", 60), ("any_metal", 15) }, Output = "slipway", Seconds = 12,
                Node = "hulls.shipwright",
                Description = "A cradle on legs: set it on level ground to build and berth a ship. Metal comes from recycling old tech found in chests.",
            },
            new Recipe
            {
                Id = "furnace", Name = "Furnace", Kind = Kind.Crafting,
                Inputs = new[] { ("any_wood", 25), ("any_metal", 6) }, Output = "furnace", Seconds = 8,
                Node = "salvage.furnace",
                Description = "A stone furnace with a fire box. Place it on island ground and smelt ore into metal in it.",
            },
            new Recipe
            {
                Id = "repair_tool", Name = "Repair tool", Kind = Kind.Crafting,
                Inputs = new[] { ("any_wood", 10), ("any_metal", 4) }, Output = "repair_tool", Seconds = 6,
                Node = "salvage.repair_tool",
                Description = "A mallet, clamps and a tin of pitch. Carry it to mend a damaged ship with wood or metal.",
            },
            new Recipe
            {
                Id = "mooring_post", Name = "Mooring post", Kind = Kind.Crafting,
                Inputs = new[] { ("any_wood", 15) }, Output = "mooring_post", Seconds = 4,
                Node = "hulls.shipwright",
                Description = "A post to plant on an island and tie a ship to.",
            },
            new Recipe
            {
                Id = "personal_reviver", Name = "Personal reviver", Kind = Kind.PartCrafter,
                Inputs = new[] { ("any_wood", 30), ("any_metal", 8) }, Output = "personal_reviver", Seconds = 8,
                Description = "Place it, and when you die you come back here instead of at a temple. One per character.",
            },
            new Recipe
            {
                Id = "storage_crate", Name = "Storage crate", Kind = Kind.PartCrafter,
                Inputs = new[] { ("any_wood", 25) }, Output = "storage_crate", Seconds = 5,
                Node = "salvage.storage_crate",
                Description = "A 6 by 5 crate to keep things in. Only you and your crew can open it.",
            },
            new Recipe
            {
                Id = "crew_chest", Name = "Crew chest", Kind = Kind.PartCrafter,
                Inputs = new[] { ("any_wood", 40), ("any_metal", 6) }, Output = "crew_chest", Seconds = 8,
                Node = "salvage.storage_crate",
                Description = "An 8 by 6 chest your whole crew can open, and nobody else. You need to be in a crew to set it down.",
            },
            new Recipe
            {
                Id = "large_slipway", Name = "Large slipway", Kind = Kind.PartCrafter,
                Inputs = new[] { ("any_wood", 120), ("any_metal", 30) }, Output = "large_slipway", Seconds = 20,
                Node = "hulls.larger_frames",
                Description = "A big cradle on stilts: build and berth a ship of up to 18 main deck cells, like a yacht.",
            },
            new Recipe
            {
                Id = "bunk", Name = "Bunk", Kind = Kind.PartCrafter,
                Inputs = new[] { ("any_wood", 30), ("hide", 4) }, Output = "bunk", Seconds = 8,
                Description = "Two berths, one above the other. Set it in your ship and you come back there when you die. One per character.",
            },
            new Recipe
            {
                Id = "ship_table", Name = "Table", Kind = Kind.PartCrafter,
                Inputs = new[] { ("any_wood", 20) }, Output = "ship_table", Seconds = 5,
                Description = "A table with benches either side.",
            },
            new Recipe
            {
                Id = "ship_stove", Name = "Stove", Kind = Kind.PartCrafter,
                Inputs = new[] { ("any_metal", 12), ("any_wood", 5) }, Output = "ship_stove", Seconds = 8,
                Node = "provisions.field_kitchen",
                Description = "An iron stove: cook at it aboard. Its chimney goes up through a roof.",
            },
            new Recipe
            {
                Id = "locker", Name = "Locker", Kind = Kind.PartCrafter,
                Inputs = new[] { ("any_wood", 20), ("any_metal", 2) }, Output = "locker", Seconds = 5,
                Node = "salvage.storage_crate",
                Description = "A tall 4 by 6 locker to keep things in. Only you and your crew can open it.",
            },
            new Recipe
            {
                Id = "deck_lamp", Name = "Deck lamp", Kind = Kind.PartCrafter,
                Inputs = new[] { ("any_metal", 3) }, Output = "deck_lamp", Seconds = 3,
                Description = "A lamp on a stand: light where you want it.",
            },
            new Recipe
            {
                Id = "pistol_rounds", Name = "Pistol rounds", Kind = Kind.PartCrafter,
                Inputs = new[] { ("any_metal", 2) }, Output = "pistol_ammo", OutputCount = 12, Seconds = 3,
                Node = "weapons.sidearm",
                Description = "Twelve rounds for the pistol.",
            },
            new Recipe
            {
                Id = "swivel_shot", Name = "Swivel shot", Kind = Kind.PartCrafter,
                Inputs = new[] { ("any_metal", 2) }, Output = "swivel_shot", OutputCount = 8, Seconds = 4,
                Node = "weapons.ship_swivel_gun",
                Description = "Eight shot for a ship's swivel gun.",
            },
            new Recipe
            {
                Id = "cannonballs", Name = "Cannonballs", Kind = Kind.PartCrafter,
                Inputs = new[] { ("any_metal", 6) }, Output = "cannonball", OutputCount = 4, Seconds = 6,
                Node = "weapons.ship_cannon",
                Description = "Four cannonballs for a ship's cannon.",
            },
            new Recipe
            {
                Id = "pistol", Name = "Pistol", Kind = Kind.PartCrafter,
                Inputs = new[] { ("any_wood", 10), ("any_metal", 15) }, Output = "pistol", Seconds = 10,
                Node = "weapons.sidearm",
                Description = "A sidearm. Draw it with Q.",
            },
            new Recipe
            {
                Id = "glider", Name = "Glider", Kind = Kind.PartCrafter,
                Inputs = new[] { ("any_wood", 30), ("any_metal", 20) }, Output = "glider", Seconds = 15,
                Node = "sails.glider",
                Description = "Wings for your back: wear it, and open it in the air with Space.",
            },

            Alloy("bronze", 2, 6, ("copper", 1), ("tin", 1)),
            Alloy("steel", 2, 10, ("iron", 2), ("darklead", 1)),
            Alloy("sunsteel", 2, 16, ("steel", 2), ("ash_crystal", 1)),

            Recycle("corroded_gear", 2),
            Recycle("copper_coil", 2),
            Recycle("brass_valve", 2.5f),
            Recycle("circuit_plate", 3),

            // Each ore smelts into its metal, one ore at a time.
            Smelt("copper_ore"),
            Smelt("tin_ore"),
            Smelt("iron_ore"),
            Smelt("darklead_ore"),
            Smelt("stormsilver_ore"),
            Smelt("driftore_ore"),

            new Recipe
            {
                Id = "cooked_meat", Name = "Cooked meat", Kind = Kind.Cooking,
                Inputs = new[] { ("raw_meat", 1) }, Output = "cooked_meat", Seconds = 8,
                Description = "Heals and fills you far more than raw meat.",
            },
            new Recipe
            {
                Id = "cooked_venison", Name = "Cooked venison", Kind = Kind.Cooking,
                Inputs = new[] { ("venison", 1) }, Output = "cooked_venison", Seconds = 10,
                Description = "A stag's meat over the fire: the best meal there is so far, and what ruin hounds will come to.",
            },
            new Recipe
            {
                Id = "cooked_mutton", Name = "Cooked mutton", Kind = Kind.Cooking,
                Inputs = new[] { ("mutton", 1) }, Output = "cooked_mutton", Seconds = 10,
                Description = "A highland ram's meat over the fire: hearty, and very filling.",
            },
            new Recipe
            {
                Id = "cooked_strider", Name = "Cooked strider meat", Kind = Kind.Cooking,
                Inputs = new[] { ("strider_meat", 1) }, Output = "cooked_strider", Seconds = 12,
                Description = "An ash strider's meat over the fire: the best meat in the sky so far.",
            },

            // Then a recipe for every meal.
        }.Concat(Meals.All.Select(Cook)).ToArray();

        /// <summary>A meal, as a recipe.</summary>
        static Recipe Cook(Meals.Meal meal) => new Recipe
        {
            Id = meal.Id, Name = char.ToUpperInvariant(meal.Name[0]) + meal.Name.Substring(1), Kind = Kind.Meal,
            Inputs = meal.Ingredients, Output = meal.Id, Seconds = 10 + meal.Level,
            Node = Meals.NodeFor(meal), Description = Meals.Summary(meal),
        };

        /// <summary>
        /// Both reaches are 4. They are separate constants, so changing one leaves the other as it
        /// is.
        /// </summary>
        public const float StationReach = 4f;

        /// <summary>
        /// The reach that applies when cooking, as opposed to StationReach.
        /// </summary>
        public const float CookingReach = 4f;

        /// <summary>
        /// Always one piece of scrap in and the generic item metal out. The count comes from that
        /// scrap's Per in Items.Scrap. First throws if no entry matches the id, and since this runs
        /// while All is being built, Recipes itself then fails to initialise.
        /// </summary>
        static Recipe Recycle(string scrap, float seconds) => new Recipe
        {
            Id = "recycle_" + scrap, Name = "Recycle " + Items.Name(scrap), Kind = Kind.Recycling,
            Inputs = new[] { (scrap, 1) }, Output = "metal",
            OutputCount = Items.Scrap.First(s => s.Id == scrap).Per,
            Seconds = seconds, Description = "Break " + Items.Name(scrap) + " down into metal.",
        };

        // A recipe smelting one ore into its metal.
        static Recipe Smelt(string ore)
        {
            // Takes the ore's material. Its Smelts field names the material the ore turns into.
            var have = Materials.Of(ore);
            // Only the output id and name are taken from this second lookup.
            var made = Materials.Of(have.Smelts);
            // The time grows with the ore's level: an ore of level 4 takes 3 + 4 × 0.5 = 5
            // seconds. Every smelt takes exactly one ore and yields the default count of 1.
            return new Recipe
            {
                Id = "smelt_" + ore, Name = "Smelt " + have.Name, Kind = Kind.Smelting,
                Inputs = new[] { (ore, 1) }, Output = made.Id,
                Seconds = 3 + have.Level * 0.5f,
                Description = "Melt " + have.Name + " down into " + made.Name + ".",
            };
        }

        /// <summary>
        /// The inputs arrive as params pairs and are stored as they are. The output is the named
        /// metal, in the given count and time. For example, bronze takes one copper and one tin and
        /// makes 2 bronze in 6 seconds.
        /// </summary>
        static Recipe Alloy(string metal, int count, float seconds, params (string item, int count)[] inputs)
        {
            // The metal's own entry supplies its display name, its level and its Good text for the
            // description.
            var made = Materials.Of(metal);
            // The name is the material's name with its first letter capitalised, which needs a
            // name of at least one character. The description joins the names of the input
            // materials with "and", so every input id must also resolve through Materials.Of.
            return new Recipe
            {
                Id = "alloy_" + metal, Name = char.ToUpperInvariant(made.Name[0]) + made.Name.Substring(1), Kind = Kind.PartCrafter,
                Inputs = inputs, Output = metal, OutputCount = count, Seconds = seconds,
                Description = $"Level {made.Level} metal: {made.Good}. " +
                              $"Alloyed from {string.Join(" and ", inputs.Select(i => Materials.Of(i.item).Name))}.",
            };
        }

        /// <summary>
        /// A linear scan over All. It returns null for an unknown id, and the earliest recipe if
        /// two share an id.
        /// </summary>
        public static Recipe Get(string id) => All.FirstOrDefault(r => r.Id == id);
    }
}
