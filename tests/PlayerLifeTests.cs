/*
 * Drives the player's systems end to end through a hosted scene. Each scene test calls Host to
 * start a run with its local player, then presses keys and clicks buttons by their labels,
 * advances frames, and checks four things: the screen text, component state, the scene log, and
 * the files written into the run's data folder. Each of those tests puts its body in try/finally,
 * so Scene.Reset runs even after a failed assertion and the next test in the shared "Scene"
 * collection starts fresh. Two tests check pure rule functions directly, with no scene. Helpers at
 * the top and bottom read data files, spawn animals and find network prefabs by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.Net;
using Prinodex.Player;
using Prinodex.Ship;
using Prinodex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Prinodex.Tests
{
    using static Scene;
    using Gui = UnityEngine.StandIn.Gui;
    using Input = UnityEngine.StandIn.Input;

    /// The player's life in the world: crew, chat, chart, the admin panel, the pistol, taming,
    /// vitals and death, logging out and back in, the look, and a second player; each through the player
    /// PrinodexScene spawns in a host run, with the keys and buttons a player uses, then the rules those jobs rest on.
    [Collection("Scene")]
    public class PlayerLifeTests
    {
        // ---- the host run, its player and its screen ----

        static void Press(Key key, float hold = 0.05f) { Input.Press(key, hold); Frames(); }

        /// <summary>
        /// Returns the whole text of a file in the run's data folder, so assertions check what was
        /// written to disk rather than what is held in memory; it throws if the file was never
        /// written.
        /// </summary>
        static string Read(string data, string file) => File.ReadAllText(Path.Combine(data, file));

        // ---- crew ----

        [Fact]
        public void CrewPanelStartsJoinsHandsOverAndLeaves()
        {
            // The finally block's Scene.Reset tears down the host run whether or not an assertion
            // failed, so a failing test leaves no crew file, server or open panel behind.
            try
            {
                var me = Host(out var data, floor: true);
                // The host character's tag; it must vanish from crews.json after leaving and be
                // back among the members after rejoining.
                string tag = me.GetComponent<PlayerSaving>().Tag;
                // O opens the crew panel, the key the chat refusal later names.
                Press(Key.O);
                Click("Start a crew");
                string code = Crews.MyCode;
                // A crew code is exactly five characters, drawn from capital letters and the
                // digits 2 to 9, so 0 and 1 never appear.
                Assert.Matches("^[A-Z2-9]{5}$", code);
                Assert.True(Shows($"Label \"{code}\"") && Shows("Captain Traveller"), Gui.ScreenText());
                Click("New code");
                // The first argument is read before the assignment runs, so this compares the old
                // code with the new one and leaves code holding the new one for the rejoin below.
                Assert.NotEqual(code, code = Crews.MyCode);

                // Two saved characters of other players join while away (the one client here is the host's own).
                var crews = Crews.Instance;
                // Null is the success result here; keys ("friend", 1) and ("friend", 2) are two
                // characters of one owner, joining without being connected.
                Assert.Null(crews.LabJoinAway(new CharacterService.SaveKey("friend", 1), "Birch", code));
                Assert.Null(crews.LabJoinAway(new CharacterService.SaveKey("friend", 2), "Cedar", code));
                // One frame lets the panel redraw its roster before the screen text is read.
                Frames();
                Assert.True(Shows("Birch   away") && Shows("Cedar   away"), Gui.ScreenText());
                Click("Remove");                                    // the last row's: Cedar
                // The removal is checked in the scene log, not on screen, since the row simply
                // disappears.
                Assert.True(Scene.Logged("removed Cedar"));
                Click("Make captain");                              // Birch
                Assert.True(Shows("Captain Birch   away"), Gui.ScreenText());
                Click("Leave the crew");
                Assert.True(Shows("You're not in a crew"));
                // After leaving, the host's tag appears nowhere in crews.json, so leaving is
                // written to disk at once.
                Assert.DoesNotContain(tag, Read(data, "crews.json"));

                // Back in with the code, typed as a friend would.
                Input.Type(code.ToLowerInvariant());
                Frames();
                Click("Join");
                Assert.True(Shows("You joined crew " + code), Gui.ScreenText());
                // Single requires exactly one crew in the file: leaving as the last connected
                // member did not create a second one.
                var saved = JsonUtility.FromJson<CrewBook.Saved>(Read(data, "crews.json")).Crews.Single();
                // Captaincy handed to Birch survives the host leaving and rejoining; the captain
                // is stored as the save key's tag.
                Assert.Equal((code, new CharacterService.SaveKey("friend", 1).Tag), (saved.Code, saved.Captain));
                // Names come in join order: Birch first, then the host's own name (the roster row
                // flagged Me), appended on rejoin.
                Assert.Equal(new[] { "Birch", Crews.MyRoster.Single(m => m.Me).Name }, saved.Names);
                Assert.Contains(tag, saved.Members);
                Press(Key.Escape);
                Assert.False(CrewPanel.IsOpen);
                // Scene.Errors must be empty, so no error was logged anywhere during the run.
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        // ---- chat ----

        [Fact]
        public void ChatSaysNearRefusesCrewWithoutOneAndTheMuted()
        {
            try
            {
                var me = Host(out var data, floor: true);
                // Enter opens chat and Tab switches to the crew channel. The text is typed, then
                // one frame lets it land in the field before Enter sends it.
                void Say(string text, bool tab = false)
                {
                    Press(Key.Enter);
                    if (tab) Press(Key.Tab);
                    Input.Type(text);
                    Frames();
                    Press(Key.Enter);
                }
                Say("hello near");
                Assert.True(Shows("[Near] Traveller"), Gui.ScreenText());
                // chat.log writes the channel in lower case and the message after a colon; the two
                // checks are separate because the name sits between them.
                Assert.Contains("[near] Traveller", Read(data, "chat.log"));
                Assert.Contains(": hello near", Read(data, "chat.log"));

                Say("crew words", tab: true);
                Assert.True(Shows("You're not in a crew: start or join one (O)"), Gui.ScreenText());
                // A refused message still closes the chat box and releases the input lock, so the
                // player can move again.
                Assert.False(PlayerChat.IsOpen || LocalPlayer.InputLocked);

                // The host mutes itself, passing its own panel as the target.
                me.GetComponent<AdminPanel>().RequestMute(me.GetComponent<AdminPanel>(), true);
                Say("anyone there");
                Assert.True(Shows("You're muted on this server: nobody hears you."), Gui.ScreenText());
                // Neither the refused crew message nor the muted one reaches chat.log; only sent
                // messages are logged.
                Assert.DoesNotContain("crew words", Read(data, "chat.log"));
                Assert.DoesNotContain("anyone there", Read(data, "chat.log"));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void ChatRulesCleanLimitAndHear()
        {
            // Clean trims the ends and turns each inner run of tabs, newlines or spaces into one
            // space.
            Assert.Equal("a b", PlayerChat.Clean("  a\tb\n "));
            Assert.Equal(PlayerChat.MaxLength, PlayerChat.Clean(new string('x', 500)).Length);
            // The caller owns the queue of send times, and each accepted call leaves its time in
            // it. Sends at times 0 up to RateCount - 1 all pass, and one more at 9 is refused.
            var sent = new Queue<float>();
            for (int i = 0; i < PlayerChat.RateCount; i++) Assert.True(PlayerChat.WithinRate(sent, i));
            Assert.False(PlayerChat.WithinRate(sent, 9f));
            Assert.True(PlayerChat.WithinRate(sent, PlayerChat.RateWindow + 0.5f));       // the first has gone
            // Near hearing reaches 99 units but not 101, even with the last argument true. Crew
            // hearing ignores distance (5000 passes) but fails with that argument false, even at
            // zero distance.
            Assert.True(PlayerChat.Hears(PlayerChat.Channel.Near, Vector3.zero, Vector3.right * 99f, false));
            Assert.False(PlayerChat.Hears(PlayerChat.Channel.Near, Vector3.zero, Vector3.right * 101f, true));
            Assert.True(PlayerChat.Hears(PlayerChat.Channel.Crew, Vector3.zero, Vector3.right * 5000f, true));
            Assert.False(PlayerChat.Hears(PlayerChat.Channel.Crew, Vector3.zero, Vector3.zero, false));
        }

        // ---- chart ----

        [Fact]
        public void ChartShowsWhatWasSeenAndSharesOnlyWithACrew()
        {
            try
            {
                Host(out _, floor: true);
                // The run starts with the spawn island already visited, within five seconds.
                Assert.True(Scene.RunUntil(() => PlayerChart.Known.Visited.Count == 1, 5f));
                Press(Key.M);
                // The doubled backslash puts a backslash and n, not a line break, in the search
                // text, to match how the label's break shows up in the screen dump.
                Assert.True(Shows("Label \"Hearthfall\"") && Shows("Islands seen: 1\\nSet foot on: 1"), Gui.ScreenText());
                Click("Share with my crew");
                Assert.True(Shows("You're not in a crew: start or join one (crew panel) to share your chart."), Gui.ScreenText());
                // Putting client 0 in a crew changes the refusal: the second share fails because
                // no crewmate is present, not because there is no crew.
                Crews.Instance.ServerCreate(0);
                Click("Share with my crew");
                Assert.True(Shows("None of your crew is here to share with."), Gui.ScreenText());
                Press(Key.M);
                Assert.False(ChartPanel.IsOpen);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        // ---- admin panel ----

        [Fact]
        public void AdminPanelGivesHealsTeachesSetsTheWorldAndWritesItsLogs()
        {
            try
            {
                var me = Host(out var data, floor: true);
                var vitals = me.GetComponent<PlayerVitals>();
                // Thirty damage first gives Heal and feed something to restore; an id of -1 is
                // used in these tests for harm that comes from no player.
                vitals.ApplyDamage(new DamageInfo { Amount = 30f, AttackerId = -1 });
                Press(Key.F8);
                Assert.True(AdminPanel.IsOpen);
                Click("pistol rounds");
                Click("1");
                // The quantity field starts as "1"; the backspace clears it before 12 is typed.
                Input.Type("\b12");
                Frames();
                Click("Give to Traveller");
                Assert.Equal(12, me.GetComponent<PlayerInventory>().Count("pistol_ammo"));
                Click("Character");
                Click("Heal and feed");
                // Both health and hunger are restored to exactly 100.
                Assert.Equal((100f, 100f), (vitals.Health, vitals.Hunger));
                Assert.True(Shows("Button \"Kick\" disabled") && Shows("Button \"Ban\" disabled"));   // not yourself
                Click("Mute chat");
                Assert.True(me.GetComponent<PlayerChat>().Muted);
                Click("Knowledge");
                Click("1 Bedroll");
                Click("Teach");
                // The "1 Bedroll" entry teaches the knowledge id survival.bedroll.
                Assert.True(me.GetComponent<PlayerKnowledge>().Owns("survival.bedroll"));
                Click("World");
                Click("Dusk");
                // Dusk sets the clock's fraction to a point that WorldClock.Name reports back as
                // Dusk.
                Assert.Equal("Dusk", WorldClock.Name(WorldClock.Fraction));
                Click("Rain");
                Assert.True(WorldClock.WeatherHeld);
                Click("Spawn this ship");
                // The spawned ship can take a moment to appear, so the test waits up to two
                // seconds.
                Assert.True(Scene.RunUntil(() => ShipController.All.Any(s => s != null), 2f));
                Click("Travel");
                Click("Maiden Reach");
                // Travel moves the player more than 500 units from the Spawn object.
                Assert.True(Vector3.Distance(me.position, GameObject.Find("Spawn").transform.position) > 500f);
                Assert.True(Shows("Sent Traveller"), Gui.ScreenText());

                var log = Read(data, "admin.log");
                // Each admin action adds its own line to admin.log, and every one listed must be
                // present.
                Assert.All(new[] { "gave", "healed and fed", "muted", "taught", "set the time of day to Dusk", "set the weather to Rain",
                    "spawned a Sloop", "to Maiden Reach" }, line => Assert.Contains(line, log));
                // The mute is also saved: mutes.json holds the muted owner's id.
                Assert.Contains(CharacterService.OwnerOf(me.GetComponent<AdminPanel>().Owner), Read(data, "mutes.json"));
                Press(Key.F8);
                Assert.False(AdminPanel.IsOpen);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void AdminRequestsOfANonAdminAreRefused()
        {
            try
            {
                var me = Host(out var data, floor: true);
                var mine = me.GetComponent<AdminPanel>();
                // A player the server has no admin record for: a body no connection of the host's owns.
                var prefab = Prefab("Player");
                var other = UnityEngine.Object.Instantiate(prefab, me.position + Vector3.right * 3f, Quaternion.identity);
                FishNet.InstanceFinder.ServerManager.Spawn(other);
                var stranger = other.GetComponent<AdminPanel>();
                Assert.False(stranger.IsAdmin);
                stranger.RequestGive(mine, "pistol", 1);
                stranger.RequestHeal(mine);
                stranger.RequestTimeOfDay(0.5f);
                stranger.RequestMute(mine, true);
                Assert.Equal(0, me.GetComponent<PlayerInventory>().Count("pistol"));
                Assert.False(mine.GetComponent<PlayerChat>().Muted);
                Assert.Equal(4, Scene.Log.Count(l => l.Contains("asked for an admin action but isn't an admin")));
                // A refused request writes no admin.log at all; only actions that succeed are
                // logged there.
                Assert.False(File.Exists(Path.Combine(data, "admin.log")));

                // The host's own client is an admin; an unknown item is refused and told, and nothing is logged.
                mine.RequestGive(mine, "no_such_thing", 1);
                Frames();
                // The refusal message shows in the admin panel, so F8 opens it to read the text
                // and the second F8 closes it.
                Press(Key.F8);
                Assert.True(Shows("There's no such item to give (no_such_thing)."), Gui.ScreenText());
                Press(Key.F8);
                Assert.False(File.Exists(Path.Combine(data, "admin.log")));

                // A bans.json mistyped by hand is left as it is rather than written over; a banned id is turned away at the door.
                File.WriteAllText(Path.Combine(data, "bans.json"), "{ \"Banned\": [ \"someone\", ");
                Admins.Ban(CharacterService.OwnerOf(mine.Owner));
                // Ban leaves the unreadable file exactly as it was, to the character.
                Assert.Equal("{ \"Banned\": [ \"someone\", ", Read(data, "bans.json"));
                File.Delete(Path.Combine(data, "bans.json"));
                // With no file present, Ban creates bans.json holding the owner id.
                Admins.Ban(CharacterService.OwnerOf(mine.Owner));
                Assert.Contains(CharacterService.OwnerOf(mine.Owner), Read(data, "bans.json"));
                var manager = FishNet.InstanceFinder.NetworkManager;
                // The client disconnects and reconnects to the same server port. The server
                // recognises the banned owner and turns it away, so no local player is spawned.
                manager.ClientManager.StopConnection();
                Frames();
                manager.ClientManager.StartConnection("127.0.0.1", manager.ServerManager.Port);
                Assert.True(Scene.RunUntil(() => Scene.Logged("is banned, and turned away"), 3f));
                Assert.True(LocalPlayer.Transform == null);
            }
            finally { Scene.Reset(); }
        }

        // ---- pistol ----

        [Fact]
        public void PistolIsDrawnAimedFiredAtADeerAndReloaded()
        {
            try
            {
                var me = Host(out _, floor: true);
                var inventory = me.GetComponent<PlayerInventory>();
                inventory.AddItem("pistol", 1);
                inventory.AddItem("pistol_ammo", 8);
                var weapon = me.GetComponent<PlayerWeapon>();
                Input.MouseButton(0, 0.05f);                        // the click that captures the mouse
                Frames();
                // Q both draws the pistol and brings it out.
                Press(Key.Q);
                Assert.True(weapon.Drawn && weapon.WeaponOut);
                Input.Look(0f, 80f);                                // up from the feet to 12 m ahead
                Input.MouseButton(1, 1f);                           // down the sights
                Frames(0.3f);
                Assert.True(me.GetComponent<PlayerMover>().AimingDownSights);
                // The deer is placed 12 m straight ahead, where the look above points the sights.
                var deer = Animal<Deer>("Deer", me.position + me.forward * 12f);
                Input.MouseButton(0, 0.05f);
                // A deer starts at 30 health here, so any drop means the shot hit; the message
                // gives the deer's position and the camera's direction for a miss.
                Assert.True(Scene.RunUntil(() => deer.Health < 30f, 1f), $"the shot missed: deer at {deer.transform.position}, looking along {Camera.main.transform.forward}");
                // One shot takes exactly PlayerWeapon.Damage, and the magazine loses one round.
                Assert.Equal(30f - PlayerWeapon.Damage, deer.Health);
                Assert.Equal(PlayerWeapon.MagazineSize - 1, weapon.Magazine);
                // The log line starts with who shot what and also names how many ticks back the
                // shot was judged.
                Assert.True(Scene.Logged("Player 0 shot a deer at ") && Scene.Logged(" ticks back"));

                Press(Key.R);
                Assert.True(weapon.Reloading);
                Assert.True(Scene.RunUntil(() => !weapon.Reloading, PlayerWeapon.ReloadSeconds + 1f));
                // The reload tops up only the spent round. Of the eight rounds in the pack, one
                // goes into the magazine and seven stay, so the magazine must have started full
                // without drawing from the pack.
                Assert.Equal((PlayerWeapon.MagazineSize, 7), (weapon.Magazine, inventory.Count("pistol_ammo")));
                Press(Key.Q);
                Assert.False(weapon.WeaponOut);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        /// <summary>An animal as the admin panel spawns one, at a spot.</summary>
        static T Animal<T>(string species, Vector3 at) where T : Creature
        {
            // ServerSpawnAnimal reports success; the spawn must not fail.
            Assert.True(UnityEngine.Object.FindFirstObjectByType<WorldContents>().ServerSpawnAnimal(species, at));
            // Picks the creature of type T nearest the spot, so an animal of that kind already
            // elsewhere is not returned; First throws if none exists.
            return Creature.All.OfType<T>().OrderBy(c => Vector3.Distance(c.transform.position, at)).First();
        }

        // ---- taming ----

        [Fact]
        public void AHoundOfferedItsBaitIsTamedFollowsAndIsSavedAsAPet()
        {
            try
            {
                var me = Host(out var data, floor: true);
                var inventory = me.GetComponent<PlayerInventory>();
                inventory.AddItem("cooked_meat", 1);
                var hound = Animal<Hound>("Hound", me.position + me.forward * 12f);
                // Input.Press without Frames only starts the hold. T stays down for 20 s, covering
                // both waits below while they advance time.
                Input.Press(Key.T, 20f);                            // hold out the meat
                Input.Press(Key.W, 1f);                             // and walk up to it
                Assert.True(Scene.RunUntil(() => hound.Trust > 0f, 4f), "no trust while offered");
                Assert.True(Scene.RunUntil(() => hound.Tamed, 16f), $"not tamed: trust {hound.Trust}");
                // Taming uses up the bait: the one cooked meat is gone.
                Assert.Equal(0, inventory.Count("cooked_meat"));
                Assert.True(Scene.Logged("Player 0 tamed a ruin hound."));

                // The player strafes right for a second and a half, and the tamed hound must close
                // to within 3.5 units on its own.
                Input.Press(Key.D, 1.5f);
                Frames(1.5f);
                Assert.True(Scene.RunUntil(() => Vector3.Distance(hound.transform.position, me.position) < 3.5f, 5f), "it didn't follow");
                // LabSaveNow writes characters.json at once, and the pet's species is in it.
                me.GetComponent<PlayerSaving>().LabSaveNow();
                Assert.Contains("\"Species\": \"ruin hound\"", Read(data, "characters.json"));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        // ---- vitals ----

        [Fact]
        public void HungerDrainsBitesKillDeathDropsThePackAndTheTempleTakesThemBack()
        {
            try
            {
                var me = Host(out _, floor: true);
                ZoneRules.Planned = _ => 2;                         // past the safe zone, where a pack drops
                var vitals = me.GetComponent<PlayerVitals>();
                var inventory = me.GetComponent<PlayerInventory>();
                // The temple's position, which both respawn paths below must return the player to.
                var temple = HomeTemple.RespawnNear(me.position, 0);
                inventory.AddItem("antler", 3);
                float hunger = vitals.Hunger;
                Frames(12f);
                // Hunger drains linearly. After 12 s it must equal the starting value minus
                // HungerDrain × 12, to one decimal place.
                Assert.Equal(hunger - VitalsRules.HungerDrain * 12f, vitals.Hunger, 1);

                // Three thornjaws are placed 10 units away and 120 degrees apart, around the
                // player.
                for (int i = 0; i < 3; i++) Animal<Thornjaw>("Thornjaw", me.position + Quaternion.Euler(0f, 120f * i, 0f) * Vector3.forward * 10f);
                Assert.True(Scene.RunUntil(() => vitals.Health < 100f, 15f), "no bite");
                Assert.True(Scene.Logged("A thornjaw bit player 0."));
                Assert.True(Scene.RunUntil(() => vitals.IsDead, 60f), $"still alive at {vitals.Health}");
                // Exactly one non-null pack exists. All three antlers moved into it, and the
                // inventory holds none.
                var pack = Assert.Single(LootChest.Packs, p => p != null);
                Assert.Equal(3, pack.GetComponent<ItemContainer>().Stacks.Single(s => s.Item == "antler").Amount);
                Assert.Equal(0, inventory.Count("antler"));

                // After RespawnDelay plus a second of slack, the player is alive with
                // RespawnHealth, to the nearest whole number.
                Assert.True(Scene.RunUntil(() => !vitals.IsDead, VitalsRules.RespawnDelay + 1f));
                Assert.Equal(VitalsRules.RespawnHealth, vitals.Health, 0);
                Assert.True(Scene.Logged("Player 0 respawned at the home temple"));
                Assert.True(Vector3.Distance(me.position, temple) < 2f);

                // Esc, Respawn at home: back at the temple from wherever they are.
                me.GetComponent<PlayerMover>().ServerTeleport(temple + new Vector3(25f, 0f, 0f));
                Frames();
                Press(Key.Escape);
                Click("Respawn at home");
                Assert.True(Scene.RunUntil(() => Vector3.Distance(me.position, temple) < 2f, 1f));
                Assert.True(Scene.Logged("respawned from the menu at the home temple"));
                // Respawning from the menu also closes the menu.
                Assert.False(EscapeMenu.IsOpen);
                Press(Key.Escape);
                Assert.True(Shows("Label \"Respawn at home  (1"), Gui.ScreenText());    // not again for ten seconds
                Press(Key.Escape);
                Assert.False(EscapeMenu.IsOpen);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void VitalsRefuseWhatTheRulesRefuseAndReviveAtTheReviver()
        {
            try
            {
                var me = Host(out _, floor: true);
                // Zone rules split on x: zone 1 (safe) at the spawn and zone 2 more than 5 units
                // east of it.
                float east = me.position.x + 5f;
                ZoneRules.Planned = p => p.x > east ? 2 : 1;        // safe skies at the spawn, a zone 2 east of it
                var vitals = me.GetComponent<PlayerVitals>();
                var mover = me.GetComponent<PlayerMover>();
                // Damage comes from the given id and carries the player's own position as where it
                // came from.
                DamageInfo From(int attacker, float amount = 10f) => new DamageInfo { Amount = amount, AttackerId = attacker, AttackerPosition = me.position };
                Assert.False(vitals.ApplyDamage(From(-1, 0f)));                       // nothing to take
                Assert.False(vitals.ApplyDamage(From(7)));                            // a player, in safe skies
                // Twenty units east puts the player in zone 2, where another player's damage is
                // allowed.
                mover.ServerTeleport(me.position + new Vector3(20f, 0f, 0f));
                Frames();
                // The protection end is pushed far into the future by writing the value directly,
                // so the next hit is refused only for protection.
                vitals._protectedUntil.Value = 1e6f;
                Assert.False(vitals.ApplyDamage(From(7)));                            // protected
                vitals.LabEndProtection();
                // If this fails, the message shows position, zone, protection left and crew, each
                // a reason damage can be refused.
                Assert.True(vitals.ApplyDamage(From(7)), $"at {me.position} zone {ZoneRules.ZoneAt(me.position)} protected {vitals.ProtectionLeft} crew {Crews.SameCrew(7, 0)}");
                // One 10-point hit from player 7: health goes from 100 to 90, and 7 is recorded as
                // who hurt them last.
                Assert.Equal((90f, 7), (vitals.Health, vitals.LastHurtBy));
                // Just before RegenDelay, health is unchanged; two seconds after it, health has
                // begun to rise.
                Frames(VitalsRules.RegenDelay - 1f);
                Assert.Equal(90f, vitals.Health);                                     // no healing before the delay
                Frames(3f);
                Assert.True(vitals.Health > 90f);

                // A reviver set on a ship's deck is where they come back.
                var panel = me.GetComponent<AdminPanel>();
                panel.RequestSpawnShip(0);
                var ship = ShipController.All.Single(s => s != null);
                // A ray from 6 units above the ship, cast 12 down, must hit a collider belonging
                // to this ship, which gives a deck point.
                Assert.True(Physics.Raycast(ship.transform.position + Vector3.up * 6f, Vector3.down, out var deck, 12f)
                    && deck.collider.GetComponentInParent<ShipController>() == ship, "no deck");
                me.GetComponent<PlayerInventory>().AddItem("personal_reviver", 1);
                ShipReviver reviver = null;
                // Tries spots along the ship's length in turn, standing the player there first,
                // until a reviver is found for the character's tag.
                foreach (float along in new[] { -3f, 3f, -1.5f, 1.5f })             // a clear spot on the deck
                {
                    var spot = deck.point + ship.transform.forward * along;
                    mover.ServerTeleport(spot + Vector3.up * 1.1f);
                    Frames();
                    me.GetComponent<PlayerInventory>().RequestPlace("personal_reviver", spot);
                    if ((reviver = ShipReviver.For(me.GetComponent<PlayerSaving>().Tag)) != null) break;
                }
                // On failure, the message lists the log lines containing "says", which hold the
                // placement replies.
                Assert.True(reviver != null, string.Join("\n", Scene.Log.Where(l => l.Contains("says"))));
                Assert.True(Scene.Logged("Your personal reviver is set: you'll come back here."));
                mover.ServerTeleport(GameObject.Find("Spawn").transform.position);
                Frames();
                // 500 damage exceeds any health here, so the player dies and is marked to come
                // back at the reviver.
                Assert.True(vitals.ApplyDamage(From(-1, 500f)));
                Assert.True(vitals.IsDead && vitals.ToReviver);
                Assert.False(vitals.ApplyDamage(From(-1)));                           // the dead take no more
                Assert.True(Scene.RunUntil(() => !vitals.IsDead, VitalsRules.RespawnDelay + 1f));
                Assert.True(Scene.Logged("Player 0 respawned at their reviver"));
                // They come back within 2 units of the reviver's RevivePoint, not at the temple or
                // the spawn.
                Assert.True(Vector3.Distance(me.position, reviver.RevivePoint) < 2f, $"at {me.position}, reviver {reviver.RevivePoint}");
            }
            finally { Scene.Reset(); }
        }

        // ---- logging out ----

        [Fact]
        public void LogOutCountsDownSavesTheCharacterAndPlayingAgainRestoresIt()
        {
            try
            {
                var me = Host(out var data, floor: true);
                var inventory = me.GetComponent<PlayerInventory>();
                inventory.AddItem("antler", 3);
                // Skill level, knowledge, a meal buff and a tamed fox are all set, so the save and
                // restore cover each kind of state.
                me.GetComponent<PlayerSkills>().ServerSetLevel("tailoring", 5);
                me.GetComponent<PlayerKnowledge>().ServerSet("survival.bedroll", true);
                Assert.True(me.GetComponent<PlayerVitals>().Eat(Meals.PineNutCakes));
                var fox = Animal<Fox>("Fox", me.position + me.right * 2f);
                fox.ServerTameTo(0, 15f, fox.transform.position);
                Frames(1.5f);                                       // the pets are counted once a second
                // The standing position is recorded now, after the frames above, because the save
                // must match it exactly.
                var stood = me.position;

                Press(Key.Escape);
                Click("Log out");
                // Log out starts a five-second countdown that Esc can cancel.
                Assert.True(Shows("Logging out in 5 s") && Shows("Cancel  (Esc)"), Gui.ScreenText());
                Press(Key.Escape);                                   // changed their mind
                Assert.True(Scene.Logged("Player 0 cancelled their log-out."));
                Assert.False(Shows("Logging out"));
                // Six seconds after cancelling, longer than the countdown, the player is still in
                // the world.
                Frames(6f);
                Assert.True(LocalPlayer.Transform != null);
                Press(Key.Escape);
                Click("Log out");
                Frames(2f);
                // Two seconds into the second countdown, it reads 3 s.
                Assert.True(Shows("Logging out in 3 s"), Gui.ScreenText());
                Assert.True(Scene.RunUntil(() => Scene.Logged("Logged out (0 ship(s) stowed), back to the title."), 4f));
                Frames();
                // Logging out shows the title, removes the local player and stops the server.
                Assert.True(FrontEnd.Showing && LocalPlayer.Transform == null && !FishNet.InstanceFinder.IsServerStarted);

                // A fresh CharacterStore reads characters.json from disk and finds the one
                // character of the local owner.
                var state = new CharacterStore(Path.Combine(data, "characters.json")).For(CharacterStore.OwnerOf(PlayerKey.Local())).Single().State;
                Assert.Equal(stood, state.Position);
                Assert.Equal(3, state.Stacks.Single(s => s.Item == "antler").Amount);
                Assert.Contains("survival.bedroll", state.Known);
                // Eating pine nut cakes left exactly one buff, WellFed, and it was saved.
                Assert.Equal("WellFed", state.Buffs.Single().Buff);
                Assert.Equal("fox", state.Pets.Single().Species);

                // Playing it again (as the title's Host on this PC does) puts it all back.
                FrontEnd.Showing = false;
                // Hosting again on port 7770 from the same data folder brings the saved character
                // back.
                UnityEngine.Object.FindFirstObjectByType<NetBootstrap>().Launch(LaunchMode.Host, "127.0.0.1", 7770);
                Assert.True(Scene.RunUntil(() => LocalPlayer.Transform != null, 5f));
                var back = LocalPlayer.Transform;
                back.GetComponent<PlayerSaving>().LabSaveNow();     // saved before the pets are back: they stay in the save
                Assert.Contains("\"Species\": \"fox\"", Read(data, "characters.json"));
                // The saved fox comes back tamed, owned by the new body's OwnerId.
                Assert.True(Scene.RunUntil(() => Creature.All.OfType<Fox>().Any(f => f.Tamed && f.OwnerId == back.GetComponent<PlayerSaving>().OwnerId), 3f));
                Assert.Equal(stood, back.position);
                Assert.Equal(3, back.GetComponent<PlayerInventory>().Count("antler"));
                Assert.Equal(5, back.GetComponent<PlayerSkills>().SkillLevel("tailoring"));
                Assert.True(back.GetComponent<PlayerKnowledge>().Owns("survival.bedroll"));
                // A factor below 1 shows the restored WellFed buff is in effect.
                Assert.True(back.GetComponent<PlayerVitals>().Factor(Meals.Buff.WellFed) < 1f);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        // ---- the look ----

        [Fact]
        public void TheChosenLookDressesThePlayersBody()
        {
            try
            {
                var chosen = new CharacterLook { Version = 1, Female = true, Skin = 9, HairStyle = 5, HairColour = 3, Outfit = 2, Colourway = 1, Name = "" };
                // The look is put into player prefs before the first frame, so the player spawns
                // dressed from it.
                var me = Host(out var data, floor: true, beforeTheFirstFrame: () => PlayerPrefs.SetString("Prinodex.Look", chosen.Encode()));
                var look = me.GetComponentInChildren<PlayerLook>();
                // The body carries the clamped form of the chosen look, whatever clamping changes.
                Assert.Equal(chosen.Clamped().ToString(), look.Look.ToString());
                Assert.Equal(look.Look, me.GetComponent<PlayerAppearance>().Look);
                // The saved character holds the look in its encoded form.
                Assert.Contains("\"Look\": \"" + chosen.Encode(), Read(data, "characters.json"));
                var figure = look.transform;
                Assert.False(figure.Find("Male").gameObject.activeSelf);
                var female = figure.Find("Female");
                Assert.True(female.gameObject.activeSelf);
                // Exactly one outfit child and one hair child are active under the female figure:
                // Sport and Buns.
                Assert.Equal(new[] { "Sport" }, CharacterLook.OutfitNames.Where(o => female.Find(o).gameObject.activeSelf));
                Assert.Equal(new[] { "Buns" }, CharacterLook.HairStyleNames.Where(h => female.Find(h).gameObject.activeSelf));
                Assert.False(figure.Find("Beard").gameObject.activeSelf);
                // The log names the dressed player and each part of the look in numbers.
                Assert.True(Scene.Logged("Dressed player 0 (you): female skin 9 hair 5/3 outfit 2/1."));
            }
            finally { Scene.Reset(); }
        }

        // ---- two players ----

        /// A second player joins the host from another process: each sees the other, outside the safe skies the host's
        /// pistol hurts them, and a ban sends them away for good (bans.json; coming back, they are turned away).
        [Fact]
        public void ASecondPlayerFromAnotherProcessIsSeenShotAndBanned()
        {
            Process other = null;
            try
            {
                // This host captures the mouse and is made without the floor option.
                var me = Host(out var data, captureMouse: true);
                other = new Process(null, "-batchmode", "-client");                 // to the host's port, 7770
                // The other player's body is whichever PlayerMover is not on the host's transform.
                PlayerMover Theirs() => UnityEngine.Object.FindObjectsByType<PlayerMover>(FindObjectsSortMode.None).FirstOrDefault(m => m.transform != me);
                // Waits up to 40 s for both the body on the host and the other process's spawn
                // line; on failure, the message shows the process's output.
                Assert.True(WaitUntil(() => Theirs() != null && other.Said("Player 0 spawned (remote)"), 40f), other.ToString());
                var them = Theirs().GetComponent<AdminPanel>();
                var vitals = them.GetComponent<PlayerVitals>();

                ZoneRules.Planned = _ => 2;
                vitals.LabEndProtection();
                me.GetComponent<PlayerInventory>().AddItem("pistol", 1);
                me.GetComponent<PlayerInventory>().AddItem("pistol_ammo", 8);
                // Opens the admin panel, picks the other player by character name, goes to
                // Character, presses the button and closes the panel.
                void Admin(string button)
                {
                    Press(Key.F8);
                    Click(them.CharacterName);
                    Click("Character");
                    Click(button);
                    Press(Key.F8);
                }
                Admin("Bring them here");                                            // to the host's right
                Assert.True(WaitUntil(() => Vector3.Distance(them.transform.position, me.position) < 2f, 5f));
                Input.Look(750f, 0f);                                                // a quarter turn right
                Press(Key.Q);
                Input.MouseButton(1, 1f);
                Frames(0.4f);
                Input.MouseButton(0, 0.05f);
                // The shot hit if their health fell below 100 within two seconds.
                Assert.True(RunUntil(() => vitals.Health < 100f, 2f), $"missed: they're at {them.transform.position}");
                Assert.True(Logged($"Player 0 shot player {them.OwnerId} at "));

                // The owner id is taken before the ban so it can be checked in bans.json
                // afterwards.
                string id = CharacterService.OwnerOf(them.Owner);
                Admin("Ban");
                // The ban ends the other process's connection, which it reports in its output.
                Assert.True(WaitUntil(() => other.Said("Client connection Stopped"), 10f), other.ToString());
                Assert.Contains(id, Read(data, "bans.json"));
                other.Dispose();
                // A new process on the same data comes back as the same player and is refused at
                // the door.
                other = new Process(other.Data, "-batchmode", "-client");
                Assert.True(WaitUntil(() => Logged("is banned, and turned away") && other.Said("Client connection Stopped"), 30f), other.ToString());
                Assert.Empty(Errors);
            }
            finally
            {
                // The zone rule, the child process and the scene are all undone even if the test
                // fails partway.
                ZoneRules.Planned = null;
                other?.Dispose();
                Reset();
            }
        }

        static FishNet.Object.NetworkObject Prefab(string name)
        {
            // Searches the network manager's spawnable prefabs by name and throws if none matches.
            var prefabs = FishNet.InstanceFinder.NetworkManager.SpawnablePrefabs;
            for (int i = 0; i < prefabs.GetObjectCount(); i++)
                if (prefabs.GetObject(true, i).name == name) return prefabs.GetObject(true, i);
            throw new InvalidOperationException("no prefab " + name);
        }
    }
}
