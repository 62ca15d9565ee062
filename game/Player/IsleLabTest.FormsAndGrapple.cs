/*
 * Runs the island lab checks as coroutines that teleport the player, drive it through scripted
 * controls, spawn creatures, islands and a ship, and measure what happens. Settle runs between
 * steps: it clears input, teleports, and waits until chunks have loaded and the player has stopped
 * on the ground. Each check ends in Report, which updates the class's check and failure counters
 * and logs a PASS or FAIL line. The remaining helpers spawn hounds and creatures, count items and
 * children, and take screenshots.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using Prinodex.Combat;
using static Prinodex.Combat.Loot;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.Ship;
using Prinodex.World;
using Prinodex.World.Isle;
using UnityEngine;

namespace Prinodex.Player
{
    public sealed partial class IsleLabTest : MonoBehaviour
    {
        private readonly List<string> _errors = new();

        /// <summary>
        /// Throws the player at the side of the island and checks that the rock stops it. dir is a
        /// unit vector (0.36 + 0.64 = 1), so the edge is looked up at a point 100 m out along it.
        /// The aim height is halfway between the top and bottom surfaces 25 m inside that edge.
        /// </summary>
        private IEnumerator DiveIntoTheCliff(Isle isle)
        {
            var shape = isle.Shape;
            var g = isle.Layout;
            var centre = isle.transform.position;
            var dir = new Vector2(-0.6f, -0.8f);
            var edgeRadius = g.EdgeRadius(dir.x * 100f, dir.y * 100f);
            var mid = dir * (edgeRadius - 25f);
            var y = centre.y + (shape.TopHeight(mid.x, mid.y) + shape.BottomHeight(mid.x, mid.y)) * 0.5f;
            var start = dir * (edgeRadius + 140f);
            // The player starts 140 m beyond the edge and 40 m above the aim height.
            _mover.ServerTeleport(new Vector3(centre.x + start.x, y + 40f, centre.z + start.y));
            yield return new WaitForSeconds(0.3f);
            // A tiny hit carries the throw. Its impulse points back toward the centre and slightly
            // down, (0.6, -0.15, 0.8) × 55, which is the 55 m/s in the report.
            _mover.GetComponent<PlayerVitals>().ApplyDamage(new DamageInfo
            {
                Amount = 0.01f, Impulse = new Vector3(-dir.x, -0.15f, -dir.y) * 55f, AttackerId = -1
            });
            var deepest = float.MinValue;
            // Each pass waits 0.05 s, giving about 190 samples over 9.5 s. The largest Density
            // seen is reported as metres into rock, and the check passes below 1.5.
            for (var t = 0f; t < 9.5f; t += 0.05f)
            {
                yield return new WaitForSeconds(0.05f);
                var p = _mover.transform.position - centre;
                deepest = Mathf.Max(deepest, shape.Density(p.x, p.y, p.z));
            }
            Report($"dive: thrown at unbuilt cliff at 55 m/s, deepest it got into the rock {Mathf.Max(0f, deepest):F1} m (stopped by it, not through it)", deepest < 1.5f);
        }

        /// <summary>
        /// Builds one test island per case (form, radius, seed), sprints the player along its Walk
        /// points, and passes only if every point is reached.
        /// </summary>
        private IEnumerator WalkTheForms(Isle isle)
        {
            var cases = new[]
            {
                (IsleForm.Mesa, 300f, 61),
                (IsleForm.Mesa, 110f, 62),
                (IsleForm.Crescent, 350f, 63),
                (IsleForm.Shattered, 260f, 64),
                (IsleForm.Spire, 150f, 65),
                (IsleForm.Spire, 80f, 66),
            };
            // The test islands appear 4000 m away on x and z and 200 m up, well clear of the
            // island the lab stands on.
            var at = isle.transform.position + new Vector3(4000f, 200f, 4000f);
            foreach (var (form, radius, seed) in cases)
            {
                var baseline = IsleLayout.SettingsFor(form, seed, radius);
                baseline.Theme = IsleTheme.Wild;
                var island = isle.Wake(at, baseline);
                // Waits one frame after Wake before reading the new island's layout.
                yield return null;
                var walk = island.Layout.Walk.Select(p => island.transform.TransformPoint(p)).ToArray();
                yield return Settle(walk[0] + Vector3.up * 2f);
                var began = Time.time;
                var next = 1;
                var lowest = float.MaxValue;
                var highest = float.MinValue;
                var fell = false;
                var lastProgress = Time.time;
                var lastNext = next;
                // Gives up after 20 s without reaching a new waypoint, or once the player has
                // fallen.
                while (next < walk.Length && Time.time - lastProgress < 20f && !fell)
                {
                    var here = _mover.transform.position;
                    var toward = walk[next] - here;
                    toward.y = 0f;
                    // Distance is measured on the flat (y was zeroed), so a waypoint counts as
                    // reached within 3.5 m horizontally, whatever the height difference.
                    if (toward.magnitude < 3.5f)
                    {
                        next++;
                        continue;
                    }
                    // The progress timer restarts only when next has changed since the last
                    // steering frame.
                    if (next != lastNext)
                    {
                        lastNext = next;
                        lastProgress = Time.time;
                    }
                    var yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
                    _mover.LookTowards(yaw);
                    _mover.Scripted = new PlayerMover.ScriptedControls
                    {
                        Move = Vector2.up, Sprint = true, Yaw = yaw
                    };
                    lowest = Mathf.Min(lowest, here.y);
                    highest = Mathf.Max(highest, here.y);
                    // A fall means being more than 12 m below the waypoint being steered to.
                    fell = here.y < walk[Mathf.Min(next, walk.Length - 1)].y - 12f;
                    yield return null;
                }
                _mover.Scripted = new PlayerMover.ScriptedControls();
                var end = _mover.transform.position;
                // The first point is the start, so legs are points minus one: with 8 points, next
                // reaching 8 reports "7 of 7".
                Report($"shapes: {form} radius {radius:F0}: walked {next - 1} of {walk.Length - 1} legs in {Time.time - began:F0} s, climbing {highest - lowest:F0} m (ended at {end - island.transform.position}{(fell ? ", fell" : "")})",
                    next >= walk.Length);
                // The player is moved back onto the lab island before the test island is destroyed
                // under them.
                yield return Settle(isle.transform.TransformPoint(isle.Layout.Spawn) + Vector3.up * 2f);
                Destroy(island.gameObject);
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Puts a stag on top of a tree trunk in ground that has not been built yet, then checks
        /// that it gets down once the player comes near and the ground loads.
        /// </summary>
        private IEnumerator OffTheTree(Isle isle)
        {
            if (_stag == null) { Report("trees: the lab has the stag prefab", false); yield break; }
            var start = _mover.transform.position;
            // Picks the nearest "... tree" between 150 and 250 m from the player.
            var tree = FindObjectsByType<IsleTree>(FindObjectsSortMode.None)
                .Where(t => t.What == IsleTree.Kind.Tree && t.Label.EndsWith(" tree")
                            && Vector3.Distance(t.transform.position, start) > 150f
                            && Vector3.Distance(t.transform.position, start) < 250f)
                .OrderBy(t => Vector3.Distance(t.transform.position, start)).FirstOrDefault();
            if (tree == null) { Report("trees: a tree 150-250 m from the start", false); yield break; }

            var trunk = tree.GetComponent<CapsuleCollider>();
            // Without a capsule collider, the stag goes 4 m above the tree's origin.
            var top = trunk != null ? trunk.bounds.max : tree.transform.position + Vector3.up * 4f;
            var spawned = Instantiate(_stag, new Vector3(tree.transform.position.x, top.y, tree.transform.position.z), Quaternion.identity);
            var stag = spawned.GetComponent<Stag>();
            InstanceFinder.NetworkManager.ServerManager.Spawn(spawned);
            yield return new WaitForSeconds(1f);
            var wrong = stag.transform.position.y - isle.GroundHeight(stag.transform.position);
            // This first check passes when the stag is still more than 2 m above GroundHeight,
            // which shows it is resting on the trunk.
            Report($"trees: a stag put on a trunk where the ground isn't built yet stands {wrong:F1} m up", wrong > 2f);

            // Standing 12 m from the tree, on the side facing the start, brings that ground in.
            yield return Settle(tree.transform.position
                                + (start - tree.transform.position).normalized * 12f + Vector3.up * 1.6f);
            var settled = float.MaxValue;
            // Polls every 0.25 s for up to 8 s (32 polls) and stops as soon as the stag is within
            // 0.5 m of the ground.
            for (var t = 0f; t < 8f && settled > 0.5f; t += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
                settled = stag.transform.position.y - isle.GroundHeight(stag.transform.position);
            }
            Report($"trees: once the ground was there, the stag got down ({settled:F2} m off the ground)",
                settled < 0.5f);
            if (stag != null && stag.IsSpawned) stag.Despawn();
        }

        /// <summary>
        /// Spawns a sloop and runs five grapple checks on it: near misses past the rail, hooking
        /// its own deck, staying on the cabin roof in a turn, hooking it while it drifts, and
        /// refusing a hook point far from the hull.
        /// </summary>
        private IEnumerator ShipGrappleLoop(Isle isle)
        {
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);
            // The new ship is found as the one missing from this snapshot, with up to 10 s for it
            // to appear.
            var before = ShipController.All.ToList();
            _mover.GetComponent<AdminPanel>().RequestSpawnShip(0);
            var until = Time.time + 10f;
            while (ShipController.All.FirstOrDefault(s => !before.Contains(s)) == null && Time.time < until) yield return null;
            var ship = ShipController.All.FirstOrDefault(s => !before.Contains(s));
            var deck = ship != null ? ship.GetComponent<ShipBuilder>().DeckSpawns : System.Array.Empty<Transform>();
            if (ship == null || deck.Length == 0) { Report($"grapple: a sloop spawned ({ship != null}) with a place on its deck ({deck.Length})", false); yield break; }
            yield return new WaitForSeconds(2f);

            // 1.2 m above the first deck spawn, along the ship's own up.
            var stand = deck[0].position + ship.transform.up * 1.2f;
            yield return Settle(stand);
            Report($"grapple: standing on the sloop's deck (riding {_mover.SimShip == ship})", _mover.SimShip == ship);

            var hookedShip = 0;
            // Sixteen shots 22.5° apart sweep a full circle. Each is pitched 12° below the horizon
            // and aimed 150 m out.
            for (var i = 0; i < 16; i++)
            {
                var angle = i * 22.5f;
                var direction = Quaternion.Euler(12f, ship.transform.eulerAngles.y + angle, 0f) * Vector3.forward;
                _mover.Scripted = new PlayerMover.ScriptedControls { GrappleAt = _mover.AimOrigin + direction * 150f };
                yield return new WaitForSeconds(0.25f);
                // If the first thing within 55 m along the aim is not this ship, any hook on the
                // ship counts as a near miss.
                var onTheShip = Physics.Raycast(_mover.AimOrigin, direction, out var hit, 55f,
                                                ~0, QueryTriggerInteraction.Ignore)
                                && hit.collider.GetComponentInParent<ShipController>() == ship;
                if (_mover.SimGrappling && _mover.SimAnchorShip == ship && !onTheShip) hookedShip++;
                if (_mover.SimGrappling)
                {
                    _mover.Scripted = new PlayerMover.ScriptedControls { LetGo = true };
                    yield return new WaitForSeconds(1.2f);
                }
                // The player goes back to the deck before every shot, so each shot starts from the
                // same place.
                yield return Settle(stand);
            }
            Report($"grapple: aiming out past the rail at open sky, a near miss caught the sloop {hookedShip} of 16 times", hookedShip == 0);

            var shipAt = ship.transform.position;
            // The hook target is the stand point lowered 1.1 m (0.1 m above the deck spawn) and
            // moved 5 m along the ship's forward. The stand point is then reset to where the
            // player actually is.
            var sternDeck = stand - ship.transform.up * 1.1f + ship.transform.forward * 5f;
            stand = _mover.transform.position;
            _mover.Scripted = new PlayerMover.ScriptedControls { GrappleAt = sternDeck };
            yield return new WaitForSeconds(0.4f);
            var hooked = _mover.SimGrappling && _mover.SimAnchorShip == ship;
            var lowest = float.MaxValue;
            var end = Time.time + 3f;
            while (Time.time < end)
            {
                _mover.Scripted = new PlayerMover.ScriptedControls { Sprint = true };
                // Both heights are taken in the ship's current frame, so the ship's own motion
                // cancels out. A negative value is how far the player sank below the stand point.
                lowest = Mathf.Min(lowest,
                    ship.transform.InverseTransformPoint(_mover.transform.position).y
                    - ship.transform.InverseTransformPoint(stand).y);
                yield return null;
            }
            _mover.Scripted = new PlayerMover.ScriptedControls { LetGo = true };
            yield return new WaitForSeconds(0.5f);
            var drift = Vector3.Distance(shipAt, ship.transform.position);
            Report($"grapple: hooked its own deck ({hooked}) and reeled in: the sloop moved {drift:F2} m, the player went at most {-lowest:F2} m below where they stood, still riding {_mover.SimShip == ship}",
                hooked && drift < 0.3f && lowest > -0.6f && _mover.SimShip == ship);

            var cabin = ship.GetComponentsInChildren<Collider>().FirstOrDefault(c => c.name == "Cabin");
            if (cabin != null)
            {
                var b = cabin.bounds;
                var center = new Vector3(b.center.x, 0f, b.center.z);
                // Onto the roof's edge on the collider's +X side, stepped just onto it.
                var outward = Vector3.ProjectOnPlane(cabin.transform.right, Vector3.up).normalized;
                // ClosestPoint from 50 m out at roof height finds the edge on that side. The point
                // is then pulled 0.15 m back and snapped down onto the real surface by the
                // raycast.
                var edge = cabin.ClosestPoint(center + Vector3.up * b.max.y + outward * 50f);
                var roof = new Vector3(edge.x, b.max.y, edge.z) - outward * 0.15f;
                if (Physics.Raycast(roof + Vector3.up * 2f, Vector3.down, out var rh, 3f, ~0, QueryTriggerInteraction.Ignore))
                    roof = rh.point;
                ship.LabLevers(0f, 0.3f, 0f);          // into a turn
                // 0.15 m in and 0.2 m out puts the player's centre 0.05 m past the edge line, 1.1
                // m up.
                yield return Settle(roof + outward * 0.2f + Vector3.up * 1.1f);
                var ridingFrom = Time.time;
                var lost = false;
                while (Time.time < ridingFrom + 3f)
                {
                    // The ride is lost only if the player lands on something other than this ship
                    // within the 3 s.
                    if (_mover.SimGrounded && _mover.SimShip != ship) lost = true;
                    yield return null;
                }
                ship.LabLevers(0f, 0f, 0f);
                Report($"grapple: standing on the edge of the cabin roof while the ship turns, still riding it ({!lost}, grounded {_mover.SimGrounded}, {ship.transform.InverseTransformPoint(_mover.transform.position):F1} in its frame)",
                    !lost);
            }
            else Report("grapple: the sloop has a cabin to stand on", false);

            yield return new WaitForSeconds(1.2f);
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);
            // Leaves the ship and sends it sideways at 1.5 m/s.
            ship.LabVelocity(ship.transform.right * 1.5f);
            yield return new WaitForSeconds(1f);
            var driftingAt = ship.transform.position;
            var off = Vector3.Distance(_mover.AimOrigin, driftingAt);
            if (Physics.Raycast(_mover.AimOrigin, (driftingAt - _mover.AimOrigin).normalized, out var hit2, 50f,
                    ~0, QueryTriggerInteraction.Ignore)
                && hit2.collider.GetComponentInParent<ShipController>() == ship)
            {
                // The hit point is kept in the ship's frame. After the drift it is mapped back to
                // the world, so an anchor that moves with the hull stays within 0.3 m of it.
                var shot = ship.transform.InverseTransformPoint(hit2.point);
                _mover.Scripted = new PlayerMover.ScriptedControls { GrappleAt = hit2.point };
                yield return new WaitForSeconds(0.4f);
                var hookedTheHull = _mover.SimGrappling && _mover.SimAnchorShip == ship;
                // -1 marks "not hooked" in the report.
                var anchorFromShot = hookedTheHull
                    ? Vector3.Distance(ship.transform.InverseTransformPoint(_mover.AnchorWorldPoint), shot) : -1f;

                var driftFrom = ship.transform.position;
                yield return new WaitForSeconds(2f);
                var driftedDistance = Vector3.Distance(driftFrom, ship.transform.position);
                var stillAttached = _mover.SimGrappling && _mover.SimAnchorShip == ship;
                var anchorFromShotAfterDrift = stillAttached
                    ? Vector3.Distance(_mover.AnchorWorldPoint,
                        ship.transform.TransformPoint(shot)) : -1f;
                Report($"grapple: from off the drifting ship ({off:F0} m), the hook caught it ({hookedTheHull}) {anchorFromShot:F2} m from where the shot met the hull, and after it drifted {driftedDistance:F1} m was still {anchorFromShotAfterDrift:F2} m from that spot",
                    hookedTheHull && anchorFromShot < 0.3f && stillAttached && anchorFromShotAfterDrift < 0.3f);
                _mover.Scripted = new PlayerMover.ScriptedControls { LetGo = true };
                yield return new WaitForSeconds(0.3f);
            }
            else Report($"grapple: from off the ship ({off:F0} m) there's a clear shot at its hull", false);

            // A claimed point has to be on what it names, not a world position next to it.
            var wayOff = ship.transform.InverseTransformPoint(ship.transform.position + Vector3.up * 30f);
            // Vector3.zero is the ship's own origin in its frame, taken here as a point on its
            // hull.
            Report("grapple: a claimed hook on a point 30 m off the ship is refused, one on its hull accepted",
                !_mover.LabClaimAccepted(ship, wayOff) && _mover.LabClaimAccepted(ship, Vector3.zero));
            // Clears input so the next check starts with no leftover scripted controls.
            _mover.Scripted = new PlayerMover.ScriptedControls();
        }

        /// <summary>
        /// Saves a PNG of the screen into tools/logs/island-shots. The file name comes from name,
        /// and a file of the same name is overwritten.
        /// </summary>
        private static System.Collections.IEnumerator Picture(string name)
        {
            yield return new WaitForSeconds(0.4f);
            // The capture has to run at the end of the frame, after rendering, to get the finished
            // image.
            yield return new WaitForEndOfFrame();
            // logs/ is kept at the repo root.
            var dir = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "..", "..", "tools", "logs", "island-shots"));
            Directory.CreateDirectory(dir);
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
            // The captured texture is a Unity object and is not freed by the garbage collector, so
            // it is destroyed here.
            Destroy(tex);
        }

        /// <summary>
        /// Takes the picture through a temporary camera placed at the given point and looking at
        /// the target. Depth 100 draws it over any camera with a lower depth.
        /// </summary>
        private static System.Collections.IEnumerator PictureFrom(Vector3 at, Vector3 lookAt, string name)
        {
            var cam = new GameObject("Lab Picture Camera").AddComponent<Camera>();
            cam.transform.SetPositionAndRotation(at, Quaternion.LookRotation(lookAt - at));
            cam.fieldOfView = 55f;
            cam.depth = 100f;
            yield return new WaitForSeconds(0.3f);
            yield return Picture(name);
            Destroy(cam.gameObject);
        }

        /// <summary>
        /// Clears input first so leftover sprint or grapple input cannot move the player after the
        /// teleport. It then waits at least 1 s and at most about 9 s in all for the player to come
        /// to rest. It never reports a timeout, so callers judge the outcome themselves.
        /// </summary>
        private IEnumerator Settle(Vector3 at)
        {
            _mover.Scripted = new PlayerMover.ScriptedControls();
            _mover.ServerTeleport(at);
            yield return new WaitForSeconds(0.6f);
            var until = Time.time + 8f;
            // The wait is over once no more than 40 chunks are pending, the player is grounded,
            // and its speed is at most 0.05.
            while ((ChunkFocus.PendingChunks > 40 || !_mover.SimGrounded || _mover.SimVelocity.magnitude > 0.05f) && Time.time < until)
                yield return null;
            yield return new WaitForSeconds(0.4f);
        }

        private void Report(string what, bool pass)
        {
            _checks++;
            if (!pass) _failed++;
            // Every check ends up as one log line, so the log is the test result.
            Debug.Log($"[Prinodex] ISLE {(pass ? "PASS" : "FAIL")} {what}");
        }

        // A hound tamed to the host, spawned on the server.
        private Hound Spawn(Vector3 at)
        {
            // The hound is spawned on the network before it is tamed.
            var spawned = Instantiate(_hound, at, Quaternion.identity);
            InstanceFinder.ServerManager.Spawn(spawned);
            var dog = spawned.GetComponent<Hound>();
            dog.ServerTameTo(_mover.OwnerId, 100f, at);
            return dog;
        }

        /// <summary>
        /// Straight-line distance, height included.
        /// </summary>
        private float Separation(Component a, Component b) => Vector3.Distance(a.transform.position, b.transform.position);

        /// <summary>
        /// Adds up the Amount of every entry for item under key. The sum is 0 when there are none.
        /// </summary>
        private static int CountOf(MachineWorld machines, string key, string item)
            => machines.Load(key, true).Where(i => i.Item == item).Sum(i => i.Amount);

        /// <summary>
        /// Only spawned chests of the Pack kind count as dropped packs.
        /// </summary>
        internal static LootChest[] DroppedPacks()
            => FindObjectsByType<LootChest>(FindObjectsSortMode.None).Where(c => c.Kind == Chest.Pack && c.IsSpawned).ToArray();

        // A spot ahead (or to either side) of the player, at chest height.
        private Vector3 AheadOf(Vector3 here, float metres, float degrees = 0f)
            => here + Quaternion.Euler(0f, degrees, 0f) * _mover.Graphics.forward * metres
               + Vector3.up * 2f;

        /// <summary>
        /// Spawner is set before the server spawn, so the creature already has it when spawning
        /// runs.
        /// </summary>
        private T SpawnAt<T>(NetworkManager manager, NetworkObject prefab, Vector3 at)
            where T : Creature
        {
            var spawned = Instantiate(prefab, at, Quaternion.identity);
            var creature = spawned.GetComponent<T>();
            creature.Spawner = _creatureSpawner;
            manager.ServerManager.Spawn(spawned);
            return creature;
        }

        /// <summary>
        /// Feeds only a living player below 50 health. A null vitals is skipped.
        /// </summary>
        private void FeedAPerson(PlayerVitals vitals)
        {
            if (vitals != null && vitals.Health < 50f && !vitals.IsDead)
                vitals.Eat("cooked_venison");
        }

        /// <summary>
        /// Counts inactive children too, plus the component's own object if its name matches.
        /// </summary>
        private static int CountNamed(Component isle, string name)
            => isle.GetComponentsInChildren<Transform>(true).Count(t => t.name == name);
    }
}
