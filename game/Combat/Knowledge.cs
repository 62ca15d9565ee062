/*
 * Holds a static catalogue of eleven knowledge trees and their nodes, built once when the type is
 * first used, and the rules for what each node costs and when it can be bought. Build turns
 * per-tree row tables into Node objects. Each node's id is a slug of its name, the first row of a
 * tree becomes its root, a trailing star marks a capstone, and built-effect notes and cross-tree
 * links are attached from two tables keyed by those ids. Cost multiplies a disks-per-node count by
 * a per-tier disk value. Missing and Locked check gates in a fixed order and return the first
 * reason an action is blocked, or null. The disk helpers build and parse disk item ids, and
 * FromBlueprint turns two blueprints into node unlocks.
 */
using System.Collections.Generic;
using System.Linq;

namespace Prinodex.Combat
{
    /// <summary>
    /// The knowledge trees: the unlock system. Each tree holds nodes in four
    /// tiers, bought with knowledge points once the tree's first node, or enough
    /// nodes of the tier below (and any cross-tree link), are owned. A disk
    /// carries knowledge for one tree and is read for its tier's value.
    ///
    /// Node ids are the tree id and the slugged name, in the catalogue's order.
    /// </summary>
    public static class Knowledge
    {
        /// <summary>
        /// One entry of the Trees table; its Id is the key that nodes, links, disk ids and the
        /// lookup helpers all match against.
        /// </summary>
        public sealed class Tree
        {
            /// <summary>
            /// Must equal the tree constants below and each node's Tree, and is embedded in disk
            /// ids, so changing it changes all of those keys.
            /// </summary>
            public string Id;
            public string Name;
            public string About;
        }

        /// <summary>
        /// Build maps the catalogue's one-letter codes onto this enum: U Upgrade, S Size, W
        /// Working, D Design, F Fitting, and any other letter Recipe.
        /// </summary>
        public enum Kind : byte { Recipe, Upgrade, Size, Working, Design, Fitting }

        /// <summary>
        /// One purchasable unlock, created only by Build; the static All array holds every
        /// instance.
        /// </summary>
        public sealed class Node
        {
            /// <summary>
            /// The tree id, a dot, and the slugged name, e.g. "hulls.railings_steps"; Get,
            /// BuiltNotes and Links all match on this exact string.
            /// </summary>
            public string Id;
            public string Tree;
            public string Name;
            public string Gives;       // what the node gives
            /// <summary>
            /// Taken as written in the row table (1 to 4 here); Missing compares it with the tier
            /// below and DiskValue prices it.
            /// </summary>
            public int Tier;
            public Kind Kind;
            /// <summary>
            /// Set only on the first row of each Row call, so each tree has exactly one root.
            /// </summary>
            public bool Root;          // the first node of its tree
            /// <summary>
            /// Checked before Root and Kind in DisksFor, so a starred node always costs nine disks.
            /// </summary>
            public bool Capstone;      // the starred nodes
            /// <summary>
            /// Null when the node has no entry in Links; Missing skips the cross-tree check in that
            /// case.
            /// </summary>
            public string LinkTree;    // cross-tree prerequisite
            /// <summary>
            /// Zero when LinkTree is null; otherwise the lowest tier in LinkTree that satisfies the
            /// link.
            /// </summary>
            public int LinkTier;
            /// <summary>
            /// Null for every node whose id is absent from BuiltNotes.
            /// </summary>
            public string Built;       // the built effect, when one exists
        }

        /// <summary>
        /// The order here sets TreeIndex results, the uniform pick in DiskTree for tiers above 1,
        /// and the tree-major order of DiskIds.
        /// </summary>
        public static readonly Tree[] Trees =
        {
            new Tree { Id = "survival", Name = "Survival", About = "Staying alive and dressed for the weather." },
            new Tree { Id = "provisions", Name = "Provisions", About = "Food, cooking and buffs: the cook's tree." },
            new Tree { Id = "hulls", Name = "Hulls & Frames", About = "The hull editor and the ship's structure. Joinery works wood." },
            new Tree { Id = "lift", Name = "Lift & Buoyancy", About = "What keeps a ship in the air." },
            new Tree { Id = "propulsion", Name = "Propulsion", About = "Engines, fuel and raw power." },
            new Tree { Id = "sails", Name = "Sails & Rigging", About = "Quiet, fuel-free travel, fine control, and the glider." },
            new Tree { Id = "navigation", Name = "Navigation & Instruments", About = "Seeing where you are and what's coming." },
            new Tree { Id = "weapons", Name = "Weapons & Defence", About = "Fighting creatures, pirates and other crews." },
            new Tree { Id = "salvage", Name = "Salvage & Engineering", About = "Tools, repair, storage and smelting. Smelting works metal." },
            new Tree { Id = "trade", Name = "Trade", About = "Markets, contracts and moving goods." },
            new Tree { Id = "creatures", Name = "Creatures", About = "Harvesting, taming and defending against the sky's wildlife." },
        };

        /// <summary>
        /// Turns a display name into an id fragment. For example "Railings &amp; Steps" becomes
        /// "railings___steps", then "railings_steps" once runs are collapsed and the ends trimmed.
        /// </summary>
        static string Slug(string name)
        {
            // Invariant lowercasing keeps ids the same whatever the current culture is; every
            // character that is not a letter or digit, spaces included, becomes an underscore.
            var chars = name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray();
            var slug = new string(chars);
            while (slug.Contains("__")) slug = slug.Replace("__", "_");
            // Trimming drops underscores left by leading or trailing punctuation, so "Hatches &
            // Doors" gives "hatches_doors" and not a form with stray underscores.
            return slug.Trim('_');
        }

        // the named ids the runtime refers to
        public const string Survival = "survival";
        /// <summary>
        /// Each tree constant must equal the matching Tree.Id, because Build prefixes node ids with
        /// it and the disk helpers compare against the Trees table.
        /// </summary>
        public const string Provisions = "provisions";
        public const string Hulls = "hulls";
        public const string Lift = "lift";
        public const string Propulsion = "propulsion";
        public const string Sails = "sails";
        public const string Navigation = "navigation";
        public const string Weapons = "weapons";
        public const string Salvage = "salvage";
        public const string Trade = "trade";
        public const string Creatures = "creatures";

        /// <summary>
        /// These node ids must equal what Slug produces from the catalogue names. If a name is
        /// renamed, Get returns null for the old id and the BuiltNotes entry stops attaching, with
        /// no error raised.
        /// </summary>
        public const string Shipwright = "hulls.shipwright";
        public const string LargerFrames = "hulls.larger_frames";
        public const string Joinery2 = "hulls.joinery_ii";
        public const string Joinery3 = "hulls.joinery_iii";
        public const string Joinery4 = "hulls.joinery_iv";
        public const string FieldKitchen = "provisions.field_kitchen";
        public const string Glider = "sails.glider";
        public const string Sidearm = "weapons.sidearm";
        public const string RepairTool = "salvage.repair_tool";
        public const string StorageCrate = "salvage.storage_crate";
        public const string Furnace = "salvage.furnace";
        public const string Smelting2 = "salvage.smelting_ii";
        public const string Smelting3 = "salvage.smelting_iii";
        public const string Smelting4 = "salvage.smelting_iv";
        public const string SwivelGun = "weapons.ship_swivel_gun";
        public const string ShipCannon = "weapons.ship_cannon";
        public const string Gunnery = "weapons.gunnery";
        public const string CampCooking = "provisions.camp_cooking";
        public const string HeartyMeals = "provisions.hearty_meals";
        public const string Ingredients2 = "provisions.ingredients_ii";
        public const string Ingredients3 = "provisions.ingredients_iii";
        public const string Ingredients4 = "provisions.ingredients_iv";
        public const string Seasoning = "provisions.seasoning";
        public const string Gourmand = "provisions.gourmand";

        // the built effect of the nodes that have one
        static readonly Dictionary<string, string> BuiltNotes = new Dictionary<string, string>
        {
            [Shipwright] = "the slipway and the mooring post",
            [LargerFrames] = "the large slipway",
            [Joinery2] = "work wood of levels 4-6",
            [Joinery3] = "work wood of levels 7-8",
            [Joinery4] = "work wood of levels 9-10",
            [FieldKitchen] = "the ship's stove",
            [CampCooking] = "the cooking pot at a fire or stove, and its plain meals",
            [HeartyMeals] = "meals with a buff",
            [Ingredients2] = "cook with ingredients of levels 4-6",
            [Ingredients3] = "cook with ingredients of levels 7-8",
            [Ingredients4] = "cook with ingredients of levels 9-10",
            [Seasoning] = "meal buffs last 25% longer",
            [Gourmand] = "two meal buffs at once",
            [Glider] = "the glider",
            [Sidearm] = "the pistol and its rounds",
            [SwivelGun] = "fit swivel guns in the hull editor; swivel shot",
            [ShipCannon] = "fit cannon in the hull editor; cannonballs",
            [Gunnery] = "ship guns reload a quarter faster",
            [RepairTool] = "the repair tool",
            [StorageCrate] = "the storage crate and the locker",
            [Furnace] = "the furnace",
            [Smelting2] = "work metal and ore of levels 4-6: bronze, iron, darklead",
            [Smelting3] = "work metal and ore of levels 7-8: stormsilver, steel",
            [Smelting4] = "work metal and ore of levels 9-10: driftore, sunsteel, ash crystal",
        };

        // the cross-tree links
        static readonly Dictionary<string, (string tree, int tier)> Links =
            new Dictionary<string, (string tree, int tier)>
            {
                // The key is the dependent node's id. The tuple gives the other tree and the
                // minimum tier there: Missing accepts any owned node of that tree at that tier or
                // higher.
                [Propulsion + ".fuel_gauge"] = ("navigation", 1),
                [Sails + ".wings"] = ("lift", 2),
                [Trade + ".trading_post"] = ("hulls", 2),
                [Creatures + ".sky_mount"] = ("survival", 2),
            };

        /// <summary>
        /// Static field initializers run in textual order, so BuiltNotes and Links must stay above
        /// this line. Declared below it, they would still be null when Build calls TryGetValue on
        /// them, and type initialization would fail.
        /// </summary>
        public static readonly Node[] All = Build();

        /// <summary>
        /// Rows are appended in call order, so All lists the trees in the same order as Trees, and
        /// the nodes of each tree in catalogue order.
        /// </summary>
        static Node[] Build()
        {
            var nodes = new List<Node>();
            // Converts one tree's rows into nodes. The first row passed becomes the root, so each
            // table must start with the intended entry node.
            void Row(string tree, (int tier, string name, char kind, string gives)[] rows)
            {
                // Reset on every Row call, so each tree gets its own root and not only the first
                // tree.
                bool first = true;
                foreach (var row in rows)
                {
                    // The star marks a capstone and is stripped from the stored name, so it never
                    // shows in the Name or in the id.
                    bool star = row.name.EndsWith("*");
                    // TrimEnd removes any run of trailing stars and spaces, so "Gourmand*" becomes
                    // "Gourmand" and also "Gourmand *" would.
                    var name = star ? row.name.TrimEnd('*', ' ') : row.name;
                    // Node ids are not checked for uniqueness here; two names in one tree that
                    // slug alike would later make Get's ToDictionary throw.
                    var id = $"{tree}.{Slug(name)}";
                    // Kind and Built are filled in from the id, and the link is applied just
                    // after, so both lookups depend on the slug matching the table keys exactly.
                    var node = new Node
                    {
                        Id = id, Tree = tree, Name = name, Gives = row.gives, Tier = row.tier,
                        Kind = row.kind switch
                        {
                            'U' => Kind.Upgrade, 'S' => Kind.Size, 'W' => Kind.Working,
                            'D' => Kind.Design, 'F' => Kind.Fitting, _ => Kind.Recipe,
                        },
                        Capstone = star, Root = first,
                        Built = BuiltNotes.TryGetValue(id, out var note) ? note : null,
                    };
                    // Only the four ids in Links receive a LinkTree; every other node keeps null
                    // and tier 0.
                    if (Links.TryGetValue(id, out var link)) { node.LinkTree = link.tree; node.LinkTier = link.tier; }
                    nodes.Add(node);
                    // Cleared after the first row is added, so all later rows in the same table
                    // are non-root, whatever their tier or kind.
                    first = false;
                }
            }

            // Field Dressing is the root. Bedroll and Simple Clothing are tier 1 non-roots that
            // Missing blocks until Field Dressing is owned.
            Row(Survival, new[] {
                (1, "Field Dressing", 'R', "a basic healing bandage"),
                (1, "Bedroll", 'R', "a personal spawn point you can place"),
                (1, "Simple Clothing", 'R', "a first outfit (a little cold and heat resistance)"),
                (2, "Medkit", 'R', "a stronger, faster heal"),
                (2, "Weatherproof Clothing", 'R', "resistance to storm-zone cold"),
                (2, "Deep Gear", 'R', "insulated clothing, a head lamp and ship lamps for the Deep"),
                (2, "Tailoring II", 'W', "cloth and hide of levels 4-6"),
                (2, "Deep Pockets", 'S', "clothes carry more"),
                (2, "Hardy", 'U', "+10% max health"),
                (3, "Respawn Beacon", 'R', "a ship-mounted spawn point for the whole crew"),
                (3, "Sandsuit", 'R', "protection in sand zones"),
                (3, "Tailoring III", 'W', "cloth and hide of levels 7-8"),
                (3, "Endurance", 'U', "+15% stamina"),
                (4, "Field Surgery", 'R', "revive a downed crewmate"),
                (4, "Expedition Gear*", 'R', "the top outfit: all weather, down to the abyss"),
                (4, "Tailoring IV", 'W', "cloth and hide of levels 9-10"),
                (4, "Iron Constitution", 'U', "+20% max health, slower hunger"),
            });
            // The other tier 1 entries, Camp Cooking and Field Kitchen, are bought only after the
            // root Forager; each costs 2 disks of value 10, so 20 points.
            Row(Provisions, new[] {
                (1, "Forager", 'R', "wild fruit, nuts and herbs; simple meals"),
                (1, "Camp Cooking", 'R', "a cooking pot for the campfire; meals that heal over time"),
                (1, "Field Kitchen", 'R', "the ship's stove"),
                (2, "Preserving", 'R', "dried and salted food that keeps for long voyages"),
                (2, "Hearty Meals", 'R', "the first meals with a buff"),
                (2, "Ingredients II", 'W', "food ingredients of levels 4-6"),
                (2, "Sharing Plate", 'U', "a meal also feeds crewmates near you"),
                (3, "Brewing", 'R', "drinks: warming, steadying, waking"),
                (3, "Preserved Rations", 'R', "food that keeps for a whole expedition"),
                (3, "Ingredients III", 'W', "ingredients of levels 7-8"),
                (3, "Seasoning", 'U', "buffs last 25% longer"),
                (4, "Feast", 'R', "a crew-wide meal with a strong buff"),
                (4, "Ingredients IV", 'W', "ingredients of levels 9-10"),
                (4, "Gourmand*", 'U', "two meal buffs at once"),
            });
            // The root Shipwright costs 1 × 10 = 10 points. The starred Flagship Frames at tier 4
            // costs 9 × 270 = 2430.
            Row(Hulls, new[] {
                (1, "Shipwright", 'R', "the slipway and the hull editor, and the mooring post"),
                (1, "Planking", 'R', "basic deck and wall panels"),
                (1, "Railings & Steps", 'R', "railings, ladders, stairs"),
                (2, "Larger Frames", 'S', "bigger hulls: the large slipway"),
                (2, "Reinforced Panels", 'R', "tougher panels and windows"),
                (2, "Hatches & Doors", 'R', "doors, hatches, interior walls"),
                (2, "Paint & Stain", 'R', "paint and wood stains"),
                (2, "Joinery II", 'W', "wood of levels 4-6"),
                (2, "Hull Bracing", 'U', "+15% frame health"),
                (2, "Pressure Bracing", 'U', "hulls rated for the Deep's dim layer"),
                (3, "Grand Frames", 'S', "up to 8 cells, 3 decks"),
                (3, "Armoured Plating", 'R', "heavy panels that resist lightning and sand"),
                (3, "Joinery III", 'W', "wood of levels 7-8"),
                (3, "Lightweight Lattice", 'U', "frames weigh 15% less"),
                (3, "Deep Bracing", 'U', "hulls rated for the dark layer"),
                (4, "Flagship Frames*", 'S', "the largest frames"),
                (4, "Composite Hull", 'R', "panels of wood and metal together"),
                (4, "Joinery IV", 'W', "wood of levels 9-10"),
                (4, "Self-Sealing Hull", 'U', "the frame slowly mends small damage"),
                (4, "Abyssal Bracing", 'U', "hulls rated for the abyss"),
            });
            // Lift tier 2 nodes can satisfy the Wings link in Sails, which needs a Lift node of
            // tier 2 or higher.
            Row(Lift, new[] {
                (1, "Buoyancy Core", 'R', "the basic lift core"),
                (1, "Ballast", 'R', "trim weights to balance a ship"),
                (2, "Core Designs", 'D', "rolled lift-core designs"),
                (2, "Core Tuning", 'U', "+15% lift per core"),
                (2, "Twin Cores", 'S', "links two cores for larger ships"),
                (2, "Altitude Control", 'U', "faster climb and descent"),
                (3, "Heavy Lift Core", 'R', "a core for big, armoured ships"),
                (3, "Stabilisers", 'R', "resist rolling and capsizing in walls"),
                (3, "Core Fittings", 'F', "sockets on lift cores"),
                (3, "Core Shielding", 'U', "cores take less lightning damage"),
                (4, "Gravity Anchor", 'R', "holds a ship in place, even in wind"),
                (4, "Resonant Core*", 'R', "the strongest core, lighter than the heavy core"),
                (4, "Perfect Trim", 'U', "self-righting is much faster"),
            });
            // Fuel Gauge is the tier 2 node here with a cross-tree link; it also needs any owned
            // Navigation node.
            Row(Propulsion, new[] {
                (1, "Engine Basics", 'R', "one plain fixed engine and the fuel tank"),
                (1, "Fuel Refining", 'R', "make fuel from gathered materials"),
                (1, "Engine Designs I", 'D', "rolled common engines"),
                (2, "Engine Designs II", 'D', "uncommon rolls (enough for wind walls)"),
                (2, "Engine Library", 'S', "keep 4 more engine designs"),
                (2, "Fuel Economy", 'U', "engines burn 10% less fuel"),
                (2, "Fuel Gauge", 'R', "shows the ship's fuel"),
                (2, "Engine Fittings", 'F', "two sockets on engines"),
                (3, "Engine Designs III", 'D', "rare rolls (storm-wall power)"),
                (3, "Afterburner", 'R', "a short boost at a high fuel cost"),
                (3, "Heat Sinks", 'U', "engines overheat less"),
                (3, "More Engine Fittings", 'F', "two more sockets"),
                (4, "Engine Designs IV", 'D', "exotic rolls (sand-wall power)"),
                (4, "Turbine Engines*", 'R', "a different engine family: high power, heavy"),
                (4, "Overclock", 'U', "+10% power to every engine on the ship"),
            });
            // The glider is unlocked through the Glider node here, whose id is the Glider constant
            // used by FromBlueprint.
            Row(Sails, new[] {
                (1, "Simple Sail", 'R', "a basic sail"),
                (1, "Rigging", 'U', "sails deploy and furl faster"),
                (2, "Sail Designs", 'D', "rolled sail designs"),
                (2, "Rudder Fins", 'R', "sharper turning"),
                (2, "Air Brake", 'R', "slow down hard, without reversing engines"),
                (2, "Glider", 'R', "the personal glider"),
                (3, "Storm Sail", 'R', "a sail that still works (weakly) inside walls"),
                (3, "Wings", 'R', "pitch and roll control for the pilot"),
                (3, "Wing Designs", 'D', "rolled wing designs"),
                (3, "Sail Fittings", 'F', "sockets on sails and wings"),
                (3, "Tacking", 'U', "+20% sail push into a crosswind"),
                (4, "Racing Rig", 'R', "the fastest sails, fragile"),
                (4, "Control Surfaces", 'U', "wings and fins give much finer control"),
                (4, "Glider Mastery*", 'U', "the glider climbs in updrafts and turns much tighter"),
            });
            // Four tier 1 nodes here, but any Navigation node of tier 1 or above satisfies the
            // Fuel Gauge link.
            Row(Navigation, new[] {
                (1, "Compass", 'R', "a heading instrument"),
                (1, "Map Table", 'R', "records islands, currents and wall gaps you've passed"),
                (1, "Spyglass", 'R', "a hand telescope"),
                (1, "Depth Gauge", 'R', "shows the Deep layer you're in and the pressure on the hull"),
                (2, "Altimeter", 'R', "an altitude instrument"),
                (2, "Airspeed Gauge", 'R', "a speed instrument"),
                (2, "Weather Vane", 'R', "shows the wind and wall current direction"),
                (2, "Cartography", 'R', "charts you can copy, trade or sell"),
                (3, "Artificial Horizon", 'R', "shows pitch and roll"),
                (3, "Storm Radar", 'R', "warns of lightning a few seconds ahead"),
                (3, "Chart Sharing", 'U', "crewmates share their maps"),
                (3, "Current Sense", 'U', "see sky currents from much farther away"),
                (4, "Crate Scanner", 'R', "shows elite and deep crates within range"),
                (4, "Autopilot*", 'R', "holds a heading and altitude"),
                (4, "Survey Mastery", 'U', "instruments read farther and more precisely"),
            });
            // "Ship Swivel Gun" slugs to "ship_swivel_gun", which is what the SwivelGun constant
            // holds.
            Row(Weapons, new[] {
                (1, "Sidearm", 'R', "a pistol and its rounds"),
                (1, "Blade", 'R', "a melee weapon"),
                (2, "Long Gun", 'R', "a rifle"),
                (2, "Ship Swivel Gun", 'R', "a light ship-mounted gun and its shot"),
                (2, "Gun Designs", 'D', "rolled ship-gun designs"),
                (2, "Padding", 'R', "light armour"),
                (3, "Ship Cannon", 'R', "a heavy ship-mounted gun"),
                (3, "Scatter Shot", 'R', "a short-range spread weapon"),
                (3, "Plate Armour", 'R', "heavy armour"),
                (3, "Gun Fittings", 'F', "sockets on ship guns"),
                (3, "Gunnery", 'U', "ship guns reload faster"),
                (4, "Explosives", 'R', "demolition charges"),
                (4, "Heavy Battery*", 'R', "the strongest ship gun"),
                (4, "Marksman", 'U', "better accuracy with every weapon"),
            });
            // The root is Salvage Tool, so Repair Tool, Storage Crate, Furnace and Blank Disk each
            // need it first.
            Row(Salvage, new[] {
                (1, "Salvage Tool", 'R', "recover materials from wrecks and old parts"),
                (1, "Repair Tool", 'R', "mend ship parts with matching material"),
                (1, "Storage Crate", 'R', "boxes that keep their contents"),
                (1, "Furnace", 'R', "smelt copper and tin ore"),
                (1, "Blank Disk", 'R', "a disk to write a rolled design onto, to trade or give it"),
                (2, "Workbench", 'R', "rebuild items with better materials; fit fittings"),
                (2, "Smelting II", 'W', "metal and ore of levels 4-6"),
                (2, "Breakdown", 'R', "break an unwanted design into a fitting"),
                (2, "Cargo Hold", 'R', "large ship storage"),
                (2, "Grapple Upgrade", 'U', "longer grappling range"),
                (2, "Field Repair", 'U', "repairs 25% faster"),
                (3, "Smelting III", 'W', "metal and ore of levels 7-8"),
                (3, "Salvage Yield", 'U', "+25% materials from salvage"),
                (3, "Damage Control", 'U', "broken parts hold together longer"),
                (3, "Recovery Winch", 'R', "a winch that hauls wrecks and heavy loot up from the Deep"),
                (4, "Smelting IV", 'W', "metal and ore of levels 9-10"),
                (4, "Fabricator*", 'R', "the best crafting station"),
                (4, "Master Engineer", 'U', "repairs cost 30% less material"),
                (4, "Grapple Mastery", 'U', "the grapple pulls small parts and crates"),
            });
            // Trading Post at tier 3 needs two tier 2 Trade nodes plus a Hulls node of tier 2 or
            // higher.
            Row(Trade, new[] {
                (1, "Barter", 'R', "a trade window for swapping items safely"),
                (1, "Price Ledger", 'R', "records what you've seen items sell for"),
                (1, "Pack Crate", 'R', "a sealed cargo crate that keeps its contents between ships"),
                (2, "Market Stall", 'R', "a stall that sells your goods while you're away"),
                (2, "Contracts", 'R', "post and accept delivery or gathering jobs"),
                (2, "Haggler", 'U', "5% better prices"),
                (2, "Cargo Manifest", 'U', "see every crate's contents in your hold"),
                (3, "Trading Post", 'R', "a shared market building"),
                (3, "Escrow", 'U', "contract payment held safely until delivery"),
                (3, "Bulk Freight", 'U', "cargo crates hold 25% more"),
                (3, "Reputation", 'U', "contracts build a reputation that unlocks better jobs"),
                (4, "Trade Network*", 'R', "stalls and posts in different zones share stock"),
                (4, "Merchant Charter", 'U', "lower fees, larger contracts"),
                (4, "Disk Broker", 'U', "finished-tree disks convert to more currency"),
            });
            // The root here is an Upgrade; Root depends only on row position, not on Kind.
            Row(Creatures, new[] {
                (1, "Tracking", 'U', "see creature tracks and nests nearby"),
                (1, "Butchery", 'R', "hide, meat and bone from creatures"),
                (1, "Bait", 'R', "lure small creatures"),
                (2, "Rendering", 'R', "oil, glue and glands from carcasses"),
                (2, "Creature Lore", 'U', "see a creature's health and temperament"),
                (2, "Taming", 'R', "tame small creatures as companions"),
                (2, "Repellent", 'R', "keeps hostile creatures away from a ship or camp"),
                (3, "Beast Handling", 'U', "tamed companions are stronger and stay loyal longer"),
                (3, "Sky Mount", 'R', "tame a flying creature you can ride"),
                (3, "Rare Harvest", 'U', "rare materials from large creatures"),
                (3, "Pens & Roosts", 'R', "keep and breed tamed creatures"),
                (4, "Apex Hunter", 'U', "better damage and harvest against the largest creatures"),
                (4, "Breeding", 'R', "breed companions with better traits"),
                (4, "Leviathan Lore*", 'U', "find and survive the great sky creatures of zone 4"),
            });

            // The returned array keeps the order in which the nodes were built, which is the order
            // All exposes.
            return nodes.ToArray();
        }

        // ---------------------------------------------------- prices and gating

        public const int Tiers = 4;
        /// <summary>
        /// Missing clamps this to the number of nodes actually in the tier below, so a tier with
        /// only one node would need just that one.
        /// </summary>
        public const int FromTierBelow = 2;   // a T2+ node needs this many nodes of the tier below
        /// <summary>
        /// Materials up to this level are workable with no working node; WorkLevel falls back to it
        /// and WorkingFor returns null at or below it.
        /// </summary>
        public const int WorkedFromStart = 3;

        /// <summary>
        /// Filled on the first Get call from All. ToDictionary throws if two nodes share an id.
        /// </summary>
        static Dictionary<string, Node> _byId;
        /// <summary>
        /// A null id is looked up as an empty string, which matches no node because every id
        /// contains a dot, so the result is null rather than an exception.
        /// </summary>
        public static Node Get(string id) =>
            (_byId ?? (_byId = All.ToDictionary(n => n.Id))).TryGetValue(id ?? "", out var n) ? n : null;

        /// <summary>
        /// Linear search over Trees; returns null for an unknown or null id.
        /// </summary>
        public static Tree TreeOf(string id) => Trees.FirstOrDefault(t => t.Id == id);
        /// <summary>
        /// Returns -1 when no tree has the id, which TryDisk uses to reject unknown tree names.
        /// </summary>
        public static int TreeIndex(string id) => System.Array.FindIndex(Trees, t => t.Id == id);

        // a disk's value in points by tier; a node costs a number of disks: one
        // for a tree's first node, nine for a starred one, four for a working
        // node, else two at tier 1 and three above
        public static int DiskValue(int tier) =>
            tier <= 1 ? 10 : tier == 2 ? 30 : tier == 3 ? 90 : 270;

        /// <summary>
        /// Checks in order: capstone 9, root 1, Working 4, tier 1 2, else 3. With DiskValue, Medkit
        /// (tier 2) costs 3 × 30 = 90, Tailoring II costs 4 × 30 = 120, and Iron Constitution (tier
        /// 4) costs 3 × 270 = 810.
        /// </summary>
        public static int DisksFor(Node node) =>
            node.Capstone ? 9 : node.Root ? 1 : node.Kind == Kind.Working ? 4
                : node.Tier == 1 ? 2 : 3;

        // what a disk becomes: any tree above tier 1; at tier 1 hulls and
        // salvage come three times as often as each other tree
        public static string DiskTree(int tier, System.Random random)
        {
            // Above tier 1, every tree has the same chance, 1 in 11.
            if (tier > 1) return Trees[random.Next(Trees.Length)].Id;
            // Hulls and Salvage are left out of this list because they get their own fixed slice
            // of the roll below.
            var home = new[] { Survival, Provisions, Lift, Propulsion, Sails, Navigation, Weapons, Trade, Creatures };
            // Rolls 0 to 14: 0–2 give Hulls and 3–5 give Salvage, so each has 3 in 15. Rolls 6–14
            // index the nine other trees, 1 in 15 each.
            int roll = random.Next(6 + home.Length);
            return roll < 3 ? Hulls : roll < 6 ? Salvage : home[roll - 6];
        }

        /// <summary>
        /// Points needed to buy the node. For example Expedition Gear, a tier 4 capstone, costs 9 ×
        /// 270 = 2430.
        /// </summary>
        public static int Cost(Node node) => DisksFor(node) * DiskValue(node.Tier);

        // why a node can't be bought yet, or null when it can
        public static string Missing(Node node, ICollection<string> owned, int points)
        {
            // Owning the node is reported first, ahead of every gate and the price.
            if (owned.Contains(node.Id)) return "known";
            // A tier 1 root has no structural gate and goes straight to the link and price checks.
            if (node.Tier == 1 && !node.Root)
            {
                // First never fails for nodes from All, because Build marks a root in every tree.
                var root = All.First(n => n.Tree == node.Tree && n.Root);
                // Non-root tier 1 nodes need the root, so a tier 2 node bought through this method
                // also implies that the root is owned.
                if (!owned.Contains(root.Id)) return $"needs {root.Name}";
            }
            else if (node.Tier > 1)
            {
                // Only the same tree's nodes exactly one tier down count; owned nodes two tiers
                // down do not help.
                var below = All.Where(n => n.Tree == node.Tree && n.Tier == node.Tier - 1).ToList();
                // Medkit (tier 2) sees three tier 1 Survival nodes, so it needs min(2, 3) = 2.
                // With only Field Dressing owned, 1 < 2 and it returns "needs 2 tier 1 Survival
                // nodes".
                int need = System.Math.Min(FromTierBelow, below.Count);
                if (below.Count(n => owned.Contains(n.Id)) < need)
                    return $"needs {need} tier {node.Tier - 1} {TreeOf(node.Tree).Name} nodes";
            }
            // Runs after the tier gates, so a node missing both reports the tier gate. Any owned
            // node in the linked tree at LinkTier or higher clears it.
            if (node.LinkTree != null && !All.Any(n => n.Tree == node.LinkTree && n.Tier >= node.LinkTier && owned.Contains(n.Id)))
                return $"needs a tier {node.LinkTier} {TreeOf(node.LinkTree).Name} node";
            // The price is checked last, so a shortfall in points is reported only once every gate
            // passes; the message shows the cost, then the points held.
            int cost = Cost(node);
            return points >= cost ? null : $"needs {cost} knowledge ({points})";
        }

        // ---------------------------------------------------- working the world

        // the level a crew can work with: the best working node owned of the kind
        public static int WorkLevel(Materials.Kind kind, ICollection<string> owned) =>
            owned.Contains(kind == Materials.Kind.Wood ? Joinery4 : Smelting4) ? 10
                : owned.Contains(kind == Materials.Kind.Wood ? Joinery3 : Smelting3) ? 8
                : owned.Contains(kind == Materials.Kind.Wood ? Joinery2 : Smelting2) ? 6 : WorkedFromStart;

        // can a crew shape this item: its material's working node (items with no
        // material, and everything through level 3, are never gated)
        public static bool CanWork(string item, ICollection<string> owned)
        {
            // Items without a material give null, which is always workable.
            var m = Materials.Of(item);
            // A level 3 material passes with no node because WorkLevel never returns less than 3.
            // A level 7 wood item needs WorkLevel 8, which means Joinery III or IV.
            return m == null || m.Level <= WorkLevel(m.Kind, owned);
        }

        /// <summary>
        /// Names the single working node that unlocks a material's level: wood uses Joinery and
        /// every other kind uses Smelting, with the same level bands WorkLevel grants.
        /// </summary>
        public static Node WorkingFor(Materials.Material m)
        {
            // No node is needed at or below the starting level, so callers must handle null here.
            if (m.Level <= WorkedFromStart) return null;
            // Any kind other than Wood is routed to the Smelting nodes.
            bool wood = m.Kind == Materials.Kind.Wood;
            // Levels 4–6 map to II, 7–8 to III, and 9 and above to IV. This matches the 6, 8 and
            // 10 ceilings in WorkLevel.
            return Get(m.Level <= 6 ? (wood ? Joinery2 : Smelting2)
                : m.Level <= 8 ? (wood ? Joinery3 : Smelting3)
                : (wood ? Joinery4 : Smelting4));
        }

        // a recipe's gate: its node, then its inputs and output materials
        public static string Locked(Recipes.Recipe recipe, ICollection<string> owned)
        {
            // The recipe's own node is checked first. An id unknown to Get is shown raw, and its
            // tree name is then empty because TreeOf receives null.
            if (recipe.Node != null && !owned.Contains(recipe.Node))
                return "needs " + (Get(recipe.Node)?.Name ?? recipe.Node) + " (" + TreeOf(Get(recipe.Node)?.Tree)?.Name + ")";
            // The output is checked along with the inputs. CanWork only fails for a material above
            // level 3, so WorkingFor returns a node there and .Name is not called on null.
            foreach (var item in recipe.Inputs.Select(i => i.item).Append(recipe.Output))
                if (!CanWork(item, owned))
                    return "needs " + WorkingFor(Materials.Of(item)).Name + " to work " + Materials.Of(item).Name;
            // Meal ingredient levels are checked last and only for meal recipes; the first input
            // above the crew's cooking level decides the message.
            if (recipe.Kind == Recipes.Kind.Meal)
                foreach (var (m, _) in recipe.Inputs)
                    if (Meals.IngredientLevel(m) > Meals.WorkLevel(owned))
                        return "needs " + Get(Meals.WorkingFor(Meals.IngredientLevel(m))).Name + " to cook with " + Items.Name(m);
            return null;
        }

        // ---------------------------------------------------- the disk item

        public const string DiskPrefix = "disk_";

        /// <summary>
        /// For example DiskId("lift", 3) gives "disk_lift_3".
        /// </summary>
        public static string DiskId(string tree, int tier) => DiskPrefix + tree + "_" + tier;

        /// <summary>
        /// One id per tree per tier: 11 × 4 = 44 ids, grouped by tree in the order of Trees, with
        /// tiers 1 to 4 within each.
        /// </summary>
        public static readonly string[] DiskIds =
            Trees.SelectMany(t => Enumerable.Range(1, Tiers).Select(tier => DiskId(t.Id, tier))).ToArray();

        /// <summary>
        /// True only when TryDisk fully parses the id, including a known tree and a tier from 1 to
        /// 4.
        /// </summary>
        public static bool IsDisk(string item) => TryDisk(item, out _, out _);

        /// <summary>
        /// Parses a disk id back into tree and tier. "disk_lift_3" yields tree "lift" and tier 3.
        /// </summary>
        public static bool TryDisk(string item, out string tree, out int tier)
        {
            // Outputs are reset up front, but a false return can still leave tier or tree set by a
            // later step, so callers should go by the return value only.
            tree = null; tier = 0;
            // StartsWith here uses the culture-sensitive string overload.
            if (item == null || !item.StartsWith(DiskPrefix)) return false;
            var rest = item.Substring(DiskPrefix.Length);
            // Splitting at the last underscore keeps the whole tree part together, so a tree id
            // that contains underscores still parses.
            int u = rest.LastIndexOf('_');
            // u <= 0 rejects an id with no underscore or an empty tree part. "disk_lift_5" fails
            // because the tier is out of range, although tier has already been set to 5.
            if (u <= 0 || !int.TryParse(rest.Substring(u + 1), out tier) || tier < 1 || tier > Tiers) return false;
            // The tree is assigned before it is validated, so for an unknown tree this output
            // holds the unparsed name even though the method returns false.
            tree = rest.Substring(0, u);
            // Rejects any tree that is not in Trees, so a non-null TreeOf result is guaranteed to
            // the callers that dereference it.
            return TreeIndex(tree) >= 0;
        }

        /// <summary>
        /// TryDisk has already confirmed the tree, so TreeOf(tree).Name is not null here.
        /// "disk_lift_3" gives "Lift &amp; Buoyancy disk (tier 3)".
        /// </summary>
        public static string DiskName(string item) =>
            TryDisk(item, out var tree, out var tier) ? $"{TreeOf(tree).Name} disk (tier {tier})" : null;

        /// <summary>
        /// The quoted value comes from DiskValue, so a tier 3 disk reads as 90 knowledge; any
        /// non-disk item gives null.
        /// </summary>
        public static string DiskDescription(string item) =>
            TryDisk(item, out var tree, out var tier)
                ? $"Read it (right-click) for {DiskValue(tier)} knowledge in {TreeOf(tree).Name}. Spend it on the knowledge screen."
                : null;

        // -------------------------------------------------------- item bridge

        // a rolled blueprint that is also a taught node unlocks it instead of
        // teaching a recipe: the pistol and the glider are learned from
        // Sidearm and Glider
        public static string FromBlueprint(string blueprint) => blueprint switch
        {
            "blueprint_pistol" => Sidearm,
            "blueprint_glider" => Glider,
            _ => null,
        };
    }
}
