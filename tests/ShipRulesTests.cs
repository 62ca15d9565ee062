/*
 * Checks the ship rule classes against a Sloop read from its saved design file. Each test loads a
 * fresh copy through Sloop, changes it through BlueprintEdits or by hand, then checks the result
 * through Validate, ShipStats.Compute, HullMaterials.Change or a JSON round trip. The nested
 * Stowing tests put Sloops into the world as GameObjects carrying ShipBuilder and ShipController.
 * They drive ShipStowing with made-up player lists and times. Each shuts the player loop down in
 * finally, so the next test in the Scene collection starts clean.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Prinodex.Ship;
using UnityEngine;
using Xunit;
using Stow = Prinodex.Ship.ShipStowing;

namespace Prinodex.Tests
{
    /// The ships' rule classes: blueprints, their edits, stats, materials, damage and stowing.
    public class ShipRulesTests
    {
        /// The Sloop as the design room makes it, from its saved design file.
        internal static ShipBlueprint Sloop([CallerFilePath] string here = "")
        {
            // CallerFilePath is filled with the calling source file's path, so the design path is
            // resolved from that file's folder; a caller in a different folder would look for the
            // file somewhere else.
            var file = Path.Combine(Path.GetDirectoryName(here), "..", "game", "Ship", "Sloop.json");
            // First throws if no preset is named Sloop; every call reads and builds the file anew,
            // so each test gets its own blueprint to change.
            return ShipPresets.Designs.First(d => d.Name == "Sloop").Make(File.ReadAllText(file));
        }

        [Fact]
        public void BlueprintJsonRoundTripsAndUpgradesVersionOne()
        {
            var sloop = Sloop();
            Assert.Empty(sloop.Validate());
            // The saved Sloop has six frame cells and four parts, and the later tests build their
            // numbers on these counts.
            Assert.Equal((6, 4, 1.8f), (sloop.Cells.Count, sloop.Parts.Count, sloop.Depth));
            // What the file doesn't hold survives too: a face, a roof, a material.
            sloop.SetFace(0, 0, 0, HullSide.Port, FaceKind.Open);
            Assert.True(BlueprintEdits.ToggleRoof(sloop, 1, 0, 2, out _));
            Assert.True(BlueprintEdits.PaintCell(sloop, 1, 0, 1, "iron", false, out _));
            // Comparing the copy's ToJson with the original's checks every serialised field at
            // once, not only the face, roof and material just set.
            var back = ShipBlueprint.FromJson(sloop.ToJson());
            Assert.Equal(sloop.ToJson(), back.ToJson());
            Assert.Equal(FaceKind.Open, back.FaceAt(0, 0, 0, HullSide.Port));
            Assert.True(back.IsRoofed(1, 0, 2));
            Assert.Equal("iron", HullMaterials.Of(back.Cells[back.CellIndex(1, 0, 1)]));
            // The part offset comes straight from the file, so this checks that a fractional field
            // survives reading as well.
            Assert.Equal(0.4f, back.Parts[0].OffsetZ);

            // A version 1 blueprint kept its doors in Openings; Side 1 here is expected to come
            // back as an open starboard face.
            var old = ShipBlueprint.FromJson(
                "{\"Version\":1,\"Name\":\"Old\",\"Cells\":[{\"X\":0,\"Y\":0,\"Z\":0}],\"Openings\":[{\"X\":0,\"Z\":0,\"Side\":1}]}");
            // Loading raises the version and empties Openings once they have become faces, while
            // the untouched port side keeps the default Rail.
            Assert.Equal(ShipBlueprint.CurrentVersion, old.Version);
            Assert.Empty(old.Openings);
            Assert.Equal(FaceKind.Open, old.FaceAt(0, 0, 0, HullSide.Starboard));
            Assert.Equal(FaceKind.Rail, old.FaceAt(0, 0, 0, HullSide.Port));
            Assert.Empty(old.Validate());
        }

        [Fact]
        public void ValidateRefusesBrokenBlueprints()
        {
            // A new blueprint fails on its own; each case below starts from a valid Sloop, so only
            // the one rule it breaks can fail.
            Assert.Contains(new ShipBlueprint().Validate(), p => p.Contains("at least one frame cell"));
            // Each case pairs a change with part of the message Validate must give: a second cell
            // at (0,0), an engine on an empty square, a second helm, an unknown material, and a
            // cell that doesn't touch the frame.
            var cases = new (System.Action<ShipBlueprint> spoil, string problem)[]
            {
                (b => b.Cells.Add(new FrameCell(0, 0)), "appears twice"),
                (b => b.Parts.Add(new PartPlacement { Type = "engine", X = 4, Z = 4 }), "no cell"),
                (b => b.Parts.Add(new PartPlacement { Type = "helm", X = 1, Z = 2 }), "only one helm"),
                (b => { var c = b.Cells[0]; c.Material = "cheese"; b.Cells[0] = c; }, "can't be built from 'cheese'"),
                (b => b.Cells.Add(new FrameCell(3, 0)), "join up"),
            };
            foreach (var (spoil, problem) in cases)
            {
                // A fresh Sloop for every case keeps one case's change from causing another case's
                // message.
                var b = Sloop();
                spoil(b);
                Assert.Contains(b.Validate(), p => p.Contains(problem));
            }
        }

        [Fact]
        public void BlueprintEditsAddAndRemoveCells()
        {
            var b = Sloop();
            // AddCell takes x, y, z and the largest cell count allowed. Its refusals are checked
            // in turn: outside the area, not touching the frame, then over the limit, where the
            // Sloop's six cells already reach a limit of 6.
            Assert.False(BlueprintEdits.AddCell(b, 5, 0, 0, 24, out var error));
            Assert.Contains("outside the build area", error);
            Assert.False(BlueprintEdits.AddCell(b, -2, 0, -2, 24, out error));
            Assert.Contains("join the frame", error);
            Assert.False(BlueprintEdits.AddCell(b, -1, 0, 1, 6, out error));
            Assert.Contains("limit of 6", error);
            Assert.True(BlueprintEdits.AddCell(b, -1, 0, 1, 24, out _));
            // A level on a roofed cell takes its roof off.
            Assert.True(BlueprintEdits.ToggleRoof(b, 1, 0, 2, out _));
            // Building a level at y 1 over the roofed cell at (1,0,2) clears that roof.
            Assert.True(BlueprintEdits.AddCell(b, 1, 1, 2, 24, out _));
            Assert.False(b.IsRoofed(1, 0, 2));

            // Removing (0,0,1) would leave the frame in two pieces, and (1,0,2) now carries the
            // new level, so both are refused; (0,0,2) can go, and the cabin standing on it goes
            // with it.
            Assert.False(BlueprintEdits.RemoveCell(b, 0, 0, 1, out error));
            Assert.Contains("split the frame", error);
            Assert.False(BlueprintEdits.RemoveCell(b, 1, 0, 2, out error));
            Assert.Contains("level above", error);
            Assert.True(BlueprintEdits.RemoveCell(b, 0, 0, 2, out _));
            Assert.DoesNotContain(b.Parts, p => p.Type == ShipParts.Cabin);
            Assert.Empty(b.Validate());
        }

        [Fact]
        public void BlueprintEditsPlacePartsFacesRoofsAndPaint()
        {
            var b = Sloop();
            // The arguments are x, y, z, two offsets and a facing; offsets 0.7 and 9 come back as
            // 0.5 and 2 and facing 5 as 1, and placing a helm still leaves just one helm.
            Assert.True(BlueprintEdits.PlacePart(b, "helm", 1, 0, 0, 0.7f, 9f, 5, out _));
            var helm = Assert.Single(b.Parts, p => p.Type == "helm");
            Assert.Equal((1, 0.5f, 2f, (byte)1), (helm.X, helm.OffsetX, helm.OffsetZ, helm.Facing));
            Assert.False(BlueprintEdits.PlacePart(b, "engine", 4, 0, 4, 0, 0, 0, out var error));
            Assert.Contains("frame cell", error);
            // An unknown part type is refused, and stairs need a level above their cell, which
            // (0,0,0) lacks.
            Assert.False(BlueprintEdits.PlacePart(b, "table", 0, 0, 0, 0, 0, 0, out _));
            Assert.False(BlueprintEdits.PlacePart(b, "stairs", 0, 0, 0, 0, 0, 0, out error));
            Assert.Contains("level above", error);

            // A face cycles Rail, Open, Rail, and a face back at Rail is dropped from Faces rather
            // than stored.
            Assert.True(BlueprintEdits.CycleFace(b, 0, 0, 0, HullSide.Port, false, out _));
            Assert.Equal(FaceKind.Open, b.FaceAt(0, 0, 0, HullSide.Port));
            Assert.True(BlueprintEdits.CycleFace(b, 0, 0, 0, HullSide.Port, false, out _));
            Assert.Equal(FaceKind.Rail, b.FaceAt(0, 0, 0, HullSide.Port));
            Assert.Empty(b.Faces);
            Assert.False(BlueprintEdits.CycleFace(b, 0, 0, 0, HullSide.Starboard, false, out _));   // two open decks

            // A roof cycles none, pitched, flat, none; a square with no cell is refused.
            Assert.True(BlueprintEdits.ToggleRoof(b, 0, 0, 0, out _));
            Assert.True(b.IsPitched(0, 0, 0));
            Assert.True(BlueprintEdits.ToggleRoof(b, 0, 0, 0, out _));
            Assert.True(b.IsRoofed(0, 0, 0) && !b.IsPitched(0, 0, 0));
            Assert.True(BlueprintEdits.ToggleRoof(b, 0, 0, 0, out _));
            Assert.False(b.IsRoofed(0, 0, 0));
            Assert.False(BlueprintEdits.ToggleRoof(b, 4, 0, 4, out _));

            // Painting a cell its own material is refused with an 'already' message; with the last
            // argument true, the paint covers every cell.
            Assert.False(BlueprintEdits.PaintCell(b, 0, 0, 0, "wood", false, out error));
            Assert.Contains("already", error);
            Assert.False(BlueprintEdits.PaintCell(b, 0, 0, 0, "cheese", false, out _));
            Assert.True(BlueprintEdits.PaintCell(b, 0, 0, 0, "iron", true, out _));
            Assert.All(b.Cells, c => Assert.Equal("iron", HullMaterials.Of(c)));
        }

        [Fact]
        public void StatsWeighLiftAndTrimTheShip()
        {
            // A null damage list means every part counts as whole.
            var sloop = ShipStats.Compute(Sloop(), null);
            // Mass is six cells times 8 times TonnesPerCost plus four part masses, one for each
            // Sloop part; the last argument compares to three decimal places.
            Assert.Equal(6 * 8 * ShipStats.TonnesPerCost + 1.5f + 1f + 0.1f + 1.2f, sloop.Mass, 3);
            Assert.Equal((16f, 40f, 1, 1), (sloop.Lift, sloop.Thrust, sloop.Engines, sloop.LiftCores));
            Assert.True(sloop.CanStayUp);
            // The Sloop is balanced, so its trim and yaw torque are both near zero.
            Assert.True(sloop.Trim.magnitude < 0.01f && Mathf.Abs(sloop.YawTorque) < 0.01f);

            var b = Sloop();
            // A second engine at x 1, offset 1.5, doubles thrust from 40 to 80 and moves the
            // centre of mass towards +x.
            Assert.True(BlueprintEdits.PlacePart(b, "engine", 1, 0, 0, 1.5f, 0f, 0, out _));
            var lopsided = ShipStats.Compute(b, null);
            Assert.Equal(80f, lopsided.Thrust, 3);
            Assert.True(lopsided.CentreOfMass.x > sloop.CentreOfMass.x + 0.1f);
            Assert.True(lopsided.YawTorque < -1f);   // pushed from starboard, it swings to port
            Assert.True(lopsided.Trim.y < -0.1f);    // and sits starboard down

            var turned = Sloop();
            // Parts[0] is the engine: turned to facing 1, its 40 of thrust becomes side thrust and
            // forward thrust drops to 0.
            var engine = turned.Parts[0];
            engine.Facing = 1;
            turned.Parts[0] = engine;
            var side = ShipStats.Compute(turned, null);
            Assert.Equal((0f, 40f), (Mathf.Round(side.Thrust), Mathf.Round(side.SideThrust)));

            // Damage is given per part in Parts order: the engine at 0 gives no thrust, and the
            // 0.5 at index 1 halves lift from 16 to 8, too little to stay up.
            var hurt = ShipStats.Compute(Sloop(), new[] { 0f, 0.5f, 1f, 1f });
            Assert.Equal((0f, 8f), (hurt.Thrust, hurt.Lift));
            Assert.False(hurt.CanStayUp);
        }

        [Fact]
        public void HullChangesCostTheDifferenceAndRefundHalf()
        {
            var sloop = Sloop();
            // With no old blueprint every cell is new: six cells' worth of wood is needed and
            // nothing comes back.
            var (need, back) = HullMaterials.Change(null, sloop);
            Assert.Equal(new Dictionary<string, int> { ["wood"] = 6 * HullMaterials.DeckCellCost }, need);
            Assert.Empty(back);

            // Clone keeps the original to compare with; painting one cell iron needs one cell's
            // cost in iron and gives back 4 wood.
            var painted = BlueprintEdits.Clone(sloop);
            Assert.True(BlueprintEdits.PaintCell(painted, 0, 0, 0, "iron", false, out _));
            (need, back) = HullMaterials.Change(sloop, painted);
            Assert.Equal(new Dictionary<string, int> { ["iron"] = HullMaterials.DeckCellCost }, need);
            Assert.Equal(new Dictionary<string, int> { ["wood"] = 4 }, back);

            (need, back) = HullMaterials.Change(sloop, BlueprintEdits.Clone(sloop));
            // Two identical blueprints cost nothing and refund nothing.
            Assert.Empty(need);
            Assert.Empty(back);
        }

        /// Stowing needs ships in the world: each test builds Sloops on bare objects and clears them after.
        [Collection("Scene")]
        public class Stowing
        {
            /// <summary>
            /// Builds a Sloop at a point as the server would; owner and pilot default to -1, which
            /// these tests use for nobody.
            /// </summary>
            static ShipController Ship(Vector3 at, int owner = -1, int pilot = -1)
            {
                var go = new GameObject("Sloop");
                go.transform.position = at;
                go.AddComponent<ShipBuilder>().ApplyOnServer(ShipRulesTests.Sloop());
                var ship = go.AddComponent<ShipController>();
                ship._ownerPlayer.Value = owner;
                ship._pilot.Value = pilot;
                return ship;
            }

            [Fact]
            public void ShipsLeftTenMinutesAreDueToStow()
            {
                // Boot starts the player loop these GameObjects need, and Reset in finally tears
                // it down even when an assertion fails.
                UnityEngine.StandIn.Player.Boot(new[] { "-batchmode" });
                try
                {
                    var kept = Ship(Vector3.zero, owner: 1);
                    // Only a ship with a Keeper can be stowed; the second ship has none.
                    kept.Keeper = "tag-1";
                    Ship(new Vector3(500f, 0f, 0f), owner: 1);   // nobody keeps it: never stowed
                    var owner = new List<Stow.Player> { new Stow.Player { Id = 1, LastHurtBy = -1 } };
                    var nobody = new List<Stow.Player> { new Stow.Player { Id = 2, LastHurtBy = -1 } };
                    var aboard = new List<Stow.Player> { new Stow.Player { Id = 2, Aboard = kept, LastHurtBy = -1 } };

                    // While the owner is online the clock stays at -1. With only a stranger online
                    // it starts at the given time, 10, and the ship is due exactly LeftFor later,
                    // not one second before.
                    Assert.Empty(Stow.DueToStow(owner, 0f));
                    Assert.Equal(-1f, kept.LeftSince);
                    Assert.Empty(Stow.DueToStow(nobody, 10f));
                    Assert.Equal(10f, kept.LeftSince);
                    Assert.Empty(Stow.DueToStow(nobody, 10f + Stow.LeftFor - 1f));
                    Assert.Equal(kept, Assert.Single(Stow.DueToStow(nobody, 10f + Stow.LeftFor)));
                    Assert.Empty(Stow.DueToStow(aboard, 1000f));   // somebody aboard stops the clock
                    Assert.Equal(-1f, kept.LeftSince);
                }
                finally { UnityEngine.StandIn.Player.Reset(); }
            }

            [Fact]
            public void EngagementNamesWhatKeepsAShipInAFight()
            {
                UnityEngine.StandIn.Player.Boot(new[] { "-batchmode" });
                try
                {
                    var mine = Ship(Vector3.zero, owner: 1);
                    var me = new Stow.Player { Id = 1, Aboard = mine, GrappledTo = mine, LastHurtBy = -1 };   // on my own ship: no fight
                    Ship(new Vector3(20f, 0f, 0f), pilot: 1);        // my own ship under way: no fight
                    Ship(new Vector3(400f, 0f, 0f), pilot: 3);       // a stranger's, far off: no fight
                    // Player 2 was hurt by me (LastHurtBy 1); that alone doesn't put my ship in a
                    // fight.
                    Assert.Empty(Stow.Engagement(mine, 1, new List<Stow.Player> { me, new Stow.Player { Id = 2, LastHurtBy = 1 } }));

                    // Each stranger reason comes as its own sentence; OrderBy sorts them because
                    // their order isn't what is tested.
                    var fight = Stow.Engagement(mine, 1, new List<Stow.Player>
                    {
                        new Stow.Player { Id = 1, LastHurtBy = 2, LastHurtAgo = 5f },
                        new Stow.Player { Id = 2, Aboard = mine, LastHurtBy = -1 },
                        new Stow.Player { Id = 3, GrappledTo = mine, LastHurtBy = -1 },
                    });
                    Assert.Equal(new[] { "a stranger is aboard Sloop", "a stranger's grapple is on Sloop", "you were hurt by a stranger 5 s ago" },
                        fight.OrderBy(r => r));
                    // A hurt 40 s old no longer counts, while the one 5 s old above did.
                    Assert.Empty(Stow.Engagement(mine, 1, new List<Stow.Player> { new Stow.Player { Id = 1, LastHurtBy = 2, LastHurtAgo = 40f } }));

                    Ship(new Vector3(0f, 0f, 100f), pilot: 3);
                    // Given the same ship twice, the stranger's ship 100 m away is reported only
                    // once.
                    Assert.Equal(new[] { "a stranger's ship is under way 100 m from Sloop" }, Stow.Engagement(new[] { mine, mine }, 1, new List<Stow.Player> { me }));
                }
                finally { UnityEngine.StandIn.Player.Reset(); }
            }
        }
    }
}
