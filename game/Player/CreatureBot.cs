/*
 * Runs a scripted creature check on the owning client only, as one coroutine of stages taken in
 * order. The stages are pick a ready bush, tame a fox, shoot and butcher a deer, then idle. A
 * stage whose target isn't found is skipped with a log line, and the run goes on. Movement comes
 * only from writing PlayerMover.ScriptedMove, and WalkTo always zeroes it on exit. Nearest
 * searches the whole scene for components, while NearestCreature walks Creature.All.
 */
using System.Collections;
using FishNet.Object;
using Prinodex.Combat;
using Prinodex.Creatures;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>A creature test driver: with the creature test launch flag, the owning player picks a berry bush, feeds
    /// a fox until it is tamed, shoots a deer and harvests it, then stands still to check nothing hurts it.</summary>
    [RequireComponent(typeof(PlayerMover))]
    public sealed class CreatureBot : NetworkBehaviour
    {
        /// <summary>
        /// These are filled at the start of Run, so they are valid only inside the coroutine.
        /// </summary>
        PlayerMover _mover;
        PlayerHud _hud;
        PlayerWeapon _weapon;

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (IsOwner && LaunchArgs.Current.CreatureTest) StartCoroutine(Run());
        }

        IEnumerator Run()
        {
            _mover = GetComponent<PlayerMover>();
            _hud = GetComponent<PlayerHud>();
            _weapon = GetComponent<PlayerWeapon>();
            var vitals = GetComponent<PlayerVitals>();

            // Give the creatures a head start, then wait up to twenty seconds for both a fox and a deer.
            yield return new WaitForSeconds(3f);
            // Polls every half second, up to forty times, and stops early once both a fox and a
            // deer exist. If either is still missing, its stage below finds null and is skipped.
            for (float wait = 0; wait < 20f && (NearestCreature<Fox>(_ => true) == null || NearestCreature<Deer>(_ => true) == null); wait += 0.5f)
                yield return new WaitForSeconds(0.5f);

            // The berry bush: walk over and pick it.
            var bush = Nearest<Harvestable>(h => h.Ready && h.Item == "berries");
            if (bush != null)
            {
                yield return WalkTo(bush.transform.position, 1.8f, 1f, 25f);
                // Harvests whatever the HUD reports as nearest, which may differ from the bush
                // that was walked to. The log then tells the two apart.
                var near = _hud.NearestHarvestable();
                near?.RequestHarvest(null);
                yield return new WaitForSeconds(1f);
                Debug.Log($"[Prinodex] Creature bot: bush {Vector3.Distance(bush.transform.position, transform.position):F1} m away, {(near != null ? "picked " + near.Label : "nothing in reach")}.");
            }
            else Debug.Log("[Prinodex] Creature bot: no berry bush ready.");

            // The fox: offer it food until it is tamed.
            var kit = NearestCreature<Fox>(k => !k.Tamed);
            if (kit != null)
            {
                // Stops 10 m away; the loop below closes in slowly.
                yield return WalkTo(kit.transform.position, 10f, 1f, 30f);
                float tameBy = Time.time + 30f;
                // `kit != null` uses Unity's null check, so a destroyed fox ends the loop.
                while (Time.time < tameBy && kit != null && !kit.Tamed)
                {
                    _hud.SetOffering(kit);
                    var dir = kit.transform.position - transform.position; dir.y = 0;
                    // Creeps at 0.45 speed while the fox is more than 3 m away, and stands still
                    // once it is closer.
                    _mover.ScriptedMove = dir.magnitude > 3f ? new Vector2(dir.x, dir.z).normalized * 0.45f : Vector2.zero;
                    yield return null;
                }
                _hud.SetOffering(null);
                _mover.ScriptedMove = Vector2.zero;
                Debug.Log($"[Prinodex] Creature bot: fox {(kit != null && kit.Tamed ? "tamed" : "not tamed")}.");
            }

            // The deer: stand off, and fire on it until it is down or the shots run out.
            var deer = NearestCreature<Deer>(_ => true);
            if (deer != null)
            {
                yield return WalkTo(deer.transform.position, 12f, 1f, 30f);
                Debug.Log($"[Prinodex] Creature bot: shooting at a deer {Vector3.Distance(deer.transform.position, transform.position):F1} m away.");
                _weapon.SetDrawn(true);
                yield return new WaitForSeconds(0.5f);
                int shots = 0;
                // At most 14 shots, each aimed 0.75 above the deer's position. An empty magazine
                // triggers a reload and a 2 s wait before the next shot.
                while (deer != null && deer.Alive && shots < 14)
                {
                    if (_weapon.Magazine == 0) { _weapon.Reload(); yield return new WaitForSeconds(2f); }
                    _weapon.FireAt(deer.transform.position + Vector3.up * 0.75f);
                    shots++;
                    yield return new WaitForSeconds(0.4f);
                }
                _weapon.SetDrawn(false);
                yield return new WaitForSeconds(1.5f);

                // The carcass: walk to it and haul the meat off.
                var meat = Nearest<Harvestable>(h => h.Ready && h.Label.Contains("deer"));
                if (meat != null)
                {
                    yield return WalkTo(meat.transform.position, 1.8f, 1f, 25f);
                    _hud.NearestHarvestable()?.RequestHarvest(null);
                }
                Debug.Log($"[Prinodex] Creature bot: deer hunt done after {shots} shots, carcass {(meat != null ? "found" : "not found")}.");
            }

            // Then stand still for half a minute and check that nothing hurt the player.
            float hurtBefore = vitals.LastHurtTime;
            yield return new WaitForSeconds(30f);
            // An unchanged LastHurtTime after 30 s counts as not hurt. Approximately compares the
            // floats.
            Debug.Log($"[Prinodex] Creature bot: {(Mathf.Approximately(vitals.LastHurtTime, hurtBefore) ? "left alone on the home island, as intended" : "struck on the home island (gale-rays too close)")}.");
            Debug.Log("[Prinodex] Creature bot finished.");
        }

        /// <summary>
        /// Walks on the flat (y zeroed) until within stopDistance or until timeout seconds pass.
        /// Zeroing after the loop stops the player on either exit.
        /// </summary>
        IEnumerator WalkTo(Vector3 target, float stopDistance, float speed, float timeout)
        {
            float until = Time.time + timeout;
            while (Time.time < until)
            {
                var dir = target - transform.position; dir.y = 0;
                if (dir.magnitude <= stopDistance) break;
                _mover.ScriptedMove = new Vector2(dir.x, dir.z).normalized * speed;
                yield return null;
            }
            _mover.ScriptedMove = Vector2.zero;
        }

        /// <summary>
        /// Scans every loaded object of type T. The filter runs only for closer candidates, and on
        /// equal distances the first one found is kept.
        /// </summary>
        T Nearest<T>(System.Func<T, bool> where) where T : Component
        {
            T best = null; float bestD = float.MaxValue;
            foreach (var item in FindObjectsByType<T>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(item.transform.position, transform.position);
                if (d < bestD && where(item)) { best = item; bestD = d; }
            }
            return best;
        }

        T NearestCreature<T>(System.Func<T, bool> where) where T : Creature
        {
            T best = null; float bestD = float.MaxValue;
            foreach (var c in Creature.All)
            {
                // The type pattern both filters and casts, so only creatures of type T reach the
                // filter.
                if (c is not T t || !where(t)) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d < bestD) { best = t; bestD = d; }
            }
            return best;
        }
    }
}
