using System.Collections.Generic;
using Prinodex.Combat;
using UnityEngine;

namespace Prinodex.Ship
{
    /// Each cell of a hull is made from something, timber or metal. Toughness
    /// scales a cell's health; weight is kept alongside it.
    ///
    /// A new wood or metal is one line here; which group it falls in comes from
    /// the catalog by kind.
    public static class HullMaterials
    {
        /// What a cell is built from when nothing has been chosen.
        public const string Default = "wood";

        // A deck plank is a floor you walk on, so it costs more than a wall panel;
        // a roof takes the timber a level wouldn't.
        public const int DeckCellCost = 8;
        /// <summary>
        /// A deck cell is one at Y 0. With a roof it costs 8 + 2 = 10, and a roofed level cell
        /// costs 5 + 2 = 7.
        /// </summary>
        public const int LevelCellCost = 5;
        public const int RoofCost = 2;

        /// A dock or salvaging returns part of what was used to build.
        public const float Refund = 0.5f;

        private static readonly Dictionary<string, (float, float)> Factors = new()
        {
            // Weight first, toughness second: the better timber is worth more work,
            // and metal mostly holds more but drags.
            ["wood"] = (1.0f, 1.0f),             // oak's mass
            ["blushwood"] = (0.8f, 0.9f),        // light, a little soft
            ["needlefir"] = (0.85f, 1.2f),       // light, wind-hardened
            ["russet_oak"] = (1.25f, 1.6f),      // the old ships, heavy
            ["capwood"] = (0.6f, 1.0f),          // a wetlands tree, floats
            ["knotwillow"] = (1.0f, 1.8f),       // rain-bent, tough seams, better deck
            ["greyspar"] = (0.8f, 1.9f),         // wind-hardened, beats needlefir
            ["boneash"] = (0.65f, 2.0f),         // the died wetlands' timber, white as paper
            ["cinderheart"] = (1.45f, 2.6f),     // ember-charred
            ["skyroot"] = (0.6f, 2.8f),          // the best a deck can be floored with
            ["metal"] = (1.6f, 1.4f),            // iron, the default metal
            ["copper"] = (1.5f, 1.3f),
            ["tin"] = (1.2f, 1.1f),              // softest of the metals
            ["bronze"] = (1.5f, 1.9f),           // copper and tin
            ["iron"] = (1.7f, 2.3f),
            ["darklead"] = (2.2f, 2.6f),         // dense and tough, sinks the ship
            ["stormsilver"] = (1.1f, 1.6f),      // cloud-struck, light for the tough
            ["steel"] = (1.6f, 3.0f),
            ["driftore"] = (0.5f, 1.5f),         // light because the fall went through it
            ["sunsteel"] = (1.2f, 3.4f)          // midlight, the strongest
        };

        /// Timber and plating, in the order the yards group them: the woods first,
        /// then the metals. A material is listed here once it has a Factors row.
        public static readonly string[] All = BuildAll();

        private static string[] BuildAll()
        {
            var list = new List<string>();
            // Woods come before metals, each in catalog order. A catalog entry with no Factors
            // row, or a row with no catalog entry, is left out.
            foreach (var kind in new[] { Materials.Kind.Wood, Materials.Kind.Metal })
                foreach (var m in Materials.All)
                    if (m.Kind == kind && Factors.ContainsKey(m.Id)) list.Add(m.Id);
            return list.ToArray();
        }

        /// What a cell is made of, falling back for hulls built before this existed.
        public static string Of(FrameCell cell) =>
            string.IsNullOrEmpty(cell.Material) ? Default : cell.Material;

        public static bool IsKnown(string material) =>
            material != null && Factors.ContainsKey(material);

        // Kind comes from the catalog, so a new metal is a row there, not a
        // hardcoded id here.
        public static bool IsMetal(string material) =>
            Materials.Of(material) is { Kind: Materials.Kind.Metal };

        /// <summary>
        /// Null reads as the default, and an id with no row weighs 1 rather than failing.
        /// </summary>
        public static float Weight(string material) =>
            Factors.TryGetValue(material ?? Default, out var f) ? f.Item1 : 1f;

        /// <summary>
        /// An id with no row has toughness 1, so its cells get 100 health.
        /// </summary>
        public static float Toughness(string material) =>
            Factors.TryGetValue(material ?? Default, out var f) ? f.Item2 : 1f;

        /// A hull scales its own health by what it's built from.
        public static float CellHealth(FrameCell cell) => 100f * Toughness(Of(cell));

        /// What one cell costs to build.
        public static int Cost(FrameCell cell) =>
            (cell.Y == 0 ? DeckCellCost : LevelCellCost) + (cell.Roof ? RoofCost : 0);

        /// <summary>
        /// A material with no catalog entry, or a colour that doesn't parse, shows white.
        /// </summary>
        public static Color Colour(string material) =>
            ColorUtility.TryParseHtmlString(Materials.Of(material)?.Colour, out var c) ? c : Color.white;

        /// What a blueprint costs to build, by material. The one place a cost is
        /// computed.
        public static Dictionary<string, int> Bill(ShipBlueprint blueprint)
        {
            var bill = new Dictionary<string, int>();
            // A null blueprint or cell list costs nothing, so a Change against a null built hull
            // asks for the whole new bill.
            if (blueprint?.Cells == null) return bill;
            foreach (var c in blueprint.Cells) Add(bill, Of(c), Cost(c));
            return bill;
        }

        /// Reworking a built hull: what the new plans need beyond what's in it, and
        /// what the discarded cells come back as. The difference, never the whole
        /// thing, because a hull already built paid for what it kept.
        public static (Dictionary<string, int> Need, Dictionary<string, int> Back) Change(
            ShipBlueprint built, ShipBlueprint next)
        {
            var newBill = Bill(next);
            var oldBill = Bill(built);
            var need = new Dictionary<string, int>();
            var back = new Dictionary<string, int>();
            foreach (var (name, count) in newBill)
            {
                var had = oldBill.TryGetValue(name, out var already) ? already : 0;
                // Only the shortfall is charged: 21 needlefir planned against 13 built needs 8. A
                // material that shrank comes out negative and is dropped.
                Add(need, name, count - had);
            }
            foreach (var (material, count) in oldBill)
            {
                var keeps = newBill.TryGetValue(material, out var kept) ? kept : 0;
                // Only the drop in a material is refunded, at half rounded down: 16 wood cut to 8
                // returns 4, and 3 removed returns 1. A material that grew gives a negative amount
                // here, which Add drops.
                Add(back, material, Mathf.FloorToInt((count - keeps) * Refund));
            }
            return (need, back);
        }

        private static void Add(Dictionary<string, int> bill, string material, int count)
        {
            // Zero and negative amounts are never stored, so a bill holds only positive counts and
            // Change can pass raw differences without checking them.
            if (count <= 0) return;
            bill[material] = (bill.TryGetValue(material, out var already) ? already : 0) + count;
        }

        /// A bill as text, comma-separated, in the order the yards list them.
        public static string Describe(Dictionary<string, int> bill)
        {
            if (bill == null || bill.Count == 0) return "nothing";
            var parts = new List<string>();
            // Walking All keeps the yard order, but any material not in All is skipped, so a bill
            // holding only such materials prints as an empty string rather than "nothing".
            foreach (var material in All)
                if (bill.TryGetValue(material, out var n) && n > 0)
                    parts.Add($"{n} {Items.Name(material)}");
            return string.Join(", ", parts);
        }
    }
}
