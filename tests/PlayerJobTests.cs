using System;
using System.IO;
using System.Linq;
using FishNet.Object;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.Net;
using Prinodex.Player;
using Prinodex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Prinodex.Tests
{
    using static Scene;
    using Gui = UnityEngine.StandIn.Gui;
    using Input = UnityEngine.StandIn.Input;

    /// The player's jobs in the world, each through the player PrinodexScene spawns on a host: keys and the mouse
    /// through the stand-in input, the panels through their buttons. The spawn is on Hearthfall facing +z; the ground
    /// behind it (-z) is in the spawn's own chunk for 55 m, so the walks there need no other chunk's collider.
    [Collection("Scene")]
    public class PlayerJobTests
    {
        /// The greenalder tree 28 m behind the spawn (the island is the same every run).
        const int TreeBehind = 459076;

        /// <summary>
        /// Looked up on every use: each test hosts a new player after Scene.Reset.
        /// </summary>
        static PlayerMover Mover => LocalPlayer.Transform.GetComponent<PlayerMover>();
        static PlayerInventory Bag => LocalPlayer.Transform.GetComponent<PlayerInventory>();

        /// <summary>
        /// Returns false on timeout instead of throwing, so each call sits in an Assert with its
        /// own message.
        /// </summary>
        static bool Until(Func<bool> done, float seconds = 10f) => Scene.RunUntil(done, seconds);

        static string Screen => Gui.ScreenText();

        /// Holds keys together for a while, then lets the body come to rest; how far it went across the ground.
        static float Moved(float seconds, params Key[] keys)
        {
            var from = LocalPlayer.Transform.position;
            // All keys are pressed in the same frame and held for the same time, so the
            // combination (W with Alt, Ctrl or Shift) is held throughout.
            foreach (var key in keys) Input.Press(key, seconds);
            // The extra second lets the body coast to rest, so the distance includes the slowdown
            // and each call starts from standing.
            Frames(seconds + 1f);
            var to = LocalPlayer.Transform.position;
            // Only x and z count, so a slope or step along the way doesn't add to the distance.
            return new Vector2(to.x - from.x, to.z - from.z).magnitude;
        }

        [Fact]
        public void WalkRunSprintCrouchAndJumpOnTheGround()
        {
            // The reset is in finally so a failed assertion still leaves the scene clean for the
            // next test; xUnit runs the "Scene" collection one test at a time.
            try
            {
                var player = Host(out _, captureMouse: true);
                // A tenth of this, Look(150, 0), turns by a tenth as much; Look(375, 0) by a
                // quarter.
                Input.Look(1500, 0);   // 180°: the spawn's own chunk lies behind
                Frames(0.2f);

                // Speed × time: a run is 52/10 = 5.2 m/s, a walk 55/25 = 2.2, a crouch 52/20 = 2.6; a sprint builds up past the run.
                float run = Moved(1f, Key.W);
                float walk = Moved(1f, Key.W, Key.LeftAlt);
                float crouch = Moved(1f, Key.W, Key.LeftCtrl);
                // Sprint comes last, after run, walk and crouch have each started from rest, and
                // only has to beat the run by 0.5 m because it builds up.
                float sprint = Moved(1f, Key.W, Key.LeftShift);
                Assert.InRange(run, 4.6f, 5.7f);
                Assert.InRange(walk, 1.8f, 2.6f);
                Assert.InRange(crouch, 2.2f, 3.0f);
                Assert.True(sprint > run + 0.5f, $"sprint {sprint} vs run {run}");

                // A jump goes 10²/(2·18.1) ≈ 2.8 m up and lands where it left.
                float ground = player.position.y, top = ground;
                Input.Press(Key.Space, 0.1f);
                // Until polls its predicate every frame, so the peak height is sampled inside both
                // waits; a single read after landing would miss it.
                Assert.True(Until(() => { top = Mathf.Max(top, player.position.y); return !Mover.SimGrounded; }, 1f), "never left the ground");
                Assert.True(Until(() => { top = Mathf.Max(top, player.position.y); return Mover.SimGrounded; }, 3f), "never landed");
                // 10²/(2·18.1) ≈ 2.76 m, inside 2.3–3.0.
                Assert.InRange(top - ground, 2.3f, 3.0f);
                Assert.Equal(ground, player.position.y, 0.1f);
                // No error was logged during the test.
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void GrappleHooksAndReelsAndTheGliderOpensInTheAir()
        {
            try
            {
                var player = Host(out _, captureMouse: true);
                // The grapple (key 1: hold to aim, let go to fire) hooks the ground the crosshair is on; Shift reels in.
                Assert.True(Mover.GrappleTarget(out var hook));
                Input.Press(Key.Digit1, 0.2f);
                Assert.True(Until(() => Mover.SimGrappling, 2f), "no hook");
                Assert.True(Scene.Logged("Player 0 grappled Chunk"));
                float rope = Mover.SimRope, before = Vector3.Distance(player.position, hook);
                Input.Press(Key.LeftShift, 1f);
                Frames(1.2f);
                // At least 3 m of rope reeled in by a second of Shift.
                Assert.True(Mover.SimRope < rope - 3f, $"rope {rope} → {Mover.SimRope}");
                Assert.True(Vector3.Distance(player.position, hook) < before - 1f);
                // A second press of key 1 lets go.
                Input.Press(Key.Digit1, 0.1f);   // again: let go
                Assert.True(Until(() => !Mover.SimGrappling, 1f));

                // Worn on the back, the glider opens with Space in the air and holds the fall.
                Bag.AddItem("glider", 1);
                Bag.RequestWear(Bag.Stacks.First(s => s.Item == "glider").Uid);
                Assert.True(Bag.Wearing("glider"));
                Input.Look(1500, 0);   // glide over the spawn's own chunk
                Mover.ServerTeleport(player.position + Vector3.up * 30f);
                // Space is pressed only once the fall is under way, so it opens the glider rather
                // than jumping from the ground.
                Assert.True(Until(() => Mover.SimVelocity.y < -5f, 3f), "not falling");
                Input.Press(Key.Space, 0.05f);
                Assert.True(Until(() => Mover.SimGliding, 1f), "no glide");
                Frames(1.5f);
                // After 1.5 s open, the glider must still hold the fall slower than 5 m/s.
                Assert.True(Mover.SimGliding && Mover.SimVelocity.y > -5f, $"falling at {Mover.SimVelocity.y}");
                Assert.Contains("GLIDING", Screen);
                // A second press of Space closes it.
                Input.Press(Key.Space, 0.05f);   // Space again closes it
                Assert.True(Until(() => !Mover.SimGliding, 1f));
                Assert.True(Until(() => Mover.SimGrounded, 5f), "never landed");
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void FellATreeAndHarvestACarcassIntoTheBag()
        {
            try
            {
                var player = Host(out _, captureMouse: true);
                // Trees may not be on the island yet when the host starts, hence a wait of up to
                // 60 s.
                Assert.True(Scene.WaitUntil(() => IsleTree.Find(TreeBehind) != null, 60f), "the island has no trees yet");
                // Up to the tree behind the spawn, the crosshair on its trunk, and Gather (G) held.
                Input.Look(1500, 0);
                Frames(0.2f);
                // 4.8 s at a run of about 5.2 m/s covers about 25 m, stopping short of the tree 28
                // m back.
                Input.Press(Key.W, 4.8f);
                // Longer than the press, so the walk has ended and the body is still before
                // turning onto the trunk.
                Frames(5.5f);
                Input.Look(150, 0);
                Frames(0.5f);
                Assert.Contains("hold G: salvage the greenalder tree for greenalder", Screen);
                Input.Press(Key.G, 3.5f);
                Frames(4f);
                Assert.True(IsleTree.Find(TreeBehind).Felled);
                Assert.True(Bag.Count("wood") >= 8);

                // A deer from the admin panel, shot dead; its carcass gives meat and hide to G.
                player.GetComponent<AdminPanel>().RequestAnimal("Deer");
                // The deer just asked for is taken to be the creature nearest the player.
                var deer = Creature.All.OrderBy(c => Vector3.Distance(c.transform.position, player.position)).First();
                // 100 damage kills it outright; AttackerId -1 is damage from no player.
                deer.ApplyDamage(new DamageInfo { Amount = 100, AttackerId = -1, Point = deer.transform.position });
                Assert.True(Until(() => Harvestable.All.Any(h => h.Ready), 3f), "no carcass");
                var carcass = Harvestable.All.First(h => h.Ready);
                // Dropped beside the carcass, 1.5 m aside and 1 m up, then waits to stand within 3
                // m before the prompt is read.
                Mover.ServerTeleport(carcass.transform.position + Vector3.right * 1.5f + Vector3.up);
                Assert.True(Until(() => Vector3.Distance(player.position, carcass.transform.position) < 3f && Mover.SimGrounded, 5f));
                Frames(0.2f);
                Assert.Contains("G: gather from the deer carcass", Screen);
                Input.Press(Key.G, 0.1f);
                Assert.True(Until(() => Bag.Count("raw_meat") > 0, 2f), "nothing gathered");
                Assert.True(Bag.Count("hide") > 0);
                // A destroyed Unity object compares equal to null, which is how its removal shows.
                Assert.True(Until(() => carcass == null, 2f), "the carcass stayed");
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        /// The bag's grid on a 1920×1080 screen: cell (x, y)'s middle.
        static Vector2 Cell(int x, int y) => new Vector2(626 + 52 * x, 342 + 52 * y);

        /// Moves the GUI mouse from where it is to a screen point (the look's dy is up).
        static void MouseTo(Vector2 from, Vector2 to)
        {
            // Screen y grows downward while the look's dy is up, hence from.y - to.y. The move is
            // relative, so `from` must be where the mouse really is: each MouseTo starts from the
            // previous one's target. From Cell(0, 0) to Cell(0, 2), the look is (0, 342 - 446) =
            // (0, -104).
            Input.Look(to.x - from.x, from.y - to.y);
            Frames(0.1f);
        }

        /// <summary>
        /// Sorted by row, then column, so [0] is the top-left stack.
        /// </summary>
        static BagStack[] Of(string item) => Bag.Stacks.Where(s => s.Item == item).OrderBy(s => s.Y).ThenBy(s => s.X).ToArray();

        [Fact]
        public void BagPanelMovesSplitsWearsHotbarsDestroysAndTidiesByMouse()
        {
            try
            {
                Host(out _, captureMouse: true);
                Bag.AddItem("berries", 10);   // (0,0)
                Bag.AddItem("glider", 1);     // (1,0), 3×4
                Input.Press(Key.Tab, 0.1f);
                Assert.True(Until(() => InventoryPanel.IsOpen, 1f));
                Frames(0.1f);

                // Move: a click picks the berries up (their "10"), a click on another cell puts them down there.
                Assert.True(Input.Click("10"));
                Frames(0.1f);
                MouseTo(Cell(0, 0), Cell(0, 2));
                Input.MouseButton(0, 0.05f);
                Assert.True(Until(() => Of("berries")[0].Y == 2, 1f), "not moved");

                // Split: Ctrl-click, Take 5 in the dialog, put them down.
                Input.Press(Key.LeftCtrl, 0.3f);
                // Ctrl is down while the button clicks on the berries at (0, 2).
                Input.MouseButton(0, 0.05f);
                Frames(0.2f);
                Assert.Contains("Splitting a stack of 10 berries", Screen);
                Assert.True(Input.Click("Take"));
                Frames(0.2f);
                // The mouse starts where clicking Take left it, on that button at (824, 615);
                // MouseTo needs the true start point.
                MouseTo(new Vector2(824, 615), Cell(0, 4));
                Input.MouseButton(0, 0.05f);
                Assert.True(Until(() => Of("berries").Length == 2, 1f), "not split");
                Assert.Equal(new[] { (0, 2, 5), (0, 4, 5) }, Of("berries").Select(s => (s.X, s.Y, s.Amount)));

                // Dragged onto the back, the glider is worn.
                MouseTo(Cell(0, 4), Cell(2, 1));
                // A drag, not two clicks: the button is held 0.5 s, longer than the 0.2 s here
                // plus MouseTo's 0.1 s. So it comes up over the target while Until polls.
                Input.MouseButton(0, 0.5f);
                Frames(0.2f);
                MouseTo(Cell(2, 1), new Vector2(480, 440));
                Assert.True(Until(() => Bag.Wearing("glider"), 1f), "not worn");

                // Dragged onto the hotbar's first slot, the berries go on it and stay in the bag.
                MouseTo(new Vector2(480, 440), Cell(0, 2));
                Input.MouseButton(0, 0.5f);
                Frames(0.2f);
                MouseTo(Cell(0, 2), new Vector2(428, 617));
                Assert.True(Until(() => Bag.Hotbar(0) == "berries", 1f), "not on the hotbar");
                // Both stacks of 5 are still in the bag; the hotbar only points at the item.
                Assert.Equal(10, Bag.Count("berries"));

                // Let go outside the panel, a stack is offered for destroying.
                MouseTo(new Vector2(428, 617), Cell(0, 4));
                Input.MouseButton(0, 0.5f);
                Frames(0.2f);
                // Let go at (100, 100), outside the panel.
                MouseTo(Cell(0, 4), new Vector2(100, 100));
                Frames(0.5f);
                Assert.Contains("Destroy 5 berries? It's gone for good.", Screen);
                Assert.True(Input.Click("Destroy"));
                Assert.True(Until(() => Bag.Count("berries") == 5, 1f), "not destroyed");
                Assert.True(Scene.Logged("Player 0 destroyed 5 berries."));

                // Tidy packs what's left into the corner.
                Assert.True(Input.Click("Tidy"));
                // Tidy moves the stack left to row 0.
                Assert.True(Until(() => Of("berries")[0].Y == 0, 1f), "not tidied");
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void BagRequestsAreCheckedByTheServerAndRefusalsAreSaid()
        {
            try
            {
                var player = Host(out _, captureMouse: true);
                Bag.AddItem("berries", 10);
                Bag.AddItem("hide", 2);
                Bag.AddItem("disk_survival_1", 2);
                var berries = Of("berries")[0];
                var hide = Of("hide")[0];

                // What the panel would ask, asked wrongly: each is refused, said, and changes nothing.
                void Refused(Action ask, string said)
                {
                    // Item, amount and position must match this snapshot after each refusal.
                    var before = Bag.Stacks.ToArray();
                    ask();
                    Frames(0.1f);
                    Assert.Equal(said, PlayerInventory.LastSaid);
                    Assert.Equal(before.Select(s => (s.Item, s.Amount, s.X, s.Y)), Bag.Stacks.Select(s => (s.Item, s.Amount, s.X, s.Y)));
                }
                // Onto the hide's own cell, which is occupied.
                Refused(() => Bag.RequestMove(berries.Uid, hide.X, hide.Y, false), "There's no room there.");
                Refused(() => Bag.RequestMove(hide.Uid, 9, 7, false), "There's no room there.");
                // Splitting all 10 would leave none behind.
                Refused(() => Bag.RequestSplit(berries.Uid, 10, 5, 5, false), "Split off at least one, and leave at least one.");
                Refused(() => Bag.RequestWear(hide.Uid), "You can't wear the hide.");
                // No stack has this uid.
                Refused(() => Bag.RequestMove(12345, 5, 5, false), "That's gone.");

                // The hotbar takes food and placeables only; one item sits on one slot.
                Bag.RequestHotbar(0, "hide");
                Assert.Null(Bag.Hotbar(0));
                Bag.RequestHotbar(0, "berries");
                // One item on one slot: putting berries on slot 2 clears them from slot 0.
                Bag.RequestHotbar(2, "berries");
                Assert.Equal(new string[] { null, null, "berries" }, new[] { Bag.Hotbar(0), Bag.Hotbar(1), Bag.Hotbar(2) });

                // Reading a disk spends one for its tree's knowledge.
                var knowledge = player.GetComponent<PlayerKnowledge>();
                Bag.RequestRead(Of("disk_survival_1")[0].Uid);
                // One disk spent for 10 survival knowledge.
                Assert.Equal((1, 10), (Bag.Count("disk_survival_1"), knowledge.Points("survival")));
                Bag.RequestRead(berries.Uid);
                // Berries aren't a disk; the knowledge doesn't change.
                Assert.Equal(10, knowledge.Points("survival"));

                // Eating (F) fills the hunger a fresh character starts short of; a meal's buff shows on the HUD.
                var vitals = player.GetComponent<PlayerVitals>();
                float hunger = vitals.Hunger;
                Assert.Contains("F: eat berries", Screen);
                Input.Press(Key.F, 0.1f);
                Assert.True(Until(() => vitals.Hunger > hunger + 10f, 1f), $"hunger {hunger} → {vitals.Hunger}");
                // One berry eaten from the 10.
                Assert.Equal(9, Bag.Count("berries"));
                Bag.AddItem("meal_pine_nut_cakes", 1);
                Bag.RequestEat("meal_pine_nut_cakes");
                Assert.Equal(Meals.Buff.WellFed, Assert.Single(vitals.Buffs).Buff);
                Frames(0.2f);
                Assert.Contains("Well fed: 8 min", Screen);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void CraftingPanelQueuesFinishesAndCancels()
        {
            try
            {
                var player = Host(out _, captureMouse: true);
                var crafting = player.GetComponent<PlayerCrafting>();
                Bag.AddItem("wood", 45);
                Input.Press(Key.C, 0.1f);
                Assert.True(Until(() => CraftingPanel.IsOpen, 1f));
                Frames(0.1f);
                Assert.True(Input.Click("Campfire"));
                Frames(0.1f);
                Assert.True(Input.Click("+"));
                Frames(0.1f);
                Assert.True(Input.Click("Craft 2"));
                // The first is made now (its wood taken), the second waits for its turn.
                Assert.True(Until(() => crafting.Making != null, 1f), "nothing started");
                Assert.Equal("campfire", crafting.Making.Id);
                Assert.Equal(("campfire", 1), (crafting.Queue.Single().Recipe, crafting.Queue.Single().Count));
                // 45 − 20 = 25: only the first campfire's wood is taken; the queued one takes
                // nothing until its turn.
                Assert.Equal(25, Bag.Count("wood"));
                Frames(0.1f);
                Assert.Contains("Label \"Your queue\"", Screen);
                // The queue's own x takes the waiting one out; the one being made finishes into the bag.
                Assert.True(Input.Click("x"));
                Assert.True(Until(() => crafting.Queue.Count == 0, 1f), "not cancelled");
                // Up to 8 s for the one in the works to finish.
                Assert.True(Until(() => Bag.Count("campfire") == 1, 8f), "not made");
                Assert.Null(crafting.Making);
                // Still 25: cancelling the queued one gives back nothing, since nothing was taken
                // for it.
                Assert.Equal(25, Bag.Count("wood"));
                Assert.True(Scene.Logged("Player 0 made 1 campfire."));
                Frames(0.1f);
                Assert.Contains("Nothing yet.", Screen);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void CraftingWaitsForKnowledgeStationsAndMaterials()
        {
            try
            {
                var player = Host(out _, captureMouse: true);
                var crafting = player.GetComponent<PlayerCrafting>();
                var knowledge = player.GetComponent<PlayerKnowledge>();
                Bag.AddItem("wood", 25);
                Bag.AddItem("metal", 6);

                // The furnace needs its knowledge: the panel says why, and the server queues nothing either.
                var furnace = Recipes.Get("furnace");
                Assert.False(crafting.CanMake(furnace, out var why));
                Assert.Equal("It needs Furnace (Salvage & Engineering): read data disks from chests and spend the knowledge (K).", why);
                crafting.RequestCraft("furnace");
                Assert.Null(crafting.Making);
                knowledge.ServerSet(Knowledge.Furnace, true);
                Assert.True(crafting.CanMake(furnace, out _));
                crafting.RequestCraft("furnace");
                Assert.Equal("furnace", crafting.Making?.Id);
                // The furnace takes all 25 wood and 6 metal, so the bag is empty of both until the
                // cancel.
                Assert.Equal((0, 0), (Bag.Count("wood"), Bag.Count("metal")));
                // Stopping what's being made gives its materials back.
                crafting.RequestCancel(-1);
                Assert.Null(crafting.Making);
                Assert.Equal((25, 6), (Bag.Count("wood"), Bag.Count("metal")));

                // Station recipes want the station; cooking wants a lit fire close by.
                var table = Recipes.All.First(r => r.Kind == Recipes.Kind.PartCrafter && r.Output == "ship_table");
                Assert.False(crafting.CanMake(table, out why));
                Assert.Equal("Make it at a part crafter: stand next to one.", why);
                const string pot = "Cook it in the pot: stand at a lit campfire or a stove.";
                Bag.AddItem("raw_meat", 1);
                Assert.False(crafting.CanMake(Recipes.Get("cooked_meat"), out why));
                Assert.Equal(pot, why);
                var stew = Recipes.Get(Meals.OnionStew);
                knowledge.ServerSet(stew.Node, true);
                Bag.AddItem("cooked_meat", 1);
                Bag.AddItem("wild_onion", 2);
                Assert.False(crafting.CanMake(stew, out why));
                Assert.Equal(pot, why);
                crafting.RequestCraft(stew.Id);
                Assert.Null(crafting.Making);
                // At a lit fire the pot cooks raw food and meals alike.
                CampfireSpawner.Instance.Spawn(FishNet.InstanceFinder.NetworkManager, Ground(2f), Quaternion.identity, 0);
                Assert.True(crafting.CanMake(stew, out why), why);
                crafting.RequestCraft(stew.Id);
                Assert.Equal(stew.Id, crafting.Making?.Id);
                Assert.Equal((0, 0), (Bag.Count("cooked_meat"), Bag.Count("wild_onion")));

                // Without the materials: what's missing, said; asked anyway, nothing is queued.
                Bag.Take("wood", 25);
                Assert.False(crafting.CanMake(Recipes.Get("campfire"), out why));
                // 20 wood per campfire, and the bag now has none.
                Assert.Equal("Needs 20 wood (any).", why);
                crafting.RequestCraft("campfire");
                Assert.Empty(crafting.Queue);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        /// <summary>
        /// The save key of the local player's owner, as used for crates and furnaces placed as this
        /// character's.
        /// </summary>
        static CharacterService.SaveKey Me => CharacterService.KeyOf(LocalPlayer.Transform.GetComponent<NetworkObject>().Owner);

        static Campfire Fire(Vector3 at) => CampfireSpawner.Instance.Spawn(FishNet.InstanceFinder.NetworkManager, at, Quaternion.identity, 0);

        /// Use (E), and the machine's panel opens on what's nearest.
        static void OpenWithUse(Func<bool> open)
        {
            // Frames first so Use aims at what was just spawned; frames after so the panel is
            // drawn before Screen is read.
            Frames(0.2f);
            Input.Press(Key.E, 0.1f);
            Assert.True(Until(open, 1f), "nothing opened");
            Frames(0.2f);
        }

        [Fact]
        public void CampfireCooksFurnaceSmeltsAndRecyclerScrapsThroughTheirPanel()
        {
            try
            {
                Host(out _, captureMouse: true);
                var world = MachineWorld.Instance;
                Bag.AddItem("raw_meat", 2);
                Bag.AddItem("copper_ore", 2);
                Bag.AddItem("corroded_gear", 1);

                // The campfire: Use opens its panel; Load all raw food cooks it, 8 s a piece; Take all brings it home.
                var fire = Fire(Ground(2f));
                OpenWithUse(() => MachinePanel.IsOpen);
                Assert.Contains("Raw food goes in, and it cooks by itself.", Screen);
                Assert.True(Input.Click("Load all raw food"));
                Frames(0.2f);
                Assert.Equal(0, Bag.Count("raw_meat"));
                // 2 meat × 8 s = 16 s.
                Assert.Contains("Cooking raw meat: 16 s left, 2 cooked meat to come.", Screen);
                // Exactly the cooking time; the 1 s Until below is the slack.
                Frames(16f);
                Assert.True(Input.Click("Take all"));
                Assert.True(Until(() => Bag.Count("cooked_meat") == 2, 1f), "no cooked meat");
                Input.Press(Key.Tab, 0.1f);   // the bag key closes it
                Assert.True(Until(() => !MachinePanel.IsOpen, 1f));
                fire.Despawn();

                // The furnace smelts ore, 4 s a piece.
                PlacedWorld.Instance.Spawn("furnace", Ground(2f), 180f, Me);
                OpenWithUse(() => MachinePanel.IsOpen);
                Assert.True(Input.Click("Load all ore"));
                Frames(0.2f);
                // 2 ore × 4 s = 8 s.
                Assert.Contains("Smelting copper ore: 8 s left, 2 copper to come.", Screen);
                Frames(8f);
                Assert.True(Input.Click("Take all"));
                Assert.True(Until(() => Bag.Count("copper") == 2, 1f), "no copper");
                Input.Press(Key.Tab, 0.1f);
                Assert.True(Until(() => !MachinePanel.IsOpen, 1f));
                // The furnace is the only placed thing, so it is Placed.All[0].
                Placed.All[0].Despawn();

                // A recycling station, as the world puts them on islands, breaks scrap down into metal.
                var template = (GameObject)typeof(WorldContents).GetField("_stationAlone", System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance).GetValue(UnityEngine.Object.FindFirstObjectByType<WorldContents>());
                var station = UnityEngine.Object.Instantiate(template, Ground(2f), Quaternion.identity);
                Frames(0.5f);   // the old furnace's books are cleared once it has been gone a while
                OpenWithUse(() => MachinePanel.IsOpen);
                Assert.Contains("Label \"Recycling station\"", Screen);
                Assert.True(Input.Click("Load all scrap"));
                Frames(0.2f);
                Assert.Contains("Breaking down corroded gear", Screen);
                // Load(key, true) is the output side; up to 15 s for the first scrap to be broken
                // down.
                Assert.True(Until(() => world.Load(MachineWorld.KeyOf(station.GetComponent<RecyclingStation>()), true).Any(), 15f));
                Assert.True(Input.Click("Take all"));
                Assert.True(Until(() => Bag.Count("metal") > 0, 1f), "no metal");
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void MachinesTakeWhatTheyWorkFromWhoeverReachesThemAndSpillWhenGone()
        {
            try
            {
                var player = Host(out _, captureMouse: true);
                var world = MachineWorld.Instance;
                var skills = player.GetComponent<PlayerSkills>();
                var furnace = PlacedWorld.Instance.Spawn("furnace", Ground(2f), 180f, Me);
                string key = MachineWorld.KeyOf(furnace.GetComponent<FurnaceStation>());
                Bag.AddItem("wood", 10);
                Bag.AddItem("iron_ore", 2);
                Bag.AddItem("copper_ore", 4);
                int Loaded(string item) => world.Load(key, false).Where(l => l.Item == item).Sum(l => l.Amount);

                // What it has no recipe for, and ore above what this character may work, stay in the bag, said why.
                world.RequestLoad(key, "wood", 10);
                Assert.Equal("The greenalder won't go in there.", PlayerInventory.LastSaid);
                world.RequestLoad(key, "iron_ore", 2);
                Assert.Equal("Smelting iron ore needs Smelting II to work iron ore.", PlayerInventory.LastSaid);
                Assert.Equal((10, 2), (Bag.Count("wood"), Bag.Count("iron_ore")));

                // Ore goes in (practising metalwork) and back out while it waits.
                world.RequestLoad(key, "copper_ore", 4);
                Assert.Equal(0, Bag.Count("copper_ore"));
                Frames(0.1f);   // the next tick starts the first
                Assert.True(world.Working(key, out _));
                // Four went in and the tick took one into the works, so three wait.
                Assert.Equal(3, Loaded("copper_ore"));
                // Practice is given as the ore goes in, one Practice(2) per piece of level 2 work,
                // not when it is smelted.
                Assert.Equal(4 * Skills.Practice(2), skills.PracticeIn("metalwork"));
                world.RequestUnload(key, false, "copper_ore");
                // Unloading returns only the waiting three; the one being smelted stays in the
                // furnace.
                Assert.Equal((0, 3), (Loaded("copper_ore"), Bag.Count("copper_ore")));

                // Out of reach, nothing is taken.
                Mover.ServerTeleport(player.position + Vector3.back * 12f);
                Assert.True(Until(() => Vector3.Distance(player.position, furnace.transform.position) > 8f, 2f));
                world.RequestLoad(key, "copper_ore", 3);
                Assert.Equal(3, Bag.Count("copper_ore"));

                // A furnace picked up with a job in it: a little later what was in it spills into a cache where it stood.
                Mover.ServerTeleport(furnace.transform.position + Vector3.back * 2f + Vector3.up);
                Assert.True(Until(() => Vector3.Distance(player.position, furnace.transform.position) < 3f, 2f));
                world.RequestLoad(key, "copper_ore", 3);
                // Still 4 × Practice(2): the three put back in were practised when first loaded.
                // Practice is counted per ore once, not per load.
                Assert.Equal(4 * Skills.Practice(2), skills.PracticeIn("metalwork"));   // ore taken back out and put in again is no new practice
                Frames(0.1f);
                // What a spill must hold: the waiting inputs, the finished outputs, and the one
                // piece in the works counted as one unit. Copper ore or copper, whichever it had
                // become.
                int inside = world.Load(key, false).Sum(l => l.Amount) + world.Load(key, true).Sum(l => l.Amount) + (world.Working(key, out _) ? 1 : 0);
                var at = furnace.transform.position;
                furnace.RequestPickUp();
                Assert.Equal(1, Bag.Count("furnace"));
                Assert.True(Until(() => UnityEngine.Object.FindObjectsByType<LootChest>(FindObjectsSortMode.None)
                    .Any(c => c.Kind == Loot.Chest.Cache && Vector3.Distance(c.transform.position, at) < 2f), 10f), "no spill");
                var spill = UnityEngine.Object.FindObjectsByType<LootChest>(FindObjectsSortMode.None).First(c => Vector3.Distance(c.transform.position, at) < 2f);
                Assert.Equal(inside, spill.GetComponent<ItemContainer>().Stacks.Where(s => s.Item is "copper_ore" or "copper").Sum(s => s.Amount));
                Assert.False(world.Busy(key));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void OpenALootChestACrateAndAPackToTakeAndStore()
        {
            try
            {
                var player = Host(out _, captureMouse: true);
                // The island's nearest cache (they stand on open ground): Use opens it beside the bag; Take all empties it into the bag.
                var chest = UnityEngine.Object.FindObjectsByType<LootChest>(FindObjectsSortMode.None)
                    .Where(c => c.Kind == Loot.Chest.Cache && !c.GetComponent<ItemContainer>().Empty)
                    .OrderBy(c => Vector3.Distance(c.transform.position, player.position)).First();
                var box = chest.GetComponent<ItemContainer>();
                var loot = box.Stacks.Select(s => (s.Item, s.Amount)).ToArray();
                Mover.ServerTeleport(chest.transform.position + Vector3.back * 2f + Vector3.up);
                // Up to 60 s to come to rest beside the chest after a teleport that may cross
                // chunks.
                Assert.True(Scene.WaitUntil(() => Vector3.Distance(player.position, chest.transform.position) < 3f && Mover.SimGrounded, 60f));
                Frames(0.2f);
                Assert.Contains($"E: search the {box.Title.ToLowerInvariant()}", Screen);
                OpenWithUse(() => InventoryPanel.IsOpen);
                Assert.Contains($"Label \"{box.Title}\"", Screen);
                Assert.True(Input.Click("Take all"));
                Assert.True(Until(() => box.Empty, 1f), "still full");
                // At least the cache's amounts: the bag may already hold some of the same items.
                foreach (var (item, amount) in loot) Assert.True(Bag.Count(item) >= amount, item);
                Input.Press(Key.Tab, 0.1f);
                Assert.True(Until(() => !InventoryPanel.IsOpen, 1f));

                // My crate: a shift-click stores a stack, Take all brings it back.
                Mover.ServerTeleport(new Vector3(-18615.93f, -3.5f, -13650f));   // back on the spawn's ground
                // The body settles 1.1 m below where it was put, at y -4.6.
                Assert.True(Until(() => Mover.SimGrounded && Vector3.Distance(player.position, new Vector3(-18615.93f, -4.6f, -13650f)) < 1f, 5f));
                Bag.RequestTidy();
                Bag.AddItem("hide", 2);
                var crate = PlacedWorld.Instance.Spawn("storage_crate", player.position + Vector3.back * 2f + Vector3.down * 1.05f, 0f, Me)
                    .GetComponent<ItemContainer>();
                OpenWithUse(() => InventoryPanel.IsOpen);
                Assert.Contains("'s crate\"", Screen);
                var hide = Bag.Stacks.First(s => s.Item == "hide");
                Input.Click("Hotbar");
                Frames(0.1f);
                // Clicking the Hotbar button leaves the mouse at (504, 575), the start this
                // relative move needs to reach the hide's cell.
                MouseTo(new Vector2(504, 575), Cell(hide.X, hide.Y));
                Input.Press(Key.LeftShift, 0.3f);
                Input.MouseButton(0, 0.05f);
                Assert.True(Until(() => crate.Stacks.Any(s => s.Item == "hide"), 1f), "not stored");
                Assert.Equal(0, Bag.Count("hide"));
                Frames(0.2f);
                Assert.True(Input.Click("Take all"));
                Assert.True(Until(() => crate.Empty, 1f), "not taken");
                Assert.Equal(2, Bag.Count("hide"));
                Input.Press(Key.Tab, 0.1f);
                Assert.True(Until(() => !InventoryPanel.IsOpen, 1f));
                crate.GetComponent<Placed>().Despawn();

                // A dropped pack (what a death past the safe zone leaves) opens and gives it all back.
                int stacks = Bag.Stacks.Count(s => s.InGrid);
                var pack = LootChest.ServerDropPack(Bag, player.position).GetComponent<ItemContainer>();
                // Dropping the pack empties the grid; it is counted first so Take all can be
                // checked against it.
                Assert.Equal(0, Bag.Stacks.Count(s => s.InGrid));
                OpenWithUse(() => InventoryPanel.IsOpen);
                Assert.Contains("Label \"Pack\"", Screen);
                Assert.True(Input.Click("Take all"));
                Assert.True(Until(() => pack.Empty, 1f), "the pack kept it");
                Assert.Equal(stacks, Bag.Stacks.Count(s => s.InGrid));
                Assert.Equal(2, Bag.Count("hide"));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void ContainersOpenForTheirOwnersWithinReachAndRefuseWhatDoesNotFit()
        {
            try
            {
                var player = Host(out _, captureMouse: true);
                var use = player.GetComponent<PlayerUse>();
                Bag.AddItem("hide", 2);
                var hide = Bag.Stacks.First(s => s.Item == "hide");

                // Someone else's crate is locked: the prompt says whose, and the requests do nothing.
                var theirs = PlacedWorld.Instance.Spawn("storage_crate", Ground(2f), 0f, new CharacterService.SaveKey("someone", 1))
                    .GetComponent<ItemContainer>();
                theirs.ServerAdd("bone", 2);
                Frames(0.3f);
                Assert.Equal("Someone's crate (locked)", use.Prompt);
                Bag.RequestStore(theirs, hide.Uid, 0, 0, false);
                Bag.RequestTake(theirs, theirs.Stacks[0].Uid, 5, 5, false);
                Bag.RequestMoveAll(theirs, store: false);
                // Nothing moved either way: 2 hide still in the bag, no bone taken, 2 bone still
                // in the crate.
                Assert.Equal((2, 0, 2), (Bag.Count("hide"), Bag.Count("bone"), theirs.Stacks.Sum(s => s.Amount)));
                theirs.GetComponent<Placed>().Despawn();

                // Mine, within reach: Store all puts the grid in (worn things stay); a taking that doesn't fit is refused, said why.
                var mine = PlacedWorld.Instance.Spawn("storage_crate", Ground(2f), 0f, Me).GetComponent<ItemContainer>();
                Bag.AddItem("glider", 1);
                Bag.RequestWear(Bag.Stacks.First(s => s.Item == "glider").Uid);
                Bag.RequestMoveAll(mine, store: true);
                Assert.Equal((0, 2), (Bag.Count("hide"), mine.Stacks.Sum(s => s.Amount)));
                Assert.True(Bag.Wearing("glider"));
                // A 3×3 at (0, 0) covers cell (1, 1), so a take there has no room.
                Bag.AddItem("part_crafter", 1);   // 3×3 at (0,0)
                Bag.RequestTake(mine, mine.Stacks[0].Uid, 1, 1, false);
                Assert.Equal("There's no room there.", PlayerInventory.LastSaid);
                Assert.Equal(2, mine.Stacks.Sum(s => s.Amount));

                // Out of reach, the same request does nothing.
                Mover.ServerTeleport(player.position + Vector3.back * 12f);
                Assert.True(Until(() => Vector3.Distance(player.position, mine.transform.position) > 8f, 2f));
                // (5, 5) has room, so only the distance stops this take.
                Bag.RequestTake(mine, mine.Stacks[0].Uid, 5, 5, false);
                Assert.Equal((0, 2), (Bag.Count("hide"), mine.Stacks.Sum(s => s.Amount)));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void LearnANodeToUnlockItsRecipeAndPractiseASkillUp()
        {
            try
            {
                var player = Host(out _, captureMouse: true);
                var knowledge = player.GetComponent<PlayerKnowledge>();
                var crafting = player.GetComponent<PlayerCrafting>();
                var furnace = Recipes.Get("furnace");
                // 30 salvage knowledge: 10 for the root and 20 for the Furnace, leaving 0.
                player.GetComponent<AdminPanel>().RequestKnowledge(player.GetComponent<AdminPanel>(), Knowledge.Salvage, 30);
                Assert.NotNull(crafting.Locked(furnace));

                // K: the tree, its root node, Learn; then the Furnace node, Learn.
                Input.Press(Key.K, 0.1f);
                Assert.True(Until(() => KnowledgePanel.IsOpen, 1f));
                Frames(0.1f);
                Assert.True(Input.Click("Salvage & Engineering"));
                Frames(0.1f);
                Assert.Contains("You have 30 knowledge here.", Screen);
                Assert.True(Input.Click("Salvage Tool"));
                Frames(0.1f);
                Assert.True(Input.Click("Learn"));
                Assert.True(Until(() => knowledge.Owns("salvage.salvage_tool"), 1f), "root not learned");
                Assert.True(Input.Click("Furnace"));
                Frames(0.1f);
                Assert.Contains("Costs 20 knowledge (2 tier 1 disks) · needs Salvage Tool", Screen);
                Assert.True(Input.Click("Learn"));
                Assert.True(Until(() => knowledge.Owns(Knowledge.Furnace), 1f), "furnace not learned");
                Assert.Equal(0, knowledge.Points(Knowledge.Salvage));
                Assert.Equal("Learned Furnace: the furnace.", PlayerInventory.LastSaid);
                Input.Press(Key.K, 0.1f);
                Assert.True(Until(() => !KnowledgePanel.IsOpen, 1f));

                // Its recipe is open now: the crafting panel lists it to make.
                Assert.Null(crafting.Locked(furnace));
                Input.Press(Key.C, 0.1f);
                Assert.True(Until(() => CraftingPanel.IsOpen, 1f));
                Frames(0.1f);
                Assert.True(Input.Click("Furnace"));
                Frames(0.1f);
                Assert.DoesNotContain("It needs Furnace", Screen);
                Input.Press(Key.C, 0.1f);
                Assert.True(Until(() => !CraftingPanel.IsOpen, 1f));

                // Practice: seven copper ore (level 2 work) into a furnace take metalwork to level 2.
                var skills = player.GetComponent<PlayerSkills>();
                Assert.Equal(1, skills.SkillLevel("metalwork"));
                var station = PlacedWorld.Instance.Spawn("furnace", Ground(2f), 180f, Me);
                Bag.AddItem("copper_ore", 7);
                MachineWorld.Instance.RequestLoad(MachineWorld.KeyOf(station.GetComponent<FurnaceStation>()), "copper_ore", 7);
                // Seven level 2 pieces reach level 2 as they are loaded, before any is smelted.
                Assert.Equal(2, skills.SkillLevel("metalwork"));
                Assert.Equal("Metalwork is now level 2.", PlayerInventory.LastSaid);
                Assert.True(Scene.Logged("Player 0's metalwork reached level 2."));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void KnowledgeIsLearnedInItsOrderAndPaidForInPoints()
        {
            try
            {
                var player = Host(out _, captureMouse: true);
                var knowledge = player.GetComponent<PlayerKnowledge>();
                void Refused(string node, string said)
                {
                    knowledge.RequestBuy(node);
                    Assert.Equal(said, PlayerInventory.LastSaid);
                    Assert.False(knowledge.Owns(node));
                }
                // A tier-1 node after its tree's root; the root for its price; a tier-2 node after two of tier 1.
                Refused(Knowledge.Furnace, "Furnace: needs Salvage Tool.");
                Refused("salvage.salvage_tool", "Salvage Tool: needs 10 knowledge (0).");
                knowledge.ServerGive(Knowledge.Salvage, 100);
                knowledge.RequestBuy("salvage.salvage_tool");
                // The root costs 10: 100 − 10 = 90.
                Assert.Equal(90, knowledge.Points(Knowledge.Salvage));
                Refused("salvage.smelting_ii", "Smelting II: needs 2 tier 1 Salvage & Engineering nodes.");
                knowledge.RequestBuy(Knowledge.Furnace);
                knowledge.RequestBuy("salvage.repair_tool");
                // Furnace and Repair Tool together cost 40: 90 − 40 = 50.
                Assert.Equal(50, knowledge.Points(Knowledge.Salvage));
                Refused("salvage.smelting_ii", "Smelting II: needs 120 knowledge (50).");
                // What it learns opens the work it gates: Smelting II lets iron ore (level 5) be smelted.
                knowledge.ServerGive(Knowledge.Salvage, 70);
                knowledge.RequestBuy("salvage.smelting_ii");
                Assert.True(knowledge.Owns("salvage.smelting_ii"));
                Assert.Null(knowledge.Locked(MachineWorld.RecipeFor(Recipes.Kind.Smelting, "iron_ore")));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        /// A point on the ground this far ahead of the player (the way the camera looks).
        static Vector3 Ground(float ahead, float aside = 0f)
        {
            var p = LocalPlayer.Transform.position;
            var look = Camera.main.transform;
            // Flattened to the ground plane, so a camera tilted down still measures `ahead`
            // horizontally.
            var forward = Vector3.ProjectOnPlane(look.forward, Vector3.up).normalized;
            var right = Vector3.Cross(Vector3.up, forward);
            // Cast from 5 m above down 20 m, skipping the Player layer and triggers. The ground
            // must lie between 5 m above and 15 m below the body, or the assert fails.
            Assert.True(Physics.Raycast(p + forward * ahead + right * aside + Vector3.up * 5f, Vector3.down, out var hit, 20f,
                ~LayerMask.GetMask("Player"), QueryTriggerInteraction.Ignore));
            return hit.point;
        }

        [Fact]
        public void PlaceACampfireAndAFurnaceSavedInTheWorldAndPickOneUp()
        {
            try
            {
                var player = Host(out var data, captureMouse: true);
                var placing = player.GetComponent<PlayerPlacing>();
                Bag.AddItem("campfire", 1);
                Bag.AddItem("furnace", 1);

                // Key 4 holds the campfire out; the crosshair down on the ground; the left button held places it.
                Input.Press(Key.Digit4, 0.1f);
                Input.Look(0, -150);
                Assert.True(Until(() => placing.Holding == "campfire" && placing.Valid, 1f));
                Frames(0.1f);
                Assert.Contains("hold Left mouse: place the campfire", Screen);
                Input.MouseButton(0, 1f);
                Assert.True(Until(() => Campfire.All.Count == 1, 2f), "no campfire");
                Assert.Equal(0, Bag.Count("campfire"));

                // The furnace from the hotbar (slot 6), a little to the side, a second on (placings are a second apart).
                Frames(1f);
                Bag.RequestHotbar(0, "furnace");
                // A quarter of the half-turn, so the furnace doesn't land on the campfire.
                Input.Look(375, 0);
                // Hotbar slot 0 is selected with key 6.
                Input.Press(Key.Digit6, 0.1f);
                Assert.True(Until(() => placing.Holding == "furnace" && placing.Valid, 1f));
                Input.MouseButton(0, 1f);
                Assert.True(Until(() => Placed.All.Count == 1, 2f), "no furnace");
                var furnace = Placed.All[0];
                Assert.Equal("furnace", furnace.Item);

                // world.json keeps them.
                var world = Path.Combine(data, "world.json");
                Assert.True(Until(() => File.Exists(world) && File.ReadAllText(world).Contains("\"furnace\""), 5f), "not saved");
                Assert.Contains("\"Fires\": [", File.ReadAllText(world));
                // Formatted with the invariant culture, so the decimal point matches the file
                // whatever the machine's locale.
                Assert.Contains(Campfire.All[0].transform.position.x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), File.ReadAllText(world));

                // Aimed at and held, Use (E) takes the furnace back into the bag.
                Frames(0.2f);
                Assert.Contains("E: use the furnace    hold E: pick it up", Screen);
                // Held past a second, E picks the furnace up rather than opening it.
                Input.Press(Key.E, 1.2f);
                Assert.True(Until(() => Placed.All.Count == 0, 2f), "not picked up");
                Assert.Equal(1, Bag.Count("furnace"));
                Assert.True(Until(() => !File.ReadAllText(world).Contains("\"furnace\""), 5f), "still saved");
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void PlacingRefusalsAreToldAtTheGhostAndByTheServer()
        {
            try
            {
                var player = Host(out _, captureMouse: true);
                var placing = player.GetComponent<PlayerPlacing>();
                // A frame's wait before reading what was said, for requests that answer a tick
                // later.
                void Said(string text) { Frames(0.1f); Assert.Equal(text, PlayerInventory.LastSaid); }
                Input.Look(1500, 0);   // over the spawn's own chunk
                Frames(0.1f);

                // A crate ashore wants a slipway's shield: the ghost says so, the button does nothing, the server says the same.
                Bag.AddItem("storage_crate", 1);
                placing.Select("storage_crate");
                Input.Look(0, -150);
                Assert.True(Until(() => placing.Ghost != null, 1f));
                const string shelter = "A crate goes on your ship's deck, or inside your slipway's shield (berth a ship in it).";
                Assert.Equal(shelter, placing.Problem);
                Frames(0.1f);
                Assert.Contains(shelter, Screen);
                Input.MouseButton(0, 1f);
                Frames(1.2f);
                Assert.Empty(Placed.All);
                Bag.RequestPlace("storage_crate", Ground(3f));
                Said(shelter);

                // Too far, already taken, a crew's chest without a crew, a second fire in one place.
                Bag.AddItem("furnace", 2);
                Bag.RequestPlace("furnace", Ground(12f));
                Said("That's too far away to place.");
                Bag.RequestPlace("furnace", Ground(3f));
                Assert.Single(Placed.All);
                // A metre beside the furnace just placed, so the spot is taken; one of the two
                // furnaces stays in the bag.
                Bag.RequestPlace("furnace", Ground(3f, 1f));
                Said("Something's already there.");
                Assert.Equal(1, Bag.Count("furnace"));
                Bag.AddItem("crew_chest", 1);
                Bag.RequestPlace("crew_chest", Ground(3f, -4f));
                Said("A crew chest is for a crew: start or join one first (O).");
                Bag.AddItem("campfire", 2);
                Bag.RequestPlaceCampfire(Ground(2f, 4f));
                // A metre from the first fire, which counts as the same place: one fire placed,
                // one left in the bag.
                Bag.RequestPlaceCampfire(Ground(2f, 5f));
                Said("There's a campfire there already.");
                Assert.Equal((1, 1), (Campfire.All.Count, Bag.Count("campfire")));

                // A crate with something in it isn't picked up.
                var crate = PlacedWorld.Instance.Spawn("storage_crate", Ground(2f, -3f), 0f, CharacterService.KeyOf(player.GetComponent<NetworkObject>().Owner));
                crate.GetComponent<ItemContainer>().ServerAdd("hide", 1);
                crate.RequestPickUp();
                Said("Empty the crate before picking it up.");
                Assert.True(crate.IsSpawned);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }
    }
}
