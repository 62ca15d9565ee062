/*
 * Unit tests that drive the game's rule classes through their public calls and assert only on the
 * outcomes they return. Each fact builds its own inputs, so no state carries between tests. Random
 * rolls use a seeded System.Random so results repeat from run to run. The one test that touches
 * disk writes a uniquely named temp file and deletes it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Net;
using UnityEngine;
using Xunit;

namespace Prinodex.Tests
{
    /// The rule classes the jobs rest on, through their public calls.
    public class RulesTests
    {
        [Fact]
        public void LootRollsFollowTheChestKind()
        {
            // A Pack chest rolled with seed 1 gives nothing at all.
            Assert.Empty(Loot.Roll(Loot.Chest.Pack, 1, new System.Random(1)));
            // Two hundred seeds sweep the roll's spread, so the count ranges below must hold for
            // every outcome and not just one lucky seed.
            for (int seed = 0; seed < 200; seed++)
            {
                var cache = Loot.Roll(Loot.Chest.Cache, 1, new System.Random(seed));
                var old = Loot.Roll(Loot.Chest.OldChest, 2, new System.Random(seed), Loot.Theme.Keep);
                Assert.InRange(cache.Count, 1, 2);
                Assert.InRange(old.Count, 2, 4);
                // Since && binds tighter than ||, a disk passes whatever its count; any other
                // reward needs a positive count and an entry in Items.All.
                Assert.All(old, r => Assert.True(r.count > 0 && Items.All.Contains(r.item) || Knowledge.IsDisk(r.item)));
                Assert.True(old.Count(r => Knowledge.IsDisk(r.item)) <= 1);
            }
        }

        [Fact]
        public void BagPlacesMergesSplitsAndRefuses()
        {
            var bag = new List<BagStack>();
            int uid = 1;
            // Both adds return 0 and the bag still holds one stack afterwards, so the second five
            // merged into the first ten.
            Assert.Equal(0, Bag.Add(bag, "wood", 10, ref uid));
            Assert.Equal(0, Bag.Add(bag, "wood", 5, ref uid));
            Assert.Single(bag);
            // FindRoom picks a free spot, and splitting 4 onto it returns null, adds a second
            // stack and keeps the total at 15.
            Assert.True(Bag.FindRoom(bag, "wood", out int x, out int y, out bool turned));
            Assert.Null(Bag.Split(bag, bag[0].Uid, 4, x, y, turned, ref uid));
            Assert.Equal(2, bag.Count);
            Assert.Equal(15, Bag.Count(bag, "wood"));
            // Splitting off the whole amount of a stack gets a non-null result, unlike the partial
            // split above.
            Assert.NotNull(Bag.Split(bag, bag[0].Uid, bag[0].Amount, x, y, turned, ref uid));
            // Of the 15 wood, taking 12 leaves 3, so the next request for 4 returns false.
            Assert.True(Bag.Take(bag, "wood", 12));
            Assert.Equal(3, Bag.Count(bag, "wood"));
            Assert.False(Bag.Take(bag, "wood", 4));
            Assert.NotNull(Bag.Move(bag, bag[0].Uid, 50, 50, false));
            // Asking for room for 10,000 wood reports less than that, so the bag's room is finite.
            Assert.True(Bag.Room(bag, "wood", 10_000) < 10_000);

            // Split onto a stack with room for only part of it: the rest stays in the stack it came from.
            int max = Items.ShapeOf("wood").StackMax;
            var two = new List<BagStack> { new BagStack { Uid = 1, Item = "wood", Amount = max - 2 } };
            Assert.True(Bag.FindRoom(two, "wood", out x, out y, out turned));
            two.Add(new BagStack { Uid = 2, Item = "wood", Amount = 10, X = x, Y = y, Turned = turned });
            // Stack 1 keeps the default X and Y of 0, so the split targets it; with max - 2
            // already there, only 2 of the 5 fit, leaving stack 1 at max and stack 2 at 8.
            Assert.Null(Bag.Split(two, 2, 5, 0, 0, false, ref uid));
            Assert.Equal(new[] { max, 8 }, two.Select(s => s.Amount));
            Assert.All(two, s => Assert.True(s.InGrid));
        }

        [Fact]
        public void RecipesAndKnowledgeGateEachOther()
        {
            // The first recipe gated by a knowledge node is used, and with that node already in
            // the known set, Missing answers "known".
            var gated = Recipes.All.First(r => r.Node != null);
            Assert.Equal("known", Knowledge.Missing(Knowledge.Get(gated.Node), new HashSet<string> { gated.Node }, 0));
        }

        [Fact]
        public void MealsAndVitalsRules()
        {
            // Hearty at level 1 scales above 1, None stays at exactly 1 even at level 3, and
            // passing true lengthens the duration.
            Assert.True(Meals.Factor(Meals.Buff.Hearty, 1) > 1f);
            Assert.Equal(1f, Meals.Factor(Meals.Buff.None, 3));
            Assert.True(Meals.Duration(2, true) > Meals.Duration(2, false));

            // For hunger 60 and 10, regeneration equals RegenRate times HungryRegenShare, compared
            // to 4 decimal places.
            Assert.Equal(VitalsRules.RegenRate * VitalsRules.HungryRegenShare, VitalsRules.Regeneration(60f, 10f), 4);
            // A drain far larger than the value returns 0 rather than a negative.
            Assert.Equal(0f, VitalsRules.Drain(1f, 10_000f));
        }

        [Fact]
        public void SpawnProtectionAndKillCredit()
        {
            // True for both flags gives no protection; the second flag alone gives the repeat
            // duration; neither gives the full one.
            Assert.Equal(0f, SpawnProtection.Duration(true, true));
            Assert.Equal(SpawnProtection.RepeatSeconds, SpawnProtection.Duration(false, true));
            Assert.Equal(SpawnProtection.Seconds, SpawnProtection.Duration(false, false));
            // Credit goes to the other id within the window; the victim's own id or a time past
            // KillCredit gives -1.
            Assert.Equal(7, SpawnProtection.Killer(3, 7, 10f));
            Assert.Equal(-1, SpawnProtection.Killer(3, 3, 1f));
            Assert.Equal(-1, SpawnProtection.Killer(3, 7, SpawnProtection.KillCredit + 1f));
            var kills = new SpawnProtection.Kills();
            // The first kill at time 0 reports false, a second at 100 reports true, and one more
            // beyond RepeatWindow reports false again.
            Assert.False(kills.Killed(7, 0f));
            Assert.True(kills.Killed(7, 100f));
            Assert.False(kills.Killed(7, 100f + SpawnProtection.RepeatWindow + 1f));
        }

        [Fact]
        public void NameRulesRefuseBadNames()
        {
            // Padding and doubled spaces don't fail the check, and Tidy trims and collapses them.
            Assert.Null(NameRules.Check("  Ada   Lovelace "));
            Assert.NotNull(NameRules.Check(""));
            Assert.Equal("That name isn't allowed.", NameRules.Check("TheAdmin"));
            Assert.Equal("A name has to start with a letter.", NameRules.Check("9lives"));
            Assert.Equal("Put a letter between spaces, hyphens and apostrophes.", NameRules.Check("Ann--Marie"));
            Assert.Equal("Ada Lovelace", NameRules.Tidy("  Ada   Lovelace "));
        }

        [Fact]
        public void CharacterStoreKeepsCharactersAcrossLoads()
        {
            // A GUID in the file name keeps concurrent test runs from sharing a store.
            string path = Path.Combine(Path.GetTempPath(), "prinodex-store-" + Guid.NewGuid() + ".json");
            try
            {
                var store = new CharacterStore(path);
                string owner = CharacterStore.OwnerOf("key");
                var made = store.Create(owner, "Wren", default, out string error);
                Assert.Null(error);
                Assert.NotNull(store.Create(owner, "Ivy", default, out _));
                Assert.NotNull(store.Create(owner, "Moss", default, out _));
                // Each owner holds at most three characters, and "wren" is refused for another
                // owner, so names are unique across owners regardless of case.
                Assert.Null(store.Create(owner, "Fern", default, out error));
                Assert.Contains("3 characters", error);
                Assert.Null(store.Create(CharacterStore.OwnerOf("other"), "wren", default, out error));
                Assert.Contains("already has that name", error);

                var state = new CharacterState { Position = new Vector3(1, 2, 3), Hunger = 40f };
                state.Stacks.Add(new SavedStack { Item = "wood", Amount = 12 });
                Assert.True(store.SaveState(owner, made.Id, state));

                // A fresh store on the same path must read back what the first one saved.
                var again = new CharacterStore(path);
                var back = again.Get(owner, made.Id);
                Assert.Equal("Wren", back.Name);
                Assert.Equal(new Vector3(1, 2, 3), back.State.Position);
                Assert.Equal(12, back.State.Stacks.Single().Amount);
                Assert.True(again.Delete(owner, made.Id));
                // Yet another fresh store sees the deletion, leaving two of the three characters.
                Assert.Equal(2, new CharacterStore(path).For(owner).Count);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void LaunchArgsReadOnlyTheShippedOptions()
        {
            // Latency and bot flags are ignored here but latency is read when the second argument
            // is false.
            var args = LaunchArgs.Parse(new[] { "-server", "-port", "7790", "-servername", "Test", "-maxplayers", "8", "-datadir", "/tmp/d", "-latency", "200", "-bot" });
            Assert.Equal(LaunchMode.Server, args.Mode);
            Assert.Equal(7790, args.Port);
            Assert.Equal("Test", args.ServerName);
            Assert.Equal(8, args.MaxPlayers);
            Assert.Equal("/tmp/d", args.DataDir);
            Assert.Equal(0, args.LatencyMs);
            Assert.False(args.Bot);
            Assert.Equal(200, LaunchArgs.Parse(new[] { "-latency", "200" }, false).LatencyMs);
            var client = LaunchArgs.Parse(new[] { "-client", "10.1.2.3", "-maxplayers", "0" });
            Assert.Equal(LaunchMode.Client, client.Mode);
            Assert.Equal("10.1.2.3", client.Address);
            // A max players value of 0 comes back as 50.
            Assert.Equal(50, client.MaxPlayers);
        }

        [Fact]
        public void ServerStatusQuestionAndAnswer()
        {
            Assert.True(ServerStatus.IsQuestion(ServerStatus.Question, ServerStatus.Question.Length));
            Assert.False(ServerStatus.IsQuestion(new byte[] { 1, 2 }, 2));
            // The pipe in the name returns as a slash, and the ping passed to Read comes back
            // unchanged.
            var info = ServerStatus.Read(ServerStatus.Answer("A|B", 3, 8, "1.0", false, "Vanilla", "w"), 12).Value;
            Assert.Equal("A/B", info.Name);
            Assert.Equal(3, info.Players);
            Assert.Equal(8, info.MaxPlayers);
            Assert.Equal("1.0", info.Version);
            Assert.Equal(12, info.PingMs);
            // Bytes not produced by Answer read back as null.
            Assert.Null(ServerStatus.Read(System.Text.Encoding.UTF8.GetBytes("SKYR|1|x"), 0));
            // The status port is the game port plus one.
            Assert.Equal(7791, ServerStatus.PortFor(7790));
        }

        [Fact]
        public void RayCapsuleHitsAndMisses()
        {
            var a = new Vector3(0, 0, 10);
            var b = new Vector3(0, 2, 10);
            // The capsule axis runs from y 0 to 2 at z 10 with radius 0.5, so a ray from the
            // origin at height 1 meets the surface at 10 - 0.5 = 9.5.
            Assert.True(RayCapsule.Intersect(new Vector3(0, 1, 0), Vector3.forward, 20f, a, b, 0.5f, out float d));
            Assert.Equal(9.5f, d, 2);
            Assert.False(RayCapsule.Intersect(new Vector3(3, 1, 0), Vector3.forward, 20f, a, b, 0.5f, out _));
            Assert.False(RayCapsule.Intersect(new Vector3(0, 1, 0), Vector3.forward, 5f, a, b, 0.5f, out _));
            // At height 2.3 the ray is 0.3 above the top end, inside the 0.5 end cap, so it still
            // hits.
            Assert.True(RayCapsule.Intersect(new Vector3(0, 2.3f, 0), Vector3.forward, 20f, a, b, 0.5f, out _));
        }
    }
}
