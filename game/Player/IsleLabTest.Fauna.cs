/*
 * A coroutine that spawns the lab's hound, thornjaw pack and stag near the player and reports a
 * pass or fail for each behaviour after timed waits. Steps run in a fixed order and depend on each
 * other. The tamed hound is needed for the guarding check. The campfire lit against the pack is
 * reused later for cooking. The stag's harvested venison is what gets cooked. Shared per-run state
 * lives in a Run value that is passed by ref to the placement and upkeep helpers.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Managing;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.World;
using Prinodex.World.Isle;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// Exercises the new fauna: the stag (charges when hurt, leaves a harvestable carcass), the thornjaw
    /// pack (kept off by the player's campfire) and the tameable hound (guards the player).
    /// </summary>
    public sealed partial class IsleLabTest : MonoBehaviour
    {
        /// <summary>
        /// State for one pass of the exercise, passed by ref so the helpers can read and update it.
        /// </summary>
        struct Run
        {
            public Vector3 Here;
            public IsleLabTest Lab;
            public NetworkManager Manager;
            public PlayerVitals Vitals;
        }

        struct HoundPairTest { public IsleLabTest Lab; public Vector3 At; public Hound First; public Hound Second; }
        struct CookBeforeMachineTest { public MachineWorld Machines; }
        struct FabricateTwoTierLabTest { public Isle Isle; }

        /// <summary>
        /// Each yield gives the creatures' AI real time to act. If any of the three prefabs is
        /// unassigned, a single failing report is made and the coroutine ends.
        /// </summary>
        IEnumerator Exercise()
        {
            var run = new Run { Lab = this };
            if (_stag == null || _thornjaw == null || _hound == null)
            {
                Report("creatures: the lab has the stag, thornjaw and hound prefabs", false);
                yield break;
            }
            var inventory = _mover.GetComponent<PlayerInventory>();
            run.Vitals = _mover.GetComponent<PlayerVitals>();
            var hud = _mover.GetComponent<PlayerHud>();
            run.Manager = InstanceFinder.NetworkManager;

            // stand in front of the nearest temple (or ahead of the player where there is none)
            var temple = HomeTemple.Nearest(_mover.transform.position);
            // For example, a temple at the origin facing +Z gives a spot at (0, 0, 16), and the
            // player settles 1.6 m above it.
            var spot = temple is not null ? temple.transform.position + temple.transform.forward * 16f : _mover.transform.position + Vector3.forward * 16f;
            yield return Settle(spot + Vector3.up * 1.6f);

            // --- the hound: it keeps its distance while wild, and is tamed with cooked venison ---
            run.Here = _mover.transform.position;
            // run.Here is refreshed just before this so the spawn spot is taken from where the
            // player now stands.
            var hound = Arrange<Hound>(_hound, GroundSpot(3f, 0f, ref run), ref run);
            yield return new WaitForSeconds(3f);
            float d = Vector3.Distance(hound.transform.position, _mover.transform.position);
            // The pass threshold of 5.5 m leaves slack below the 7 m the hound's label says it
            // keeps.
            Report($"hound: a wild ruin hound backed off to {d:F1} m (keeps 7 m)", d > 5.5f);

            inventory.AddItem("cooked_venison", 3);
            hud.SetOffering(hound);
            // Polls every 0.5 s for at most 25 s, so at most 50 checks, and leaves as soon as the
            // hound reports tamed.
            for (float waited = 0f; waited < 25f && !hound.Tamed; waited += 0.5f) yield return new WaitForSeconds(0.5f);
            // Clearing the offering stops the HUD from offering to the hound for the rest of the
            // run.
            hud.SetOffering(null);
            // Passes only if exactly one of the three added venison was used, leaving 2.
            Report($"hound: tamed with cooked venison (trust {hound.Trust:F0}%, {inventory.Count("cooked_venison")} of 3 venison left)", hound.Tamed && inventory.Count("cooked_venison") == 2);
            yield return Picture("tier2-hound");

            // --- the thornjaw pack: they hunt as one, bite players and their hound, and keep off a fire ---
            float healthBefore = run.Vitals.Health, houndBefore = hound.Health;
            var jaws = new List<Thornjaw>();
            // Spawns three thornjaws, passing -30, 0 and 30 as GroundSpot's second argument.
            for (int i = 0; i < 3; i++) jaws.Add(Arrange<Thornjaw>(_thornjaw, GroundSpot(17f, -30f + i * 30f, ref run), ref run));

            bool hunted = false, defended = false;
            float worstBite = 0f;
            for (float waited = 0f; waited < 14f; waited += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
                // The |= flags latch, so a single sample of hunting or guarding is enough to pass.
                hunted |= jaws.Exists(j => j != null && j.Hunting);
                defended |= hound.Guarding;
                // Tracks the largest combined loss since the start. For example, the player down
                // 10 and the hound down 5 gives 15.
                worstBite = Mathf.Max(worstBite, (healthBefore - run.Vitals.Health) + (houndBefore - hound.Health));
                Keep(ref run);
                // With 0.25 s steps, only waited = 5.25 falls in this window, so exactly one
                // picture is taken.
                if (waited > 5f && waited < 5.3f) yield return Picture("tier2-thornjaws");
            }
            // A destroyed thornjaw (null) counts as hurt, as does one below 45 health.
            int hurt = jaws.FindAll(j => j == null || j.Health < 45f).Count;
            Report($"thornjaws: the pack hunted ({hunted}) and bit the player or the hound ({worstBite:F0} health lost between them)", hunted && worstBite > 0f);
            Report($"hound: guarded the player ({defended}); {hurt} thornjaws hurt", defended && hurt > 0);

            // The hound is removed so it cannot fight the pack during the campfire check.
            if (hound != null && hound.IsSpawned) hound.Despawn();

            // light a campfire by the player; the pack must keep off it and give up the hunt
            inventory.AddItem("campfire", 1);
            inventory.RequestPlaceCampfire(_mover.transform.position + _mover.Graphics.forward * 1.2f);
            yield return new WaitForSeconds(1f);
            // Only a fire lit within 4 m counts. If none is found, the loop below never runs and
            // the fire report fails.
            var fire = Campfire.NearestLit(_mover.transform.position, 4f);
            float closestJaw = float.MaxValue; bool kited = false;
            float healthBeforeFire = run.Vitals.Health, worstFeed = 0f;
            for (float waited = 0f; waited < 20f && fire != null; waited += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
                foreach (var j in jaws)
                {
                    // Only living jaws with at least 13.500001 health count toward the closest
                    // distance to the fire.
                    if (j != null && j.Alive && j.Health >= 13.500001f)
                        closestJaw = Mathf.Min(closestJaw, Vector3.Distance(j.transform.position, fire.transform.position));
                }
                worstFeed = Mathf.Max(worstFeed, healthBeforeFire - run.Vitals.Health);
                // After 2 s, if every jaw is gone, dead or no longer hunting, the pack counts as
                // having given up and the wait ends early.
                if (waited > 2f && jaws.TrueForAll(j => j == null || !j.Alive || !j.Hunting)) { kited = true; break; }
            }
            // Passes only if no counted jaw came within 7 m of the fire.
            Report($"thornjaws: kept off by the campfire (closest {closestJaw:F1} m from it, the player bitten {worstFeed:F0}), and gave up ({kited})", fire != null && closestJaw > 7f && kited);

            foreach (var j in jaws) if (j != null && j.IsSpawned) j.Despawn();

            // --- the stag: harvestable carcass, and a hurt one charges ---
            var side = Vector3.Cross(Vector3.up, _mover.Graphics.forward);
            yield return Settle(run.Here + side * 18f + Vector3.up * 1.6f);

            var stag = Arrange<Stag>(_stag, _mover.transform.position + side * 8f + Vector3.up * 2f, ref run);
            yield return new WaitForSeconds(1.5f);
            healthBefore = run.Vitals.Health;
            // A 10-point hit should provoke a charge. The loop samples every 0.1 s for up to 5 s
            // and stops once the player loses health.
            stag.ApplyDamage(new DamageInfo { Amount = 10f, Point = stag.transform.position, AttackerId = _mover.OwnerId, AttackerPosition = _mover.transform.position });
            bool charged = false;
            for (float waited = 0f; waited < 5f; waited += 0.1f) { yield return new WaitForSeconds(0.1f); charged |= stag.Charging; if (run.Vitals.Health < healthBefore) break; }
            Report($"stag: hurt, it charged ({charged}) and headbutted the player ({healthBefore - run.Vitals.Health:F0} health)", charged && run.Vitals.Health < healthBefore);
            yield return Picture("tier2-stag");

            Keep(ref run);
            // 200 damage is meant to kill the stag outright so it leaves its carcass.
            stag.ApplyDamage(new DamageInfo { Amount = 200f, Point = stag.transform.position, AttackerId = _mover.OwnerId, AttackerPosition = _mover.transform.position });
            yield return new WaitForSeconds(1f);
            // The carcass is found by its label among every Harvestable in the scene.
            var carcass = Object.FindObjectsByType<Harvestable>(FindObjectsSortMode.None).FirstOrDefault(h => h.Label == "stag carcass");
            Report("stag: left a carcass" + (carcass != null ? $" ({carcass.Label})" : ""), carcass != null);
            if (carcass != null)
            {
                // The player stands 1 m behind the carcass, relative to the way it faces.
                yield return Settle(carcass.transform.position + Vector3.up * 1.6f + _mover.Graphics.forward * -1f);
                carcass.RequestHarvest(null);
                yield return new WaitForSeconds(1f);
            }
            int venison = inventory.Count("venison");
            // Passes with at least 4 venison and 2 antlers in the inventory.
            Report($"stag: harvested {venison} venison and {inventory.Count("antler")} antlers", venison >= 4 && inventory.Count("antler") >= 2);

            // Cooking is only tried when both the campfire and some harvested venison exist.
            if (fire != null && venison > 0)
            {
                // cook some at that fire, standing back by it first
                yield return Settle(fire.transform.position + _mover.Graphics.forward * -1.8f + Vector3.up * 1.6f);
                int before = inventory.Count("cooked_venison");
                // Loads one venison into the fire's machine slot, waits 11 s for it to cook, then
                // takes everything out.
                MachineWorld.Instance.RequestLoad(MachineWorld.KeyOf(fire), "venison", 1, null);
                yield return new WaitForSeconds(11f);
                MachineWorld.Instance.RequestTakeAll(MachineWorld.KeyOf(fire), null);
                yield return new WaitForSeconds(0.3f);
                Report($"cooking: cooked venison at the fire ({inventory.Count("cooked_venison") - before} more)", inventory.Count("cooked_venison") > before);
            }

            // The IsSpawned check skips the despawn if the hound was already removed earlier.
            if (hound != null && hound.IsSpawned) hound.Despawn();
        }
    }
}
