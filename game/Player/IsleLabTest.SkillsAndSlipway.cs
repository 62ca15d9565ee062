/*
 * Runs lab checks as coroutines on the player object `_mover`. Each check settles the player near
 * the isle's first spawn, drives play through the player's request methods and waits fixed seconds
 * for the effects. It then calls `Report` with a description and a pass flag. Steps within a check
 * build on each other: inventory counts carry over between steps, and slipway counts read the
 * world-wide `ShipyardSlip.All` list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Prinodex.Combat;
using Prinodex.Ship;
using Prinodex.World;
using UnityEngine;

namespace Prinodex.Player
{
    public sealed partial class IsleLabTest : MonoBehaviour
    {
        private IEnumerator SkillsCheck(Prinodex.World.Isle.Isle isle)
        {
            PlayerInventory inventory = _mover.GetComponent<PlayerInventory>();
            PlayerCrafting crafting = _mover.GetComponent<PlayerCrafting>();
            PlayerSkills skills = _mover.GetComponent<PlayerSkills>();
            AdminPanel admin = _mover.GetComponent<AdminPanel>();
            // Without `PlayerSkills` no later step can read practice, so one failed report ends
            // this check.
            if (skills == null)
            {
                Report("skills: the player has practice skills", false);
                yield break;
            }
            // Passes only if every skill in `Skills.All` has zero practice and level 1; the
            // message lists the practice values in the same order.
            Report("skills: a new character has no practice (" + string.Join(", ", Skills.All.Select(s => skills.PracticeIn(s))) + "), all level 1",
                Skills.All.All(s => skills.PracticeIn(s) == 0 && skills.SkillLevel(s) == 1));
            // The player settles before the tree search, so "nearest" is measured from this spot.
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);

            Vector3 start = _mover.transform.position;
            // Only standing trees whose label ends in " tree" count; of these, the two nearest are
            // taken. The first is felled at level 1 and the second after the level is raised.
            List<IsleTree> trees = FindObjectsByType<IsleTree>(FindObjectsSortMode.None)
                .Where(t => t.What == IsleTree.Kind.Tree && !t.Felled && t.Label.EndsWith(" tree"))
                .OrderBy(t => Vector3.Distance(t.transform.position, start))
                .Take(2)
                .ToList();
            if (trees.Count < 2)
            {
                Report("skills: two trees near the start", false);
                yield break;
            }

            // The felling time is read before felling, at the current level; level 1 must give
            // exactly 3 s.
            float slowSeconds = TreeFelling.SecondsFor(trees[0]);
            yield return FellTree(trees[0]);
            int firstWood = inventory.Count("wood");
            Report(string.Format("woodcutting: a tree at level 1 gave its {0} of {1} wood in {2:F1} s and {3} practice", firstWood, trees[0].Amount, slowSeconds, skills.PracticeIn("woodcutting")),
                firstWood == trees[0].Amount && skills.PracticeIn("woodcutting") > 0 && Mathf.Approximately(slowSeconds, 3f));
            // The admin request sets woodcutting to level 10; the 0.4 s wait lets it apply before
            // the second timing is read.
            admin.RequestSkill(admin, "woodcutting", 10);
            yield return new WaitForSeconds(0.4f);

            float fastSeconds = TreeFelling.SecondsFor(trees[1]);
            yield return FellTree(trees[1]);
            // The inventory keeps the first tree's wood, so the second tree's yield is the
            // difference.
            int secondWood = inventory.Count("wood") - firstWood;
            // Level 10 must bring the time under 70% of the level-1 time (under 2.1 s when that
            // was 3 s). The yield must lie from Amount up to the ceiling of 1.45×Amount; for
            // Amount 4, 4×1.45 = 5.8 allows 4 to 6.
            Report(string.Format("woodcutting: set to level {0}, a tree takes {1:F2} s and gave {2} for its {3}", skills.SkillLevel("woodcutting"), fastSeconds, secondWood, trees[1].Amount),
                skills.SkillLevel("woodcutting") == 10 && fastSeconds < slowSeconds * 0.7f && secondWood >= trees[1].Amount && secondWood <= Mathf.CeilToInt(trees[1].Amount * 1.45f));
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);

            // The 20 wood pays for the campfire; the 6 s wait covers the craft, and exactly one
            // campfire must result.
            inventory.AddItem("wood", 20);
            crafting.RequestCraft("campfire", 1);
            yield return new WaitForSeconds(6f);
            Report(string.Format("carpentry: making a campfire practised it ({0})", skills.PracticeIn("carpentry")),
                inventory.Count("campfire") == 1 && skills.PracticeIn("carpentry") > 0);

            // The campfire goes 3 m ahead of where the player faces, with its height snapped to
            // the ground.
            Vector3 spot = _mover.transform.position + _mover.Graphics.forward * 3f;
            spot.y = isle.GroundHeight(spot);
            inventory.RequestPlaceCampfire(spot);
            yield return new WaitForSeconds(1f);

            // If no lit fire is found within 6 m, the meat is never loaded and the report fails on
            // the null fire.
            Campfire fire = Campfire.NearestLit(_mover.transform.position, 6f);
            if (fire != null)
            {
                inventory.AddItem("raw_meat", 2);
                MachineWorld.Instance.RequestLoadAll(MachineWorld.KeyOf(fire), null);
                yield return new WaitForSeconds(0.5f);
            }
            // Passes only if cooking practice equals twice `Skills.Practice(1)` after the two
            // pieces of meat are loaded.
            Report(string.Format("cooking: meat on the fire practised it ({0})", skills.PracticeIn("cooking")),
                fire != null && skills.PracticeIn("cooking") == 2 * Skills.Practice(1));

            // The inventory panel is shown only while the picture is taken.
            InventoryPanel panel = _mover.GetComponent<InventoryPanel>();
            panel.LabShow(true);
            yield return Picture("skills");
            panel.LabShow(false);
        }

        private IEnumerator SlipRemoveCheck(Prinodex.World.Isle.Isle isle)
        {
            PlayerInventory inventory = _mover.GetComponent<PlayerInventory>();
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);

            inventory.AddItem("large_slipway", 1);
            ShipyardSlip slip = null;
            float[] turns = { 0f, 90f, 180f, 270f, 45f, 135f, 225f, 315f };
            // Up to eight placements are tried: the first at the current heading, and each later
            // one after a further 45° turn, so the tries cover the full circle.
            for (int i = 0; i < turns.Length; i++)
            {
                _mover.LookTowards(_mover.Graphics.eulerAngles.y + (turns[i] == 0f ? 0f : 45f));
                yield return new WaitForSeconds(0.3f);
                // Passes `true` after adding the `large_slipway` item; the other checks pass
                // `false` with the plain `slipway` item.
                inventory.RequestPlaceSlipway(_mover.Graphics.eulerAngles.y, true);
                yield return new WaitForSeconds(0.8f);
                slip = ShipyardSlip.All.FirstOrDefault();
                if (slip != null) break;
            }
            if (slip == null)
            {
                Report("slip remove: a slipway set down", false);
                yield break;
            }

            // `ServerLaunch` returns null on success; any error text is added to the report
            // message.
            slip.LabSetWorking(ShipPresets.Meridian());
            string shipName = null;
            string error = slip.ServerLaunch(_mover.OwnerId, out shipName);
            yield return new WaitForSeconds(2f);

            var ship = slip.Berthed;
            // Counts cargo objects parented under the berthed ship; at least four must be aboard.
            int aboard = ShipCargo.All.Count(c => c != null && ship != null && c.transform.IsChildOf(ship.transform));
            Report(string.Format("slip remove: the Meridian berthed with its fittings ({0}{1}; {2} aboard)", ship != null, error != null ? ": " + error : "", aboard),
                ship != null && aboard >= 4);
            if (ship == null) yield break;

            // After removal, the lists are counted with `!= null`, which skips objects Unity
            // reports as destroyed. The check passes only if no slipway, ship, crate, locker or
            // part crafter remains.
            slip.ServerRemove();
            yield return new WaitForSeconds(1f);

            int slips = ShipyardSlip.All.Count(x => x != null);
            int ships = ShipController.All.Count(c => c != null);
            int crates = ShipCargo.All.Count(c => c != null);
            int fittings = Placed.All.Count(p => p != null && (p.Item == "locker" || p.Item == "part_crafter"));
            Report(string.Format("slip remove: slipway, ship and fittings all gone ({0} slipways, {1} ships, {2} crates on decks, {3} lockers and crafters)", slips, ships, crates, fittings),
                slips == 0 && ships == 0 && crates == 0 && fittings == 0);
        }

        private IEnumerator SlipwayCraftCheck(Prinodex.World.Isle.Isle isle)
        {
            PlayerInventory inventory = _mover.GetComponent<PlayerInventory>();
            PlayerCrafting crafting = _mover.GetComponent<PlayerCrafting>();
            CraftingPanel panel = _mover.GetComponent<CraftingPanel>();
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);

            // A new character must carry no slipway.
            Report(string.Format("slipway craft: a new character has none ({0})", inventory.Count("slipway")), inventory.Count("slipway") == 0);
            // 60 wood and 14 metal is one metal short of the 60 wood and 15 metal the pass
            // conditions below expect. A refusal leaves `Making` null and the wood at 60.
            inventory.AddItem("wood", 60);
            inventory.AddItem("metal", 14);
            crafting.RequestCraft("slipway", 1);
            yield return new WaitForSeconds(0.5f);
            Report(string.Format("slipway craft: refused one metal short (making {0}, {1} wood kept)", crafting.Making?.Name, inventory.Count("wood")),
                crafting.Making == null && inventory.Count("wood") == 60);

            // One more metal makes exactly the recipe, so after the craft both counts must reach
            // zero.
            inventory.AddItem("metal", 1);
            panel.LabShow(Recipes.Kind.Crafting);
            yield return Picture("slipway-recipe");
            // Passing a null kind hides the crafting panel again after the recipe picture.
            panel.LabShow(default(Recipes.Kind?));
            crafting.RequestCraft("slipway", 1);
            yield return new WaitForSeconds(12.6f);
            Report(string.Format("slipway craft: made by hand for 60 wood and 15 metal ({0} slipway, {1} wood and {2} metal left)", inventory.Count("slipway"), inventory.Count("wood"), inventory.Count("metal")),
                inventory.Count("slipway") == 1 && inventory.Count("wood") == 0 && inventory.Count("metal") == 0);

            // The loop stops as soon as any slipway exists, after at most eight 45° turns.
            for (int i = 0; i < 8 && ShipyardSlip.All.Count == 0; i++)
            {
                _mover.LookTowards(_mover.Graphics.eulerAngles.y + 45f);
                yield return new WaitForSeconds(0.3f);
                inventory.RequestPlaceSlipway(_mover.Graphics.eulerAngles.y, false);
                yield return new WaitForSeconds(0.8f);
            }
            Report(string.Format("slipway craft: the crafted one sets down ({0} placed, {1} left)", ShipyardSlip.All.Count, inventory.Count("slipway")),
                ShipyardSlip.All.Count == 1 && inventory.Count("slipway") == 0);

            // 120 wood and 30 metal pay for two crafts. After the first, the empty placed slipway
            // must be gone and one carried.
            inventory.AddItem("wood", 120);
            inventory.AddItem("metal", 30);
            crafting.RequestCraft("slipway", 1);
            yield return new WaitForSeconds(12.6f);
            Report(string.Format("slipway craft: a new one replaces the empty one ({0} placed, {1} carried)", ShipyardSlip.All.Count, inventory.Count("slipway")),
                ShipyardSlip.All.Count == 0 && inventory.Count("slipway") == 1);

            // Refused because one is carried: the wood stays at 120 − 60 = 60.
            crafting.RequestCraft("slipway", 1);
            yield return new WaitForSeconds(0.5f);
            Report(string.Format("slipway craft: refused while carrying one (making {0}, {1} wood kept)", crafting.Making?.Name, inventory.Count("wood")),
                crafting.Making == null && inventory.Count("wood") == 60);

            for (int i = 0; i < 8 && ShipyardSlip.All.Count == 0; i++)
            {
                _mover.LookTowards(_mover.Graphics.eulerAngles.y + 45f);
                yield return new WaitForSeconds(0.3f);
                inventory.RequestPlaceSlipway(_mover.Graphics.eulerAngles.y, false);
                yield return new WaitForSeconds(0.8f);
            }
            ShipyardSlip slip = ShipyardSlip.All.FirstOrDefault();
            if (slip == null)
            {
                Report("slipway craft: set down again to berth a ship", false);
                yield break;
            }

            // `LabUsePreset` readies a ship before the launch; the berth is checked after a 2 s
            // wait.
            slip.LabUsePreset();
            string shipName = null;
            string error = slip.ServerLaunch(_mover.OwnerId, out shipName);
            yield return new WaitForSeconds(2f);
            Report(string.Format("slipway craft: a ship is berthed ({0}{1})", slip.Berthed != null, error != null ? ": " + error : ""), slip.Berthed != null);

            // With a ship berthed, a further craft must succeed and leave the occupied slipway
            // placed, so one is placed and one carried.
            crafting.RequestCraft("slipway", 1);
            yield return new WaitForSeconds(12.6f);
            Report(string.Format("slipway craft: the occupied one stays when another is made ({0} placed, ship berthed {1}, {2} carried)", ShipyardSlip.All.Count, slip != null && slip.Berthed != null, inventory.Count("slipway")),
                ShipyardSlip.All.Count == 1 && slip != null && slip.Berthed != null && inventory.Count("slipway") == 1);
        }

        private IEnumerator SlipwayStandCheck(Prinodex.World.Isle.Isle isle)
        {
            PlayerInventory inventory = _mover.GetComponent<PlayerInventory>();
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);

            // Placement tries up to eight headings, 45° apart, until a slipway appears.
            inventory.AddItem("slipway", 1);
            ShipyardSlip slip = null;
            for (int i = 0; i < 8 && slip == null; i++)
            {
                _mover.LookTowards(_mover.Graphics.eulerAngles.y + 45f);
                yield return new WaitForSeconds(0.3f);
                inventory.RequestPlaceSlipway(_mover.Graphics.eulerAngles.y, false);
                yield return new WaitForSeconds(0.8f);
                slip = ShipyardSlip.All.FirstOrDefault();
            }
            Report(string.Format("slipway: set down ({0})", slip != null), slip != null);
            if (slip == null) yield break;

            // The keel beam's top is taken as local y −2.3. The player settles 1.6 m above it, at
            // local x 1.3 and z 0.8.
            float beamTop = -2.3f;
            yield return Settle(slip.transform.TransformPoint(1.3f, beamTop + 1.6f, 0.8f));
            // Feet height is the player's local y minus 1.05 and must be within 0.3 m of the beam
            // top. For example, a local y of −1.2 gives feet at −2.25, 0.05 m off, which passes.
            float feet = slip.transform.InverseTransformPoint(_mover.transform.position).y - 1.05f;
            Report(string.Format("slipway: you can stand on the cradle's keel beam (feet at {0:F2} m, the beam's top at {1:F2})", feet, beamTop),
                Mathf.Abs(feet - beamTop) < 0.3f);

            // The aim point is 1 m above the beam top, on the centre line, 1.6 m below the area's
            // `yMin` edge in local z.
            Vector3 aim = slip.transform.TransformPoint(0f, beamTop + 1f, slip.GridToLocal(0f, slip.Area.yMin).z - 1.6f);
            // The scripted grapple gets 0.6 s to fire and catch.
            _mover.Scripted = new PlayerMover.ScriptedControls { GrappleAt = aim };
            yield return new WaitForSeconds(0.6f);

            Vector3[] rope = new Vector3[8];
            // `RopePoints` fills the buffer and returns the count; the last point is taken as the
            // hook.
            Vector3 hook = rope[_mover.RopePoints(rope) - 1];
            Report(string.Format("slipway: your hook catches its winch post ({0}, {1:F2} m from where you aimed)", _mover.SimGrappling, Vector3.Distance(hook, aim)),
                _mover.SimGrappling && Vector3.Distance(hook, aim) < 1.5f);
            // The player lets go of the rope before the launch.
            _mover.Scripted = new PlayerMover.ScriptedControls { LetGo = true };
            yield return new WaitForSeconds(0.5f);

            // The berth must still accept a ship after the player has stood and grappled on it.
            slip.LabUsePreset();
            string shipName = null;
            string error = slip.ServerLaunch(_mover.OwnerId, out shipName);
            yield return new WaitForSeconds(2f);
            Report(string.Format("slipway: a ship still launches into the berth ({0}{1})", slip.Berthed != null, error != null ? ": " + error : ""), slip.Berthed != null);
        }
    }
}
