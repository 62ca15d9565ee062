using System.Linq;

namespace Prinodex.Combat;

/// <summary>Item ids, names, descriptions, shapes, and food. Foods, meals, materials and disks come from
/// their own tables; the ids here are the ones without a table.</summary>
public static class Items
{
    // Items that ship as art keep their Content file name as the id.
    public const string RawMeat = "raw_meat";
    /// <summary>
    /// Some ids, like this one, are shown by their own constant in Name. Changing the string
    /// changes the name the player sees as well as the saved id.
    /// </summary>
    public const string Berries = "berries";
    public const string Hide = "hide";
    public const string Bone = "bone";
    public const string PistolAmmo = "pistol_ammo";
    public const string SwivelShot = "swivel_shot";  // the swivel gun's shot, like pistol rounds
    public const string Cannonball = "cannonball";   // the cannon's shot, like pistol rounds
    public const string MooringPost = "mooring_post";
    public const string Glider = "glider";
    public const string Slipway = "slipway";
    public const string LargeSlipway = "large_slipway";  // the big berth: ships up to 18 cells on their main deck
    public const string Wood = "wood";
    public const string Campfire = "campfire";
    public const string CookedMeat = "cooked_meat";  // cooked at a campfire, heals and fills more
    public const string Venison = "venison";         // stag meat
    public const string CookedVenison = "cooked_venison";
    public const string Antler = "antler";           // a stag's antler drop
    public const string Mutton = "mutton";           // ram's meat from the highlands
    public const string CookedMutton = "cooked_mutton";
    public const string Wool = "wool";               // a ram's wool: for warm clothes and sailcloth
    public const string Horn = "horn";               // a ram's curled horn drop
    public const string StriderMeat = "strider_meat";      // ash strider meat
    public const string CookedStrider = "cooked_strider";  // better cooked, the best meat in the sky so far
    public const string AshHide = "ash_hide";        // a strider's heat-proof hide
    public const string Metal = "metal";
    public const string Furnace = "furnace";    // smelts ore into metal
    public const string RepairTool = "repair_tool";   // mends damaged ship parts
    /// <summary>
    /// The same ratios are kept in the Scrap table below (4, 5, 6 and 8 to one metal). The comments
    /// on these ids and that table must change together.
    /// </summary>
    public const string Gear = "corroded_gear";     // recycling its way: 4 gears smelt into 1 metal
    public const string Coil = "copper_coil";       // recycling its way: 5 coils smelt into 1 metal
    public const string Valve = "brass_valve";      // recycling its way: 6 valves smelt into 1 metal
    public const string Circuit = "circuit_plate";  // recycling its way: 8 circuits smelt into 1 metal
    public const string PartCrafter = "part_crafter";    // a workbench
    public const string Reviver = "personal_reviver";    // a respawn point on a ship's deck
    public const string Crate = "storage_crate";        // storage, placed on a ship's deck or in a slipway, opened by its crew
    public const string CrewChest = "crew_chest";    // the shared crew store: bigger than a crate, opened by the whole crew
    public const string Pistol = "pistol";
    public const string Bunk = "bunk";            // sleeping aboard sets your respawn like a reviver; one per character
    public const string Table = "ship_table";     // a table with benches, for the saloon/galley
    public const string Stove = "ship_stove";     // the galley stove: cooks like a campfire, roofed rooms vent up through it
    public const string Locker = "locker";        // standing storage against a wall
    public const string Lamp = "deck_lamp";        // light for a room or the deck

    public static bool IsSlipway(string id) => id == Slipway || id == LargeSlipway;  // berths

    /// <summary>Things kept in a container: a crate, a locker, or the shared crew chest.</summary>
    public static bool IsCrateLike(string id) => id == Crate || id == Locker || id == CrewChest;

    /// <summary>Furnishings set inside a ship.</summary>
    public static bool IsShipFurniture(string id) => id == Bunk || id == Table || id == Stove || id == Lamp;

    /// <summary>
    /// Disks are decided only by Knowledge, so this stays in step with the disk ids in All.
    /// </summary>
    public static bool IsDisk(string id) => Knowledge.IsDisk(id);

    /// <summary>Items that are set down in the world.</summary>
    public static bool IsPlaceable(string id) => id == Campfire || id == MooringPost || id == Slipway || id == PartCrafter || id == Reviver || id == Crate
        || id == CrewChest || id == Bunk || id == Table || id == Stove || id == Locker || id == Lamp || id == LargeSlipway || id == Furnace;

    /// <summary>
    /// Unknown ids try Foods, then Meals, then Materials, then the disk names, and finally fall
    /// back to the id itself, so an id with no name still shows as something. "any_wood" and
    /// "any_metal" have no constant and no shape or description here; only this switch names them.
    /// </summary>
    public static string Name(string id) => id switch
    {
        RawMeat => "raw meat", Berries => Berries, Hide => Hide, Bone => Bone,
        PistolAmmo => "pistol rounds", SwivelShot => "swivel shot", Cannonball => "cannonballs", MooringPost => "mooring post", Glider => Glider, Slipway => Slipway,
        "any_wood" => "wood (any)", "any_metal" => "metal (any)", Campfire => Campfire, CookedMeat => "cooked meat", Venison => Venison, CookedVenison => "cooked venison", Antler => Antler,
        Furnace => Furnace, RepairTool => "repair tool", Gear => "corroded gear", Coil => "copper coil", Valve => "brass valve", Circuit => "circuit plate",
        PartCrafter => "part crafter", Reviver => "personal reviver", Crate => "storage crate", CrewChest => "crew chest", Pistol => Pistol, LargeSlipway => "large slipway",
        Bunk => Bunk, Table => "table", Stove => "stove", Locker => Locker, Lamp => "deck lamp",
        Mutton => Mutton, CookedMutton => "cooked mutton", Wool => Wool, Horn => Horn,
        StriderMeat => "strider meat", CookedStrider => "cooked strider meat", AshHide => "ash hide",
        // Food and meals and materials carry their own names in their Content tables.
        _ => Foods.Of(id)?.Name ?? Meals.Of(id)?.Name ?? Materials.Of(id)?.Name ?? Knowledge.DiskName(id) ?? id
    };

    /// <summary>Where a worn item sits. Only the glider wears.</summary>
    public enum Wear : byte { None, Back }

    /// <summary>
    /// ShapeOf checks the explicit entries before the Foods and Meals tables. Materials come next,
    /// by Kind. The disk check runs only inside the Materials fallback, when the Kind is not wood,
    /// metal or ore. Anything unknown gets a 1 by 1 cell that stacks to 1.
    /// </summary>
    public readonly struct Shape
    {
        /// <summary>
        /// Width and Height are inventory cells, and StackMax is how many fit in one stack. For
        /// example, a 3 by 3 part crafter stacking to 1 takes nine cells per item. A default Shape
        /// is all zeros, and ShapeOf never returns one.
        /// </summary>
        public readonly int Width, Height, StackMax;
        /// <summary>
        /// Only the glider is given Wear.Back.
        /// </summary>
        public readonly Wear Worn;
        /// <summary>
        /// Worn defaults to None, so most shapes pass only the three sizes.
        /// </summary>
        public Shape(int width, int height, int stackMax, Wear worn = Wear.None)
        { Width = width; Height = height; StackMax = stackMax; Worn = worn; }
    }

    /// <summary>An item's inventory footprint and stack size.</summary>
    public static Shape ShapeOf(string id) => id switch
    {
        RawMeat => new(2, 1, 10), CookedMeat => new(2, 1, 10),
        Venison => new(2, 1, 10), CookedVenison => new(2, 1, 10),
        Antler => new(2, 2, 5),
        Gear => new(1, 1, 10), Coil => new(1, 1, 10), Valve => new(1, 2, 10), Circuit => new(2, 1, 10),
        PartCrafter => new(3, 3, 1), Reviver => new(2, 3, 1), Crate => new(3, 2, 2), CrewChest => new(3, 2, 2), Pistol => new(2, 1, 1),
        Berries => new(1, 1, 20),
        Hide => new(2, 2, 10),
        Bone => new(1, 2, 10),
        PistolAmmo => new(1, 1, 60),
        SwivelShot => new(1, 1, 40),
        Cannonball => new(2, 2, 12),
        Campfire => new(2, 2, 3),
        MooringPost => new(1, 3, 2),
        Glider => new(3, 4, 1, Wear.Back),  // worn on the back
        Slipway => new(3, 3, 1),
        LargeSlipway => new(4, 4, 1),
        Bunk => new(3, 2, 1),
        Table => new(3, 2, 1),          // with its benches
        Stove => new(2, 2, 1),
        Locker => new(2, 3, 2),
        Lamp => new(1, 3, 3),
        Furnace => new(2, 3, 1),
        RepairTool => new(1, 2, 1),
        Mutton or CookedMutton or StriderMeat or CookedStrider => new(2, 1, 10),
        Wool => new(2, 2, 20),
        Horn => new(1, 2, 10),
        AshHide => new(2, 2, 10),
        _ when Foods.IsFood(id) => new(1, 1, 20),
        _ when Meals.IsMeal(id) => new(1, 1, 5),
        _ => Materials.Of(id)?.Kind switch
        {
            Materials.Kind.Wood => new(2, 2, 50), Materials.Kind.Metal => new(1, 2, 50), Materials.Kind.Ore => new(1, 1, 40),
            _ when Knowledge.IsDisk(id) => new(1, 1, 10),
            _ => new(1, 1, 1)
        }
    };

    /// <summary>What is said about an item.</summary>
    public static string Describe(string id) => id switch
    {
        RawMeat => "From a deer. Better cooked at a campfire.",
        CookedMeat => "Cooked over a fire: it heals and fills you more than raw meat.",
        Venison => "From a stag. Rich meat; much better cooked at a campfire.",
        CookedVenison => "Stag meat cooked over a fire: the best meal there is so far. Ruin hounds love it.",
        Antler => "From a stag. For tools and trophies, later.",
        Gear => "Old metal tech from a chest. Recycle it into metal at a recycling station (in the caves).",
        Coil => "Old metal tech from a chest. Recycle it into metal at a recycling station (in the caves).",
        Valve => "Old metal tech from a chest. Recycle it into metal at a recycling station (in the caves).",
        Circuit => "Old metal tech from a chest. Recycle it into metal at a recycling station (in the caves).",
        PartCrafter => "A workbench: set it down inside your berthed ship's shield, and make the reviver, crates, rounds and what your knowledge allows at it.",
        Reviver => "Set it on your ship's deck: when you die, you come back there instead of at a temple, wherever the ship is. One per character.",
        CrewChest => "Keeps things (8 by 6) for your whole crew: everyone in it can open it, and nobody else, whoever set it down. Set it on your ship's deck or inside your slipway's shield. If the crew is ever gone, anyone can open it.",
        Crate => "Keeps things (6 by 5). Set it on your ship's deck, where it travels with the ship, or inside your slipway's shield. Only you and your crew can open it.",
        Pistol => "Draw it with Q (or its hotbar key). Needs pistol rounds.",
        Hide => "From a deer. For leatherwork, later.",
        Bone => "From a deer. For tools, later.",
        PistolAmmo => "Rounds for the pistol.",
        SwivelShot => "Shot for a ship's swivel gun: its gunner carries it, and each shot takes one.",
        Cannonball => "For a ship's cannon: its gunner carries them, and each shot takes one.",
        Campfire => "Place it on flat ground to cook food at it. It burns for 20 minutes.",
        MooringPost => "Plant it on an island and tie a ship to it.",
        Glider => "Worn on your back: jump while falling to glide.",
        Slipway => "Place it on any island to build and berth a ship.",
        LargeSlipway => "Place it on a wide stretch of island (about 20 by 32 m) to build and berth a ship up to 18 cells on its main deck, like a yacht.",
        Bunk => "Set it in your ship: sleep in it and you come back there when you die, as at a reviver. One per character (it takes your reviver's place).",
        Table => "A table with benches, for your ship's saloon or galley.",
        Stove => "Set it in your ship: cook at it as at a campfire. In a roofed room its chimney goes up through the roof.",
        Locker => "Keeps things (4 by 6), standing against a wall. Set it in your ship, where it travels with it. Only you and your crew can open it.",
        Lamp => "A lamp on a stand, for a deck or a room.",
        Furnace => "Place it on island ground, then smelt ore into metal in it. It burns on its own.",
        RepairTool => "Carry it and hold the gather key at a damaged part of a ship to mend it: wood for the hull and helm, metal for engines, lift cores and guns.",
        Mutton => "From a highland ram. Much better cooked at a campfire.",
        CookedMutton => "Ram's meat cooked over a fire: hearty, and very filling.",
        Wool => "Shorn from a highland ram. For warm clothes and sailcloth, later.",
        Horn => "A highland ram's curled horn. For tools and trophies, later.",
        StriderMeat => "From an ash strider. Lean and rich; cook it at a campfire.",
        CookedStrider => "Ash strider meat cooked over a fire: the best meat in the sky so far.",
        AshHide => "From an ash strider: a hide that shrugs off heat. For fireproof gear, later.",
        _ => Foods.Of(id) is { } food ? food.About + " Level " + food.Level + " food."
            : Meals.Of(id) is { } meal ? Meals.Summary(meal)
            : Materials.Of(id) is { } material ? Materials.Describe(material)
            : Knowledge.DiskDescription(id) ?? ""
    };

    /// <summary>
    /// A default Food is all zeros, and TryGetFood uses it to mean "not food".
    /// </summary>
    public readonly struct Food
    {
        /// <summary>
        /// Seconds has to stay above zero for any real food. Otherwise TryGetFood reports the item
        /// as not edible. Cooked meat gives more in all three fields than its raw cut, for example
        /// 20, 10, 30 raw against 45, 12, 55 cooked.
        /// </summary>
        public readonly float Heal, Seconds, Hunger;
        public Food(float heal, float seconds, float hunger) { Heal = heal; Seconds = seconds; Hunger = hunger; }
    }

    /// <summary>What eating an item does; false when it is not food.</summary>
    public static bool TryGetFood(string id, out Food food)
    {
        // The hand-set meats are checked before the Foods and Meals tables. If a table ever used
        // one of these ids, the values here would win.
        food = id switch
        {
            RawMeat => new Food(20, 10, 30),
            CookedMeat => new Food(45, 12, 55),
            Venison => new Food(25, 10, 35),
            CookedVenison => new Food(65, 14, 75),
            Mutton => new Food(28, 10, 40),
            CookedMutton => new Food(80, 14, 90),
            StriderMeat => new Food(32, 10, 45),
            CookedStrider => new Food(95, 15, 100),
            _ when Foods.Of(id) is { } f => Foods.Eaten(f),
            _ when Meals.Of(id) is { } m => Meals.Eaten(m),
            _ => new Food()
        };
        // Seconds is what marks an item as food. The fallback new Food() is all zeros, so ids that
        // are not food return false here. A table entry whose Seconds is zero would also read as
        // not food, whatever its Heal or Hunger.
        return food.Seconds > 0;
    }

    /// <summary>Scrap items, and how many of each smelt into one metal.</summary>
    public static readonly (string Id, int Per)[] Scrap =
    {
        (Gear, 4),
        (Coil, 5),
        (Valve, 6),
        (Circuit, 8)
    };

    /// <summary>
    /// Every id in the game, in a fixed order. The listed ids come first, then those from the
    /// Foods, Meals and Materials tables and the disk ids. "wood" and "metal" are the same strings
    /// as Wood and Metal. Distinct keeps only the first of any repeat, so a table id that matches a
    /// listed one keeps its listed place. A new constant without a table has to be added to this
    /// list by hand.
    /// </summary>
    public static readonly string[] All = new[] {
            "wood", "metal", RawMeat, CookedMeat, Venison, CookedVenison, Berries, Hide, Bone, Antler,
            Gear, Coil, Valve, Circuit, Pistol, PistolAmmo, SwivelShot, Cannonball, Campfire, PartCrafter, Reviver, Crate, MooringPost, Glider, Slipway,
            Bunk, Table, Stove, Locker, Lamp, LargeSlipway, Furnace, RepairTool, CrewChest,
            Mutton, CookedMutton, Wool, Horn, StriderMeat, CookedStrider, AshHide
        }.Concat(Foods.All.Select(f => f.Id)).Concat(Meals.All.Select(m => m.Id))
         .Concat(Materials.All.Select(m => m.Id)).Concat(Knowledge.DiskIds)
         .Distinct().ToArray();
}
