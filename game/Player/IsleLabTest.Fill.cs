/*
 * Two coroutines that run scripted checks on a generated isle with the player, through _mover, and
 * post each outcome to Report with a pass flag. RunFill sets the player at each grotto's mouth and
 * holds forward input for eight seconds. It records the deepest point reached and casts a ray up
 * for a roof, then checks the prop counts against thresholds. RunPlants works from the first spawn
 * point. It picks and eats from the nearest standing food plant, then spawns two creatures through
 * FishNet's server manager, kills them and harvests their carcasses, comparing inventory counts
 * before and after each step.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace Prinodex.Player
{
    using Combat;
    using Core;
    using Creatures;
    using World;
    using World.Isle;
    using Foods = Combat.Foods;
    using Items = Combat.Items;

    public sealed partial class IsleLabTest : MonoBehaviour
    {

        /// <summary>
        /// The isle's fill: walks into each grotto from its mouth and checks it reaches fourteen
        /// metres in under a roof, then counts the trees, boulders and stones the layout placed.
        /// </summary>
        private IEnumerator RunFill(Isle isle)
        {
            this.isle = isle;
            var layout = isle.Layout;
            // Only caves flagged Grotto count, and their number must match the settings exactly.
            var caves = layout.Caves.Where(c => c.Grotto).ToList();
            Report($"fill: {caves.Count} grottos (the settings ask for {layout.Settings.Grottos})",
                caves.Count == layout.Settings.Grottos);
            for (int n = 0; n < caves.Count; n++)
            {
                var cave = caves[n];
                // Pad and Floor are in the isle's local space, so both go through the isle
                // transform. Floor[0] becomes the origin for measuring depth.
                var mouth = isle.transform.TransformPoint(cave.Pad);
                var doorway = isle.transform.TransformPoint(cave.Floor[0]);
                // Inward is a 2D vector whose y maps to world z. Normalising it makes the dot
                // product below read in metres.
                var inward = isle.transform.TransformDirection(
                    new Vector3(cave.Inward.x, 0, cave.Inward.y)).normalized;
                yield return Settle(mouth + Vector3.up * 1.5f);
                // Atan2(x, z) gives yaw from +Z toward +X; an inward of (1, 0, 0) yields 90
                // degrees.
                _mover.LookTowards(
                    Mathf.Atan2(inward.x, inward.z) * Mathf.Rad2Deg);
                // Vector2.up is forward input. It stays held until the controls are reset after
                // the timed walk.
                _mover.Scripted = new PlayerMover.ScriptedControls { Move = Vector2.up };
                // furthest starts at float.MinValue so the first sample always replaces it.
                float until = Time.time + 8f, furthest = float.MinValue;
                while (Time.time < until)
                {
                    // Signed distance past the doorway along the inward axis. Standing 10 m in and
                    // 3 m off to the side reads 10, and standing outside reads negative.
                    furthest = Mathf.Max(furthest,
                        Vector3.Dot(_mover.transform.position - doorway, inward));
                    yield return null;
                }
                // A fresh ScriptedControls drops the forward input so the player stops before
                // being moved to the next grotto.
                _mover.Scripted = new PlayerMover.ScriptedControls();
                // roof.distance is only read when the ray hits. The pass test uses roof.collider,
                // which stays null when nothing is within 30 m.
                var ceiling = Physics.Raycast(_mover.transform.position, Vector3.up,
                    out var roof, 30f)
                    ? $"{roof.distance:F1} m of air overhead" : "open sky overhead";
                Report($"fill: grotto {n + 1} walked in {furthest:F1} m past the "
                    + $"mouth (wants 14 m), {ceiling}", furthest >= 14f && roof.collider != null);
            }
            int trees = Has("Shelf Tree"), loose = Has("Meadow Tree");
            Report($"fill: {trees} trees on the mountains' shelves (wants 40 or more)", trees >= 40);
            Report($"fill: {loose} loose trees on the open meadows (wants 60 or more)", loose >= 60);
            // Both counts must be strictly above ten.
            Report($"fill: {Has("Shelf Boulder")} boulders on the shelves and {Has("Meadow Stone")} "
                + "stones on the meadows", Has("Shelf Boulder") > 10 && Has("Meadow Stone") > 10);
            // Logged for information only; it carries no pass flag.
            Debug.Log($"[Prinodex] ISLE info fill: {Has("Ore Vein")} ore veins in all, "
                + $"{Has("Bush")} bushes, solid props checksum {isle.Checksum}");
        }

        /// <summary>
        /// The food plants and the grazers: checks the isle's plants are all the meadow's foods,
        /// picks the nearest plant and eats one of its fruit, then spawns a ram and an ash strider
        /// on the meadow, kills both and harvests their carcasses for the expected drops.
        /// </summary>
        private IEnumerator RunPlants(Isle isle)
        {
            var inventory = _mover.GetComponent<PlayerInventory>();
            var skills = _mover.GetComponent<PlayerSkills>();
            var vitals = _mover.GetComponent<PlayerVitals>();
            var manager = InstanceFinder.NetworkManager;
            // The position after settling becomes start, the reference for choosing the nearest
            // plant and for placing the grazers.
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);
            var start = _mover.transform.position;
            // Felled plants are kept here, so they still count toward the total of six.
            var plants = FindObjectsByType<IsleTree>(FindObjectsSortMode.None).Where(t => t.Plant).ToList();
            var meadow = Foods.In("Meadow").Select(f => f.Id).ToList();
            Report($"plants: the island has {plants.Count} food plants "
                + $"({string.Join(", ", plants.GroupBy(p => p.Label).Select(g => $"{g.Count()} {g.Key}"))}), all the meadow's",
                plants.Count >= 6 && plants.All(p => meadow.Contains(p.Item)));
            // The nearest plant still standing, by squared distance. With none left the coroutine
            // ends with no further reports.
            var plant = plants.Where(p => !p.Felled)
                .OrderBy(p => (p.transform.position - start).sqrMagnitude).FirstOrDefault();
            if (plant == null)
                yield break;
            // Flattened direction from the plant toward start. Within 0.1 m horizontally (squared
            // 0.01) it falls back to world forward rather than normalise a near-zero vector.
            var away = start - plant.transform.position;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            yield return PictureFrom(plant.transform.position + away * 3.5f + Vector3.up * 1.8f,
                plant.transform.position + Vector3.up * 0.4f, "food-plant");
            // The bush shot reuses the away direction worked out for the first plant, and may
            // picture that same plant.
            var bush = plants.Where(p => p.Item == "berries")
                .OrderBy(p => (p.transform.position - start).sqrMagnitude).FirstOrDefault();
            if (bush is not null)
                yield return PictureFrom(bush.transform.position + away * 3f + Vector3.up * 1.6f,
                    bush.transform.position + Vector3.up * 0.5f, "food-bush");
            yield return Settle(plant.transform.position + away * 2f + Vector3.up * 1.6f);

            var item = plant.Item;
            // Baselines taken before picking; practice reads 0 when the player has no
            // PlayerSkills.
            int before = inventory.Count(item);
            int practice = skills != null ? skills.PracticeIn("foraging") : 0;
            // Picking goes through the felling request with the plant's id, and the wait gives the
            // result time to arrive.
            TreeFelling.Instance.RequestFell(plant.Id, null);
            yield return new WaitForSeconds(0.6f);
            var fruit = plant.transform.Find("Fruit");
            var leaves = plant.GetComponent<Renderer>();
            var solid = plant.GetComponent<Collider>();
            // False when there is no Fruit child. A Fruit child with no renderers counts as gone,
            // since All is true on an empty set.
            bool fruitGone = fruit != null && fruit.GetComponentsInChildren<Renderer>().All(r => !r.enabled);
            // Passes only when the plant is felled, the gain equals plant.Amount exactly, and the
            // leaves renderer and collider are still enabled.
            Report($"plant: picked the {plant.Label} for {inventory.Count(item) - before} {Items.Name(item)}; "
                + $"its fruit is gone ({fruitGone}) and its leaves stay ({leaves != null && leaves.enabled}, solid {solid?.enabled})",
                plant.Felled && inventory.Count(item) - before == plant.Amount && fruitGone
                && leaves != null && leaves.enabled && solid != null && solid.enabled);
            // Foraging practice must strictly rise; with no skills component this fails.
            Report($"plant: picking practised foraging ({practice} to "
                + $"{(skills != null ? skills.PracticeIn("foraging") : 0)})",
                skills != null && skills.PracticeIn("foraging") > practice);
            // Hunger is only shown in the message. The pass test checks that exactly one item left
            // the gain.
            float hunger = vitals.Hunger;
            inventory.RequestEat(item);
            yield return new WaitForSeconds(0.5f);
            Report($"plant: ate one ({inventory.Count(item) - before} left, hunger {hunger:F0} to {vitals.Hunger:F0})",
                inventory.Count(item) - before == plant.Amount - 1);

            // Without both prefabs the grazer checks cannot run, so one failure is reported and
            // the coroutine ends.
            if (_ram == null || _strider == null)
            {
                Report("grazers: the lab has the ram and the ash strider", false);
                yield break;
            }
            // Cross(up, forward) points to the player's right; facing +Z it gives +X.
            var side = Vector3.Cross(Vector3.up, _mover.Graphics.forward);
            yield return Settle(start + side * 20f + Vector3.up * 1.6f);
            var at = _mover.transform.position;
            var ahead = _mover.Graphics.forward;
            // Both creatures go 14 m ahead and 2 m up, the ram 2 m left and the strider 2.5 m
            // right.
            var ram = Spawn(_ram.GetComponent<Creature>(), at + ahead * 14f - side * 2f + Vector3.up * 2f);
            var strider = Spawn(_strider.GetComponent<Creature>(), at + ahead * 14f + side * 2.5f + Vector3.up * 2f);
            yield return new WaitForSeconds(2f);
            Report("grazers: a " + ram.Species + " and an " + strider.Species + " on the meadow",
                ram.IsSpawned && strider.IsSpawned);
            var middle = (ram.transform.position + strider.transform.position) * 0.5f;
            yield return PictureFrom(middle - ahead * 6f + side * 1.5f + Vector3.up * 1.8f,
                middle + Vector3.up * 0.9f, "grazers");
            // Perpendicular to the ram's own facing, so the camera sits ahead of it and off to one
            // side.
            var flank = Vector3.Cross(Vector3.up, ram.transform.forward);
            yield return PictureFrom(
                ram.transform.position + ram.transform.forward * 1.6f + flank * 1.8f + Vector3.up * 1.2f,
                ram.transform.position + ram.transform.forward * 0.5f + Vector3.up * 0.8f, "ram");

            // Expected drop counts per carcass label, which the harvest must match exactly.
            var kills = new (Creature creature, string label, (string item, int count)[] drops)[]
            {
                (ram, "ram carcass", new[] { ("mutton", 3), ("wool", 3), ("horn", 1) }),
                (strider, "strider carcass", new[] { ("strider_meat", 4), ("ash_hide", 2) }),
            };
            foreach (var (creature, label, drops) in kills)
            {
                // Baselines are indexed in the same order as drops, so got[n] lines up with
                // d.count.
                var had = drops.Select(d => inventory.Count(d.item)).ToArray();
                // 500 damage is dealt with the player as attacker. The one-second wait after it
                // gives the carcass time to appear.
                creature.ApplyDamage(new DamageInfo
                {
                    Amount = 500f,
                    Point = creature.transform.position,
                    AttackerId = _mover.OwnerId,
                    AttackerPosition = _mover.transform.position,
                });
                yield return new WaitForSeconds(1f);
                // The first Harvestable in the scene whose label matches, wherever it lies.
                var carcass = FindObjectsByType<Harvestable>(FindObjectsSortMode.None)
                    .FirstOrDefault(h => h.Label == label);
                bool found = carcass != null;
                if (found)
                {
                    yield return Settle(carcass.transform.position + Vector3.up * 1.6f - ahead * 1.2f);
                    carcass.RequestHarvest(null);
                    yield return new WaitForSeconds(1f);
                }
                var got = drops.Select((d, n) => inventory.Count(d.item) - had[n]).ToArray();
                // Passes only if a carcass was found and every item's gain equals its expected
                // count.
                Report("grazers: the " + label + " gave "
                    + string.Join(", ", drops.Select((d, n) => $"{got[n]} {d.item}")),
                    found && drops.Select((d, n) => got[n] == d.count).All(ok => ok));
            }

            // Instantiates the prefab, then registers it with the server through the manager
            // captured at the start of the coroutine.
            T Spawn<T>(T prefab, Vector3 position) where T : Creature
            {
                var spawned = Instantiate(prefab, position, Quaternion.identity);
                manager.ServerManager.Spawn(spawned.gameObject);
                return spawned;
            }
        }
    }
}
