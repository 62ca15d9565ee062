using System;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Ship
{
    /// The design room's starting points — ships the pilot can begin from.
    public static class ShipPresets
    {
        /// The starting points the design room offers: the Sloop from its saved design,
        /// then Meridian, Tern and Bastion.
        public static readonly Design[] Designs =
        {
            new Design
            {
                // The Sloop alone reads the argument, a saved design as JSON. A null or empty
                // string gives null, meaning there is nothing to start from. The other designs
                // ignore it and build a fresh ship on every call.
                Name = "Sloop",
                Blurb = "A small open deck with a cabin and a helm. Quick to fly and fits any slipway.",
                Make = sloop => !string.IsNullOrEmpty(sloop) ? ShipBlueprint.FromJson(sloop) : null,
            },
            new Design
            {
                Name = "Meridian",
                Blurb = "A long armed yacht to live aboard: an open saloon, a wheelhouse over it and one long hall below. Needs a large slipway.",
                Make = _ => Meridian(),
            },
            new Design
            {
                Name = "Tern",
                Blurb = "A fast little cutter with the yacht's lines: a stone cuddy and a helm under its roof. Fits any slipway.",
                Make = _ => Tern(),
            },
            new Design
            {
                Name = "Bastion",
                Blurb = "A heavy ship on the same lines: a short deckhouse and a long lower deck. Needs a large slipway.",
                Make = _ => Bastion(),
            },
        };

        /// True if the design's cells span less than the area, width by depth, and its
        /// main deck holds no more than maxCells cells.
        public static bool Fits(ShipBlueprint design, int maxCells, RectInt area)
        {
            // Only cells with Y == 0 count toward maxCells, but the span is taken over every deck.
            // The span is an index difference, one less than the cell count, hence the strict
            // comparisons: cells at X 0 to 2 give 2 and fit a width of 3.
            int decks = 0;
            int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
            foreach (var c in design.Cells)
            {
                if (c.Y == 0) decks++;
                minX = Math.Min(minX, c.X); maxX = Math.Max(maxX, c.X);
                minZ = Math.Min(minZ, c.Z); maxZ = Math.Max(maxZ, c.Z);
            }
            // Meridian and Bastion run X 0..2 and Z 0..7 with 24 main-deck cells, so they need an
            // area of at least 3 by 8 and maxCells of 24 or more. Tern's X 0..1 by Z 0..2 needs 2
            // by 3 and 6.
            return decks <= maxCells && maxX - minX < area.width && maxZ - minZ < area.height;
        }

        private static void Part(ShipBlueprint b, string type, int x, int y, int z,
            float ox = 0, float oz = 0, byte facing = 0)
        {
            b.Parts.Add(new PartPlacement { Type = type, X = x, Y = y, Z = z, OffsetX = ox, OffsetZ = oz, Facing = facing });
        }

        // A broadside of two cannon on the lower deck, aimed out either side.
        private static void Broadside(ShipBlueprint b, int z)
        {
            // Each cannon sits in the cell whose face is made a gunport: port at X 0 with facing
            // 3, starboard at X 2 with facing 1, each pushed 0.7 toward its own side. Every caller
            // passes a row within the lower deck's Z 2 to 5.
            b.SetFace(0, -1, z, HullSide.Port, FaceKind.Gunport);
            b.SetFace(2, -1, z, HullSide.Starboard, FaceKind.Gunport);
            Part(b, "cannon", 0, -1, z, -0.7f, 0, 3);
            Part(b, "cannon", 2, -1, z, 0.7f, 0, 1);
        }

        // The built-in stores: three locker crates on the lower deck and the part
        // crafter's crate.
        private static void BuiltIns(ShipBlueprint b)
        {
            // This needs lower-deck cells at Z 2 and 3, which Meridian and Bastion have. Tern has
            // no lower deck and never calls this. The three lockers sit 1.2 apart in the one
            // middle cell.
            foreach (float ox in new[] { -1.2f, 0f, 1.2f })
                b.Parts.Add(new PartPlacement { Type = "cargo", Owner = "locker", X = 1, Y = -1, Z = 2, OffsetX = ox, OffsetZ = -1.5f });
            b.Parts.Add(new PartPlacement { Type = "cargo", Owner = "part_crafter", X = 0, Y = -1, Z = 3, OffsetX = -0.45f, Facing = 1 });
        }

        // Meridian: an open saloon, a wheelhouse over it and the one long hall below,
        // with two broadsides.
        public static ShipBlueprint Meridian()
        {
            var b = new ShipBlueprint
            {
                Name = "Meridian", Lines = 1, Depth = 1.6f,
                BowTaper = 0f, SternTaper = 0f, KeelInset = 0.55f, Sheer = 1, Rocker = 0,
            };
            // FrameCell takes X, Z, then the deck Y. This helper takes X, Y, Z like SetFace and
            // Part, and reorders.
            void S(int x, int y, int z, bool roof = false) =>
                b.Cells.Add(new FrameCell(x, z, y) { Roof = roof });
            // The main deck, the hall below and the wheelhouse level above.
            for (int z = 0; z < 8; z++)
                for (int x = 0; x < 3; x++) S(x, 0, z);
            // The lower hall covers only rows Z 2 to 5. Every lower-deck face, part and broadside
            // below uses those rows.
            for (int z = 2; z < 6; z++)
                for (int x = 0; x < 3; x++) S(x, -1, z);
            // Of the twelve cells on this level only X 1, Z 4 is roofed. It is the wheelhouse, and
            // its faces and the helm are set below at that same cell.
            for (int z = 1; z < 5; z++)
                for (int x = 0; x < 3; x++) S(x, 1, z, roof: x == 1 && z == 4);
            // Doors and windows along the main deck's sides.
            b.SetFace(0, 0, 2, HullSide.Port, FaceKind.Door);
            b.SetFace(2, 0, 2, HullSide.Starboard, FaceKind.Door);
            // Row 2 is left out because its sides are already doors.
            foreach (int az in new[] { 1, 3, 4 })
            {
                b.SetFace(0, 0, az, HullSide.Port, FaceKind.Window);
                b.SetFace(2, 0, az, HullSide.Starboard, FaceKind.Window);
            }
            // The saloon: door aft, windows forward; the wheelhouse above it with its
            // door aft and windows all round.
            for (int x = 0; x < 3; x++)
            {
                // The saloon spans rows 1 to 4. Its after end is the stern face of row 1, with the
                // door at the middle X, and its forward end is the bow face of row 4.
                b.SetFace(x, 0, 1, HullSide.Stern, x == 1 ? FaceKind.Door : FaceKind.Window);
                b.SetFace(x, 0, 4, HullSide.Bow, FaceKind.Window);
            }
            b.SetFace(1, 1, 4, HullSide.Stern, FaceKind.Door);
            b.SetFace(1, 1, 4, HullSide.Bow, FaceKind.Window);
            b.SetFace(1, 1, 4, HullSide.Port, FaceKind.Window);
            b.SetFace(1, 1, 4, HullSide.Starboard, FaceKind.Window);
            // The hall below, glass out both sides.
            foreach (int lz in new[] { 2, 3 })
            {
                b.SetFace(0, -1, lz, HullSide.Port, FaceKind.Window);
                b.SetFace(2, -1, lz, HullSide.Starboard, FaceKind.Window);
            }
            // The cannon take the hall's rows 4 and 5, and the windows take rows 2 and 3, so no
            // face is set twice.
            Broadside(b, 4);
            Broadside(b, 5);
            // Stairs between the decks and the helm in the wheelhouse.
            Part(b, "stairs", 2, -1, 3, -0.5f, 0, 2);
            Part(b, "stairs", 1, 0, 2, -1.35f, 0, 2);
            Part(b, "helm", 1, 1, 4, 0, 0.4f, 0);
            // The engines and lift cores along both sides, and four swivels.
            foreach (int dx in new[] { 0, 2 })
            {
                Part(b, "engine", dx, 0, 0);
                Part(b, "engine", dx, 0, 1);
                // There are lift cores at rows 1, 3, 4 and 6 on each side. Row 1 shares its cell
                // with an engine.
                foreach (int dz in new[] { 1, 3, 4, 6 })
                    Part(b, "lift_core", dx, 0, dz);
            }
            Part(b, "swivel", 1, 0, 6);
            // The stern swivel sits at row 0, moved 0.5 toward the stern with facing 2. The bow
            // one at row 6 is unturned. The two on the upper level take the broadside cannon's
            // codes: 3 for port, 1 for starboard.
            Part(b, "swivel", 1, 0, 0, 0, -0.5f, 2);
            Part(b, "swivel", 0, 1, 3, 0, 0, 3);
            Part(b, "swivel", 2, 1, 3, 0, 0, 1);
            // The saloon's fittings: a table, a stove and two lamps.
            Part(b, "table", 0, 0, 3, 0.4f, 0, 1);
            Part(b, "stove", 2, 0, 4, 0.1f, 1.2f, 3);
            Part(b, "lamp", 1, 0, 5, 1.6f, 1.6f, 0);
            Part(b, "lamp", 1, 0, 5, -1.6f, 1.6f, 0);
            BuiltIns(b);
            return b;
        }

        // Tern: one deck two cells wide and three long, the helm's cell amidships roofed.
        public static ShipBlueprint Tern()
        {
            var b = new ShipBlueprint
            {
                Name = "Tern", Lines = 1, Depth = 1.8f,
                BowTaper = 0f, SternTaper = 0f, KeelInset = 0.55f, Sheer = 0.7f, Rocker = 0,
            };
            // Six cells on deck 0, X 0..1 by Z 0..2. Only the middle row Z 1 is roofed, and its
            // faces and the helm are set there.
            for (int z = 0; z < 3; z++)
            for (int x = 0; x < 2; x++)
                b.Cells.Add(new FrameCell(x, z, 0) { Roof = z == 1 });
            b.SetFace(0, 0, 1, HullSide.Stern, FaceKind.Door);
            b.SetFace(1, 0, 1, HullSide.Stern, FaceKind.Window);
            b.SetFace(0, 0, 1, HullSide.Bow, FaceKind.Window);
            b.SetFace(1, 0, 1, HullSide.Bow, FaceKind.Window);
            b.SetFace(0, 0, 1, HullSide.Port, FaceKind.Window);
            b.SetFace(1, 0, 1, HullSide.Starboard, FaceKind.Window);
            Part(b, "helm", 0, 0, 1, 2, 0.3f, 0);
            Part(b, "engine", 0, 0, 0);
            Part(b, "engine", 1, 0, 0);
            // Lift cores go at the four corners. The stern two share their cells with the engines.
            Part(b, "lift_core", 0, 0, 0);
            Part(b, "lift_core", 1, 0, 0);
            Part(b, "lift_core", 0, 0, 2);
            Part(b, "lift_core", 1, 0, 2);
            // A swivel on the forward cells.
            Part(b, "swivel", 0, 0, 2, 2, 0, 0);
            return b;
        }

        // Bastion: Meridian's lines with a short deckhouse, the long lower deck below and
        // three broadsides down there.
        public static ShipBlueprint Bastion()
        {
            var b = new ShipBlueprint
            {
                Name = "Bastion", Lines = 1, Depth = 1.6f,
                BowTaper = 0f, SternTaper = 0f, KeelInset = 0.55f, Sheer = 0.7f, Rocker = 0,
            };
            void S(int x, int y, int z, bool roof = false) =>
                b.Cells.Add(new FrameCell(x, z, y) { Roof = roof });
            for (int z = 0; z < 8; z++)
                for (int x = 0; x < 3; x++) S(x, 0, z);
            for (int z = 2; z < 6; z++)
                for (int x = 0; x < 3; x++) S(x, -1, z);
            // The upper level covers only rows 1 to 3, one row shorter than Meridian's, so the
            // roofed wheelhouse and the helm move to row 3.
            foreach (int z in new[] { 1, 2, 3 })
                for (int x = 0; x < 3; x++) S(x, 1, z, roof: x == 1 && z == 3);
            // Doors and windows along the main deck's sides.
            b.SetFace(0, 0, 2, HullSide.Port, FaceKind.Door);
            b.SetFace(2, 0, 2, HullSide.Starboard, FaceKind.Door);
            // Row 2 carries the doors. There is no row 4 window, as the deckhouse ends at row 3.
            foreach (int az in new[] { 1, 3 })
            {
                b.SetFace(0, 0, az, HullSide.Port, FaceKind.Window);
                b.SetFace(2, 0, az, HullSide.Starboard, FaceKind.Window);
            }
            // The deckhouse: windows forward, door aft; the wheelhouse above it with its
            // door aft and windows all round.
            for (int x = 0; x < 3; x++)
            {
                b.SetFace(x, 0, 3, HullSide.Bow, FaceKind.Window);
                b.SetFace(x, 0, 1, HullSide.Stern, x == 1 ? FaceKind.Door : FaceKind.Window);
            }
            b.SetFace(1, 1, 3, HullSide.Stern, FaceKind.Door);
            b.SetFace(1, 1, 3, HullSide.Bow, FaceKind.Window);
            b.SetFace(1, 1, 3, HullSide.Port, FaceKind.Window);
            b.SetFace(1, 1, 3, HullSide.Starboard, FaceKind.Window);
            // Three broadsides on the lower deck, two cannon each.
            Broadside(b, 2);
            Broadside(b, 4);
            Broadside(b, 5);
            Part(b, "stairs", 2, -1, 3, -0.5f, 0, 2);
            Part(b, "stairs", 1, 0, 2, -1.35f, 0, 2);
            Part(b, "helm", 1, 1, 3, 0, 0.4f, 0);
            Part(b, "table", 0, 0, 3, 0.4f, 0, 1);
            // The table and stove share cell X 0, Z 3 and are told apart only by their offsets.
            Part(b, "stove", 0, 0, 3, -0.1f, 1.5f, 1);
            BuiltIns(b);
            foreach (int dx in new[] { 0, 2 })
            {
                Part(b, "engine", dx, 0, 0);
                Part(b, "engine", dx, 0, 1);
                // Lift cores fill rows 1 to 6 on both sides, twelve against Meridian's eight.
                foreach (int dz in new[] { 1, 2, 3, 4, 5, 6 })
                    Part(b, "lift_core", dx, 0, dz);
            }
            Part(b, "swivel", 1, 0, 6);
            Part(b, "swivel", 1, 0, 5);
            Part(b, "swivel", 1, 0, 0, 0, -0.5f, 2);
            // A fourth swivel goes on the upper level at row 1, moved 1 toward the stern.
            Part(b, "swivel", 1, 1, 1, 0, -1, 2);
            return b;
        }

        // A test yacht on tapered lines: a deck of three bays with its middle bays
        // roofed, a cabin below with doors and gunports, a helm, the drive and lift cores.
        public static ShipBlueprint TestYacht()
        {
            // This yacht is not one of the Designs offered. Lines is left at its default, and its
            // tapers, keel inset and rocker differ from the presets.
            var b = new ShipBlueprint
            {
                Name = "Test Yacht", Depth = 1.6f, BowTaper = 0.55f, SternTaper = 0.1f,
                KeelInset = 0.3f, Sheer = 1.1f, Rocker = 1.5f,
            };
            void SY(int x, int y, int z, bool roof = false) =>
                b.Cells.Add(new FrameCell(x, z, y) { Roof = roof });
            // The main deck, its middle rows roofed, and the cabin below.
            for (int z = 0; z < 6; z++)
                for (int x = 0; x < 3; x++) SY(x, 0, z, roof: z == 2 || z == 3);
            // The cabin covers rows 1 to 4 under the six-row deck.
            for (int z = 1; z < 5; z++)
                for (int x = 0; x < 3; x++) SY(x, -1, z);

            // -- walls ------------------------------------------------------------------

            b.SetFace(0, 0, 2, HullSide.Port, FaceKind.Door);
            b.SetFace(0, 0, 3, HullSide.Port, FaceKind.Window);
            b.SetFace(2, 0, 2, HullSide.Starboard, FaceKind.Door);
            b.SetFace(2, 0, 3, HullSide.Starboard, FaceKind.Window);
            // Windows all along the roofed bays' stern.
            b.SetFace(0, 0, 2, HullSide.Stern, FaceKind.Window);
            b.SetFace(1, 0, 2, HullSide.Stern, FaceKind.Window);
            b.SetFace(2, 0, 2, HullSide.Stern, FaceKind.Window);
            // And along their bow.
            for (int x = 0; x < 3; x++) b.SetFace(x, 0, 3, HullSide.Bow, FaceKind.Window);
            // The cabin's after bays: the side faces and a wall forward.
            foreach (var (x, side) in new[] { (0, HullSide.Port), (2, HullSide.Starboard) })
            {
                for (int z = 1; z <= 2; z++)
                {
                    b.SetFace(x, -1, z, side, FaceKind.Door);
                    b.SetFace(x, -1, z, x == 0 ? HullSide.Port : HullSide.Starboard, FaceKind.Window);
                    b.SetFace(x, -1, z, HullSide.Bow, FaceKind.Wall);
                }
            }
            // The gun bay's walls: four gunports.
            for (int z = 3; z <= 4; z++)
            {
                b.SetFace(0, -1, z, HullSide.Port, FaceKind.Gunport);
                b.SetFace(2, -1, z, HullSide.Starboard, FaceKind.Gunport);
            }

            // -- fixtures: a stair in the cabin, the helm, the drive and the lift cores

            void T(string type, int x, int y, int z, float ox, float oz, byte facing = 0)
            {
                b.Parts.Add(new PartPlacement
                {
                    Type = type, X = x, Y = y, Z = z, OffsetX = ox, OffsetZ = oz, Facing = facing,
                });
            }
            T("stairs", 1, -1, 2, 0, 0);
            T("helm", 1, 0, 3, 0, 1);
            // Both engines sit 2 toward the stern from row 0.
            T("engine", 0, 0, 0, 0, -2);
            T("engine", 2, 0, 0, 0, -2);

            // Six lift cores: both sides of rows 1 and 4, and the middle of the stern and bow
            // rows.
            T("lift_core", 0, 0, 1, 0, 0);
            T("lift_core", 2, 0, 1, 0, 0);
            T("lift_core", 0, 0, 4, 0, 0);
            T("lift_core", 2, 0, 4, 0, 0);
            T("lift_core", 1, 0, 0, 0, 0);
            T("lift_core", 1, 0, 5, 0, 0);
            return b;
        }

        /// <summary>
        /// Make receives the saved Sloop design string on every call. Only the Sloop reads it, and
        /// only the Sloop can return null.
        /// </summary>
        public sealed class Design
        {
            public string Name;
            public string Blurb;
            /// A fresh copy of the starting point, or null if there is no design to start
            /// from.
            public Func<string, ShipBlueprint> Make;
        }
    }
}
