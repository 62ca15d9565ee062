/*
 * Runs scripted lab checks on an isle: gathering and smelting materials, cooking and eating meals,
 * buying knowledge nodes, and using admin commands. Each loop gets the components it needs from
 * _mover, moves the character with Settle, sends requests, waits a fixed time, and then passes a
 * description and a pass/fail flag to Report. Pictures are taken with Picture or PictureFrom, and
 * any panel they show is opened with LabShow just before and cleared with LabShow(null) just
 * after. Within a loop, later checks rely on inventory and world state set by earlier steps, so
 * the order of steps matters.
 */
using System;
using System.Collections;
using System.Linq;
using FishNet;
using Prinodex.Combat;
using Prinodex.Net;
using Prinodex.Ship;
using Prinodex.World;
using Prinodex.World.Isle;
using UnityEngine;

namespace Prinodex.Player
{
    public sealed partial class IsleLabTest : MonoBehaviour
    {
        /// <summary>
        /// Fells the nearest tree, mines the nearest vein, crafts and places a furnace, then smelts
        /// two ore and takes the bars. It stops early if no vein, no furnace or no MachineWorld
        /// instance is found.
        /// </summary>
        IEnumerator MaterialsLoop(Isle isle)
        {
            var inventory = _mover.GetComponent<PlayerInventory>();
            var crafting = _mover.GetComponent<PlayerCrafting>();
            var machinePanel = _mover.GetComponent<MachinePanel>();
            var use = _mover.GetComponent<PlayerUse>();
            var machines = MachineWorld.Instance;
            const string Blush = "blushwood";

            // The character is moved to the first spawn point, 1.6 units up, before its position
            // is read as the reference point.
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);

            // The tree nearest to where the character stands is taken for the report.
            var start = _mover.transform.position;
            // One scan of every IsleTree serves both the tree search and the vein search, so the
            // same list is reused for veins.
            var all = UnityEngine.Object.FindObjectsByType<IsleTree>(FindObjectsSortMode.None);
            // Only trees that are not felled and whose label ends in " tree" qualify. If none are
            // left, FirstOrDefault gives null, which the ?. in the report text tolerates.
            var tree = all.Where(t => t.What == IsleTree.Kind.Tree && !t.Felled && t.Label.EndsWith(" tree"))
                .OrderBy(t => Vector3.Distance(t.transform.position, start)).FirstOrDefault();
            Report($"tree: the meadow's trees are named for their wood (\"{tree?.Label}\") and give it ({tree?.Item})",
                tree != null && tree.Label == "greenalder tree" && tree.Item == "wood");
            if (tree != null)
            {
                // The character stands 2.5 units from the tree, on the side it came from. Zeroing
                // y keeps that offset horizontal.
                var away = start - tree.transform.position;
                away.y = 0f;
                yield return Settle(tree.transform.position + away.normalized * 2.5f + Vector3.up * 1.6f);
                TreeFelling.Instance.RequestFell(tree.Id);
                yield return new WaitForSeconds(0.6f);
                // The check needs the wood count to equal the tree's Amount, so it relies on the
                // inventory holding no wood beforehand.
                Report($"tree: salvaged for {inventory.Count("wood")} greenalder",
                    tree.Felled && inventory.Count("wood") == tree.Amount);
            }

            var veins = all.Where(v => v.Vein).ToList();
            // Only the ore ids of the tier 1 entries are kept, for the Contains test below.
            var tierOres = Materials.OresIn(1).Select(o => o.ore).ToList();
            // Passes when there are at least four veins and each holds a tier 1 ore with 6 to 10
            // units. The label groups read like "2 X, 3 Y".
            Report($"veins: the island has {veins.Count} ({string.Join(", ", veins.GroupBy(v => v.Label).Select(g => $"{g.Count()} {g.Key}"))}), all of tier 1 ores",
                veins.Count >= 4 && veins.All(v => tierOres.Contains(v.Item) && v.Amount >= 6 && v.Amount <= 10));

            var vein = veins.OrderBy(v => Vector3.Distance(v.transform.position, start)).FirstOrDefault();
            // Without a vein, everything after this point is skipped, the furnace steps included.
            if (vein == null) yield break;
            var ore = vein.Item;
            var metal = Materials.Of(ore).Smelts;
            var away2 = start - vein.transform.position;
            away2.y = 0f;
            // If the vein sits almost straight under the start point, the flat offset is too small
            // to normalize, so forward is used instead. For example, a sqrMagnitude of 0.005 gives
            // Vector3.forward.
            away2 = away2.sqrMagnitude > 0.01f ? away2.normalized : Vector3.forward;
            yield return PictureFrom(vein.transform.position + away2 * 6f + Vector3.up * 3f,
                vein.transform.position + Vector3.up * 0.6f, "vein");
            yield return Settle(vein.transform.position + away2 * 3f + Vector3.up * 1.6f);
            TreeFelling.Instance.RequestFell(vein.Id);
            yield return new WaitForSeconds(0.6f);
            // Besides the ore count matching the vein's Amount, the vein's collider must be
            // disabled.
            Report($"vein: mined the {vein.Label} for {inventory.Count(ore)} {Items.Name(ore)}, and it's gone till it comes back",
                vein.Felled && inventory.Count(ore) == vein.Amount && !vein.GetComponent<Collider>().enabled);

            // The furnace is made by hand where the character is; the greenalder is paid first.
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);
            // Clearing the wood and adding exactly 20 fixes the starting stock. The check then
            // expects 0 wood, 5 blushwood and 0 copper, so the furnace is expected to use all 20
            // wood, 5 of the 10 blushwood and all 6 copper.
            inventory.Take("wood", inventory.Count("wood"));
            inventory.AddItem("wood", 20);
            inventory.AddItem(Blush, 10);
            inventory.AddItem("copper", 6);
            crafting.RequestCraft("furnace");
            // The fixed 8.8 s wait must cover the whole hand craft before the counts are read.
            yield return new WaitForSeconds(8.8f);
            Report($"furnace: made by hand ({inventory.Count("furnace")}), paid greenalder first ({inventory.Count("wood")} greenalder, {inventory.Count(Blush)} blushwood, {inventory.Count("copper")} copper left)",
                inventory.Count("furnace") == 1 && inventory.Count("wood") == 0 && inventory.Count(Blush) == 5 && inventory.Count("copper") == 0);

            // The furnace goes 3 units ahead along Graphics' forward, with its height set to the
            // ground height of the isle at that point.
            var where = _mover.transform.position + _mover.Graphics.forward * 3f;
            where.y = isle.GroundHeight(where);
            inventory.RequestPlace("furnace", where);
            yield return new WaitForSeconds(1f);
            // The first entry in FurnaceStation.All is taken to be the furnace just placed.
            var furnace = FurnaceStation.All.FirstOrDefault();
            Report($"furnace: placed ({FurnaceStation.All.Count})", furnace != null);
            if (furnace == null || machines == null) yield break;
            // key names this furnace in every later MachineWorld call: load, show and take all.
            var key = MachineWorld.KeyOf(furnace);

            var near = furnace.transform.position + furnace.transform.forward * 2.4f;
            yield return Settle(near + Vector3.up * 1.6f);
            // The character stands 2.4 units in front of the furnace, so turning to the yaw of the
            // reversed forward vector makes it face the furnace.
            _mover.LookTowards(Quaternion.LookRotation(-furnace.transform.forward).eulerAngles.y);
            yield return new WaitForSeconds(0.3f);
            Report($"furnace: the use key offers it (\"{use.Prompt}\")", use.Prompt.Contains("furnace"));

            // The ore count is recorded before loading, so the difference afterwards shows how
            // many ore went in.
            var mined = inventory.Count(ore);
            machines.RequestLoad(key, ore, 2);
            yield return new WaitForSeconds(0.5f);
            machinePanel.LabShow(key);
            yield return Picture("machine-furnace");
            machinePanel.LabShow(null);

            // The wait is two smelt durations plus 0.5 s, one duration per ore loaded. For a 4 s
            // recipe that is 8.5 s.
            yield return new WaitForSeconds(2 * Recipes.Get("smelt_" + ore).Seconds + 0.5f);
            // Only stacks of the smelted metal are summed; any other items in the load are
            // ignored.
            var bars = machines.Load(key, true).Where(i => i.Item == metal).Sum(i => i.Amount);
            Report($"furnace: smelted 2 {Items.Name(ore)} into {bars} {Items.Name(metal)} ({mined - inventory.Count(ore)} ore went in)",
                bars == 2 && mined - inventory.Count(ore) == 2);
            // Take all is expected to move exactly the 2 bars into the inventory.
            machines.RequestTakeAll(key);
            yield return new WaitForSeconds(0.4f);
            Report($"furnace: Take all gives the metal ({inventory.Count(metal)} {Items.Name(metal)})",
                inventory.Count(metal) == 2);

            // The furnace, framed from the front.
            var face = furnace.transform.forward;
            // The character turns to the furnace's own heading before the closing picture.
            _mover.LookTowards(Quaternion.LookRotation(face).eulerAngles.y);
            yield return new WaitForSeconds(0.3f);
            // The camera sits 5 units in front, 2.5 to the right and 2.5 up, aimed 1 unit above
            // the furnace base.
            yield return PictureFrom(furnace.transform.position + face * 5f + furnace.transform.right * 2.5f + Vector3.up * 2.5f,
                furnace.transform.position + Vector3.up * 1f, "furnace");
        }

        /// <summary>The cooking pot: meals are cooked only at a lit fire, the roast makes the
        /// character Hearty, and the crumble adds Quick hands.</summary>
        IEnumerator MealsLoop(Isle isle)
        {
            var inventory = _mover.GetComponent<PlayerInventory>();
            var crafting = _mover.GetComponent<PlayerCrafting>();
            var craftingPanel = _mover.GetComponent<CraftingPanel>();
            var vitals = _mover.GetComponent<PlayerVitals>();
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);
            // This check runs at the spawn point before any fire is placed, so it passes only when
            // no cooking station is within reach.
            Report($"pot: no fire, no meal ({crafting.AtStationFor(Recipes.Kind.Cooking)})",
                !crafting.AtStationFor(Recipes.Kind.Cooking));

            // The character puts a lit fire down first.
            inventory.AddItem("campfire", 1);
            var where = _mover.transform.position + _mover.Graphics.forward * 2.5f;
            where.y = isle.GroundHeight(where);
            inventory.RequestPlaceCampfire(where);
            yield return new WaitForSeconds(1f);
            // A lit fire is looked for within 6 units of the character. The campfire was placed
            // 2.5 units ahead, so it falls inside that range.
            var fire = Campfire.NearestLit(_mover.transform.position, 6f);
            Report($"pot: at a lit fire you can cook a meal (fire {fire != null}, {crafting.AtStationFor(Recipes.Kind.Cooking)})",
                fire != null && crafting.AtStationFor(Recipes.Kind.Cooking));
            if (fire == null) yield break;

            // The ingredients of both meals are given together. An item that both recipes need is
            // added once for each recipe.
            var cargo = Meals.Of("meal_pot_roast").Ingredients.Concat(Meals.Of("meal_crumble").Ingredients);
            foreach (var (item, n) in cargo) inventory.AddItem(item, n);
            // Both crafts are queued back to back. After 0.5 s the roast should be the one being
            // made and the venison already gone, which shows its ingredients are taken when it
            // starts; the crumble waits in Queue.
            crafting.RequestCraft("meal_pot_roast");
            crafting.RequestCraft("meal_crumble");
            yield return new WaitForSeconds(0.5f);
            Report($"pot: the roast takes its ingredients as it starts ({crafting.Making?.Name}, {inventory.Count("cooked_venison")} venison left)",
                crafting.Making?.Id == "meal_pot_roast" && inventory.Count("cooked_venison") == 0);

            craftingPanel.LabShow(Recipes.Kind.Cooking);
            yield return Picture("cooking-pot");
            craftingPanel.LabShow(null);
            // Polls every frame until nothing is being made and the queue is empty, with a 40 s
            // cap so a stalled queue cannot hold the loop forever.
            var until = Time.time + 40f;
            while ((crafting.Making != null || crafting.Queue.Count > 0) && Time.time < until) yield return null;
            yield return new WaitForSeconds(0.3f);
            Report($"pot: both meals cooked ({inventory.Count("meal_pot_roast")} roast, {inventory.Count("meal_crumble")} crumble)",
                inventory.Count("meal_pot_roast") == 1 && inventory.Count("meal_crumble") == 1);

            // Plain food is eaten before a meal.
            inventory.AddItem("berries", 1);
            yield return new WaitForSeconds(0.2f);
            Report($"pot: the eat key eats plain food first, keeping the meals ({inventory.BestFood() ?? "nothing"})",
                inventory.BestFood() == "berries");
            inventory.RequestEat("meal_pot_roast");
            yield return new WaitForSeconds(0.5f);
            var hearty = vitals.Buffs.FirstOrDefault(b => b.Buff == Meals.Buff.Hearty);
            // The expected duration is 7 × 60 × 1.25 = 525 s, with a tolerance of 3 s. Level 2 and
            // a regeneration factor of 2.5 are expected as well.
            var heartySecs = vitals.BuffSecondsLeft(hearty);
            Report($"buff: the roast made you Hearty, level {hearty.Level}, for {heartySecs / 60f:F1} min (7 min, a quarter longer seasoned), regeneration x{vitals.Factor(Meals.Buff.Hearty):F2}",
                hearty.Level == 2 && Mathf.Abs(heartySecs - 7 * 60f * 1.25f) < 3f
                && Mathf.Approximately(vitals.Factor(Meals.Buff.Hearty), 2.5f));

            var plant = UnityEngine.Object.FindObjectsByType<IsleTree>(FindObjectsSortMode.None)
                .FirstOrDefault(t => t.Plant);
            // Picking time is measured before and after the crumble. Their ratio must match
            // Meals.Factor(QuickHands, 4) within 0.01. With no plant both values are 0 and the
            // check fails on plant != null.
            var before = plant != null ? TreeFelling.SecondsFor(plant) : 0f;
            inventory.RequestEat("meal_crumble");
            yield return new WaitForSeconds(0.5f);
            var after = plant != null ? TreeFelling.SecondsFor(plant) : 0f;
            Report($"buff: with Gourmand the crumble adds Quick hands ({string.Join(", ", vitals.Buffs.Select(b => Meals.Name(b.Buff)))}); picking takes {before:F2} s to {after:F2} s",
                vitals.Buffs.Count == 2 && plant != null
                && Mathf.Abs(after / before - Meals.Factor(Meals.Buff.QuickHands, 4)) < 0.01f);
            yield return Picture("meal-buffs");

            // After LabEndBuffs, no buffs may remain.
            vitals.LabEndBuffs();
            yield return new WaitForSeconds(0.5f);
            Report($"buff: they wear off ({vitals.Buffs.Count} left, regeneration x{vitals.Factor(Meals.Buff.Hearty):F2})",
                vitals.Buffs.Count == 0);
        }

        /// <summary>
        /// Takes a fresh character through reading disks, buying nodes in order, and two node
        /// effects on wood and smelting.
        /// </summary>
        IEnumerator KnowledgeLoop(Isle isle)
        {
            var inventory = _mover.GetComponent<PlayerInventory>();
            var crafting = _mover.GetComponent<PlayerCrafting>();
            var knowledge = _mover.GetComponent<PlayerKnowledge>();
            var furnace = Recipes.Get("furnace");
            // A player without PlayerKnowledge gets a single failed report, and the loop ends.
            if (knowledge == null)
            {
                Report("knowledge: the player has knowledge", false);
                yield break;
            }
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);

            // A new player starts with none, and the furnace is out of reach.
            inventory.AddItem("wood", 25);
            // With 25 wood and 6 metal in hand, the reason CanMake gives is expected to name the
            // Furnace.
            inventory.AddItem("metal", 6);
            crafting.CanMake(furnace, out var blocked);
            Report($"knowledge: a new character has none ({Knowledge.Trees.Sum(tree => knowledge.Points(tree.Id))} knowledge, {knowledge.Owned.Count} nodes) and can't make a furnace (\"{blocked}\")",
                knowledge.Owned.Count == 0 && blocked != null && blocked.Contains("Furnace"));

            // Three tier 1 disks are read and used up.
            inventory.AddItem(Knowledge.DiskId("salvage", 1), 3);
            // Each pass reads the first disk stack it finds. A Uid of 0 means no disk stack was
            // found, and the read is skipped.
            for (var i = 0; i < 3; i++)
            {
                var disk = inventory.Stacks.FirstOrDefault(s => Items.IsDisk(s.Item));
                if (disk.Uid != 0) inventory.RequestRead(disk.Uid);
                yield return new WaitForSeconds(0.3f);
            }
            // Three reads should give 3 × DiskValue(1) Salvage points and leave no disk stacks.
            Report($"knowledge: three tier 1 disks read for {knowledge.Points("salvage")} in Salvage & Engineering, and used up ({inventory.Stacks.Count(s => Items.IsDisk(s.Item))} left)",
                knowledge.Points("salvage") == 3 * Knowledge.DiskValue(1)
                && !inventory.Stacks.Any(s => Items.IsDisk(s.Item)));

            // Buying is paying: the Furnace is refused before its root, bought after.
            knowledge.RequestBuy("salvage.furnace");
            yield return new WaitForSeconds(0.3f);
            var refused = !knowledge.Owns("salvage.furnace");
            // First throws if the salvage tree has no root node.
            var root = Knowledge.All.First(n => n.Tree == "salvage" && n.Root);
            knowledge.RequestBuy(root.Id);
            yield return new WaitForSeconds(0.3f);
            knowledge.RequestBuy("salvage.furnace");
            yield return new WaitForSeconds(0.3f);
            Report($"knowledge: the Furnace is refused before {root.Name} ({refused}), then both bought ({knowledge.Points("salvage")} knowledge left)",
                refused && knowledge.Owns(root.Id) && knowledge.Owns("salvage.furnace")
                && knowledge.Points("salvage") == 0);
            // CanMake is asked again here, and a null reason means the furnace can now be made.
            Report($"knowledge: now the furnace can be made ({crafting.CanMake(furnace, out var whyNot)}{(whyNot != null ? $": {whyNot}" : "")})",
                whyNot == null);

            // Wood from outside the tree line pays for greenalder (10 exactly).
            inventory.Take("wood", inventory.Count("wood"));
            inventory.AddItem("russet_oak", 10);
            var before = inventory.Count("any_wood");
            Recipes.Recipe smelt = Recipes.Get("smelt_iron_ore");
            var smeltLocked = knowledge.Locked(smelt) != null;
            // ServerSet grants both nodes directly, with no points spent.
            knowledge.ServerSet("hulls.joinery_ii", true);
            knowledge.ServerSet("salvage.smelting_ii", true);
            yield return new WaitForSeconds(0.3f);
            Report($"knowledge: 10 russet oak pay for {before} any wood, then {inventory.Count("any_wood")} with Joinery II; iron ore smelts only with Smelting II ({smeltLocked}, then {knowledge.Locked(smelt) == null})",
                before == 0 && inventory.Count("any_wood") == 10 && smeltLocked && knowledge.Locked(smelt) == null);

            var panel = _mover.GetComponent<KnowledgePanel>();
            // The panel opens on the salvage tree with the repair tool node selected for the
            // picture.
            panel.LabShow("salvage", "salvage.repair_tool");
            yield return Picture("knowledge");
            panel.LabShow(null, null);
        }

        /// <summary>
        /// Checks admin rights, giving items, healing, and spawning ships, and ends by despawning
        /// the ships it spawned.
        /// </summary>
        IEnumerator AdminLoop()
        {
            var admin = _mover.GetComponent<AdminPanel>();
            var inventory = _mover.GetComponent<PlayerInventory>();
            var vitals = _mover.GetComponent<PlayerVitals>();
            if (admin == null || inventory == null || vitals == null)
            {
                Report("admin: the player has an admin panel", false);
                yield break;
            }
            yield return new WaitForSeconds(0.5f);
            // Both the admin flag and the presence of the file at Admins.PathOf are required.
            Report($"admin: the host is an admin ({admin.IsAdmin}), and admins.json is there ({System.IO.File.Exists(Admins.PathOf)})",
                admin.IsAdmin && System.IO.File.Exists(Admins.PathOf));

            // Counts are taken before giving, so the check compares the increase. The request for
            // an unknown item is sent too, and the counts must still rise by exactly one each.
            var pistols = inventory.Count("pistol");
            var gliders = inventory.Count("glider");
            admin.RequestGive(admin, "pistol", 1);
            admin.RequestGive(admin, "glider", 1);
            admin.RequestGive(admin, "not_an_item", 1);
            yield return new WaitForSeconds(0.4f);
            Report($"admin: gave a pistol ({pistols} to {inventory.Count("pistol")}) and a glider ({gliders} to {inventory.Count("glider")})",
                inventory.Count("pistol") == pistols + 1 && inventory.Count("glider") == gliders + 1);

            // 30 damage is applied first, so the read health must be below MaxHealth. After the
            // heal, both health and hunger must be at least 99.
            vitals.ApplyDamage(new DamageInfo { Amount = 30f, AttackerId = -1 });
            yield return new WaitForSeconds(0.2f);
            var hurt = vitals.Health;
            admin.RequestHeal(admin);
            yield return new WaitForSeconds(0.4f);
            Report($"admin: healed and fed ({hurt:F0} to {vitals.Health:F0} health, {vitals.Hunger:F0} hunger)",
                hurt < VitalsRules.MaxHealth && vitals.Health >= 99f && vitals.Hunger >= 99f);

            // The world must hold no ships before any are spawned.
            Report($"admin: no ship waits in the world ({ShipController.All.Count})", ShipController.All.Count == 0);
            var designs = ShipPresets.Designs.Length;
            // One spawn request is sent for each design index from 0 to designs - 1.
            for (var i = 0; i < designs; i++) admin.RequestSpawnShip(i);
            admin.RequestSpawnShip(designs); // past the end: nothing
            yield return new WaitForSeconds(1f);
            var spawned = ShipController.All.Where(s => s != null && s.IsSpawned).ToList();
            // Each spawned ship must lie more than 30 units along the character's forward. With no
            // ships spawned, ahead is false.
            var ahead = spawned.Count > 0
                && spawned.All(s => Vector3.Dot(s.transform.position - _mover.transform.position, _mover.transform.forward) > 30f);
            Report($"admin: spawned one of each design ({spawned.Count} of {designs}), ahead of them ({ahead})",
                spawned.Count == designs && ahead);

            // No more ships arrive on their own in the next half minute.
            yield return new WaitForSeconds(32f);
            Report($"admin: and no more come on their own ({ShipController.All.Count} after 30 s)",
                ShipController.All.Count == designs);
            // The spawned ships are despawned through FishNet's ServerManager, skipping any that
            // are already destroyed or not spawned.
            foreach (var ship in spawned) if (ship != null && ship.IsSpawned) InstanceFinder.ServerManager.Despawn(ship.NetworkObject);
        }
    }
}
