/*
 * Runs one long scripted lab pass over the grounded build area as a single coroutine. It grants
 * materials and drives the player's inventory, crafting, placing and movement through their
 * request methods, waiting a fixed time after each request before checking the outcome with
 * Report. The steps depend on each other in order: the slipway and berthed ship raise the shield,
 * the crafter stands inside that shield, and the crafter makes the crate and reviver that are then
 * placed, used, saved and picked up again. Locals such as the slip, its field, the ship, the
 * bench, the deck reviver and the cargo crate carry state from step to step. If the slipway, its
 * shield, the ship or the bench can't be found, the run stops early with yield break.
 */
using System.Collections;
using System.Linq;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Ship;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// The lab's tests for the grounded build area: the part crafter, the
    /// shield a berthed ship raises over its slipway, recycling, placing,
    /// the reviver on a ship's deck, loot, the hotbar, the grappler at the
    /// shield, a crate aboard across a rebuild, and the world save.
    /// </summary>
    public sealed partial class IsleLabTest : MonoBehaviour
    {
        /// <summary>
        /// Uses the isle for its first spawn point and for ground heights. All player components
        /// come from the one mover object, so the whole run acts as that single player.
        /// </summary>
        private IEnumerator PartCrafterLoop(Prinodex.World.Isle.Isle isle)
        {
            var inv = _mover.GetComponent<PlayerInventory>();
            var crafting = _mover.GetComponent<PlayerCrafting>();
            var vitals = _mover.GetComponent<PlayerVitals>();
            // ownTag is the player's saving tag. Later steps use it to find this player's own
            // reviver and cargo crate by owner.
            var ownTag = _mover.GetComponent<PlayerSaving>().Tag;

            // The player is settled 1.6 m above the isle's first spawn before any item is granted
            // or checked.
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);

            // A new character starts without the pistol and the glider.
            Report($"kit: a new character starts without a pistol ({inv.Count("pistol")}) " +
                   $"or a glider ({inv.Count("glider")})",
                inv.Count("pistol") == 0 && inv.Count("glider") == 0);

            // Materials, granted directly.
            inv.AddItem("wood", 150);
            inv.AddItem("corroded_gear", 2);
            inv.AddItem("circuit_plate", 1);
            // The 6.6 s wait below gives the craft time to finish before the crafter is placed.
            crafting.RequestCraft("part_crafter", 1);
            yield return new WaitForSeconds(6.6f);

            // FromStart reads start each time it is called, not when it is declared. Reassigning
            // start further down therefore moves the second placement as well.
            var start = _mover.transform.position;
            // The spot is 4 m out, turned 90° from the current facing and 0.6 m up. With no slip
            // in the world yet, the station count is expected to stay at 0.
            inv.RequestPlace("part_crafter", FromStart(4f, 90f));
            yield return new WaitForSeconds(1f);

            // On open ground - outside any slip's shield - the crafter is
            // refused.
            Report($"shield: a part crafter is refused on open ground " +
                   $"({PartCrafterStation.All.Count} placed)",
                PartCrafterStation.All.Count == 0);

            // A slipway, and a ship placed in it, open the shield.
            inv.AddItem("slipway", 1);
            ShipyardSlip slip = null;
            // Only whether an entry is 0 matters here. The first try keeps the current facing and
            // each later try turns a further 45°, so the eight tries cover a full circle.
            var headings = new[] { 0f, 90f, 180f, 270f, 45f, 135f, 225f, 315f };
            for (int h = 0; h < headings.Length; h++)
            {
                float face = headings[h] == 0f ? 0f : 45f;
                _mover.LookTowards(_mover.Graphics.eulerAngles.y + face);
                yield return new WaitForSeconds(0.3f);
                // The slipway is laid along the facing the player has after the turn.
                inv.RequestPlaceSlipway(_mover.Graphics.eulerAngles.y, false);
                yield return new WaitForSeconds(0.8f);

                // The first slip in ShipyardSlip.All is taken as this run's slip, and the loop
                // stops at the first try that produces one.
                slip = ShipyardSlip.All.FirstOrDefault();
                if (slip != null) break;
            }

            // The shield is a component on the slip itself. Without both the slip and the shield,
            // none of the later steps can run, so the run ends here.
            var field = slip != null ? slip.GetComponent<ShipyardField>() : null;
            if (slip == null || field == null)
            {
                Report($"shield: a slipway set down ({slip != null}) with its shield " +
                       $"({field != null})", false);
                yield break;
            }

            Report($"shield: down with the slipway, before a ship is in it " +
                   $"({!field.Active})", !field.Active);

            slip.LabUsePreset();
            string launchReason = null;
            // ServerLaunch builds a ship for the player. When its returned string is not null, it
            // is shown in the report as the problem; launchReason itself is never reported.
            string launchProblem = slip.ServerLaunch(_mover.OwnerId, out launchReason);
            yield return new WaitForSeconds(2.0f);
            var ship = slip.Berthed;

            // 977 serves as an owner id that is not the player's. The shield must shelter the
            // player's id at its centre but not that one.
            Report($"shield: up once a ship is berthed ({field.Active}" +
                   $"{(launchProblem != null ? ": " + launchProblem : "")}), keeping its " +
                   $"crew ({ShipyardField.Shelters(field.Centre, _mover.OwnerId)}) and not " +
                   $"a stranger ({!ShipyardField.Shelters(field.Centre, 977)})",
                field.Active && ship != null
                    && ShipyardField.Shelters(field.Centre, _mover.OwnerId)
                    && !ShipyardField.Shelters(field.Centre, 977));

            if (ship == null) yield break;

            // A shot's line, in from beyond the shield and out from its
            // middle: each returns how far along the line the field's
            // surface is met.
            var aimFrom = field.Centre + Vector3.right * 42f + Vector3.up * 2f;
            // The in-shot starts 42 m to the side and 2 m up, aimed at the centre. The check
            // expects the surface 12 m along, which is the 42 m start less a radius near 30 m.
            bool crossIn = ShipyardField.Crossing(aimFrom, (field.Centre - aimFrom).normalized,
                100f, out var along, out _);
            // The out-shot starts 2 m above the centre and points along +z. It should meet the
            // surface about one radius along, within 0.6 m.
            bool crossOut = ShipyardField.Crossing(field.Centre + Vector3.up * 2f,
                Vector3.forward, 100f, out var awayAt, out _);
            Report($"shield: a shot's line stops at its surface going in " +
                   $"({along:F1} m along from 42 m out) and going out ({awayAt:F1} m)",
                crossIn && Mathf.Abs(along - 12f) < 0.3f && crossOut
                    && Mathf.Abs(awayAt - ShipyardField.Radius) < 0.6f);

            // The crafter again, now inside the shield.
            start = _mover.transform.position;
            // FromStart now measures from the position taken just above, placing the crafter 5 m
            // out at 90°.
            inv.RequestPlace("part_crafter", FromStart(5f, 90f));
            yield return new WaitForSeconds(1f);

            // The bench is the crafter found within 8 m of the player. It passes only if the
            // shield's Contains also holds for its position.
            var bench = PartCrafterStation.Near(_mover.transform.position, 8f);
            Report("part crafter: set down inside the shield" +
                   (bench != null
                       ? $", {Vector3.Distance(bench.transform.position, field.Centre):F1}" +
                         " m from its middle"
                       : ""),
                bench != null && field.Contains(bench.transform.position));
            if (bench == null) yield break;

            // Facing the shield's middle, then ripples on it from three
            // directions around the slip.
            _mover.LookTowards(Mathf.Atan2(
                    field.Centre.x - _mover.transform.position.x,
                    field.Centre.z - _mover.transform.position.z) * Mathf.Rad2Deg);
            // The yaw passed above comes from Atan2(dx, dz) in degrees: a target straight along +z
            // gives 0° and one along +x gives 90°. The wait lets the turn finish.
            yield return new WaitForSeconds(0.6f);

            // Each direction is normalised, turned by the slip's rotation and pushed 40 m out from
            // the centre, so the three ripples come from around the slip.
            var from = new[] { new Vector3(0.3f, 0.4f, -1f), new Vector3(-0.5f, 0.6f, -1f),
                new Vector3(0.1f, 0.9f, -0.6f) };
            foreach (var direction in from)
                field.ServerRipple(
                    field.Centre + slip.transform.rotation * direction.normalized * 40f);

            // Picture: the dome's glow once caught.
            yield return Picture("station-shield");

            // A second, wider shot from across the slipway, from a camera of
            // its own drawn over the active one.
            var wide = new GameObject("Lab Field Camera").AddComponent<Camera>();
            // The wide view sits on a direction set by the slip's rotation, tilted from its back
            // toward one side.
            var toCrafter = (slip.transform.rotation * new Vector3(0.6f, 0f, -1f).normalized);
            wide.transform.position = field.Centre + toCrafter * 62f + Vector3.up * 14f;
            wide.transform.LookAt(field.Centre + Vector3.up * 8f);
            // Setting depth one above the main camera makes this camera draw over it for the
            // picture, and keeps working when there is no main camera.
            wide.depth = (Camera.main != null ? Camera.main.depth : 0f) + 1f;
            yield return Picture("station-shield-far");
            // The extra camera is destroyed straight after its picture, so later pictures use the
            // normal view again.
            Destroy(wide.gameObject);

            // Recycling, metal tech into metal, at a recycling station.
            var station = RecyclingStation.All.FirstOrDefault();
            // With no recycling station the load is skipped, but the report below still runs and
            // fails unless the bag already holds exactly 16 metal.
            if (station != null)
            {
                yield return Settle(station.transform.position
                    + station.transform.forward * 2.2f + Vector3.up * 1.6f);
                // MachineWorld addresses the station by this key for each load and take.
                string key = MachineWorld.KeyOf(station);
                MachineWorld.Instance.RequestLoad(key, "corroded_gear", 2);
                MachineWorld.Instance.RequestLoad(key, "circuit_plate", 1);
                // 7.6 s is left for the station to process before everything is taken back into
                // the bag.
                yield return new WaitForSeconds(7.6f);
                MachineWorld.Instance.RequestTakeAll(key);
                yield return new WaitForSeconds(0.3f);
            }

            Report($"recycling: metal tech into metal at a station in a cave " +
                   $"({inv.Count("metal")} metal from 2 gears and a circuit plate)",
                inv.Count("metal") == 16);
            // Crafting here is done standing 2 m in front of the bench.
            yield return Settle(bench.transform.position + bench.transform.forward * 2f
                + Vector3.up * 1.6f);
            crafting.RequestCraft("storage_crate", 1);
            yield return new WaitForSeconds(5.6f);
            crafting.RequestCraft("personal_reviver", 1);
            yield return new WaitForSeconds(8.6f);

            Report($"part crafter: made a crate ({inv.Count("storage_crate")}) and a " +
                   $"reviver ({inv.Count("personal_reviver")}); {inv.Count("metal")} " +
                   "metal left",
                inv.Count("storage_crate") == 1 && inv.Count("personal_reviver") == 1);

            // Aimed at by the pointer: a spot by the crafter shows a red
            // ghost, one clear of it a green one, and a hold sets the crate
            // down there.
            var here = _mover.transform.position;
            // outward runs from the bench through the player, flattened onto the ground plane.
            var outward = here - bench.transform.position;
            outward.y = 0f;
            var clear = here + outward.normalized * 3.5f;
            clear.y = isle.GroundHeight(clear);
            var placer = _mover.GetComponent<PlayerPlacing>();
            placer.Select("storage_crate");
            // inside is 1.4 m from the bench and clear is 3.5 m beyond the player, each dropped to
            // ground height. The first should show a red ghost and the second a green one.
            var inside = bench.transform.position + outward.normalized * 1.4f;
            inside.y = isle.GroundHeight(inside);
            placer.LabAimAt(inside);
            yield return new WaitForSeconds(0.5f);
            // A red ghost is one that exists but is not Valid. Problem holds the reason shown in
            // the report.
            bool wasBlocked = placer.Ghost != null && !placer.Valid;
            string blockedBy = placer.Problem;
            placer.LabAimAt(clear);
            yield return new WaitForSeconds(0.5f);
            bool landsGreen = placer.Ghost != null && placer.Valid;
            string greenProblem = placer.Problem;
            yield return Picture("placing-ghost");
            // LabPlaceNow stands in for the hold and places the crate at the spot last aimed at,
            // which is the clear one.
            placer.LabPlaceNow();
            // The reviver is tried on open ground at 4.5 m and -80°. The next report expects that
            // to be refused. FromHere takes its turn first and its distance second, the reverse of
            // FromStart.
            inv.RequestPlace("personal_reviver", FromHere(-80f, 4.5f));
            yield return new WaitForSeconds(1f);
            // The first non-public container is taken as the crate just placed.
            var crate = ItemContainer.All.FirstOrDefault(c => !c.Public);
            Report($"placing: the crate in hand shows a ghost, red by the crafter " +
                   $"({wasBlocked}: \"{blockedBy}\") and green clear of it " +
                   $"({landsGreen}{(greenProblem.Length > 0 ? ": " + greenProblem : "")}); " +
                   $"a hold set it down ({crate != null}) and it left the hand " +
                   $"({placer.Holding == null})",
                wasBlocked && landsGreen && crate != null && placer.Holding == null);
            // Aiming at null ends the scripted aim, so the placer no longer points at the clear
            // spot.
            placer.LabAimAt(null);
            Report($"placed: a crate ({crate != null}); a reviver refused on the " +
                   $"ground ({inv.Count("personal_reviver")} still in the bag)",
                crate != null && inv.Count("personal_reviver") == 1
                    && ShipReviver.For(ownTag) == null);

            // The reviver is put in a hotbar slot first.
            inv.RequestHotbar(2, "personal_reviver");

            // Set down on the ship's deck, beside each deck spawn in turn, on
            // either side of it.
            ShipReviver onDeck = null;
            // Each deck spawn is tried in turn, with up to two sides each, stopping at the first
            // placement that produces a reviver owned by this player.
            foreach (var spawn in ship.GetComponent<ShipBuilder>().DeckSpawns)
            {
                yield return Settle(spawn.position + Vector3.up * 0.4f);
                foreach (var side in new[] { 1.4f, -1.4f })
                {
                    // The spot is 1.2 m below the spawn along the ship's own up and 1.4 m to
                    // either side along its right, so it follows a tilted hull.
                    inv.RequestPlace("personal_reviver", spawn.position
                        - ship.transform.up * 1.2f
                        + ship.transform.right * side);
                    yield return new WaitForSeconds(0.8f);
                    onDeck = ShipReviver.For(ownTag);
                    if (onDeck != null) break;
                }
                if (onDeck != null) break;
            }

            // The reviver must be attached to this very ship, and the bag must be empty of
            // revivers.
            Report($"reviver: set on the ship's deck ({onDeck != null}" +
                   $"{(onDeck != null ? ", \"" + onDeck.OwnerName + "'s\", part of '" + ship.GetComponent<ShipBuilder>().Blueprint.Name + "'" : "")}), " +
                   $"out of the bag ({inv.Count("personal_reviver")})",
                onDeck != null && onDeck.Ship == ship
                    && inv.Count("personal_reviver") == 0);

            // Once set down, the reviver left its hotbar slot.
            bool slotFreeAfter = inv.Hotbar(2) == null;
            // slotFreeAfter was read just above, before any later step refills hotbar slot 2. The
            // player then turns toward the reviver for its picture.
            if (onDeck != null)
            {
                _mover.LookTowards(Mathf.Atan2(
                    onDeck.transform.position.x - _mover.transform.position.x,
                    onDeck.transform.position.z - _mover.transform.position.z) * Mathf.Rad2Deg);
                yield return new WaitForSeconds(0.6f);
                yield return Picture("station-reviver-deck");
            }

            // Wood stored in the placed crate and taken back.
            if (crate != null)
            {
                // The player stands 1.8 m in front of the crate before using it.
                yield return Settle(crate.transform.position
                    + crate.transform.forward * 1.8f + Vector3.up * 1.6f);
                // The first wood stack in the bag is stored at cell 0,0 of the crate, not turned.
                inv.RequestStore(crate, inv.Stacks
                    .First(s => s.Item == "wood").Uid, 0, 0, false);
                yield return new WaitForSeconds(0.5f);
                int storedWood = Bag.Count(crate.Stacks.ToList(), "wood");
                var woodInCrate = crate.Stacks.First(s => s.Item == "wood");
                // FindRoom picks a free cell and turn in the player's bag, so the wood can be
                // taken back to a place that fits.
                Bag.FindRoom(inv.Stacks.ToList(), "wood", out int x, out int y,
                    out bool turned, 0, Bag.Width, Bag.Height);
                inv.RequestTake(crate, woodInCrate.Uid, x, y, turned);
                yield return new WaitForSeconds(0.5f);
                // Passes only if some wood went in and none is left in the crate afterward.
                Report($"crate: stored {storedWood} wood in it, and took it back " +
                       $"({Bag.Count(crate.Stacks.ToList(), "wood")} left in it)",
                    storedWood > 0 && Bag.Count(crate.Stacks.ToList(), "wood") == 0);
            }

            // A loot chest filled near the player, with a Weapons & Defence
            // disk added: everything moved into the bag and the disk read.
            var spawner = FindAnyObjectByType<LootChestSpawner>();
            // With no spawner, or no chest filled, chest stays null and the loot report fails.
            var chest = spawner != null ? spawner.LabFillNear(_mover.transform.position) : null;
            var knowledge = _mover.GetComponent<PlayerKnowledge>();
            const string weaponsTree = "weapons";
            int pointsBefore = knowledge.Points(weaponsTree);
            if (chest != null)
            {
                var lootBag = chest.GetComponent<ItemContainer>();
                // The disk id is built from the tree name and 1. The expected gain below is
                // DiskValue(1), so the check rests on that same number.
                string disk = Knowledge.DiskId(weaponsTree, 1);
                lootBag.ServerAdd(disk, 1);
                yield return Settle(chest.transform.position
                    + chest.transform.forward * 1.8f + Vector3.up * 1.6f);
                inv.RequestMoveAll(lootBag, false);
                yield return new WaitForSeconds(0.6f);
                var diskStack = inv.Stacks.FirstOrDefault(s => s.Item == disk);
                // diskStack is a value, so a missing stack comes back as the default with Uid 0,
                // and reading is skipped.
                if (diskStack.Uid != 0)
                    inv.RequestRead(diskStack.Uid);
                yield return new WaitForSeconds(0.5f);
            }

            Report("loot: a chest's things taken (a Weapons & Defence disk among " +
                   $"them), and read ({pointsBefore} to {knowledge.Points(weaponsTree)} " +
                   "knowledge)",
                chest != null
                    && knowledge.Points(weaponsTree) == pointsBefore + Knowledge.DiskValue(1));

            // The pistol, made from wood and metal now that Sidearm is known.
            inv.AddItem("metal", 15);
            // The pistol is crafted back at the bench, after 15 metal is topped up just above.
            yield return Settle(bench.transform.position + bench.transform.forward * 2f
                + Vector3.up * 1.6f);
            crafting.RequestCraft("pistol", 1);
            // 10.6 s is left for the pistol craft to finish.
            yield return new WaitForSeconds(10.6f);
            Report($"pistol: made with Sidearm known, from wood and metal ({inv.Count("pistol")})",
                inv.Count("pistol") == 1);

            // Killed, and brought back by the reviver on the deck.
            vitals.ApplyDamage(new DamageInfo { Amount = 500f, AttackerId = -1 });
            // The wait must cover both the death from 500 damage and the revive at the deck
            // reviver.
            yield return new WaitForSeconds(5.5f);
            // Without a deck reviver, 999 makes the 3.5 m check fail.
            float fromReviver = onDeck != null
                ? Vector3.Distance(_mover.transform.position, onDeck.transform.position)
                : 999f;
            Report($"reviver: died and came back on the deck {fromReviver:F1} m from it",
                fromReviver < 3.5f && !vitals.IsDead);

            // Picked up off the deck, back into the bag and its hotbar slot.
            if (onDeck != null)
            {
                // Picking the reviver up is only asked for when one was set on the deck.
                inv.RequestPickUpReviver();
                yield return new WaitForSeconds(1f);
            }
            Report($"reviver: picked up off the deck ({inv.Count("personal_reviver")} in the " +
                   $"bag, {(ShipReviver.For(ownTag) == null ? "none" : "still one")} aboard)",
                inv.Count("personal_reviver") == 1 && ShipReviver.For(ownTag) == null);
            // Slot 2 is filled again to show the reviver can return to the hotbar after being set
            // down.
            inv.RequestHotbar(2, "personal_reviver");
            yield return new WaitForSeconds(0.5f);
            Report($"hotbar: the reviver left its slot once set down ({slotFreeAfter}) " +
                   $"and goes back on it after ({inv.Hotbar(2) == "personal_reviver"})",
                slotFreeAfter && inv.Hotbar(2) == "personal_reviver");

            // A crate is refused on open ground outside the shield.
            inv.AddItem("storage_crate", 2);
            Vector3? openGround = null;
            // The first spot around the shield on gentle ground, clear of the
            // ship and the slipway; its direction is kept for the grapple.
            var outward2 = Vector3.forward;
            // Eight rays at 45° steps around the centre, stopping at the first good one. Each is
            // cast 36 m out from the centre.
            for (int ray = 0; ray < 8 && openGround == null; ray++)
            {
                var direction = Quaternion.Euler(0f, ray * 45f, 0f) * Vector3.forward;
                // Starting 60 m up and casting 140 m down lets the ray reach 80 m below the
                // centre's height.
                var sample = field.Centre + direction * 36f + Vector3.up * 60f;
                // The ray checks all layers and ignores triggers. It rejects hits on the ship or
                // slipway and any slope of 25° or more.
                if (Physics.Raycast(sample, Vector3.down, out var ground, 140f,
                        ~0, QueryTriggerInteraction.Ignore)
                    && ground.collider.GetComponentInParent<ShipController>() == null
                    && ground.collider.GetComponentInParent<ShipyardSlip>() == null
                    && Vector3.Angle(ground.normal, Vector3.up) < 25f)
                {
                    openGround = ground.point;
                    outward2 = direction;
                }
            }
            if (openGround.HasValue)
            {
                yield return Settle(openGround.Value + Vector3.up * 1.6f);
                // The private container count is taken before and after the placement, so any
                // crate already placed doesn't count.
                int bagCrates = ItemContainer.All.Count(c => !c.Public);
                // The crate is tried 3 m farther out along the same direction, at ground height.
                var spot = openGround.Value + outward2 * 3f;
                spot.y = isle.GroundHeight(spot);
                inv.RequestPlace("storage_crate", spot);
                yield return new WaitForSeconds(1f);
                // Passes only if no new private container appeared and both crates are still in
                // the bag.
                Report($"crate: refused on open ground outside the shield " +
                       $"({ItemContainer.All.Count(c => !c.Public) - bagCrates} placed, " +
                       $"{inv.Count("storage_crate")} in the bag)",
                    ItemContainer.All.Count(c => !c.Public) == bagCrates
                        && inv.Count("storage_crate") == 2);

                // The hook at the shield: thrown from inside at its dome, then
                // from outside, each expected to catch on the 30 m surface.
                _mover.Scripted = new PlayerMover.ScriptedControls
                    { GrappleAt = field.Centre + Vector3.up * 6f };
                yield return new WaitForSeconds(0.6f);
                // RopePoints fills the array and returns how many points it wrote. The last one
                // written is taken as the hook's end.
                var points = new Vector3[8];
                // The hook's distance from the centre less the radius gives how far off the
                // surface it caught; it must be within 0.5 m.
                float offSurface = Mathf.Abs(
                    Vector3.Distance(points[_mover.RopePoints(points) - 1], field.Centre) - ShipyardField.Radius);
                Report($"grapple: the hook caught on the shield " +
                       $"({_mover.SimGrappling}, {offSurface:F2} m off its surface)",
                    _mover.SimGrappling && offSurface < 0.5f);
                // LetGo releases the rope before the next throw.
                _mover.Scripted = new PlayerMover.ScriptedControls { LetGo = true };
                yield return new WaitForSeconds(0.5f);

                // The second throw is made standing 24 m from the centre, along the direction kept
                // from the ground search.
                var outside = field.Centre + outward2 * 24f;
                outside.y = isle.GroundHeight(outside);
                yield return Settle(outside + Vector3.up * 1.6f);
                // This throw aims 45 m out along the same direction and 4 m up.
                _mover.Scripted = new PlayerMover.ScriptedControls
                    { GrappleAt = field.Centre + outward2 * 45f + Vector3.up * 4f };
                yield return new WaitForSeconds(0.6f);
                offSurface = Mathf.Abs(
                    Vector3.Distance(points[_mover.RopePoints(points) - 1], field.Centre) - ShipyardField.Radius);
                Report($"grapple: from inside, the crew's hook caught on the shield too " +
                       $"({_mover.SimGrappling}, {offSurface:F2} m off its surface)",
                    _mover.SimGrappling && offSurface < 0.5f);
                _mover.Scripted = new PlayerMover.ScriptedControls { LetGo = true };
                yield return new WaitForSeconds(0.5f);
            }
            else
            {
                Report("crate: open ground outside the shield to try", false);
            }

            // A crate set on the ship's deck rides with the ship.
            ShipCargo cargo = null;
            // The same deck search as for the reviver, this time 1.6 m to either side.
            foreach (var spawn in ship.GetComponent<ShipBuilder>().DeckSpawns)
            {
                yield return Settle(spawn.position + Vector3.up * 0.4f);
                foreach (var side in new[] { 1.6f, -1.6f })
                {
                    inv.RequestPlace("storage_crate", spawn.position
                        - ship.transform.up * 1.2f
                        + ship.transform.right * side);
                    yield return new WaitForSeconds(0.8f);
                    // The cargo crate is found by owner tag, not by its container.
                    cargo = ShipCargo.All.FirstOrDefault(c => c.Owner == ownTag);
                    if (cargo != null) break;
                }
                if (cargo != null) break;
            }

            // Riding with the ship means the crate's Body is parented directly to the ship's
            // transform.
            Report($"crate: set on the ship's deck ({cargo != null}), riding under " +
                   $"the ship ({cargo != null && cargo.Body.parent == ship.transform})",
                cargo != null && cargo.Body.parent == ship.transform);

            if (cargo != null)
            {
                var crateBag = cargo.GetComponent<ItemContainer>();

                // Wood stored into the crate aboard, to be carried across a
                // rebuild of the ship.
                inv.RequestStore(crateBag, inv.Stacks
                    .First(s => s.Item == "wood").Uid, 0, 0, false);
                // The wait lets the store complete before the picture and the rebuild.
                yield return new WaitForSeconds(0.5f);

                _mover.LookTowards(Mathf.Atan2(
                    cargo.transform.position.x - _mover.transform.position.x,
                    cargo.transform.position.z - _mover.transform.position.z) * Mathf.Rad2Deg);
                yield return new WaitForSeconds(0.4f);
                yield return Picture("crate-deck");

                // Standing next to the crate, around it on the deck and clear
                // of the helm, until it is close enough to use.
                for (int ray = 0; ray < 8; ray++)
                {
                    // Eight candidate spots 1.4 m around the crate, turning about the ship's own
                    // up.
                    var direction = Quaternion.AngleAxis(ray * 45f, ship.transform.up)
                        * ship.transform.forward;
                    var spot = cargo.transform.position + direction * 1.4f;
                    // Spots within 2 m of the helm are skipped.
                    if (Vector3.Distance(spot, ship.Helm.position) >= 2f)
                    {
                        yield return Settle(spot + ship.transform.up * 0.6f);
                        yield return new WaitForSeconds(0.4f);
                        Debug.Log($"[Prinodex] LAB info crate use: tried {ray}, " +
                                  $"{Vector3.Distance(_mover.transform.position, cargo.transform.position):F1} m " +
                                  $"from the crate, {Vector3.Distance(_mover.transform.position, ship.Helm.position):F1} m from the helm");
                        // The search stops once the player has settled within 2.5 m of the crate.
                        if (Vector3.Distance(_mover.transform.position,
                                cargo.transform.position) < 2.5f)
                            break;
                    }
                }
                var deckUse = _mover.GetComponent<PlayerUse>();
                // Without a PlayerUse the prompt is empty and the check fails. The other values in
                // the report are only there to help diagnose a failure.
                string deckPrompt = deckUse != null ? deckUse.Prompt : "";
                Report($"crate: usable on the berthed ship's deck (\"{deckPrompt.Trim()}\"; " +
                       $"{Vector3.Distance(crateBag.transform.position, _mover.transform.position):F1} m from it, listed " +
                       $"{ItemContainer.All.Contains(crateBag)}, other use {_mover.HasOtherUse}, " +
                       $"busy {_mover.Busy}, locked {LocalPlayer.InputLocked}, helm etc. " +
                       $"{(_mover.OtherUseDistance < float.MaxValue ? $"{_mover.OtherUseDistance:F1} m" : "none")}, " +
                       $"owner {(deckUse != null && deckUse.IsOwner)})",
                    deckPrompt.Contains("open your crate"));

                // The ship rebuilt in its slip, with the crate still aboard.
                yield return Settle(bench.transform.position + bench.transform.forward * 2f
                    + Vector3.up * 1.6f);
                slip.LabUsePreset();
                // The slip is prepared and launched again, and launchReason is reused as the out
                // target.
                string rebuildProblem = slip.ServerLaunch(_mover.OwnerId, out launchReason);
                yield return new WaitForSeconds(2f);
                var rebuilt = slip.Berthed;
                // The crate is looked up again by owner, not through the earlier cargo reference.
                var carried = ShipCargo.All.FirstOrDefault(c => c.Owner == ownTag);
                int woodAboard = carried != null
                    ? Bag.Count(carried.GetComponent<ItemContainer>().Stacks.ToList(), "wood")
                    : 0;
                Report($"crate: came across the ship's rebuild ({carried != null}" +
                       $"{(rebuildProblem != null ? ": " + rebuildProblem : "")}), " +
                       $"{woodAboard} wood still in it",
                    carried != null && woodAboard > 0);

                if (carried != null)
                {
                    // The player settles at the rebuilt ship's deck spawn nearest to the crate.
                    var nearest = rebuilt.GetComponent<ShipBuilder>().DeckSpawns
                        .OrderBy(t => Vector3.Distance(t.position, carried.transform.position))
                        .First();
                    yield return Settle(nearest.position + Vector3.up * 0.4f);

                    var carriedBag = carried.GetComponent<ItemContainer>();
                    var woodAboardHere = carriedBag.Stacks.First(s => s.Item == "wood");
                    Bag.FindRoom(inv.Stacks.ToList(), "wood", out int x, out int y,
                        out bool turned, 0, Bag.Width, Bag.Height);
                    // The wood goes back to a free cell found in the player's bag, as in the
                    // earlier crate step.
                    inv.RequestTake(carriedBag, woodAboardHere.Uid, x, y, turned);
                    yield return new WaitForSeconds(0.5f);

                    int cratesBefore = inv.Count("storage_crate");
                    // After the pick-up, the bag must hold one crate more than before and no cargo
                    // crate may remain for this owner.
                    carried.GetComponent<Placed>().RequestPickUp(null);
                    yield return new WaitForSeconds(1f);
                    Report($"crate: taken off the deck ({cratesBefore} " +
                           $"to {inv.Count("storage_crate")} in the bag, {ShipCargo.All.Count(c => c.Owner == ownTag)} " +
                           "left aboard)",
                        inv.Count("storage_crate") == cratesBefore + 1
                            && ShipCargo.All.Count(c => c.Owner == ownTag) == 0);
                }
            }

            // The placed things saved in the world, read from the file.
            yield return new WaitForSeconds(4f);
            // The 4 s wait above gives the world save time to be written before the file is read.
            string saveFile = System.IO.Path.Combine(Net.CharacterService.DataFolder(),
                "world.json");
            // A missing file reads as an empty string, so kept comes out 0.
            string saved = System.IO.File.Exists(saveFile)
                ? System.IO.File.ReadAllText(saveFile)
                : "";
            // Each key counts only if the text holds the exact form "layout_key":"key" with no
            // spaces.
            int kept = new[] { "part_crafter", "storage_crate" }
                .Count(key => saved.Contains("\"layout_key\":\"" + key + "\""));
            Report($"world save: {kept} of the 2 placed things kept in world.json",
                kept == 2);

            // Gives a point the given distance from start, turned by the given angle from the
            // current facing, and 0.6 m up.
            Vector3 FromStart(float distance, float turn) =>
                start + Quaternion.Euler(0f, _mover.Graphics.eulerAngles.y + turn, 0f)
                    * Vector3.forward * distance + Vector3.up * 0.6f;

            // Like FromStart, but measured from here and taking the turn before the distance.
            Vector3 FromHere(float turn, float distance) =>
                here + Quaternion.Euler(0f, _mover.Graphics.eulerAngles.y + turn, 0f)
                    * Vector3.forward * distance + Vector3.up * 0.6f;
        }
    }
}
