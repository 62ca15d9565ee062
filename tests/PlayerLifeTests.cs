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
    using Gui = UnityEngine.StandIn.Gui;
    using Input = UnityEngine.StandIn.Input;
    using Player = UnityEngine.StandIn.Player;

    /// The player's life in the world (B10–B18): crew, chat, chart, the admin panel, the pistol, taming,
    /// vitals and death, logging out and back in, and the look; each through the player PrinodexScene spawns
    /// in a host run, with the keys and buttons a player uses, then the rules those jobs rest on.
    [Collection("Scene")]
    public class PlayerLifeTests
    {
        // ---- the host run, its player and its screen ----

        /// <summary>A host run with its character in the world, on a floor at the spawn: the island's own ground is
        /// built on worker threads in real time, which a stepped test would wait seconds for.</summary>
        static Transform Host(out string data)
        {
            data = Scene.Folder();
            Scene.Start("-batchmode", "-host", "-datadir", data);
            var floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.size = new Vector3(80f, 1f, 80f);
            floor.transform.position = GameObject.Find("Spawn").transform.position - new Vector3(0f, 1.7f, 0f);
            Assert.True(Scene.RunUntil(() => LocalPlayer.Transform != null
                && LocalPlayer.Transform.GetComponent<PlayerMover>().SimGrounded && !FrontEnd.Showing, 20f), "no player standing at the spawn");
            return LocalPlayer.Transform;
        }

        static void Frames(float seconds = 0.15f) => Scene.RunUntil(() => false, seconds);

        static void Press(Key key, float hold = 0.05f) { Input.Press(key, hold); Frames(); }

        static void Click(string text) { Assert.True(Input.Click(text), $"no \"{text}\" on screen:\n{Gui.ScreenText()}"); Frames(); }

        static bool Shows(string text) => Gui.ScreenText().Contains(text);

        static string Read(string data, string file) => File.ReadAllText(Path.Combine(data, file));

        // ---- B10 crew ----

        [Fact]
        public void CrewPanelStartsJoinsHandsOverAndLeaves()
        {
            try
            {
                var me = Host(out var data);
                string tag = me.GetComponent<PlayerSaving>().Tag;
                Press(Key.O);
                Click("Start a crew");
                string code = Crews.MyCode;
                Assert.Matches("^[A-Z2-9]{5}$", code);
                Assert.True(Shows($"Label \"{code}\"") && Shows("Captain Traveller"), Gui.ScreenText());
                Click("New code");
                Assert.NotEqual(code, code = Crews.MyCode);

                // Two saved characters of other players join while away (the one client here is the host's own).
                var crews = Crews.Instance;
                Assert.Null(crews.LabJoinAway(new CharacterService.SaveKey("friend", 1), "Birch", code));
                Assert.Null(crews.LabJoinAway(new CharacterService.SaveKey("friend", 2), "Cedar", code));
                Frames();
                Assert.True(Shows("Birch   away") && Shows("Cedar   away"), Gui.ScreenText());
                Click("Remove");                                    // the last row's: Cedar
                Assert.True(Scene.Logged("removed Cedar"));
                Click("Make captain");                              // Birch
                Assert.True(Shows("Captain Birch   away"), Gui.ScreenText());
                Click("Leave the crew");
                Assert.True(Shows("You're not in a crew"));
                Assert.DoesNotContain(tag, Read(data, "crews.json"));

                // Back in with the code, typed as a friend would.
                Input.Type(code.ToLowerInvariant());
                Frames();
                Click("Join");
                Assert.True(Shows("You joined crew " + code), Gui.ScreenText());
                var saved = JsonUtility.FromJson<CrewBook.Saved>(Read(data, "crews.json")).Crews.Single();
                Assert.Equal((code, new CharacterService.SaveKey("friend", 1).Tag), (saved.Code, saved.Captain));
                Assert.Equal(new[] { "Birch", Crews.MyRoster.Single(m => m.Me).Name }, saved.Names);
                Assert.Contains(tag, saved.Members);
                Press(Key.Escape);
                Assert.False(CrewPanel.IsOpen);
            }
            finally { Scene.Reset(); }
        }

        // ---- B11 chat ----

        [Fact]
        public void ChatSaysNearRefusesCrewWithoutOneAndTheMuted()
        {
            try
            {
                var me = Host(out var data);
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
                Assert.Contains("[near] Traveller", Read(data, "chat.log"));
                Assert.Contains(": hello near", Read(data, "chat.log"));

                Say("crew words", tab: true);
                Assert.True(Shows("You're not in a crew: start or join one (O)"), Gui.ScreenText());
                Assert.False(PlayerChat.IsOpen || LocalPlayer.InputLocked);

                me.GetComponent<AdminPanel>().RequestMute(me.GetComponent<AdminPanel>(), true);
                Say("anyone there");
                Assert.True(Shows("You're muted on this server: nobody hears you."), Gui.ScreenText());
                Assert.DoesNotContain("crew words", Read(data, "chat.log"));
                Assert.DoesNotContain("anyone there", Read(data, "chat.log"));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void ChatRulesCleanLimitAndHear()
        {
            Assert.Equal("a b", PlayerChat.Clean("  a\tb\n "));
            Assert.Equal(PlayerChat.MaxLength, PlayerChat.Clean(new string('x', 500)).Length);
            var sent = new Queue<float>();
            for (int i = 0; i < PlayerChat.RateCount; i++) Assert.True(PlayerChat.WithinRate(sent, i));
            Assert.False(PlayerChat.WithinRate(sent, 9f));
            Assert.True(PlayerChat.WithinRate(sent, PlayerChat.RateWindow + 0.5f));       // the first has gone
            Assert.True(PlayerChat.Hears(PlayerChat.Channel.Near, Vector3.zero, Vector3.right * 99f, false));
            Assert.False(PlayerChat.Hears(PlayerChat.Channel.Near, Vector3.zero, Vector3.right * 101f, true));
            Assert.True(PlayerChat.Hears(PlayerChat.Channel.Crew, Vector3.zero, Vector3.right * 5000f, true));
            Assert.False(PlayerChat.Hears(PlayerChat.Channel.Crew, Vector3.zero, Vector3.zero, false));
        }

        // ---- B12 chart ----

        [Fact]
        public void ChartShowsWhatWasSeenAndSharesOnlyWithACrew()
        {
            try
            {
                Host(out _);
                Assert.True(Scene.RunUntil(() => PlayerChart.Known.Visited.Count == 1, 5f));
                Press(Key.M);
                Assert.True(Shows("Label \"Hearthfall\"") && Shows("Islands seen: 1\\nSet foot on: 1"), Gui.ScreenText());
                Click("Share with my crew");
                Assert.True(Shows("You're not in a crew: start or join one (crew panel) to share your chart."), Gui.ScreenText());
                Crews.Instance.ServerCreate(0);
                Click("Share with my crew");
                Assert.True(Shows("None of your crew is here to share with."), Gui.ScreenText());
                Press(Key.M);
                Assert.False(ChartPanel.IsOpen);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        // ---- B13 admin panel ----

        [Fact]
        public void AdminPanelGivesHealsTeachesSetsTheWorldAndWritesItsLogs()
        {
            try
            {
                var me = Host(out var data);
                var vitals = me.GetComponent<PlayerVitals>();
                vitals.ApplyDamage(new DamageInfo { Amount = 30f, AttackerId = -1 });
                Press(Key.F8);
                Assert.True(AdminPanel.IsOpen);
                Click("pistol rounds");
                Click("1");
                Input.Type("\b12");
                Frames();
                Click("Give to Traveller");
                Assert.Equal(12, me.GetComponent<PlayerInventory>().Count("pistol_ammo"));
                Click("Character");
                Click("Heal and feed");
                Assert.Equal((100f, 100f), (vitals.Health, vitals.Hunger));
                Assert.True(Shows("Button \"Kick\" disabled") && Shows("Button \"Ban\" disabled"));   // not yourself
                Click("Mute chat");
                Assert.True(me.GetComponent<PlayerChat>().Muted);
                Click("Knowledge");
                Click("1 Bedroll");
                Click("Teach");
                Assert.True(me.GetComponent<PlayerKnowledge>().Owns("survival.bedroll"));
                Click("World");
                Click("Dusk");
                Assert.Equal("Dusk", WorldClock.Name(WorldClock.Fraction));
                Click("Rain");
                Assert.True(WorldClock.WeatherHeld);
                Click("Spawn this ship");
                Assert.True(Scene.RunUntil(() => ShipController.All.Any(s => s != null), 2f));
                Click("Travel");
                Click("Maiden Reach");
                Assert.True(Vector3.Distance(me.position, GameObject.Find("Spawn").transform.position) > 500f);
                Assert.True(Shows("Sent Traveller"), Gui.ScreenText());

                var log = Read(data, "admin.log");
                Assert.All(new[] { "gave", "healed and fed", "muted", "taught", "set the time of day to Dusk", "set the weather to Rain",
                    "spawned a Sloop", "to Maiden Reach" }, line => Assert.Contains(line, log));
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
                var me = Host(out var data);
                var mine = me.GetComponent<AdminPanel>();
                // A player the server has no admin record for: a body no connection of the host's owns.
                var prefab = InstanceFinderPrefab("Player");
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
                Assert.False(File.Exists(Path.Combine(data, "admin.log")));

                // The host is an admin, but kicks and bans only others; an unknown item is told.
                mine.RequestGive(mine, "no_such_thing", 1);
                Frames();
                Press(Key.F8);
                Assert.True(Shows("There's no such item to give (no_such_thing)."), Gui.ScreenText());
                Press(Key.F8);
                Assert.False(File.Exists(Path.Combine(data, "admin.log")));
                Assert.True(me.GetComponent<PlayerMover>().IsSpawned);

                // A banned id is turned away at the door.
                Admins.Ban(CharacterService.OwnerOf(mine.Owner));
                Assert.Contains(CharacterService.OwnerOf(mine.Owner), Read(data, "bans.json"));
                var manager = FishNet.InstanceFinder.NetworkManager;
                manager.ClientManager.StopConnection();
                Frames();
                manager.ClientManager.StartConnection("127.0.0.1", manager.ServerManager.Port);
                Assert.True(Scene.RunUntil(() => Scene.Logged("is banned, and turned away"), 3f));
                Assert.True(LocalPlayer.Transform == null);
            }
            finally { Scene.Reset(); }
        }

        static FishNet.Object.NetworkObject InstanceFinderPrefab(string name)
        {
            var prefabs = FishNet.InstanceFinder.NetworkManager.SpawnablePrefabs;
            for (int i = 0; i < prefabs.GetObjectCount(); i++)
                if (prefabs.GetObject(true, i).name == name) return prefabs.GetObject(true, i);
            throw new InvalidOperationException("no prefab " + name);
        }
    }
}
