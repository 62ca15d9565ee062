/*
 * Two lab checks run as coroutines on an isle. The first places a slipway, launches it and finds
 * level ground inside its shield. It then places a crew chest with and without a crew and follows
 * who may open it as members join and leave. The second sets the zone rule so that death drops a
 * pack, checks the pack's contents, timer and prompt, takes everything back, then dies where
 * nothing drops and lets a last pack run out. Both move the player with Settle, wait fixed times
 * for server requests to land and record each outcome with Report, and the second puts the saved
 * static ZoneRules.Planned back before each exit after changing it.
 */
using FishNet.Object;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.Net;
using Prinodex.Ship;
using Prinodex.Weather;
using Prinodex.World;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Prinodex.World.Isle;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>Lab checks run on an isle.</summary>
    public sealed partial class IsleLabTest : MonoBehaviour
    {
        // ── crew chest — its crew's, until the crew is gone ──────────────────
        //
        // A slipway raises the shield the chest must stand inside; the chest is refused
        // without a crew, opens for its crew only, and for anyone once the crew is gone.
        private IEnumerator CrewChestKeepsToItsCrew(Isle isle)
        {
            PlayerInventory inventory = _mover.GetComponent<PlayerInventory>();
            Crews crews = Crews.Instance;
            int owner = _mover.OwnerId;

            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);

            Vector3 ground = _mover.transform.position;
            inventory.AddItem("crew_chest", 2);
            inventory.AddItem("slipway", 1);

            // Turn and try again until a slipway goes down.
            ShipyardSlip slipway = null;
            // Only the first pass keeps the current heading. Each later pass adds 45 degrees,
            // whatever the listed value, so the eight tries face 0 to 315 degrees in 45-degree
            // steps.
            foreach (float turn in new[] { 0f, 90f, 180f, 270f, 45f, 135f, 225f, 315f })
            {
                _mover.LookTowards(_mover.Graphics.eulerAngles.y + (turn == 0f ? 0f : 45f));
                yield return new WaitForSeconds(0.3f);
                inventory.RequestPlaceSlipway(_mover.Graphics.eulerAngles.y, false);
                // The wait gives the placement request time to spawn a slipway before
                // ShipyardSlip.All is read.
                yield return new WaitForSeconds(0.8f);
                slipway = ShipyardSlip.All.FirstOrDefault();
                if (slipway != null) break;
            }
            ShipyardField shield = slipway != null ? slipway.GetComponent<ShipyardField>() : null;
            // Every later step needs the shield and the crew registry, so a missing one ends the
            // check with a single failed report.
            if (slipway == null || shield == null || crews == null)
            {
                Report($"crew chest: a slipway ({slipway != null}) and crews ({crews != null})", false);
                yield break;
            }
            slipway.LabUsePreset();
            string why = null;
            // The refusal reason left in why is never read. The two-second wait lets the launch
            // take effect before the shield is searched.
            slipway.ServerLaunch(owner, out why);
            yield return new WaitForSeconds(2f);

            Vector3? found = null;
            // Tries sixteen bearings 22.5 degrees apart, each at 18, 24 and then 12 m from the
            // centre, dropping a ray from 60 m up over 140 m. A hit counts only off ships and
            // slipways, on ground tilted under 20 degrees and sheltered for the owner. The inner
            // break leaves the reach list, and the loop condition stops the bearings.
            for (int i = 0; i < 16 && !found.HasValue; i++)
            {
                Vector3 around = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;
                foreach (float reach in new[] { 18f, 24f, 12f })
                    if (Physics.Raycast(shield.Centre + around * reach + Vector3.up * 60f, Vector3.down, out RaycastHit down, 140f, Physics.AllLayers, QueryTriggerInteraction.Ignore)
                        && down.collider.GetComponentInParent<ShipController>() == null
                        && down.collider.GetComponentInParent<ShipyardSlip>() == null
                        && Vector3.Angle(down.normal, Vector3.up) < 20f
                        && ShipyardField.Shelters(down.point, owner)) { found = down.point; break; }
            }
            if (!found.HasValue)
            {
                Report("crew chest: open ground inside the shield", false);
                yield break;
            }
            Vector3 spot = found.Value;
            // The standing point is 2.5 m from the spot toward the shield centre, measured flat,
            // so the player stands off the spot.
            Vector3 toIt = shield.Centre - spot;
            toIt.y = 0f;
            yield return Settle(spot + toIt.normalized * 2.5f + Vector3.up * 1.6f);

            // The owner is in no crew yet, so passing means nothing was placed and both chests are
            // still in the bag.
            inventory.RequestPlace("crew_chest", spot);
            yield return new WaitForSeconds(1f);
            Report($"crew chest: refused without a crew ({ChestsPlaced()} placed, {inventory.Count("crew_chest")} in the bag)",
                ChestsPlaced() == 0 && inventory.Count("crew_chest") == 2);

            string crewcode = crews.ServerCreate(owner);
            // crewid is read back from the registry to compare with the chest's Crew; a zero id
            // fails the check even when they match.
            int  crewid = crews.CrewOf(owner);
            inventory.RequestPlace("crew_chest", spot);
            yield return new WaitForSeconds(1f);
            // The chest is found through the first Placed whose item is crew_chest. If there is
            // none, the rest is skipped after the report.
            CrewChest chest = Placed.All.FirstOrDefault(p => p.Item == "crew_chest")?.GetComponent<CrewChest>();
            Report($"crew chest: set down in a crew, inside the shield ({ChestsPlaced()} placed), the crew's ({chest?.Crew} of {crewid}, \"{chest?.CrewName}\")",
                chest != null && chest.Crew == crewid && crewid != 0);
            if (chest == null) yield break;

            Placed placing = chest.GetComponent<Placed>();
            ItemContainer bagging = chest.GetComponent<ItemContainer>();
            Report($"crew chest: {bagging.Width} by {bagging.Height}, and its placer may open it ({chest.MayOpen(owner)})",
                bagging.Width == 8 && bagging.Height == 6 && chest.MayOpen(owner) && placing.IsMine(owner));
            // 977 is used as a stranger id and is never joined to the crew.
            Report($"crew chest: a stranger may not ({chest.MayOpen(977)})", !chest.MayOpen(977) && !placing.IsMine(977));

            // 978 joins with the code ServerCreate returned and never placed the chest, so its
            // access rests on membership alone.
            crews.ServerJoin(978, crewcode);
            yield return new WaitForSeconds(0.3f);
            Report($"crew chest: a new crewmate may ({chest.MayOpen(978)})", chest.MayOpen(978));

            // These twelve wood are counted again at the end, to show the chest keeps its contents
            // once anyone may open it.
            bagging.ServerAdd("wood", 12);
            yield return new WaitForSeconds(0.5f);
            _mover.LookTowards(Quaternion.LookRotation(spot - _mover.transform.position).eulerAngles.y);
            yield return Picture("crew-chest");

            // With 978 still a member the crew exists, so CrewGone must stay false while the
            // placer loses access.
            crews.ServerLeave(owner);
            yield return new WaitForSeconds(0.3f);
            Report($"crew chest: its placer, having left the crew, may not ({chest.MayOpen(owner)}); the crew still may ({chest.MayOpen(978)})",
                !chest.MayOpen(owner) && chest.MayOpen(978) && !chest.CrewGone);

            // When the last member leaves, the crew is gone and the chest opens to a stranger.
            crews.ServerLeave(978);
            yield return new WaitForSeconds(0.3f);
            Report($"crew chest: once its crew is gone, anyone may ({chest.CrewGone}, a stranger {chest.MayOpen(977)}), its 12 wood still in it ({bagging.Stacks.Sum(s => s.Amount)})",
                chest.CrewGone && chest.MayOpen(977) && bagging.Stacks.Sum(s => s.Amount) == 12);
            _ = ground;
        }

        // ── 7. pvp — dying leaves the pack where you fell ────────────────────
        //
        // The glider is worn, so it stays on; the rest of the bag goes into the pack,
        // which lasts half an hour. Dying where it is safe drops nothing.
        private IEnumerator PackTakesDying(Isle isle)
        {
            PlayerInventory inventory = _mover.GetComponent<PlayerInventory>();
            PlayerVitals vitals = _mover.GetComponent<PlayerVitals>();
            // ZoneRules.Planned is static, so the delegate is saved here and restored before the
            // check ends.
            System.Func<Vector3, int> planned = ZoneRules.Planned;

            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);

            inventory.AddItem("wood", 30);
            inventory.AddItem("metal", 10);
            inventory.AddItem("berries", 5);
            inventory.AddItem("glider", 1);
            yield return new WaitForSeconds(0.3f);

            BagStack glider = inventory.Stacks.FirstOrDefault(s => s.Item == "glider");
            // A Uid of 0 or less skips the wear request, and the glider report then fails.
            if (glider.Uid > 0) inventory.RequestWear(glider.Uid);
            yield return new WaitForSeconds(0.3f);

            Vector3 fell = _mover.transform.position;
            // A rule returning 2 for any position is what the reports below name pvp; 1 later
            // marks the safe case.
            ZoneRules.Planned = _ => 2;
            yield return vitals.ServerKill();

            LootChest pack = LootChest.Packs.FirstOrDefault();
            ItemContainer held = pack != null ? pack.GetComponent<ItemContainer>() : null;
            // The pack must lie within 3 m of the fall point and hold every unworn item in full:
            // 30 wood, 10 metal and 5 berries.
            Report($"pvp: dying left a pack {(pack != null ? Vector3.Distance(pack.transform.position, fell) : -1f):F1} m from where you fell ({Have(held, "wood")} wood, {Have(held, "metal")} metal, {Have(held, "berries")} berries)",
                pack != null && Vector3.Distance(pack.transform.position, fell) < 3f && Have(held, "wood") == 30 && Have(held, "metal") == 10 && Have(held, "berries") == 5);
            Report($"pvp: the bag is empty ({inventory.Stacks.Count} stacks) but the worn glider stays on ({inventory.Wearing("glider")})",
                inventory.Stacks.Count == 0 && inventory.Wearing("glider"));
            // Read just after death, the timer must be within 5 seconds of LootChest.PackSeconds.
            Report($"pvp: it lasts half an hour ({(pack != null ? pack.SecondsLeft / 60f : 0f):F1} min left)",
                pack != null && Mathf.Abs(pack.SecondsLeft - LootChest.PackSeconds) < 5f);

            // The zone rule is restored before leaving early, so the changed rule does not outlast
            // the check.
            if (pack == null) { ZoneRules.Planned = planned; yield break; }

            // A horizontal vector across the player's facing, used to place the camera and then
            // the player beside the pack rather than on it.
            Vector3 aside = Vector3.Cross(Vector3.up, _mover.Graphics.forward);
            yield return vitals.ServerRespawn();
            yield return PictureFrom(pack.transform.position + aside * 2f + _mover.Graphics.forward * 1.5f + Vector3.up * 1.4f,
                                     pack.transform.position + Vector3.up * 0.2f,
                                     "dropped-pack");

            yield return Settle(pack.transform.position + aside * 1.5f + Vector3.up * 1.6f);
            yield return new WaitForSeconds(0.3f);
            PlayerUse use = _mover.GetComponent<PlayerUse>();
            // Passing needs the use prompt, read after settling 1.5 m to the side, to mention the
            // dropped pack.
            Report($"pvp: back at it, the use key offers it (\"{use.Prompt}\")", use.Prompt.Contains("dropped pack"));

            // Moves every stack from the pack into the bag; the pack must then be empty.
            inventory.RequestMoveAll(held, false);
            yield return new WaitForSeconds(0.5f);
            Report($"pvp: Take all gets it back ({inventory.Count("wood")} wood, {inventory.Count("metal")} metal, {inventory.Count("berries")} berries; {held.Stacks.Count} left in it)",
                inventory.Count("wood") == 30 && inventory.Count("metal") == 10 && inventory.Count("berries") == 5 && held.Empty);

            ZoneRules.Planned = _ => 1;
            // Counting packs first keeps the emptied pack from the first death out of the result.
            int packsBefore = LootChest.Packs.Count;
            yield return vitals.ServerKill();
            Report($"safe: dying leaves no pack ({LootChest.Packs.Count - packsBefore} new) and the bag keeps its things ({inventory.Count("wood")} wood)",
                LootChest.Packs.Count == packsBefore && inventory.Count("wood") == 30);

            yield return vitals.ServerRespawn();

            ZoneRules.Planned = _ => 2;
            yield return vitals.ServerKill();
            // The first pack is empty after Take all, so filtering for a non-empty one picks the
            // pack from this death.
            LootChest open = LootChest.Packs.FirstOrDefault(p => !p.GetComponent<ItemContainer>().Empty);
            bool ran = open != null;
            if (ran) open.LabRunOut();
            yield return new WaitForSeconds(0.6f);
            // open == null uses Unity's object equality, so a destroyed pack counts as gone, as
            // does one no longer spawned on the network.
            bool gone = ran && (open == null || !open.IsSpawned);
            Report($"pack: after its half hour it's gone, with what was in it (dropped {ran}, gone {gone})", gone);

            yield return vitals.ServerRespawn();

            // Puts back the rule saved at the start.
            ZoneRules.Planned = planned;
        }
    }
}
