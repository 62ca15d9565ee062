/*
 * Drives ship play end to end through the hosted scene, and checks the rules underneath by calling
 * the server methods directly. Each scene test wraps its body in try/finally so Scene.Reset runs
 * even when an assertion throws, and each ends by asserting Scene.Errors is empty. Three helpers
 * are shared. Slipway places the yard, Launch sets a working design and launches it with
 * ServerLaunch, and Point puts the mouse over a deck cell for the editor. Jobs are sent as key
 * presses and clicks, then awaited with RunUntil; a condition that is never true just lets the
 * scene run for the given seconds.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet.Object;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Player;
using Prinodex.Ship;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Input = UnityEngine.StandIn.Input;
using static Prinodex.Tests.Scene;
using Stow = Prinodex.Ship.ShipStowing;

namespace Prinodex.Tests
{
    /// The ship jobs through the scene host/ starts (a slipway placed, the Sloop launched, keys and clicks for the
    /// rest), and the rules they rest on: launch problems and costs, the helm's share, the guns' reload and ammunition,
    /// how damage spreads and which ships are stowed.
    [Collection("Scene")]
    public class ShipJobTests
    {
        // ---- the jobs ----

        [Fact]
        public void HullEditorBuildsLaunchesAndRebuildsTheSloop()
        {
            try
            {
                // The host runs with batchmode off for this job. Point below projects through
                // Camera.main and reads the current mouse position.
                var player = Host(out _, batchmode: false);
                var bag = player.GetComponent<PlayerInventory>();
                // The bag is seeded with 100 wood. The launch bill is later checked as this 100
                // less six deck cells' cost.
                bag.AddItem("wood", 100);
                var slip = Slipway(player);
                // The slip stands 14 m ahead and 3.6 m up: a step on and the editor is in reach.
                player.GetComponent<PlayerMover>().ServerTeleport(player.position + new Vector3(1.5f, 0f, 1.5f));
                // The scene then runs half a second, its condition never being met, before the
                // first key press.
                Input.MouseButton(0, 0.05f);
                Scene.RunUntil(() => false, 0.5f);

                Input.Press(Key.B, 0.05f);
                // B opens the design picker. The same RunUntil result feeds the assertion, so a
                // picker that never shows fails with "no design picker".
                Assert.True(Scene.RunUntil(() => Shows("Build the"), 2f), "no design picker");
                Assert.True(Input.Click("Sloop"));
                Scene.RunUntil(() => Shows("Build the sloop"), 1f);
                Assert.True(Input.Click("Build the sloop"));
                // Building the sloop sets the working blueprint to six cells before launch is
                // offered.
                Assert.True(Scene.RunUntil(() => slip.Working.Cells.Count == 6 && Shows("Launch into the berth"), 3f));

                // The pointer: right click takes cell (1, 2) away, left click adds cell (-1, 1).
                Point(slip, 1, 2);
                // Button 1 is the right button. The removal is read from the working blueprint at
                // height 0, not from the screen.
                Input.MouseButton(1, 0.05f);
                Assert.True(Scene.RunUntil(() => !slip.Working.HasCell(1, 0, 2), 2f), "the right click took no cell away");
                Point(slip, -1, 1);
                Input.MouseButton(0, 0.05f);
                Assert.True(Scene.RunUntil(() => slip.Working.HasCell(-1, 0, 1), 2f), "the left click added no cell");

                Assert.True(Input.Click("Launch into the berth"));
                Assert.True(Scene.RunUntil(() => slip.Berthed != null, 3f), "nothing launched");
                // Launching pays one deck cell's cost in wood for each of the six cells. With a
                // cell cost of 8, for example, 100 - 48 leaves 52 wood.
                Assert.Equal(100 - 6 * HullMaterials.DeckCellCost, bag.Count("wood"));
                // The berthed ship carries the edited design: the cell added at (-1, 1) is in its
                // blueprint.
                Assert.True(slip.Berthed.GetComponent<ShipBuilder>().Blueprint.HasCell(-1, 0, 1));

                // The berthed ship back into the editor, a cell painted, and rebuilt for the difference.
                Scene.RunUntil(() => Shows("Edit the berthed ship instead"), 3f);
                Assert.True(Input.Click("Edit the berthed ship instead"));
                Assert.True(Scene.RunUntil(() => slip.Working.Cells.Count == 6 && Shows("Rebuild the berthed ship"), 4f));
                // Digit0 brings up the material choice that offers blushwood.
                Input.Press(Key.Digit0, 0.05f);
                Scene.RunUntil(() => Shows("blushwood"), 1f);
                Assert.True(Input.Click("blushwood"));
                Scene.RunUntil(() => false, 0.2f);
                Point(slip, 0, 0);
                Input.MouseButton(0, 0.05f);
                // The cell at (0, 0) must now read as blushwood through HullMaterials.Of.
                Assert.True(Scene.RunUntil(() => slip.Working.Cells.Exists(c => c.X == 0 && c.Z == 0 && HullMaterials.Of(c) == "blushwood"), 2f), "not painted");
                // Blushwood for exactly one cell is added only now, after painting, so the rebuild
                // can pay for the painted cell.
                bag.AddItem("blushwood", HullMaterials.DeckCellCost);
                // The first ship is kept so the wait below can tell the rebuilt ship from it.
                var first = slip.Berthed;
                Assert.True(Input.Click("Rebuild the berthed ship"));
                Assert.True(Scene.RunUntil(() => slip.Berthed != null && slip.Berthed != first, 3f), "not rebuilt");
                // The rebuild pays only the changed cell in blushwood and gives half of a cell's
                // wood back. With a cost of 8, for example, 100 - 48 + 4 leaves 56 wood.
                Assert.Equal(100 - 6 * HullMaterials.DeckCellCost + HullMaterials.DeckCellCost / 2, bag.Count("wood"));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void HelmFliesTheShipAndAPostHoldsIt()
        {
            try
            {
                var player = Host(out _);
                var mover = player.GetComponent<PlayerMover>();
                var slip = Slipway(player);
                // Launch berths the ship at the slipway, which is why the helm text below reads
                // BERTHED.
                var ship = Launch(slip, slip.MakeDesign(0), player);
                // The player is put 0.6 m to the ship's left of the helm and 0.1 m up, near enough
                // for E to take it.
                mover.ServerTeleport(ship.Helm.position - ship.transform.right * 0.6f + Vector3.up * 0.1f);
                Input.MouseButton(0, 0.05f);
                Scene.RunUntil(() => false, 0.5f);

                Input.Press(Key.E, 0.05f);
                // PilotId holds the owner id of whoever took the helm; Id reads it from the
                // player's NetworkObject.
                Assert.True(Scene.RunUntil(() => ship.PilotId == Id(player), 2f), "the helm was not taken");
                Assert.Contains("BERTHED at the slipway", UnityEngine.StandIn.Gui.ScreenText());
                Input.Press(Key.W, 0.05f);
                // W alone casts off: the ship stops being moored as soon as the throttle goes up.
                Assert.True(Scene.RunUntil(() => !ship.Moored, 2f), "throttle up did not cast off");
                var from = ship.transform.position;
                Input.Press(Key.LeftShift, 1.5f);
                // With LeftShift held 1.5 s, she must gain over 8 m along world z and over 2 m of
                // height within 8 s.
                Assert.True(Scene.RunUntil(() => ship.transform.position.z - from.z > 8f && ship.transform.position.y - from.y > 2f, 8f), "the ship did not fly");
                Input.Press(Key.D, 1f);
                // DeltaAngle maps the yaw into -180 to 180, so a right turn reads positive; a yaw
                // of 357°, for example, reads -3 and fails.
                Assert.True(Scene.RunUntil(() => Mathf.DeltaAngle(0f, ship.transform.eulerAngles.y) > 3f, 5f), "the wheel did not turn her");
                Assert.Contains("Slipway", UnityEngine.StandIn.Gui.ScreenText());   // the dock advice

                // Stopped, left, and made fast to a post on the ground below, then cast off there.
                Input.Press(Key.Z, 0.05f);
                // Z stops her, and the short run lets the stop settle before E gives the helm up.
                Scene.RunUntil(() => false, 0.3f);
                Input.Press(Key.E, 0.05f);
                // A PilotId below zero means no one holds the helm.
                Assert.True(Scene.RunUntil(() => ship.PilotId < 0, 2f));
                // The ray starts 8 m to the ship's right and 20 m above her, and looks 80 m down
                // for ground clear of the hull.
                Assert.True(Physics.Raycast(ship.transform.position + ship.transform.right * 8f + Vector3.up * 20f, Vector3.down, out var ground, 80f));
                mover.ServerTeleport(ground.point + Vector3.up * 1.2f);
                Scene.RunUntil(() => false, 0.5f);
                var bag = player.GetComponent<PlayerInventory>();
                bag.AddItem("mooring_post", 1);
                // The post goes 1 m along world forward from the ground point under the player.
                bag.RequestPlacePost(ground.point + Vector3.forward);
                Assert.True(Scene.RunUntil(() => MooringPost.All.Count == 1, 2f), "no post planted");
                var post = MooringPost.All[0];
                Scene.RunUntil(() => false, 0.5f);
                Input.Press(Key.E, 0.05f);
                // E near the post ties the ship to that post's NetworkObject, not to the slipway.
                Assert.True(Scene.RunUntil(() => ship.Moored && ship.MooredTo == post.NetworkObject, 2f), "not tied to the post");
                Assert.Contains("untie the ship", UnityEngine.StandIn.Gui.ScreenText());
                Scene.RunUntil(() => false, 0.5f);
                Input.Press(Key.E, 0.05f);
                Assert.True(Scene.RunUntil(() => !ship.Moored, 2f), "not cast off from the post");

                // Held long, the post comes up, but not into a full bag, and neither does the slipway: both stay.
                bag.AddItem("berries", 10_000);
                // E held a full second is the long press that tries to pick the post up.
                Input.Press(Key.E, 1f);
                Assert.True(Scene.RunUntil(() => PlayerInventory.LastSaid == "There's no room in your bag for the mooring post.", 2f), "no room told");
                bag.Take("berries", bag.Count("berries"));
                Scene.RunUntil(() => false, 0.3f);
                Input.Press(Key.E, 1f);
                // With the berries taken out, the same press lifts the post: it leaves
                // MooringPost.All and lands in the bag.
                Assert.True(Scene.RunUntil(() => MooringPost.All.Count == 0 && bag.Count("mooring_post") == 1, 2f), "the post was not picked up");
                bag.AddItem("berries", 10_000);
                // The bag is filled again and the player stands 5 m above the slipway before the
                // pick-up is asked for.
                mover.ServerTeleport(slip.transform.position + Vector3.up * 5f);
                Scene.RunUntil(() => false, 0.3f);
                slip.RequestPickUp();
                Assert.True(Scene.RunUntil(() => Scene.Logged("There's no room in your bag for the slipway."), 1f), "no room told for the slipway");
                // The refused slipway stays the only one placed.
                Assert.Single(ShipyardSlip.All);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void CannonRefusesWithoutShotAndHitsAnotherShip()
        {
            try
            {
                var player = Host(out _);
                var slip = Slipway(player);
                var design = slip.MakeDesign(0);
                // A cannon is added at cell (1, 0, 1) of the default design before launch, so the
                // ship carries a gun to sit at.
                Assert.True(BlueprintEdits.PlacePart(design, "cannon", 1, 0, 1, 0f, 0f, 0, out _));
                var ship = Launch(slip, design, player);
                var guns = ship.GetComponent<ShipGuns>();
                // The cannon's gun index is found by its spec. First throws if no gun on the ship
                // is a cannon.
                int cannon = Enumerable.Range(0, guns.Count).First(i => guns.SpecOf(i) == ShipGuns.Cannon);
                // Out of the slipway's shield, which a shot from inside lands on.
                ship.ServerUnmoor();
                // She is lifted 6 m and moved 45 m ahead, with a yaw of 0.
                ship.LabReset(ship.transform.position + new Vector3(0f, 6f, 45f), 0f);
                player.GetComponent<PlayerMover>().ServerTeleport(guns.SeatOf(cannon).position + Vector3.up * 1.1f);
                Input.MouseButton(0, 0.05f);
                Scene.RunUntil(() => false, 0.5f);

                Input.Press(Key.E, 0.05f);
                // GunnerOf names the owner id of the player seated at that gun.
                Assert.True(Scene.RunUntil(() => guns.GunnerOf(cannon) == Id(player), 2f), "the cannon was not taken");
                Input.MouseButton(0, 0.05f);
                Assert.True(Scene.RunUntil(() => Shows("No cannonballs"), 1f), "no refusal told");
                // The refused click fires nothing: ShotsFired stays 0.
                Assert.Equal(0, guns.ShotsFired);

                // A ship where the barrel at rest throws its ball, 30 m on.
                var muzzle = guns.MuzzleOf(cannon);
                var velocity = muzzle.forward * ShipGuns.Cannon.MuzzleSpeed;
                // The target is spawned on the ball's path at 30 m of flight time, plus 1 m up.
                // For example, at a muzzle speed of 60 the time is 0.5 s.
                var target = Object.FindFirstObjectByType<ShipSpawner>().SpawnDesign(0,
                    ShipGuns.Flight(muzzle.position, velocity, 30f / velocity.magnitude) + Vector3.up * 1f, Quaternion.identity, out _);
                // Two cannonballs are given, so after one shot exactly one is left.
                player.GetComponent<PlayerInventory>().AddItem("cannonball", 2);
                Scene.RunUntil(() => false, 0.3f);
                Input.MouseButton(0, 0.05f);
                // LastLanding stays empty until a shot comes down, which is what the wait watches.
                Assert.True(Scene.RunUntil(() => guns.LastLanding.Length > 0, 3f), "the shot never landed");
                Assert.Contains("'Sloop'", guns.LastLanding);   // safe skies: it reaches the hull and does no harm
                Assert.Equal(1, player.GetComponent<PlayerInventory>().Count("cannonball"));
                // Every part of the target is still at full health 1.
                Assert.True(target.GetComponent<ShipHealth>().Parts.All(p => p == 1f));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void CrashBreaksPartsAndTheRepairToolMendsOne()
        {
            try
            {
                var player = Host(out _);
                var slip = Slipway(player);
                var ship = Launch(slip, slip.MakeDesign(0), player);
                var health = ship.GetComponent<ShipHealth>();
                // The lift before the crash is kept, to show that hurt parts lower it.
                float lift = ship.Stats.Lift;
                // She is unmoored first, so the velocity set below is not held against a mooring.
                ship.ServerUnmoor();
                // Dropped at 12 m/s onto the ground under the berth.
                ship.LabReset(ship.transform.position + Vector3.up * 2f, 0f);
                ship.LabVelocity(Vector3.down * 12f);
                // The crash is read from the log, then from the part healths below 1.
                Assert.True(Scene.RunUntil(() => Scene.Logged("crashed at"), 3f), "no crash");
                Assert.Contains(health.Parts, p => p < 1f);
                Assert.True(ship.Stats.Lift < lift, "a hurt lift core lifts as much as a whole one");

                // The engine, from beside it with the repair tool and metal: a beat a second, a metal each.
                int engine = health.Blueprint.Parts.FindIndex(p => p.Type == ShipParts.Engine);
                // The engine is set to half health, so one beat's gain is easy to check.
                health.ServerSet(true, engine, 0.5f);
                var bag = player.GetComponent<PlayerInventory>();
                bag.AddItem("repair_tool", 1);
                bag.AddItem("metal", 5);
                // LocalPoint is in ship space; TransformPoint turns it into the world point the
                // player is moved 1.2 m above.
                player.GetComponent<PlayerMover>().ServerTeleport(ship.transform.TransformPoint(health.LocalPoint(true, engine)) + Vector3.up * 1.2f);
                Scene.RunUntil(() => false, 0.5f);
                health.RequestRepair(true, engine);
                Scene.RunUntil(() => false, 0.1f);
                // One beat mends 25 health points, kept as a fraction of the engine's full health.
                // A part health of 100, for example, gives 0.5 + 0.25 = 0.75, to three places.
                Assert.Equal(0.5f + 25f / ShipDamage.PartHealth(ShipParts.Engine), health.Parts[engine], 3);
                // Each beat uses one metal, so 5 becomes 4.
                Assert.Equal(4, bag.Count("metal"));
                // This second request comes within 0.1 s of the first. The refusal is read from
                // LastRefusal, not from a return value.
                health.RequestRepair(true, engine);   // the next beat only after 0.8 s
                Assert.Equal("too soon after the last beat", health.LastRefusal);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void DoorOpensAndShuts()
        {
            try
            {
                var player = Host(out _);
                var slip = Slipway(player);
                var design = slip.MakeDesign(0);
                // The cell at (1, 0, 2) gets a roof, which makes it a cabin whose stern face can
                // then be cycled.
                Assert.True(BlueprintEdits.ToggleRoof(design, 1, 0, 2, out _));
                Assert.True(BlueprintEdits.CycleFace(design, 1, 0, 2, HullSide.Stern, false, out _));   // a window
                Assert.True(BlueprintEdits.CycleFace(design, 1, 0, 2, HullSide.Stern, false, out _));   // a door
                var ship = Launch(slip, design, player);
                // Exactly one ShipDoor must exist; Assert.Single returns it for the checks below.
                var door = Assert.Single(ship.GetComponentsInChildren<ShipDoor>());
                // The shut rotation is kept so the open and shut angles can be measured against
                // it.
                var shut = door.transform.localRotation;
                // On the open deck aft of the cabin, nearer the door than the helm.
                var deck = HullMesher.CellCentre(ship.GetComponent<ShipBuilder>().Blueprint, 1, 0, 1) + new Vector3(0.8f, 1.2f, 1f);
                player.GetComponent<PlayerMover>().ServerTeleport(ship.transform.TransformPoint(deck));
                Input.MouseButton(0, 0.05f);
                Assert.True(Scene.RunUntil(() => Shows("open the door"), 2f), "no door prompt");

                Input.Press(Key.E, 0.05f);
                Assert.True(Scene.RunUntil(() => door.Open, 2f), "the door did not open");
                Scene.RunUntil(() => false, 1f);
                // After a second of swinging, the door stands 90° from shut, within a degree.
                Assert.Equal(90f, Quaternion.Angle(shut, door.transform.localRotation), 1);
                Assert.True(Shows("shut the door"));
                Input.Press(Key.E, 0.05f);
                Assert.True(Scene.RunUntil(() => !door.Open, 2f), "the door did not shut");
                Scene.RunUntil(() => false, 1f);
                // Shut again, it is back to 0° from the kept rotation.
                Assert.Equal(0f, Quaternion.Angle(shut, door.transform.localRotation), 1);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void LoggingOutStowsTheShipAndPlayingAgainBringsItBack()
        {
            try
            {
                // Host hands out the data folder, so the stowed file can be found and the restart
                // can use the same folder.
                var player = Host(out var data);
                var slip = Slipway(player);
                Launch(slip, slip.MakeDesign(0), player);
                Input.Press(Key.Escape, 0.05f);
                Scene.RunUntil(() => Shows("Log out"), 2f);
                Assert.True(Input.Click("Log out"));
                // Logging out writes stowed-ships.json inside that data folder.
                var stowed = Path.Combine(data, "stowed-ships.json");
                Assert.True(Scene.RunUntil(() => Scene.Logged("stowed for") && File.Exists(stowed), 10f), "not stowed");
                // Stowing removes the ship from play: no ShipController is left.
                Assert.Empty(ShipController.All);
                // The match takes the store's JSON layout as written: the key and value separated
                // by a colon and one space.
                Assert.Contains("\"Name\": \"Ship 1\"", File.ReadAllText(stowed));

                // Played again: the slipway is back and the ship with it, in its berth.
                Scene.Restart("-batchmode", "-host", "-datadir", data);
                // WaitUntil allows up to 60 s for both the ship and the slipway to come back.
                Assert.True(Scene.WaitUntil(() => ShipController.All.Count == 1 && ShipyardSlip.All.Count == 1, 60f), "the ship did not come back");
                Assert.Equal(ShipyardSlip.All[0], ShipController.All[0].MooredTo.GetComponent<ShipyardSlip>());
                // The ship that came back is gone from the store file.
                Assert.DoesNotContain("Ship 1", File.ReadAllText(stowed));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void LaunchProblemsNameWhatIsMissing()
        {
            // Each case gets a fresh sloop from the local function, so one spoil never carries
            // into the next case.
            ShipBlueprint Sloop() => ShipRulesTests.Sloop();
            Assert.Empty(BlueprintEdits.LaunchProblems(Sloop()));
            var cases = new (System.Action<ShipBlueprint> spoil, string problem)[]
            {
                (b => b.Parts.RemoveAll(p => p.Type == "helm"), "Needs a helm."),
                (b => b.Parts.RemoveAll(p => p.Type == "engine"), "Needs an engine."),
                (b => b.Parts.RemoveAll(p => p.Type == "lift_core"), "Needs a lift core."),
                (b => { var e = b.Parts[0]; e.Facing = 1; b.Parts[0] = e; }, "No forward thrust"),
                (b => BlueprintEdits.PaintCell(b, 0, 0, 0, "darklead", true, out _), "Not enough lift"),
                (b => BlueprintEdits.ToggleRoof(b, 0, 0, 0, out _), "An engine needs open sky above it"),
            };
            foreach (var (spoil, problem) in cases)
            {
                var b = Sloop();
                spoil(b);
                // Matching is by substring, so each expected text need only be part of one
                // reported problem.
                Assert.Contains(BlueprintEdits.LaunchProblems(b), p => p.Contains(problem));
            }
        }

        [Fact]
        public void LaunchPaysTheBillAndIsRefusedWhenShortUnknownOrUnfit()
        {
            try
            {
                var player = Host(out _);
                var bag = player.GetComponent<PlayerInventory>();
                var mind = player.GetComponent<PlayerKnowledge>();
                var slip = Slipway(player);
                int me = Id(player);

                // The working design is set directly, and launching goes through ServerLaunchPaid
                // with the player's bag and knowledge.
                slip.ServerSetWorking(slip.MakeDesign(0));
                bag.AddItem("wood", 40);
                // With 40 wood against a bill of 48, the refusal names greenalder and both counts,
                // and nothing is berthed.
                Assert.Contains("you're short of greenalder (40 of 48)", slip.ServerLaunchPaid(me, bag, mind, out _, out _));
                Assert.Null(slip.Berthed);
                bag.AddItem("wood", 8);
                // A null result means launched; the ship's name and the bill paid come back
                // through the out parameters.
                Assert.Null(slip.ServerLaunchPaid(me, bag, mind, out var name, out var paid));
                // The whole 48 wood is spent, so the bag is left with none.
                Assert.Equal(("Ship 1", "48 greenalder", 0), (name, paid, bag.Count("wood")));

                // A rebuild pays only the difference and gives half of what comes off back.
                var painted = BlueprintEdits.Clone(slip.Berthed.GetComponent<ShipBuilder>().Blueprint);
                Assert.True(BlueprintEdits.PaintCell(painted, 0, 0, 0, "blushwood", false, out _));
                slip.ServerSetWorking(painted);
                bag.AddItem("blushwood", 8);
                Assert.Null(slip.ServerLaunchPaid(me, bag, mind, out name, out paid));
                // The rebuild takes all 8 blushwood for the painted cell and gives back half of
                // the 8 wood that came off, so the bag holds 4 wood. The name stays Ship 1.
                Assert.Equal(("Ship 1", 0, 4), (name, bag.Count("blushwood"), bag.Count("wood")));

                var capwood = slip.MakeDesign(0);
                Assert.True(BlueprintEdits.PaintCell(capwood, 0, 0, 0, "capwood", false, out _));
                slip.ServerSetWorking(capwood);
                bag.AddItem("capwood", 20);
                // The player's knowledge lacks capwood, so the launch is refused even with 20
                // capwood in the bag.
                Assert.Contains("don't know how to work capwood", slip.ServerLaunchPaid(me, bag, mind, out _, out _));

                var helmless = slip.MakeDesign(0);
                helmless.Parts.RemoveAll(p => p.Type == "helm");
                slip.ServerSetWorking(helmless);
                // With no knowledge passed at all, the launch problems are still what the refusal
                // starts with.
                Assert.StartsWith("Can't launch yet: Needs a helm.", slip.ServerLaunchPaid(me, bag, null, out _, out _));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void TheHelmSteersByWhatIsLeftOfIt()
        {
            try
            {
                var player = Host(out _);
                var spawner = Object.FindFirstObjectByType<ShipSpawner>();
                // Both ships spawn 60 m above the player, 60 m apart, so neither touches the
                // ground or the other.
                var high = player.position + Vector3.up * 60f;
                var whole = spawner.SpawnDesign(0, high, Quaternion.identity, out _);
                var hurt = spawner.SpawnDesign(0, high + Vector3.right * 60f, Quaternion.identity, out _);
                var health = hurt.GetComponent<ShipHealth>();
                int helm = health.Blueprint.Parts.FindIndex(p => p.Type == ShipParts.Helm);
                health.ServerSet(true, helm, 0.25f);
                // HelmShare follows the helm part's health: 1 on the whole ship, 0.25 on the hurt
                // one.
                Assert.Equal((1f, 0.25f), (whole.GetComponent<ShipHealth>().HelmShare, health.HelmShare));
                health.ServerSet(true, helm, 0f);
                Assert.Equal(0f, health.HelmShare);

                // The same wheel for the same time: the broken helm turns her at a tenth of the whole one's rate at most.
                foreach (var ship in new[] { whole, hurt })
                {
                    ship.LabReset(ship.transform.position, 0f);
                    // Both ships get the same levers after the same reset, so only the helm share
                    // differs.
                    ship.LabLevers(0.5f, 1f, 0f);
                }
                // The helm is set to zero again after the resets, so the run starts with it
                // broken.
                health.ServerSet(true, helm, 0f);
                Scene.RunUntil(() => false, 2f);
                // Both yaws go through DeltaAngle, so a turn past 0° reads as a small signed angle
                // rather than near 360.
                float turned = Mathf.DeltaAngle(0f, whole.transform.eulerAngles.y), crippled = Mathf.DeltaAngle(0f, hurt.transform.eulerAngles.y);
                Assert.True(turned > 5f, $"the whole helm turned {turned:F1}°");
                // The assertion needs the broken helm to turn under half of the whole one's angle.
                Assert.True(crippled < turned * 0.5f, $"the broken helm turned {crippled:F1}° against {turned:F1}°");
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void GunsFireOneShotAReloadAndTakeTheirAmmunition()
        {
            try
            {
                var player = Host(out _);
                var nob = player.GetComponent<NetworkObject>();
                int me = Id(player);
                var design = ShipRulesTests.Sloop();
                Assert.True(BlueprintEdits.PlacePart(design, "swivel", 1, 0, 1, 0f, 0f, 0, out _));
                // This ship is spawned from the given design through the static SpawnShip with the
                // scene's NetworkManager, 80 m above the player.
                var ship = ShipSpawner.SpawnShip(UnityEngine.Object.FindFirstObjectByType<FishNet.Managing.NetworkManager>(),
                    Object.FindFirstObjectByType<ShipSpawner>().ShipPrefab, design, player.position + Vector3.up * 80f, Quaternion.identity);
                var guns = ship.GetComponent<ShipGuns>();
                int swivel = Enumerable.Range(0, guns.Count).First(i => guns.SpecOf(i) == ShipGuns.Swivel);
                var aim = new Vector2(0f, 10f);
                player.GetComponent<PlayerMover>().ServerTeleport(guns.SeatOf(swivel).position + Vector3.up * 1.1f);
                Scene.RunUntil(() => false, 0.5f);

                // The gun has not been taken yet, so firing is refused with "not your gun".
                Assert.Equal("not your gun", guns.ServerFire(swivel, aim, me, nob));
                // Taking the swivel seats this player as its gunner before any shot is given.
                guns.ServerTake(swivel, me);
                player.GetComponent<PlayerInventory>().AddItem("swivel_shot", 2);
                // The first shot goes and uses one of the two swivel shots.
                Assert.Null(guns.ServerFire(swivel, aim, me, nob));
                Assert.Equal((1, 1), (guns.ShotsFired, player.GetComponent<PlayerInventory>().Count("swivel_shot")));
                // Fired again at once, the swivel is still loading.
                Assert.Equal("still loading", guns.ServerFire(swivel, aim, me, nob));
                // The wait allows the whole reload time plus a second.
                Assert.True(Scene.RunUntil(() => guns.ReloadLeft(swivel) <= 0f, ShipGuns.Swivel.Reload + 1f));
                Assert.Null(guns.ServerFire(swivel, aim, me, nob));
                Assert.Equal(0, player.GetComponent<PlayerInventory>().Count("swivel_shot"));
                // ReloadSeconds with true multiplies the spec's reload by GunneryReload.
                Assert.Equal(ShipGuns.Swivel.Reload * ShipGuns.GunneryReload, ShipGuns.ReloadSeconds(ShipGuns.Swivel, true));

                var health = ship.GetComponent<ShipHealth>();
                health.ServerSet(true, swivel, 0f);
                // The wait lets the reload run out, so the broken state and not the reload is what
                // refuses the shot.
                Assert.True(Scene.RunUntil(() => guns.ReloadLeft(swivel) <= 0f, ShipGuns.Swivel.Reload + 1f));
                Assert.Equal("the gun is broken", guns.ServerFire(swivel, aim, me, nob));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void DamageSpreadsFromWhereItLands()
        {
            try
            {
                var player = Host(out _);
                var spawner = Object.FindFirstObjectByType<ShipSpawner>();
                var ship = spawner.SpawnDesign(0, player.position + Vector3.up * 60f, Quaternion.identity, out _);
                var health = ship.GetComponent<ShipHealth>();
                var b = health.Blueprint;
                int engine = b.Parts.FindIndex(p => p.Type == ShipParts.Engine), cabin = b.Parts.FindIndex(p => p.Type == ShipParts.Cabin);
                // Cell (0, 0, 0) is the one near the engine and (1, 0, 2) the far bow.
                int near = b.CellIndex(0, 0, 0), far = b.CellIndex(1, 0, 2);

                // A cannon ball on the engine: the part struck takes its share and the part damage, the cells about it
                // less with distance, the far bow nothing, and the cabin (not a working part) nothing.
                var at = ship.transform.TransformPoint(health.LocalPoint(true, engine));
                // ServerHit returns a positive amount when the cannon's hit lands on the engine.
                Assert.True(health.ServerHit(at, ShipGuns.Cannon, engine) > 0);
                // The engine loses the hull and part damage together, as a fraction of its full
                // health. For example, 20 + 30 against 200 leaves 0.75.
                Assert.Equal(1f - (ShipGuns.Cannon.HullDamage + ShipGuns.Cannon.PartDamage) / ShipDamage.PartHealth(ShipParts.Engine), health.Parts[engine], 3);
                Assert.True(health.Cells[near] < 1f && health.Cells[far] == 1f);
                Assert.Equal(1f, health.Parts[cabin]);

                // A crash: nothing below the safe speed, and falling off with distance from where she hit.
                health.ServerRepairAll();
                // An impact at exactly the safe speed leaves every cell whole.
                health.ServerImpact(at, ShipDamage.SafeSpeed);
                Assert.True(health.Cells.All(c => c == 1f));
                // The scene runs half a second between the two impacts.
                Scene.RunUntil(() => false, 0.5f);
                // At 5 m/s over the safe speed, the engine and the near cell are hurt but the far
                // bow is not.
                health.ServerImpact(at, ShipDamage.SafeSpeed + 5f);
                Assert.True(health.Parts[engine] < 1f && health.Cells[near] < 1f && health.Cells[far] == 1f);

                // A shot only harms a ship out of the safe skies, and never its own crew's.
                var target = spawner.SpawnDesign(0, player.position + new Vector3(0f, 60f, 40f), Quaternion.identity, out _);
                // The gunship's design is a clone of the first ship's blueprint with a cannon
                // added, so the first ship's own blueprint is left unchanged.
                var design = BlueprintEdits.Clone(b);
                Assert.True(BlueprintEdits.PlacePart(design, "cannon", 1, 0, 1, 0f, 0f, 0, out _));
                var gunship = ShipSpawner.SpawnShip(UnityEngine.Object.FindFirstObjectByType<FishNet.Managing.NetworkManager>(), spawner.ShipPrefab, design,
                    player.position + new Vector3(0f, 60f, 0f), Quaternion.identity).GetComponent<ShipGuns>();
                // The gunship spawns where the first ship hangs, so that ship is moved 200 m
                // aside.
                ship.LabReset(ship.transform.position + Vector3.right * 200f, 0f);
                int cannon = Enumerable.Range(0, gunship.Count).First(i => gunship.SpecOf(i) == ShipGuns.Cannon);
                // Planned answers 2 for any input during the shot. It is set back to null in the
                // finally, so later tests don't inherit it.
                ZoneRules.Planned = _ => 2;
                try
                {
                    // LabFire shoots the cannon with a zero aim.
                    gunship.LabFire(cannon, new Vector2(0f, 0f));
                    Assert.True(Scene.RunUntil(() => gunship.LastLanding.Length > 0, 3f));
                    // The landing text names the target ship.
                    Assert.StartsWith("Ship: 'Sloop'", gunship.LastLanding);
                    // This time the target takes hull damage: some cell is below 1.
                    Assert.Contains(target.GetComponent<ShipHealth>().Cells, c => c < 1f);
                }
                finally { ZoneRules.Planned = null; }
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void OnlyMooredShipsNearTheirOwnerAreStowedAndComeBackToTheirMooring()
        {
            try
            {
                var player = Host(out _);
                int me = Id(player);
                var slip = Slipway(player);
                var berthed = Launch(slip, slip.MakeDesign(0), player);
                var spawner = Object.FindFirstObjectByType<ShipSpawner>();
                var afloat = spawner.SpawnDesign(0, player.position + Vector3.up * 30f, Quaternion.identity, out _);
                // The afloat ship is claimed by the player but never moored, so stowing passes it
                // by.
                afloat.ServerClaim(me);
                var faraway = spawner.SpawnDesign(0, player.position + new Vector3(400f, 30f, 0f), Quaternion.identity, out _);
                // The far ship is moored by the player 400 m away, out of reach of stowing.
                faraway.ServerMoor(null, faraway.transform.position, me, null, true, true);

                // One player is listed, at the host's position, with LastHurtBy at -1.
                var players = new List<Stow.Player> { new Stow.Player { Id = me, Position = player.position, LastHurtBy = -1 } };
                // Of the three ships, only the berthed one is moored near its owner, so it alone
                // is chosen.
                Assert.Equal(new[] { berthed }, Stow.ShipsFor(me, players));
                Assert.Empty(Stow.ShipsFor(me + 1, players));   // not among the players: nothing of theirs goes

                // Stowed and brought back: to its berth while the slipway is free, else beside the player.
                // A store file that can't be read is kept aside before anything is written over it.
                var folder = Scene.Folder();
                // The store file is written half-done, so it can't be read as JSON.
                File.WriteAllText(Path.Combine(folder, "stowed.json"), "{ \"Ships\": [");
                var store = new StowStore(Path.Combine(folder, "stowed.json"));
                // Opening the store moves the bad file aside. Exactly one file matching
                // stowed.json.*.unreadable must hold the old text.
                Assert.Equal("{ \"Ships\": [", File.ReadAllText(Directory.GetFiles(folder, "stowed.json.*.unreadable").Single()));
                var manager = UnityEngine.Object.FindFirstObjectByType<FishNet.Managing.NetworkManager>();
                // Stow stores the two ships passed and returns the count, 2.
                Assert.Equal(2, Stow.Stow(new[] { berthed, faraway }, "me", store, manager));
                Scene.RunUntil(() => false, 0.2f);
                var where = player.position + Vector3.forward * 100f;
                // Return brings back the player's ships at where, or to their moorings where one
                // is free.
                var back = Stow.Return("me", store, manager, spawner.ShipPrefab, where, Quaternion.identity, me);
                Assert.Equal(2, back.Count);
                Scene.RunUntil(() => false, 0.2f);
                // The berthed ship goes back to its own slipway.
                Assert.Equal(slip, slip.Berthed.MooredTo.GetComponent<ShipyardSlip>());
                // The far ship comes back at where, within 1 cm.
                Assert.Contains(back, s => Vector3.Distance(s.transform.position, where) < 0.01f);
                // Returned ships are removed from the store, so it is empty.
                Assert.Empty(store.Ships);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        // ---- helpers ----

        static int Id(Transform player) => player.GetComponent<NetworkObject>().OwnerId;

        /// A slipway placed 14 m ahead of the player, asked again until the ground under its footprint is there.
        static ShipyardSlip Slipway(Transform player)
        {
            // A slipway is put in the bag first, as placing one takes it from there.
            var bag = player.GetComponent<PlayerInventory>();
            bag.AddItem("slipway", 1);
            int frame = 0;
            Assert.True(Scene.WaitUntil(() =>
            {
                // Placement is asked for on the first pass and then every 25th, only while no
                // slipway exists. The lambda keeps the count in frame between passes.
                if (ShipyardSlip.All.Count == 0 && frame++ % 25 == 0) bag.RequestPlaceSlipway(0f);
                return ShipyardSlip.All.Count > 0;
            }, 60f), "no slipway placed");
            return ShipyardSlip.All[0];
        }

        static ShipController Launch(ShipyardSlip slip, ShipBlueprint design, Transform player)
        {
            slip.ServerSetWorking(design);
            // A null result from ServerLaunch means launched. The help works with nothing in the
            // bag, as the helm job gives it no wood.
            Assert.Null(slip.ServerLaunch(Id(player), out _));
            // The short run lets the berthed ship appear before it is returned.
            Scene.RunUntil(() => false, 0.2f);
            return slip.Berthed;
        }

        /// Moves the mouse over the middle of a cell of the slipway's main deck, as the editor's camera sees it.
        static void Point(ShipyardSlip slip, int x, int z)
        {
            // Adding 0.5 to each grid index aims at the cell's middle; the slipway's local point
            // is turned into world and then screen coordinates.
            var at = Camera.main.WorldToScreenPoint(slip.transform.TransformPoint(slip.GridToLocal(x + 0.5f, z + 0.5f)));
            var now = Mouse.current.position.ReadValue();
            // Look moves the mouse by the difference between the target and where it now is, so it
            // lands on the cell.
            Input.Look(at.x - now.x, at.y - now.y);
            Scene.RunUntil(() => false, 0.1f);
        }
    }
}
