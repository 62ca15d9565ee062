/*
 * Runs the world and creature features in a live scene, mostly as a host with a fresh data folder.
 * It checks them through what the scene holds, the log and the text on screen. WorldJobTests
 * covers whole features such as travel, island stocking, weather walls, admin buttons and
 * respawns. CreatureRuleTests checks single creature behaviours near a player standing on a laid
 * floor. WorldRuleTests checks zones, terrain cells, the clock and the weather, some of it without
 * a scene. WorldScene holds the shared steps: pacing frames for terrain built on worker threads,
 * finding ground, using the admin panel, spawning or hurting animals and reading registered
 * prefabs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using FishNet;
using FishNet.Object;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.Player;
using Prinodex.Ship;
using Prinodex.Weather;
using Prinodex.World;
using Prinodex.World.Isle;
using Prinodex.World.Plan;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace Prinodex.Tests
{
    using Player = UnityEngine.StandIn.Player;
    using Gui = UnityEngine.StandIn.Gui;
    using Input = UnityEngine.StandIn.Input;

    /// The world and creature jobs, each through PrinodexScene in host mode.
    [Collection("Scene")]
    public class WorldJobTests
    {
        [Fact]
        public void AdminTravelWakesTheIslandUnderThePlayerAndSleepsTheOld()
        {
            try
            {
                // A fresh data folder for each test keeps saved characters and chests from one
                // test out of the next.
                Scene.Start("-batchmode", "-host", "-datadir", Scene.Folder());
                var waker = Object.FindFirstObjectByType<WorldWaker>();
                var home = waker.Entries.First(e => e.Plan.Name == "Hearthfall");
                var spruce = waker.Entries.First(e => e.Plan.Name == "Spruce Holm");
                // At start only the home island is awake; Spruce Holm has no Isle yet.
                Assert.True(home.Isle != null && spruce.Isle == null);
                // Slow is used instead of RunUntil wherever the wait depends on terrain built on
                // worker threads.
                Assert.True(WorldScene.Slow(() => LocalPlayer.Transform != null && !LocalPlayer.InputLocked, 10f), "no player");

                // Travel goes through the admin panel's buttons, as a player would.
                WorldScene.Travel("Spruce Holm");
                var player = LocalPlayer.Transform;
                Assert.True(WorldScene.Slow(() => WorldScene.StandsOn(player, spruce.Isle), 40f), $"not standing on Spruce Holm: {player.position}");
                // Once the player stands on Spruce Holm, Hearthfall is put to sleep, leaving
                // exactly one island awake.
                Assert.True(Scene.RunUntil(() => home.Isle == null, 5f), "Hearthfall still awake");
                Assert.Equal(1, waker.AwakeCount);
                Assert.True(Scene.Logged("Loot: 3 chests on Island 9 "));

                // A creature put down near the player stands on the island's ground too.
                var at = player.position + new Vector3(5f, 0f, 0f);
                // The deer is put down only after the terrain collider beside the player exists,
                // so it has ground to land on; its height is compared to one decimal place.
                Assert.True(WorldScene.Slow(() => WorldScene.GroundUnder(at, spruce.Isle) != null, 20f), "no ground beside the player");
                var deer = WorldScene.Animal<Deer>("Deer", at);
                Assert.Equal(WorldScene.GroundUnder(at, spruce.Isle).Value.y, deer.transform.position.y, 1);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void AWokenIslandIsStockedWithChestsStationsAndWildlife()
        {
            try
            {
                // The folder is kept so chests.json can be read after the server stops.
                var data = Scene.Folder();
                Scene.Start("-batchmode", "-host", "-datadir", data);
                var home = Object.FindFirstObjectByType<WorldWaker>().Entries.First(e => e.Isle != null);
                // On(home) gives what was placed on that island: its planned contents, the
                // standing chests and the wildlife.
                var placed = Object.FindFirstObjectByType<WorldContents>().On(home);
                // The standing chests must reach the plan's count and at least one animal must be
                // alive.
                Assert.True(Scene.RunUntil(() => placed.Chests.Standing == home.Plan.Chests && placed.Wildlife.Alive > 0, 5f));

                // Chest spots are local to the island, so each is moved by the island's position
                // before it is compared with the chests in the scene.
                var spots = placed.Contents.Chests.Select(c => home.Position + c.Local).ToList();
                var chests = Object.FindObjectsByType<LootChest>(FindObjectsSortMode.None);
                Assert.Equal(home.Plan.Chests, chests.Length);
                Assert.All(chests, c => Assert.Contains(spots, s => Vector3.Distance(s, c.transform.position) < 0.01f));
                Assert.All(chests, c => Assert.NotEmpty(c.GetComponent<ItemContainer>().Stacks));

                // The island holds exactly one recycling station, at the first station spot.
                var station = Assert.Single(home.Isle.GetComponentsInChildren<RecyclingStation>());
                Assert.True(Vector3.Distance(home.Position + placed.Contents.Stations[0].Local, station.transform.position) < 0.01f);

                // Every group of the contents is kept; the flyers are up at once, the walkers wait for their ground.
                Assert.Equal(new[] { "gale-ray", "gale-ray" }, placed.Wildlife.Creatures.Select(c => c.Species));
                Assert.True(Scene.Logged("Spawned 0 Deer (the rest once their ground is there)."));

                // What stands in the chests is written to chests.json as the server stops.
                InstanceFinder.ServerManager.StopConnection(true);
                // One step after stopping lets the chest save run.
                Player.Step(0.05f);
                // Splitting on the Island key leaves one piece per saved island, and counting Spot
                // keys in Island 0's piece gives its chests: three spots split it into four
                // pieces, so Length - 1 is 3.
                var saved = File.ReadAllText(Path.Combine(data, "chests.json")).Split("\"Island\": ");
                var island = Assert.Single(saved, s => s.StartsWith("\"Island 0\""));
                Assert.Equal(home.Plan.Chests, island.Split("\"Spot\":").Length - 1);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void ASandWallsWindPushesAShipAndItsSandScoursIt()
        {
            try
            {
                Scene.Start("-batchmode", "-host", "-datadir", Scene.Folder());
                // The ship can only be spawned once the server is running.
                Assert.True(Scene.RunUntil(() => InstanceFinder.NetworkManager.IsServerStarted, 2f));
                var wall = Object.FindFirstObjectByType<WorldWalls>().Walls.First(w => w.Line.Kind == WallKind.Sand);
                var at = wall.Weather.transform.position;
                // The ship goes at the wall's weather centre, raised to a height of 100, turned to
                // face through the wall.
                at.y = 100f;
                // Design 0 of the spawner's list; the out value isn't needed here.
                var ship = Object.FindFirstObjectByType<ShipSpawner>().SpawnDesign(0, at, Quaternion.LookRotation(wall.Through), out _);
                var health = ship.GetComponent<ShipHealth>();

                // Progress is measured along the wall's steady wind: within 5 s the ship must be
                // scoured at least 6 times and carried more than 10 m downwind.
                var wind = wall.Weather.Current.SteadyWind.normalized;
                Assert.True(Scene.RunUntil(() => health.Scours >= 6 && Vector3.Dot(ship.transform.position - at, wind) > 10f, 5f),
                    $"{health.Scours} scours, {Vector3.Dot(ship.transform.position - at, wind):F1} m downwind");
                // Sand only scours, so no strike may have been counted.
                Assert.Equal(0, health.Strikes);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void TheAdminsTimeAndWeatherButtonsMoveTheClockAndTheSky()
        {
            try
            {
                Scene.Start("-host", "-datadir", Scene.Folder());
                Assert.True(Scene.RunUntil(() => LocalPlayer.Transform != null && !LocalPlayer.InputLocked, 10f), "no player");
                // The clock runs on real time: 1.2 s of sleep must move it by between one and two
                // seconds' worth of a DaySeconds-long day.
                var before = WorldClock.Fraction;
                System.Threading.Thread.Sleep(1200);
                Assert.InRange(WorldClock.Fraction - before, 1f / WorldClock.DaySeconds, 2f / WorldClock.DaySeconds);

                // F8 opens the admin panel; its World tab holds the time and weather buttons.
                Input.Press(Key.F8, 0.1f);
                Assert.True(Scene.RunUntil(() => Gui.ScreenText().Contains("\"World\""), 2f), "no admin panel");
                Input.Click("World");
                Assert.True(Scene.RunUntil(() => Gui.ScreenText().Contains("Time of day:"), 2f));

                Input.Click("Midnight");
                Assert.True(Scene.RunUntil(() => Gui.ScreenText().Contains("Time of day: Night"), 2f));
                // The one light follows the moon by night, tinted, and the sun by day, white and from high up.
                var sun = RenderSettings.sun;
                // The night light's intensity and colour are copied while it is still night, so
                // the noon light can be compared with them.
                var night = (sun.intensity, sun.color);
                Assert.NotEqual(Color.white, night.color);
                Input.Click("Noon");
                Assert.True(Scene.RunUntil(() => Gui.ScreenText().Contains("Time of day: Day"), 2f));
                Assert.Equal(Color.white, sun.color);
                // At noon the light must be brighter than at night and point steeply down, with
                // forward.y below -0.5.
                Assert.True(sun.intensity > night.intensity && sun.transform.forward.y < -0.5f, $"{sun.intensity} lux from {sun.transform.forward}");

                Input.Click("Rain");
                // This allows up to 15 s for the rain to reach 1.
                Assert.True(Scene.RunUntil(() => WeatherSky.Now.Rain >= 1f, 15f, 0.1f), $"rain {WeatherSky.Now.Rain}");
                Assert.Contains("Weather here: Rain (set by an admin)", Gui.ScreenText());
                Input.Click("Natural");
                // Natural releases the admin's hold on the weather.
                Assert.True(Scene.RunUntil(() => !WorldClock.WeatherHeld, 2f));
                // Closing the panel gives the keys back before the test ends.
                WorldScene.Close();
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void CreaturesSpawnOnAWokenIslandAndComeBackAfterTheirTime()
        {
            try
            {
                Scene.Start("-batchmode", "-host", "-datadir", Scene.Folder());
                var home = Object.FindFirstObjectByType<WorldWaker>().Entries.First(e => e.Isle != null);
                var wildlife = Object.FindFirstObjectByType<WorldContents>().On(home).Wildlife;
                // The home island's wildlife is two gale-rays.
                Assert.True(Scene.RunUntil(() => wildlife.Alive == 2, 5f));
                Assert.True(Scene.Logged("Spawned 2 GaleRay."));

                // Shot down over open sky, it falls into the depths; another comes 90 s later.
                var ray = wildlife.Creatures.First();
                // 100 damage with no attacker shoots the ray down.
                ray.ApplyDamage(new DamageInfo { Amount = 100f, AttackerId = -1, Point = ray.transform.position });
                Assert.True(Scene.RunUntil(() => wildlife.Alive == 1, 20f, 0.1f), "the ray did not fall");
                // The time is taken once the ray counts as gone, and the second ray must come 90
                // to 90.5 s after that.
                float gone = Time.time;
                Assert.True(Scene.RunUntil(() => wildlife.Alive == 2, 100f, 0.1f), "no ray came back");
                Assert.InRange(Time.time - gone, 90f, 90.5f);
                Assert.True(Scene.Logged("A gale-ray fell into the depths.") && Scene.Logged("A GaleRay spawned at"));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void AKilledDeerLeavesACarcassToGatherFromWhichRots()
        {
            try
            {
                // HostOnFloor gives a standing player without waiting for the island's own
                // terrain.
                var player = WorldScene.HostOnFloor();
                var inventory = player.GetComponent<PlayerInventory>();
                // The deer is killed 2.5 m from the player, so its carcass is close by when G is
                // pressed.
                WorldScene.Kill(WorldScene.Animal<Deer>("Deer", player.position + new Vector3(2.5f, 0f, 0f)));
                Assert.True(Scene.RunUntil(() => Harvestable.All.Any(h => h.Label == "deer carcass"), 1f), "no carcass");

                Input.Press(Key.G, 0.1f);
                // The deer carcass gives 3 raw meat and 2 hide and is removed once gathered.
                Assert.True(Scene.RunUntil(() => inventory.Count("raw_meat") == 3 && inventory.Count("hide") == 2, 2f));
                Assert.True(Scene.Logged("Player 0 gathered 3 raw meat and 2 hide from a deer carcass."));
                Assert.True(Scene.RunUntil(() => !Harvestable.All.Any(h => h.Label == "deer carcass"), 1f), "the carcass stayed");

                // One left alone rots away two minutes after it fell.
                WorldScene.Kill(WorldScene.Animal<Deer>("Deer", player.position + new Vector3(20f, 0f, 0f)));
                // The second deer falls 20 m away and is left alone.
                Assert.True(Scene.RunUntil(() => Harvestable.All.Any(h => h.Label == "deer carcass"), 1f));
                float fell = Time.time;
                Assert.True(Scene.RunUntil(() => !Harvestable.All.Any(h => h.Label == "deer carcass"), 125f, 0.1f), "it never rotted");
                // It must rot between 119.5 and 120.5 s after it fell.
                Assert.InRange(Time.time - fell, 119.5f, 120.5f);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }
    }

    /// What the creature jobs rest on: each species' states, the spawner's timing, the carcasses' yields.
    [Collection("Scene")]
    public class CreatureRuleTests
    {
        [Fact]
        public void DeerAndStridersBoltFromAPlayerWithinTheirDistanceAndWarnTheirHerd()
        {
            try
            {
                var player = WorldScene.HostOnFloor();
                var p = player.position;
                var deer = WorldScene.Animal<Deer>("Deer", p + new Vector3(8f, 0f, 0f));
                var herd = WorldScene.Animal<Deer>("Deer", p + new Vector3(14f, 0f, 0f));
                var strider = WorldScene.Animal<AshStrider>("AshStrider", p + new Vector3(-8f, 0f, 0f));
                // RunUntil with a condition that never holds just runs the scene for the given
                // time.
                Scene.RunUntil(() => false, 0.5f);
                // A strider is startled from 12 m, a deer from 6.
                Assert.True(strider._startled.Value);
                // At 8 m the strider bolts while neither deer does; the second deer stands 14 m
                // off.
                Assert.False(deer._startled.Value || herd._startled.Value);

                // Moved to 5 m, inside its 6, the deer is startled, and its bolt must startle the
                // second deer too.
                deer.transform.position = p + new Vector3(5f, -1f, 0f);
                Assert.True(Scene.RunUntil(() => deer._startled.Value && herd._startled.Value, 0.5f), "the herd did not bolt");
                Assert.True(Scene.Logged("A deer was startled at") && Scene.Logged("A ash strider was startled at"));
                Scene.RunUntil(() => false, 2f);
                // After 2 s it must be more than 12 m from where the player stands.
                Assert.True(Vector3.Distance(deer.transform.position, p) > 12f, "it did not run away");
                // Once its flight time is up and nobody is near, it grazes again.
                Assert.True(Scene.RunUntil(() => !deer._startled.Value, 4f));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void StagsAndRamsChargeWhenHurtAndRunWhenWeak()
        {
            try
            {
                var player = WorldScene.HostOnFloor();
                var vitals = player.GetComponent<PlayerVitals>();
                var p = player.position;
                var stag = WorldScene.Animal<Stag>("Stag", p + new Vector3(15f, 0f, 0f));
                var ram = WorldScene.Animal<Ram>("Ram", p + new Vector3(-15f, 0f, 0f));
                // A third animal, a stag 18 m away, takes the heavier hit below.
                var weak = WorldScene.Animal<Stag>("Stag", p + new Vector3(0f, 0f, 18f));
                Scene.RunUntil(() => false, 0.2f);
                Assert.False(stag._startled.Value || ram._startled.Value || weak._startled.Value);

                // 5 damage makes the stag and the ram charge, while 20 makes the third stag run
                // instead.
                WorldScene.Hurt(stag, 5f, p);
                WorldScene.Hurt(ram, 5f, p);
                WorldScene.Hurt(weak, 20f, p);
                Assert.True(stag.Charging && ram.Charging);
                Assert.False(weak.Charging);
                Assert.True(weak._startled.Value);
                Assert.True(Scene.RunUntil(() => Scene.Logged("A stag headbutted player 0.") && Scene.Logged("A ram headbutted player 0."), 5f));
                // Together the two headbutts take 32 health from 100.
                Assert.Equal(100f - 18f - 14f, vitals.Health);
                // Each charge ends after its headbutt.
                Assert.False(stag.Charging || ram.Charging);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void ALitFireKeepsAThornjawOffItsPreyUntilItGivesUp()
        {
            try
            {
                var player = WorldScene.HostOnFloor();
                var vitals = player.GetComponent<PlayerVitals>();
                // The fire is laid beside the player and the thornjaw 12 m away, and it must start
                // hunting within 2 s.
                CampfireSpawner.Instance.Spawn(InstanceFinder.NetworkManager, player.position + new Vector3(1f, -1f, 0f), Quaternion.identity, 0);
                var jaw = WorldScene.Animal<Thornjaw>("Thornjaw", player.position + new Vector3(0f, 0f, 12f));
                Assert.True(Scene.RunUntil(() => jaw.Hunting, 2f));
                // closest keeps the thornjaw's nearest approach, checked each frame until it gives
                // up.
                float closest = float.MaxValue;
                Assert.True(Scene.RunUntil(() =>
                {
                    closest = Mathf.Min(closest, Vector3.Distance(jaw.transform.position, player.position));
                    return Scene.Logged("A thornjaw gave up: its prey kept by the fire.");
                }, 20f), "it never gave up");
                Assert.False(Scene.Logged("A thornjaw bit"));
                Assert.Equal(100f, vitals.Health);
                // Kept off by the fire, it must never come within 8 m, nor bite.
                Assert.True(closest > 8f, $"came within {closest:F1} m");
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void AGaleRayDivesOnlyAtAPlayerWithNoRoofOverhead()
        {
            try
            {
                var player = WorldScene.HostOnFloor();
                var vitals = player.GetComponent<PlayerVitals>();
                // An 8 by 8 m box 3 m above the player acts as the roof.
                var roof = new GameObject("Roof").AddComponent<BoxCollider>();
                roof.size = new Vector3(8f, 0.3f, 8f);
                roof.transform.position = player.position + Vector3.up * 3f;
                WorldScene.Animal<GaleRay>("GaleRay", player.position + new Vector3(0f, 15f, 12f));
                // 12 s under the roof must pass without a dive.
                Scene.RunUntil(() => false, 12f);
                Assert.False(Scene.Logged("A gale-ray is diving"), "it dived under the roof");

                Object.Destroy(roof.gameObject);
                Assert.True(Scene.RunUntil(() => vitals.Health < 100f, 10f), "it never struck");
                Assert.True(Scene.Logged("A gale-ray is diving at player 0.") && Scene.Logged("A gale-ray struck player 0."));
                // One strike takes 6 health.
                Assert.Equal(94f, vitals.Health);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void HoundsAndFoxesKeepAwayUntilOfferedTheirBait()
        {
            try
            {
                var player = WorldScene.HostOnFloor();
                var p = player.position;
                var hound = WorldScene.Animal<Hound>("Hound", p + new Vector3(5f, 0f, 0f));
                var fox = WorldScene.Animal<Fox>("Fox", p + new Vector3(-3f, 0f, 0f));
                // Unbaited, the hound backs off to 7 m and the fox stays in its den while a player is within 4 m.
                Scene.RunUntil(() => false, 9f);
                // After nine seconds the hound must be at least 7 m away, the fox still hidden,
                // and neither tamed.
                Assert.True(Vector3.Distance(hound.transform.position, p) >= 7f, "the hound stayed close");
                Assert.False(fox.Visible, "the fox came out");
                Assert.False(hound.Tamed || fox.Tamed);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void ASpawnerWaitsForGroundAndTakesItsAnimalsWithIt()
        {
            try
            {
                var player = WorldScene.HostOnFloor();
                // The spawn centre is 2000 m away, where there is no ground yet.
                var centre = player.position + new Vector3(0f, 0f, 2000f);
                var spawner = new GameObject("Spawner").AddComponent<CreatureSpawner>();
                // Configure takes the carcass prefab and one entry: 2 deer within 3 m of the
                // centre, coming back 5 s after they die.
                spawner.Configure(WorldScene.Prefab("Carcass"), new[]
                {
                    new CreatureSpawner.Entry { Prefab = WorldScene.Prefab("Deer"), Count = 2, Centre = centre, Radius = 3f, RespawnSeconds = 5f },
                });
                // With no ground the spawner places none and logs that the rest will wait.
                Scene.RunUntil(() => false, 1f);
                Assert.Equal(0, spawner.Alive);
                Assert.True(Scene.Logged("Spawned 0 Deer (the rest once their ground is there)."));

                // A floor at the centre ends the wait, and both deer must appear within 2.5 s.
                WorldScene.Floor(centre);
                Assert.True(Scene.RunUntil(() => spawner.Alive == 2, 2.5f), "no deer once the ground came");
                // The list is copied so the deer can still be checked after the spawner is
                // destroyed.
                var deer = spawner.Creatures.ToList();
                Object.Destroy(spawner.gameObject);
                // Destroying the spawner must despawn its deer; a destroyed deer compares equal to
                // null, so both cases pass.
                Assert.True(Scene.RunUntil(() => deer.All(d => d == null || !d.IsSpawned), 1f), "its deer stayed");
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void EachCarcassGivesItsSpeciesItems()
        {
            try
            {
                var player = WorldScene.HostOnFloor();
                var inventory = player.GetComponent<PlayerInventory>();
                var skills = player.GetComponent<PlayerSkills>();
                // The owner connection of the player's network object is passed to RequestHarvest
                // as the gatherer.
                var caller = player.GetComponent<NetworkObject>().Owner;
                // Each row gives a carcass kind, the label it must show, two items with base
                // amounts, and an optional third item given once.
                var yields = new (byte Kind, string Label, (string Item, int Amount)[] Items, string Third)[]
                {
                    (Carcass.DeerKind, "deer carcass", new[] { ("raw_meat", 3), ("hide", 2) }, null),
                    (Carcass.FoxKind, "fox carcass", new[] { ("raw_meat", 1), ("hide", 1) }, null),
                    (Carcass.GaleRayKind, "gale-ray carcass", new[] { ("hide", 2), ("bone", 1) }, null),
                    (Carcass.StagKind, "stag carcass", new[] { ("venison", 4), ("antler", 2) }, null),
                    (Carcass.ThornjawKind, "thornjaw carcass", new[] { ("hide", 2), ("bone", 2) }, null),
                    (Carcass.HoundKind, "hound carcass", new[] { ("raw_meat", 1), ("hide", 1) }, null),
                    (Carcass.RamKind, "ram carcass", new[] { ("mutton", 3), ("wool", 3) }, "horn"),
                    (Carcass.StriderKind, "strider carcass", new[] { ("strider_meat", 4), ("ash_hide", 2) }, null),
                };
                foreach (var (kind, label, items, third) in yields)
                {
                    // The kind is set between Instantiate and Spawn, so the carcass already has it
                    // when it goes on the network.
                    var carcass = Object.Instantiate(WorldScene.Prefab("Carcass"), player.position + Vector3.right, Quaternion.identity);
                    carcass.GetComponent<Carcass>().SetKind(kind);
                    InstanceFinder.ServerManager.Spawn(carcass);
                    var harvest = carcass.GetComponent<Harvestable>();
                    Assert.Equal(label, harvest.Label);

                    // The level is read before each gather, since gathering may raise it.
                    int level = skills.SkillLevel(Skills.Hunting);
                    var had = items.Select(i => inventory.Count(i.Item)).ToArray();
                    int hadThird = third != null ? inventory.Count(third) : 0;
                    harvest.RequestHarvest(caller);
                    for (int i = 0; i < items.Length; i++)
                    {
                        // Base amount times 1 plus 5% per level above one, rounded down, with at
                        // most one more above level one. For example, level 3 and base 3 give 3 ×
                        // 1.1 = 3.3, so 3 or 4; level 1 gives exactly the base.
                        int least = Mathf.FloorToInt(items[i].Amount * (1 + 0.05f * (level - 1)));
                        Assert.InRange(inventory.Count(items[i].Item) - had[i], least, level == 1 ? least : least + 1);
                    }
                    // The third item is given exactly once.
                    if (third != null) Assert.Equal(1, inventory.Count(third) - hadThird);
                    // A step lets the gathered carcass despawn.
                    Player.Step(0.05f);
                    Assert.False(carcass.IsSpawned, label + " stayed after gathering");
                }
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }
    }

    /// The rules the world jobs rest on: zones, the terrain cells a player walks onto, the clock and the weather.
    [Collection("Scene")]
    public class WorldRuleTests
    {
        [Fact]
        public void ZonesComeFromTheWallsUnlessThePlanSaysSo()
        {
            // Boot without a scene, so only the objects made here take part.
            Player.Boot(new[] { "-batchmode" });
            try
            {
                // A wind wall 20 m thick whose wind blows towards -z: zone 1 before it, 2 beyond.
                var go = new GameObject("Wall");
                go.AddComponent<WindCurrent>().Configure(new Vector3(100f, 100f, 20f), new Vector3(0f, 0f, -9f), 0f, 0f, 0f, 5f, 3f,
                    false, true, 1f);
                var wall = go.AddComponent<WeatherWall>();
                // The 1 and 2 passed here are the zones the checks below find before and beyond
                // the wall.
                wall.ConfigurePlanned("the wind wall", 1, 2, 0.03f, Color.grey, false, false, 0f, 3f);
                // The points are 30 m before the wall, inside it, 30 m beyond it, and 30 m beyond
                // but 200 m to the side, past the wall's end.
                Vector3 before = new Vector3(0f, 0f, -30f), inside = Vector3.zero, beyond = new Vector3(0f, 0f, 30f), aside = new Vector3(200f, 0f, 30f);

                Assert.Equal((1, 2), (ZoneRules.ZoneAt(before), ZoneRules.ZoneAt(beyond)));
                // Side gives -1 before, 0 inside and 1 beyond; its second argument is what it
                // returns where the wall doesn't reach.
                Assert.Equal((-1, 0, 1), (wall.Side(before, 0), wall.Side(inside, 0), wall.Side(beyond, 0)));
                Assert.Equal(-1, wall.Side(aside, -1));   // bounded: past its end the side is kept
                // Zone 1 is safe. Harm between players is refused across zones and allowed inside
                // zone 2, and a ship gun in zone 2 may not hurt a ship in zone 1.
                Assert.True(ZoneRules.IsSafe(before));
                Assert.False(ZoneRules.PlayerMayHurtPlayer(before, beyond));
                Assert.True(ZoneRules.PlayerMayHurtPlayer(beyond, beyond));
                Assert.False(ZoneRules.ShipGunMayHurtShip(beyond, before));
                // The pack is dropped on death only in zone 2, and only when the second argument
                // is false.
                Assert.Equal((false, false, true), (ZoneRules.DropsPackOnDeath(before, false), ZoneRules.DropsPackOnDeath(beyond, true),
                    ZoneRules.DropsPackOnDeath(beyond, false)));

                // Inside, its wind blows and its sand scours; outside neither.
                Assert.Equal(new Vector3(0f, 0f, -9f), WeatherWall.WindAt(inside, 0));
                Assert.Equal(Vector3.zero, WeatherWall.WindAt(beyond, 0));
                // HazardsAt gives a scour of 3 inside the wall and 0 beyond it.
                WeatherWall.HazardsAt(inside, out _, out var scours);
                WeatherWall.HazardsAt(beyond, out _, out var none);
                Assert.Equal((3f, 0f), (scours, none));

                // The plan's tiers stand in for the walls while set.
                ZoneRules.Planned = p => p.x > 0 ? 4 : 1;
                // With Planned set, ZoneAt takes its tier from it: aside, at x 200, gets 4, and
                // before, at x 0, gets 1.
                Assert.Equal((1, 4), (ZoneRules.ZoneAt(before), ZoneRules.ZoneAt(aside)));
            }
            finally
            {
                // Planned is static, so it is cleared here for the tests that follow.
                ZoneRules.Planned = null;
                Player.Reset();
            }
        }

        [Fact]
        public void ThePlanGivesEachIslandItsZonesTier()
        {
            try
            {
                // Only -batchmode is given, so no session starts, yet the world plan is still
                // there to read.
                Scene.Start("-batchmode", "-datadir", Scene.Folder());
                var plan = Object.FindFirstObjectByType<WorldWaker>().Plan;
                // Every island's centre must fall in its own zone's tier.
                Assert.All(plan.Islands, i => Assert.Equal(plan.Zones[i.Zone].Tier, ZoneRules.ZoneAt(new Vector3(i.X, i.Y, i.Z))));
                Assert.True(ZoneRules.IsSafe(new Vector3(plan.Islands[0].X, 0f, plan.Islands[0].Z)));
                Assert.False(ZoneRules.IsSafe(Vector3.zero));   // the Heart
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void TheIslandsCellsGetMeshesAndCollidersAndAWalkerStaysOnThem()
        {
            try
            {
                Scene.Start("-host", "-datadir", Scene.Folder());
                var isle = Object.FindFirstObjectByType<WorldWaker>().Entries.First(e => e.Isle != null).Isle;
                // Up to 30 s for the player to stand, settled, on the terrain at the temple.
                Assert.True(WorldScene.Slow(() => LocalPlayer.Transform != null && WorldScene.StandsOn(LocalPlayer.Transform, isle), 30f), "not standing at the temple");
                var player = LocalPlayer.Transform;
                var start = player.position;

                // North off the spawn's cell (its edge is 9 m ahead) and across the next, at the pace of play.
                Input.MouseButton(0, 0.05f);
                // W is held for 8 s.
                Input.Press(Key.W, 8f);
                int grounded = 0, frames = 0;
                // Counts every frame, and the frames with the player on the island, until the
                // player is 30 m north or has fallen 10 m; the 15 s is the limit.
                Scene.WaitUntil(() =>
                {
                    frames++;
                    if (WorldScene.StandsOn(player, isle)) grounded++;
                    return player.position.z - start.z > 30f || player.position.y < start.y - 10f;
                }, 15f);
                Assert.True(player.position.z - start.z > 30f && player.position.y > start.y - 10f, $"from {start} to {player.position}");
                // At least 90% of the counted frames must find the player on the ground.
                Assert.True(grounded > frames * 0.9f, $"on the ground {grounded} frames of {frames}");

                // The cell under the player has its mesh to draw and its collider, at the island's ground height.
                var chunk = WorldScene.GroundCollider(player.position, isle);
                // The cell must have vertices both in its collider and in the mesh it draws.
                Assert.True(chunk.sharedMesh.vertexCount > 0 && chunk.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
                Assert.Equal(isle.GroundHeight(player.position), WorldScene.GroundUnder(player.position, isle).Value.y, 0.1f);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void TheClockNamesTheHourAndTheSkyNamesItsWeather()
        {
            // The three values fit a 3600 s day that wraps round: 1800 s is half, and 5 × 3600 +
            // 900 s leaves 900 s, a quarter.
            Assert.Equal((0f, 0.5f, 0.25f), (WorldClock.At(0), WorldClock.At(1800), WorldClock.At(5 * 3600 + 900)));
            // Fractions across the day map to six names, and Sunset itself is Dusk.
            var hours = new[] { 0.01f, 0.3f, 0.62f, WorldClock.Sunset, 0.8f, 0.98f }.Select(WorldClock.Name);
            Assert.Equal(new[] { "Dawn", "Day", "Evening", "Dusk", "Night", "Before dawn" }, hours);

            // WeatherHere turns a raw value into a name, a cloud cover and a rain: -1 is Fair with
            // no cover, 1.75 is Rain with full cover and full rain.
            var words = new[] { -1f, 0.5f, 1f, 1.75f }.Select(raw => new WeatherHere(raw)).ToList();
            Assert.Equal(new[] { "Fair", "Cloudy", "Overcast", "Rain" }, words.Select(w => w.Name));
            Assert.Equal((0f, 1f, 1f), (words[0].Cover, words[3].Cover, words[3].Rain));

            // The sky's own weather is the same anywhere it is asked, and moves on with time.
            const double now = 1.8e9;
            // The same place and time must give the same value, so every caller sees one sky.
            Assert.Equal(SkyWeather.Raw(1000f, 2000f, now), SkyWeather.Raw(1000f, 2000f, now));
            // Hourly samples over one day at one place must span more than 0.5.
            var day = Enumerable.Range(0, 24).Select(h => SkyWeather.Raw(1000f, 2000f, now + h * 3600.0)).ToList();
            Assert.True(day.Max() - day.Min() > 0.5f, $"the weather barely moved: {day.Min():F2}..{day.Max():F2}");
        }
    }

    /// The scene's helpers for the world and creature tests.
    static class WorldScene
    {
        /// <summary>
        /// Frames of 10 ms, each at least 20 ms of real time, for what waits on the ground the game builds on
        /// worker threads: a loaded machine builds a chunk several times slower than a player's would.
        /// </summary>
        public static bool Slow(Func<bool> done, float seconds)
        {
            // Frame n may not end before n × 20 ms of real time: at frame 5 with 70 ms gone it
            // sleeps 30 ms, and when already behind it doesn't sleep. The loop also stops if the
            // game asks to quit, and done is checked once more when the time runs out.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int frame = 1; clock.Elapsed.TotalSeconds < seconds && !Player.QuitRequested; frame++)
            {
                if (done()) return true;
                Player.Step(0.01f);
                var ahead = frame * 20 - (int)clock.ElapsedMilliseconds;
                if (ahead > 0) System.Threading.Thread.Sleep(ahead);
            }
            return done();
        }

        /// <summary>The point of an island's terrain under a point, if its collider is built.</summary>
        public static Vector3? GroundUnder(Vector3 at, Isle isle)
        {
            // The ray starts 3 m above the point and runs 10 m down, so it finds ground from 3 m
            // above to 7 m below. Only mesh colliders under that island count, so laid floors and
            // other boxes are passed over.
            foreach (var hit in Physics.RaycastAll(at + Vector3.up * 3f, Vector3.down, 10f))
                if (hit.collider is MeshCollider && hit.collider.GetComponentInParent<Isle>() == isle) return hit.point;
            return null;
        }

        /// <summary>The island's terrain cell collider under a point.</summary>
        public static MeshCollider GroundCollider(Vector3 at, Isle isle) =>
            Physics.RaycastAll(at + Vector3.up * 3f, Vector3.down, 10f).Select(h => h.collider).OfType<MeshCollider>()
                .First(c => c.GetComponentInParent<Isle>() == isle);

        /// <summary>Whether the player stands, done settling, on the island's terrain.</summary>
        public static bool StandsOn(Transform player, Isle isle)
        {
            // The player must be grounded in the simulation and done settling, with feet within
            // 0.3 m of the terrain below; the feet are half the controller's height under its
            // centre.
            var mover = player.GetComponent<PlayerMover>();
            return isle != null && mover.SimGrounded && !mover.Settling && GroundUnder(player.position, isle) is Vector3 ground
                && Mathf.Abs(player.position.y - player.GetComponent<CharacterController>().height * 0.5f - ground.y) < 0.3f;
        }

        /// <summary>Opens the admin panel (F8) and clicks an island on its Travel tab.</summary>
        public static void Travel(string island)
        {
            // The Travel tab lists each island with a colon after its name, and a log line ending
            // 'to <island>.' confirms the player was sent.
            Input.Press(Key.F8, 0.1f);
            Assert.True(Scene.RunUntil(() => Gui.ScreenText().Contains("\"Travel\""), 2f), "no admin panel");
            Input.Click("Travel");
            Assert.True(Scene.RunUntil(() => Gui.ScreenText().Contains(island + ":"), 2f), "no " + island + " on the Travel tab");
            Input.Click(island);
            Assert.True(Scene.RunUntil(() => Scene.Logged("to " + island + "."), 2f), "not sent");
            Close();
        }

        /// <summary>Closes the admin panel, which gives the player the keys back.</summary>
        public static void Close()
        {
            // The button is clicked by its label, and the test fails if the keys aren't back
            // within 1 s.
            Input.Click("Close (F8 or Esc)");
            Assert.True(Scene.RunUntil(() => !LocalPlayer.InputLocked, 1f), "the admin panel stayed open");
        }

        /// <summary>A box of ground with its top here.</summary>
        public static void Floor(Vector3 top)
        {
            // The box is 300 by 300 m and 1 m thick, moved half its thickness down so its top sits
            // at the given point.
            var floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.size = new Vector3(300f, 1f, 300f);
            floor.transform.position = top - Vector3.up * 0.5f;
        }

        /// <summary>
        /// A host whose player stands at the temple on a floor laid just under the island's ground there, so the
        /// player and the creatures put round it stand at once while the island's own terrain is still being built.
        /// </summary>
        public static Transform HostOnFloor()
        {
            Scene.Start("-batchmode", "-host", "-datadir", Scene.Folder());
            var temple = Object.FindFirstObjectByType<HomeTemple>().transform.position;
            // The floor is laid at a fixed distance under the temple's position.
            Floor(temple - Vector3.up * 1.22f);
            // Waits until the player exists, has control, is done settling and stands on ground.
            Assert.True(Scene.RunUntil(() => LocalPlayer.Transform != null && !LocalPlayer.InputLocked
                && !LocalPlayer.Transform.GetComponent<PlayerMover>().Settling && LocalPlayer.Transform.GetComponent<PlayerMover>().SimGrounded, 10f),
                "no player standing");
            return LocalPlayer.Transform;
        }

        /// <summary>One animal put down by the admin's spawner at a place, as the admin panel does.</summary>
        public static T Animal<T>(string species, Vector3 at) where T : Creature
        {
            // The animal is spawned through the scene's WorldContents. The one returned is the
            // nearest to the point of exactly type T, so a subclass or another species close by
            // isn't picked.
            Assert.True(Object.FindFirstObjectByType<WorldContents>().ServerSpawnAnimal(species, at));
            return Creature.All.OfType<T>().Where(c => c.GetType() == typeof(T)).OrderBy(c => Vector3.Distance(c.transform.position, at)).First();
        }

        /// <summary>
        /// AttackerId is -1 but an attacker position is given; the stag and ram test passes the
        /// player's position here.
        /// </summary>
        public static void Hurt(Creature creature, float amount, Vector3 from) =>
            creature.ApplyDamage(new DamageInfo { Amount = amount, AttackerId = -1, AttackerPosition = from, Point = creature.transform.position });

        /// <summary>
        /// 1000 damage, as if from a point 1 m forward of the creature.
        /// </summary>
        public static void Kill(Creature creature) => Hurt(creature, 1000f, creature.transform.position + Vector3.forward);

        /// <summary>A prefab PrinodexScene registered, by name.</summary>
        public static NetworkObject Prefab(string name)
        {
            var contents = Object.FindFirstObjectByType<WorldContents>();
            // Reads WorldContents' non-public fields by reflection; a renamed field makes GetField
            // return null, and the call then throws.
            NetworkObject Field(string field) => (NetworkObject)typeof(WorldContents).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(contents);
            if (name == "Carcass") return Field("_carcassPrefab");
            // Creature prefabs are matched by their GameObject name, and First throws if none
            // matches.
            return ((NetworkObject[])typeof(WorldContents).GetField("_creaturePrefabs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(contents))
                .First(p => p.name == name);
        }
    }
}
