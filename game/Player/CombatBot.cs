using System.Collections;
using FishNet.Object;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>The combat test's pretend player: walks to a resource bush, harvests it, eats what came off, then
    /// draws a gun and shoots the nearest deer.
    ///
    /// Every step goes through the same things you'd use by hand: it sets the mover's scripted move and nothing
    /// else, harvests through the HUD's nearest harvestable, eats through the inventory, draws through SetDrawn,
    /// and fires through FireAt.</summary>
    [RequireComponent(typeof(PlayerMover))]
    public sealed class CombatBot : NetworkBehaviour
    {
        public override void OnStartClient()
        {
            base.OnStartClient();
            // Runs only on the owning client, and only when launched for the combat test.
            if (IsOwner && Core.LaunchArgs.Current.CombatTest) StartCoroutine(Run());
        }

        IEnumerator Run()
        {
            var mover = GetComponent<PlayerMover>();
            var hud = GetComponent<PlayerHud>();
            var inventory = GetComponent<PlayerInventory>();
            var weapon = GetComponent<PlayerWeapon>();

            yield return new WaitForSeconds(3f);        // the world has to exist before anything can be reached for

            // --- reach for it: walk to the nearest ready bush -------------------------------------------------------
            Combat.Harvestable bush = null;
            float best = float.MaxValue;
            // Skips bushes that aren't Ready and keeps the nearest of the rest. If none is ready,
            // the walk and harvest are skipped.
            foreach (var candidate in Combat.Harvestable.All)
            {
                float d = Vector3.Distance(candidate.transform.position, transform.position);
                if (candidate.Ready && d < best) { best = d; bush = candidate; }
            }

            if (bush != null)
            {
                // Gives up after 20 s in case it gets stuck. Flat ignores height, so arriving
                // means within 1.8 m across the ground.
                float walkUntil = Time.time + 20f;
                while (Time.time < walkUntil && Flat(bush.transform.position) is var there
                                              && Vector3.Distance(there, Flat(transform.position)) > 1.8f)
                {
                    Vector3 to = Flat(bush.transform.position) - Flat(transform.position);
                    // Normalised, so it pushes at full input whatever the distance.
                    mover.ScriptedMove = new Vector2(to.x, to.z).normalized;
                    yield return null;
                }
                // Cleared after the loop, or the mover would keep walking on its own.
                mover.ScriptedMove = Vector2.zero;
                Debug.Log($"[Prinodex] Combat bot reached the bush ({Vector3.Distance(bush.transform.position, transform.position):F1} m).");

                // --- harvest it -------------------------------------------------------------------------------------
                hud.NearestHarvestable()?.RequestHarvest();
            }

            // --- give it a moment to settle, then eat something -----------------------------------------------------
            yield return new WaitForSeconds(9f);
            string food = inventory.BestFood();
            if (food != null) inventory.RequestEat(food);

            // --- then find the nearest deer, draw, and shoot it a few times the way a player would — aiming at a
            // point, not calling Kill.
            yield return new WaitForSeconds(2f);
            Creatures.Deer deer = null;
            foreach (var c in Creatures.Creature.All)
                if (c is Creatures.Deer d && (deer == null || Vector3.Distance(d.transform.position, transform.position)
                                              < Vector3.Distance(deer.transform.position, transform.position))) deer = d;

            if (deer == null) { Debug.Log("[Prinodex] Combat bot: no deer to shoot."); yield break; }

            weapon.SetDrawn(true);
            yield return new WaitForSeconds(0.5f);
            // At most 16 shots. It stops once the deer is dead or destroyed, since a destroyed
            // Unity object compares equal to null.
            for (int shot = 0; shot < 16 && deer != null && deer.Alive; shot++)
            {
                // With the magazine empty, it reloads and waits 2 s before this shot.
                if (weapon.Magazine == 0) { weapon.Reload(); yield return new WaitForSeconds(2f); }
                weapon.FireAt(deer.transform.position + Vector3.up * 0.85f);        // the chest, so the shot carries
                yield return new WaitForSeconds(0.45f);
            }
            Debug.Log("[Prinodex] Combat bot finished.");
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
