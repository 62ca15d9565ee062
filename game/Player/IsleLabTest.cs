/*
 * Runs a scripted island test only when the launch asks for it, then quits with 0 when every check
 * is met, 2 when any fails, and 1 when no island or local host player turns up. Awake hooks the
 * log so Collect gathers outside errors for the whole run, and Start reports them last. Start
 * first confirms that a new character begins empty, then either runs the one loop the launch names
 * or the full sweep. The full sweep covers cave pads and walks, crafting, the bag, the cliff,
 * slides down mountain faces and floating ruin pieces. All the loops drive the same host-owned
 * body held in _mover, one after another.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.Net;
using Prinodex.Ship;
using Prinodex.World;
using Prinodex.World.Isle;
using UnityEngine;

namespace Prinodex.Player
{
    // Script-driven checks for the isle: every belt cave's pad and walk, slides down the mountains' faces,
    // ruin pieces that float, and the log while it all happens. Exit code 2 when anything is off.
    public sealed partial class IsleLabTest : MonoBehaviour
    {
        /// <summary>
        /// The closing summary reports _checks minus _failed as the checks met, and any nonzero
        /// _failed turns the exit code into 2.
        /// </summary>
        int _failed;
        int _checks;
        /// <summary>
        /// The host's own player, found by Start; every loop moves and measures this one body, so
        /// it must be set before any of them runs.
        /// </summary>
        PlayerMover _mover;

        [Tooltip("Tier 2's creatures, spawned for their test (design/creatures.md).")]
        [SerializeField] NetworkObject _stag;
        [Tooltip("Tier 2's creatures, spawned for their test (design/creatures.md).")]
        [SerializeField] NetworkObject _thornjaw;
        [Tooltip("Tier 2's creatures, spawned for their test (design/creatures.md).")]
        [SerializeField] NetworkObject _hound;
        [Tooltip("Tier 2's creatures, spawned for their test (design/creatures.md).")]
        [SerializeField] NetworkObject _ram;
        [Tooltip("Tier 2's creatures, spawned for their test (design/creatures.md).")]
        [SerializeField] NetworkObject _strider;
        [SerializeField] CreatureSpawner _creatureSpawner;

        void Awake()
        {
            // Only island-test launches subscribe, so ordinary runs collect nothing; Awake comes
            // before Start, so errors raised while the island loads are caught too.
            if (LaunchArgs.Current.IslandTest) Application.logMessageReceived += Collect;
        }

        void OnDestroy()
        {
            // Removing a handler that was never added leaves the event unchanged, so this line
            // also does nothing harmful in ordinary launches.
            Application.logMessageReceived -= Collect;
        }

        // Errors and exceptions from anything but the test itself, up to fifty of them.
        void Collect(string message, string stack, LogType type)
        {
            // Warnings and plain logs are ignored; only errors and exceptions count against the
            // log check.
            if (type == LogType.Error || type == LogType.Exception)
            {
                // Messages containing "ISLE" are skipped, so the test's own error lines, such as
                // Start's setup failure, are not counted again as log errors; after fifty the rest
                // are dropped, and only the count and first message are reported.
                if (!message.Contains("ISLE") && _errors.Count < 50) _errors.Add(message);
            }
        }

        // The caves, crafting, the bag, tier 2's creatures, the cliff, the mountains and the ruins; or one loop
        // alone when the launch names it.
        IEnumerator Start()
        {
            // Without the flag the coroutine ends at once and the scene plays normally.
            if (!LaunchArgs.Current.IslandTest) yield break;
            isle = FindAnyObjectByType<Isle>();
            float until = Time.time + 60f;
            // Polls once a frame for up to 60 s for a mover both owned here and on a started
            // server, i.e. the host's own player; the assignment inside the condition leaves
            // _mover null until one appears.
            while ((_mover = FindObjectsByType<PlayerMover>(FindObjectsSortMode.None).FirstOrDefault(m => m.IsOwner && m.IsServerStarted)) == null && Time.time < until)
                yield return null;
            // Exit code 1 separates a run that never got going from one whose checks failed (2).
            if (isle == null || _mover == null) { Debug.LogError("[Prinodex] ISLE no island or no local host player."); Application.Quit(1); yield break; }
            yield return new WaitForSeconds(2f);
            PlayerInventory bagCheck = _mover.GetComponent<PlayerInventory>();
            PlayerKnowledge knowledgeCheck = _mover.GetComponent<PlayerKnowledge>();
            // Must run before the tree grants below, or the knowledge count would no longer be
            // zero; it checks no stacks, the first three hotbar slots empty and no owned nodes.
            Report($"new character: an empty bag ({bagCheck.Stacks.Count()} stacks), an empty hotbar ({bagCheck.Hotbar(0) ?? "-"}, {bagCheck.Hotbar(1) ?? "-"}, {bagCheck.Hotbar(2) ?? "-"}) and no knowledge ({knowledgeCheck.Owned.Count} nodes)",
                !bagCheck.Stacks.Any() && bagCheck.Hotbar(0) == null && bagCheck.Hotbar(1) == null && bagCheck.Hotbar(2) == null && knowledgeCheck.Owned.Count == 0);

            // The lab character knows every tree, unless knowledge itself is the one under test.
            if (LaunchArgs.Current.IslandOnly != "knowledge")
                foreach (Knowledge.Tree tree in Knowledge.Trees) knowledgeCheck.ServerSetTree(tree.Id, true);

            // A name in this list runs its loop alone and quits; any other value, including none,
            // falls through to the full sweep below.
            string what = LaunchArgs.Current.IslandOnly;
            if (what == "shapes" || what == "trees" || what == "inventory" || what == "stations" || what == "decks" ||
                what == "admin" || what == "slipway" || what == "slipcraft" || what == "companions" || what == "machines" ||
                what == "materials" || what == "skills" || what == "knowledge" || what == "food" || what == "meals" ||
                what == "deathdrops" || what == "grapple" || what == "fill" || what == "crewchest" || what == "chat" ||
                what == "slipremove")
            {
                // Yielding the nested coroutine makes Unity run it to the end before the summary;
                // "stations" is in the list but has no arm of its own, so it reaches the default
                // and runs PartCrafterLoop.
                yield return what switch
                {
                    "shapes" => WalkTheForms(isle), "trees" => OffTheTree(isle), "inventory" => InventoryAtHome(isle),
                    "decks" => DecksTest(), "admin" => AdminLoop(), "slipway" => SlipwayStandCheck(isle), "slipcraft" => SlipwayCraftCheck(isle),
                    "companions" => Companions(isle), "machines" => MachinesLoop(isle), "materials" => MaterialsLoop(isle),
                    "skills" => SkillsCheck(isle), "knowledge" => KnowledgeLoop(isle), "food" => RunPlants(isle), "meals" => MealsLoop(isle),
                    "deathdrops" => PackTakesDying(isle), "grapple" => ShipGrappleLoop(isle), "fill" => RunFill(isle),
                    "crewchest" => CrewChestKeepsToItsCrew(isle), "chat" => Chat(isle), "slipremove" => SlipRemoveCheck(isle), _ => PartCrafterLoop(isle)
                };
                Debug.Log($"[Prinodex] ISLE summary: {_checks - _failed} of {_checks} checks met.");
                yield return new WaitForSeconds(0.5f);
                // The half-second pause gives the summary time to be written before the process
                // exits.
                Application.Quit(_failed == 0 ? 0 : 2);
                yield break;
            }

            // The layout's cave and mountain data are in the isle's local space, hence the
            // TransformPoint and TransformDirection calls that follow.
            IsleLayout layout = isle.Layout;

            // A sweep up each belt cave: its pad's height, and how far in past its mouth a player walks.
            for (int i = 0; i < layout.Caves.Count; i++)
            {
                IsleLayout.Cave c = layout.Caves[i];
                // The first floor point is taken as the cave's mouth, the zero mark for how far in
                // the player walks.
                Vector3 pad = isle.transform.TransformPoint(c.Pad), mouth = isle.transform.TransformPoint(c.Floor[0]);
                // Inward is a flat 2D direction whose y is the world z, so it is lifted into (x,
                // 0, y) before being turned into world space.
                Vector3 inwardWorld = isle.transform.TransformDirection(new Vector3(c.Inward.x, 0f, c.Inward.y));
                Vector3 inward = inwardWorld.normalized;

                // Starts 1.5 m above the pad so the body drops onto it rather than spawning inside
                // it.
                yield return Settle(pad + Vector3.up * 1.5f);
                float feet = Mathf.Abs(_mover.transform.position.y - 1.05f - pad.y); // the body's centre sits at 1.05 m, so minus that is the feet
                // E.g. a pad at 10.00 m and a body centre settled at 11.30 m gives feet 0.25 m,
                // within the 0.6 m allowed.
                Report($"cave {i + 1}: standing on its pad (feet {feet:F2} m from the pad's height)", feet < 0.6f);

                // Atan2 of x over z gives the yaw from world forward toward +x, so an inward of
                // (1, 0, 0) faces the player 90°.
                _mover.LookTowards(Mathf.Atan2(inward.x, inward.z) * Mathf.Rad2Deg);
                _mover.Scripted = new PlayerMover.ScriptedControls { Move = Vector2.up };
                float end = Time.time + 10f, furthest = float.MinValue;
                // Ten seconds of forward input; the furthest projection of the player's offset
                // from the mouth onto the inward axis is kept, so backing off later never lowers
                // it, and MinValue lets the first frame always replace it.
                while (Time.time < end) { furthest = Mathf.Max(furthest, Vector3.Dot(_mover.transform.position - mouth, inward)); yield return null; }
                // A fresh ScriptedControls clears the forward input before the next cave or loop.
                _mover.Scripted = new PlayerMover.ScriptedControls();
                Report($"cave {i + 1}: walked in {furthest:F1} m past the mouth (wants 18 m)", furthest >= 18f);
            }

            // The loops that follow run in this order on the same body, each starting wherever the
            // last one left the player.
            yield return CraftingLoop(isle);

            yield return InventoryLoop();
            yield return Exercise();

            yield return DiveIntoTheCliff(isle);

            // The drops: from high on a mountain's face, slid to rest, and where the body comes to rest and on
            // what slope.
            System.Random random = new System.Random(7);
            int drops = 0, stoppedHigh = 0, onSteep = 0, wedged = 0;
            List<string> lines = new List<string>();
            for (int m = 0; m < layout.Mountains.Count; m++)
            {
                IsleLayout.Mountain mountain = layout.Mountains[m];
                // A sample of the faces: the first three peaks of each.
                foreach (Vector4 peak in mountain.Peaks.Take(3))
                {
                    // A peak's x and y are offsets in units of the mountain's radius and its z is
                    // its reach in the same units.
                    Vector2 peakCentre = mountain.Centre + new Vector2(peak.x, peak.y) * mountain.Radius;
                    float reach = peak.z * mountain.Radius;
                    float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                    // The drop point lies three quarters of the reach out from the peak centre, in
                    // a random direction.
                    Vector2 p = peakCentre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * reach * 0.75f;
                    Vector3 high = isle.transform.TransformPoint(new Vector3(p.x, 0f, p.y));
                    // Two metres above the ground there, so the body falls onto the face rather
                    // than into it.
                    high.y = isle.GroundHeight(high) + 2f;
                    // The foot is the ground height at 1.25 radii from the mountain's centre along
                    // the same angle, beyond the mountain's own radius, and serves as the zero for
                    // "how far up".
                    float foot = isle.GroundHeight(isle.transform.TransformPoint(new Vector3(mountain.Centre.x + Mathf.Cos(angle) * mountain.Radius * 1.25f, 0f, mountain.Centre.y + Mathf.Sin(angle) * mountain.Radius * 1.25f)));

                    // Input is cleared so only gravity and the ground move the body during the
                    // slide.
                    _mover.Scripted = new PlayerMover.ScriptedControls();
                    _mover.ServerTeleport(high);
                    yield return new WaitForSeconds(0.5f);

                    // The slide ends once the body has been grounded and slow for a full second,
                    // or after 12 s, whichever comes first.
                    float stillFor = 0f, stopAt = Time.time + 12f; Vector3 lastPosition = _mover.transform.position;
                    while (Time.time < stopAt && stillFor < 1f)
                    {
                        yield return null;
                        Vector3 now = _mover.transform.position;
                        // Moving less than 0.3 × deltaTime in a frame means under 0.3 m/s; any
                        // frame that is airborne or faster resets the still time to zero.
                        stillFor = _mover.SimGrounded && (now - lastPosition).magnitude < 0.3f * Time.deltaTime ? stillFor + Time.deltaTime : 0f;
                        lastPosition = now;
                    }

                    Vector3 rest = _mover.transform.position;
                    // As in the caves, the centre sits 1.05 m above the feet.
                    float restHeight = rest.y - 1.05f;
                    float finalFoot = isle.GroundHeight(rest);
                    // Samples the heightmap 1 m to each side in x and in z and keeps the larger
                    // rise across the 2 m; e.g. a 2 m difference gives atan(1), 45°.
                    float slope = Mathf.Atan(Mathf.Max(Mathf.Abs(isle.GroundHeight(rest + Vector3.right) - isle.GroundHeight(rest + Vector3.left)), Mathf.Abs(isle.GroundHeight(rest + Vector3.forward) - isle.GroundHeight(rest + Vector3.back))) / 2f) * Mathf.Rad2Deg;
                    // The sphere cast reads the collider's actual surface normal, which can differ
                    // from the sampled heightmap; -1 marks nothing found within 3 m.
                    float standingOn = Physics.SphereCast(rest, 0.3f, Vector3.down, out RaycastHit ground, 3f, ~0, QueryTriggerInteraction.Ignore) ? Vector3.Angle(ground.normal, Vector3.up) : -1f;
                    drops++;
                    if (restHeight - foot > 12f) stoppedHigh++;
                    // Only grounded bodies that are not wedged count as resting on steep ground;
                    // wedged ones are tallied apart.
                    if (standingOn > 48.5f && _mover.SimGrounded && !_mover.SimWedged) onSteep++;
                    if (_mover.SimWedged) wedged++;
                    lines.Add($"m{m + 1}: from {high.y - foot:F0} m up to {restHeight - foot:F0} m up, rest slope {slope:F0}° (the ground's mesh {standingOn:F0}°), slid {Vector3.Distance(high, rest):F0} m{(stillFor < 1f ? " (still moving)" : "")}");
                }
            }

            foreach (string line in lines) Debug.Log($"[Prinodex] ISLE info slide {line}");
            // Only onSteep decides the result; high stops and wedged bodies appear in the text for
            // information.
            Report($"mountains: {drops} drops on the faces, {stoppedHigh} came to rest over 12 m above the foot, {onSteep} standing on ground over {PlayerMover.WalkableSlope:0}° (besides {wedged} wedged in a gully)", onSteep == 0);

            // The ruins: pieces standing on nothing (the height under their lowest corners).
            List<string> floating = new List<string>();
            foreach (Transform piece in isle.RuinPieces)
            {
                if (piece == null) continue;
                Collider pieceCollider = piece.GetComponent<Collider>();
                // A piece with no collider is measured as a 0.2 m box at its position.
                Bounds box = pieceCollider != null ? pieceCollider.bounds : new Bounds(piece.position, Vector3.one * 0.2f);
                float lowest = float.MaxValue;
                Vector3 halves = box.extents * 0.8f;
                // Five samples on the box's bottom face: the centre and four corners pulled in to
                // 80% of the extents.
                foreach ((float across, float along) in new[] { (0f, 0f), (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
                {
                    Vector3 point = new Vector3(box.center.x + across * halves.x, box.min.y, box.center.z + along * halves.z);
                    float height = point.y - isle.GroundHeight(point);
                    // Something built can be the only thing under a piece.
                    if (Physics.Raycast(point + Vector3.up * 0.2f, Vector3.down, out RaycastHit below, 3f, ~0, QueryTriggerInteraction.Ignore) && below.collider != pieceCollider)
                        height = Mathf.Min(height, below.distance - 0.2f);
                    lowest = Mathf.Min(lowest, height);
                }
                // A piece floats only when even its lowest sample is more than 0.45 m clear.
                if (lowest > 0.45f) floating.Add($"{piece.name} {lowest:F2} m");
            }
            // At most six floating pieces are named in the line.
            Report($"ruins: {isle.RuinPieces.Count} pieces, {floating.Count} not standing on anything{(floating.Count > 0 ? " (" + string.Join(", ", floating.Take(6)) + ")" : "")}", floating.Count == 0);

            // The log: no errors while it all ran.
            Report(_errors.Count == 0 ? "log: no errors while the island loaded and the test ran" : $"log: {_errors.Count} errors, the first: {_errors[0]}", _errors.Count == 0);

            Debug.Log($"[Prinodex] ISLE summary: {_checks - _failed} of {_checks} checks met.");
            yield return new WaitForSeconds(0.5f);
            Application.Quit(_failed == 0 ? 0 : 2);
        }

        /// <summary>Crafting on the island: the home temple by the spawn, trees felled for wood, a campfire crafted
        /// and placed a stride ahead, meat cooked on it and pictured; a long fall survived in a flail; then into the
        /// abyss and back at the home temple.</summary>
        IEnumerator CraftingLoop(Isle isle)
        {
            PlayerInventory inventory = _mover.GetComponent<PlayerInventory>();
            PlayerCrafting crafting = _mover.GetComponent<PlayerCrafting>();

            // The temple: players start by it.
            HomeTemple temple = HomeTemple.Nearest(_mover.transform.position);
            // The temple must be within 6 m of the first spawn point, where players start.
            Report("temple: the island has a home temple" + (temple != null ? $", {Vector3.Distance(temple.transform.position, isle.Spawns[0].position):F1} m from where players start" : ""),
                temple != null && Vector3.Distance(temple.transform.position, isle.Spawns[0].position) < 6f);

            // Without these, the single failed report ends the loop, so the fall and abyss checks
            // are skipped as well.
            if (inventory == null || crafting == null || TreeFelling.Instance == null)
            {
                Report("crafting: the player has an inventory and crafting, and the scene has tree felling", false);
                yield break;
            }
            // The starting point is reused below for tree distances, the long fall and the abyss
            // drop.
            Vector3 start = _mover.transform.position;

            // Only what's labelled a tree is felled.
            List<IsleTree> near = FindObjectsByType<IsleTree>(FindObjectsSortMode.None)
                .Where(l => l.What == IsleTree.Kind.Tree && !l.Felled && l.Label.EndsWith(" tree"))
                .OrderBy(m => Vector3.Distance(m.transform.position, start)).Take(6).ToList();
            int felled = 0;
            foreach (IsleTree tree in near)
            {
                // Felling stops once 20 wood is held, the amount the salvage check needs.
                if (inventory.Count("wood") >= 20) break;
                Vector3 to = start - tree.transform.position; to.y = 0f;
                // The player stands 2.5 m from the tree on the start's side, 1.6 m up, before
                // asking to fell it.
                yield return Settle(tree.transform.position + to.normalized * 2.5f + Vector3.up * 1.6f);
                TreeFelling.Instance.RequestFell(tree.Id);
                yield return new WaitForSeconds(0.6f);
                // A tree counts only if it is marked felled and its collider is switched off after
                // the 0.6 s wait.
                if (tree.Felled && !tree.GetComponent<Collider>().enabled) felled++;
            }
            int wood = inventory.Count("wood");
            Report($"salvage: felled {felled} trees for {wood} wood (each hidden, its collider off)", felled > 0 && wood >= 20);

            // Crafting: a campfire from wood, at the server.
            crafting.RequestCraft("campfire");
            yield return new WaitForSeconds(6.5f);
            Report($"crafting: made a campfire from wood ({inventory.Count("campfire")} campfire, {inventory.Count("wood")} wood left)",
                inventory.Count("campfire") == 1);

            // Place it a stride ahead (on the ground), so the camera below frames it.
            Vector3 at = _mover.transform.position + _mover.Graphics.forward * 3f;
            // The placement point is dropped onto the ground 3 m along the body's facing.
            at.y = isle.GroundHeight(at);
            inventory.RequestPlaceCampfire(at);
            yield return new WaitForSeconds(1f);
            // Any lit campfire within 6 m counts, not only the one just placed.
            Campfire fire = Campfire.NearestLit(_mover.transform.position, 6f);
            Report($"campfire: placed and lit" + (fire != null ? $" {Vector3.Distance(fire.transform.position, _mover.transform.position):F1} m away" : ""), fire != null);

            // Cook on it: raw meat loaded at the fire, the cooking screen and the crafting menu pictured while it
            // cooks, and the cooked meat taken out.
            if (fire != null)
            {
                yield return Settle(fire.transform.position + _mover.Graphics.forward * -1.8f + Vector3.up * 1.6f);
                // Two are added and one is loaded, so success leaves one cooked and one raw.
                inventory.AddItem("raw_meat", 2);
                string fireKey = MachineWorld.KeyOf(fire);
                MachineWorld.Instance.RequestLoad(fireKey, "raw_meat", 1);
                CraftingPanel panel = _mover.GetComponent<CraftingPanel>();
                MachinePanel machinePanel = _mover.GetComponent<MachinePanel>();
                yield return new WaitForSeconds(3f);
                machinePanel.LabShow(fireKey);
                yield return Picture("craft-cooking");
                // Each panel is cleared with null after its picture so it does not cover the next
                // one.
                machinePanel.LabShow(null);
                panel.LabShow(Recipes.Kind.Crafting);
                yield return Picture("craft-menu");
                panel.LabShow(null);
                yield return new WaitForSeconds(6.5f);
                // Taking everything out of the fire is what puts the cooked meat in the bag for
                // the counts below.
                MachineWorld.Instance.RequestTakeAll(fireKey);
                yield return new WaitForSeconds(0.3f);
                Report($"cooking: cooked meat at the campfire ({inventory.Count("cooked_meat")} cooked, {inventory.Count("raw_meat")} raw left)",
                    inventory.Count("cooked_meat") == 1 && inventory.Count("raw_meat") == 1);
            }

            // The finished camp's picture: standing off beside the lit fire, facing it.
            if (fire != null)
            {
                Camera cam = Camera.main;
                if (cam != null)
                {
                    Vector3 away = _mover.transform.position - fire.transform.position; away.y = 0f;
                    // The away direction is flattened; when the player stands almost on the fire
                    // it falls back to world back.
                    away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.back;
                    // The cross product of up and away is horizontal and perpendicular to away,
                    // setting the standpoint 1.2 m to the side as well as 3.6 m out.
                    Vector3 beside = fire.transform.position + away * 3.6f + Vector3.Cross(Vector3.up, away) * 1.2f;
                    yield return Settle(beside + Vector3.up * 1.6f);
                    _mover.LookTowards(Mathf.Atan2(fire.transform.position.x - _mover.transform.position.x, fire.transform.position.z - _mover.transform.position.z) * Mathf.Rad2Deg);
                    yield return new WaitForSeconds(1f);
                    yield return Picture("craft-campfire");
                    // The second angle: a camera close to the fire, looking down at it.
                    Camera close = new GameObject("Lab Close Camera").AddComponent<Camera>();
                    close.transform.position = fire.transform.position + away * 1.6f + Vector3.up * 1.1f;
                    close.transform.LookAt(fire.transform.position + Vector3.up * 0.25f);
                    // One depth above the main camera, so this camera's view is drawn over it for
                    // the picture.
                    close.depth = cam.depth + 1f;
                    yield return Picture("craft-campfire-close");
                    Destroy(close.gameObject);
                }
            }

            // A long fall: far above the start, far enough to flail, and survived.
            Vector3 above = start + Vector3.up * 200f;
            _mover.ServerTeleport(above);
            bool flailed = false;
            float t = 0f;
            // Polls every 0.1 s for up to 6 s for the flail; the picture is taken only if it
            // happened.
            while (t < 6f && !flailed) { yield return new WaitForSeconds(0.1f); flailed = _mover.Flailing; t += 0.1f; }
            if (flailed) yield return Picture("long-fall");
            bool grounded = false; t = 0f;
            // Then polls every 0.2 s for up to 20 s for a landing.
            while (t < 20f && !grounded) { yield return new WaitForSeconds(0.2f); grounded = _mover.SimGrounded; t += 0.2f; }
            PlayerVitals vitals = _mover.GetComponent<PlayerVitals>();
            Report($"long fall: flailed ({flailed}), landed ({grounded}) alive ({!vitals.IsDead}) after 200 m", flailed && grounded && !vitals.IsDead);

            // Into the abyss: far below the island, where it kills, then the respawn by the temple.
            PlayerVitals vitalsAgain = _mover.GetComponent<PlayerVitals>();
            // Far below the island; death is polled for up to 3 s, then 5.5 s are left for the
            // respawn.
            _mover.ServerTeleport(new Vector3(start.x, -1205f, start.z));
            bool died = false; t = 0f;
            while (t < 3f && !died) { yield return new WaitForSeconds(0.1f); died = vitalsAgain.IsDead; t += 0.1f; }
            yield return new WaitForSeconds(5.5f);
            // With no temple the distance is 999, so the check fails.
            float nearTemple = temple != null ? Vector3.Distance(_mover.transform.position, temple.transform.position) : 999f;
            Report($"abyss: fell into it and died ({died}), and came back {nearTemple:F1} m from the temple", died && nearTemple < 8f && !vitalsAgain.IsDead);
        }

        /// <summary>The bag's checks, standing where players start.</summary>
        IEnumerator InventoryAtHome(Isle isle)
        {
            // The player stands 1.6 m above the first spawn point before the bag checks run.
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);
            yield return InventoryLoop();
        }
    }
}
