/*
 * Provides a per-player admin panel, toggled with F8, where every button only sends a server RPC
 * and the server acts on it. On the server, each request first passes Allowed. Allowed checks the
 * asker against Admins and checks that the target player is still spawned. The request then
 * changes the target's components or the world, writes a line through Log and sends a reply back
 * through Answer. The reply lands in TargetAnswer on the asking client, and OnGUI shows it for six
 * seconds. The static All list and the static IsOpen flag are shared by every instance; only the
 * owning client's instance reads keys and draws the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Net;
using Prinodex.Ship;
using Prinodex.World;
using Prinodex.World.Isle;
using Prinodex.World.Plan;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// <para>An in-game admin panel, opened with F8.</para>
    ///
    /// <para>It does almost nothing itself: every button asks the server with a
    /// <see cref="ServerRpc"/>, and only if that player is somebody the operator listed in admins.json
    /// does anything change.</para>
    /// </summary>
    public sealed class AdminPanel : NetworkBehaviour
    {
        /// <summary>
        /// Every enabled panel, one per player object, is added in OnEnable and removed in
        /// OnDisable; the player list in DrawTools and its stale-target check both read from it.
        /// </summary>
        public static readonly List<AdminPanel> All = new List<AdminPanel>();

        /// <summary>True while the F8 panel is open.</summary>
        public static bool IsOpen { get; private set; }

        /// <summary>True if the server has this player down as one of its operators.</summary>
        public bool IsAdmin => _admin.Value;

        /// <summary>
        /// Written only on the server, in OnStartServer and in the five-second recheck in Update;
        /// clients read it through IsAdmin to choose between the tools and the not-an-admin
        /// message.
        /// </summary>
        public readonly SyncVar<bool> _admin = new SyncVar<bool>();
        /// <summary>
        /// Filled on the server from CharacterService when the object starts; an empty value makes
        /// CharacterName fall back to the player number.
        /// </summary>
        public readonly SyncVar<string> _name = new SyncVar<string>("");

        /// <summary>
        /// For example, an empty name on owner 3 gives "Player 3".
        /// </summary>
        public string CharacterName =>
            string.IsNullOrEmpty(_name.Value) ? "Player " + OwnerId : _name.Value;

        // --- Which tab, and which thing in it, the panel is showing -----------------------

        private static readonly string[] Tabs =
            { "Items", "Character", "Knowledge", "World", "Travel" };

        /// <summary>
        /// Labels for the skill toolbar: toolbar index i stands for level i + 1, so index 0 is
        /// level 1 and index 9 is level 10.
        /// </summary>
        private static readonly string[] LevelNames = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" };

        /// <summary>
        /// Ship spawn offset in the player's yaw frame: 45 m ahead and 8 m up, used in
        /// RequestSpawnShip.
        /// </summary>
        private const float ShipAhead = 45f;
        private const float ShipAbove = 8f;
        /// <summary>
        /// Distance ahead of the player at which RequestAnimal places a new animal.
        /// </summary>
        private const float AnimalAhead = 12f;

        /// <summary>
        /// The player the panel acts on; Show resets it to this panel and DrawTools falls back to
        /// this panel once the chosen player has left All.
        /// </summary>
        private AdminPanel _target;
        /// <summary>
        /// Text of the "How many" field, parsed only when Give is pressed.
        /// </summary>
        private string _amount = "1";
        /// <summary>
        /// Index into the current item group's array; DrawItems resets it to 0 whenever the group
        /// changes, because the same index would point at a different item.
        /// </summary>
        private int _item;
        private static readonly string[] ItemGroups = { "Things", "Wood", "Metal and ore" };
        private int _itemGroup;
        private int _design;
        /// <summary>
        /// Selected tab; index 0 to 3 picks Items, Character, Knowledge or World, and any other
        /// value falls through to Travel in DrawTools.
        /// </summary>
        private int _tab;
        private int _animal;
        private Vector2 _scroll;
        /// <summary>
        /// Index of the selected zone in the world plan; DrawTravel compares it with each island's
        /// Plan.Zone.
        /// </summary>
        private int _zone;
        private Vector2 _islandScroll;
        /// <summary>
        /// Index into both TreeNames and Knowledge.Trees, which line up because TreeNames is built
        /// from Knowledge.Trees in the same order.
        /// </summary>
        private int _tree;
        private int _node;
        private int _diskTier;

        /// <summary>
        /// Last reply from the server and the unscaled time it arrived; starting at -99 keeps the
        /// age check in OnGUI past six seconds until a real reply comes in.
        /// </summary>
        private string _said;
        private float _saidAt = -99f;
        /// <summary>
        /// Server-side time of the next admin recheck; starting at 0 makes the first server Update
        /// check at once.
        /// </summary>
        private float _checkAt;

        private static readonly string[] TierNames = { "Tier 1", "Tier 2", "Tier 3", "Tier 4" };
        /// <summary>
        /// Built once, when the class is first used, from the tree list as it is at that moment.
        /// </summary>
        private static readonly string[] TreeNames = Knowledge.Trees.Select(t => t.Name).ToArray();

        // --- Asking, and hearing back ------------------------------------------------------

        private void OnEnable() => All.Add(this);

        /// <summary>
        /// Keeps All free of disabled panels; an open panel owned by this client is closed without
        /// re-locking the cursor.
        /// </summary>
        private void OnDisable()
        {
            All.Remove(this);
            if (IsOpen && IsOwner) Hide(false);
        }

        /// <summary>
        /// Server only: takes the character's name and admin status for this owner and puts both in
        /// the SyncVars so that every client sees them.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            _name.Value = CharacterService.NameOf(CharacterService.KeyOf(Owner)) ?? "";
            _admin.Value = Admins.IsAdmin(Owner);
        }

        /// <summary>
        /// Does two jobs: on the server it rechecks admin status, and on the owning client it
        /// toggles the panel from the keyboard.
        /// </summary>
        private void Update()
        {
            // The recheck runs every five seconds of unscaled time, so a change in what Admins
            // reports reaches IsAdmin without a reconnect; the SyncVar is written only when the
            // value differs.
            if (IsServerStarted && Time.unscaledTime >= _checkAt)
            {
                _checkAt = Time.unscaledTime + 5f;
                bool admin = Admins.IsAdmin(Owner);
                if (admin != _admin.Value) _admin.Value = admin;
            }

            // Only the owner's instance reads keys, so a key press opens just the local player's
            // panel.
            if (!IsOwner) return;

            // No keyboard means no input this frame, so the method stops here.
            var key = UnityEngine.InputSystem.Keyboard.current;
            if (key == null) return;

            // F8 or Esc closes an open panel; F8 opens it only while nothing else holds
            // LocalPlayer.InputLocked, so the panel doesn't open over another locked screen.
            if (IsOpen)
            {
                if (key.f8Key.wasPressedThisFrame || key.escapeKey.wasPressedThisFrame)
                    Hide();
            }
            else if (key.f8Key.wasPressedThisFrame && !LocalPlayer.InputLocked)
            {
                Show();
            }
        }

        /// <summary>
        /// Opens on the local player, locks game input and frees the cursor so the IMGUI controls
        /// can be clicked.
        /// </summary>
        private void Show()
        {
            IsOpen = true;
            _target = this;
            LocalPlayer.InputLocked = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Unlocks input; toGame re-locks the cursor for play, and clearing keyboardControl drops
        /// focus from the amount text field so typed keys go back to the game.
        /// </summary>
        private void Hide(bool toGame = true)
        {
            IsOpen = false;
            LocalPlayer.InputLocked = false;
            if (toGame) Cursor.lockState = CursorLockMode.Locked;
            GUIUtility.keyboardControl = 0;
        }

        // --- The button presses: these only go to the server, which checks -----------------

        public const int MaxGive = 999;

        /// <summary>
        /// Server side of Give: the item must be in Items.All and the amount between 1 and MaxGive,
        /// or nothing is added.
        /// </summary>
        [ServerRpc]
        public void RequestGive(AdminPanel target, string item, int amount)
        {
            if (!Allowed(target, out string who)) return;

            if (Array.IndexOf(Items.All, item) < 0 || amount < 1 || amount > MaxGive)
            {
                Answer("There's no such item to give (" + item + ").");
                return;
            }

            // A bag may not have room for that many of one thing, so count what arrived rather
            // than claiming the full number, and say if some didn't fit.
            PlayerInventory inventory = target.GetComponent<PlayerInventory>();
            // For example, if the bag holds 10 and 999 are asked for but only 40 more fit, the
            // count goes to 50, given is 40, and the reply says the bag was full.
            int before = inventory.Count(item);
            inventory.AddItem(item, amount);
            int given = inventory.Count(item) - before;

            Log("gave " + who + " " + given + " " + Items.Name(item));
            Answer(given == amount
                ? "Gave " + who + " " + given + " " + Items.Name(item) + "."
                : "Gave " + who + " " + given + " " + Items.Name(item) + ": their bag had no room for the rest.");
        }

        /// <summary>
        /// Sets one skill on the target; a missing PlayerSkills, an unknown skill or a level
        /// outside 1 to Skills.MaxLevel gets an error reply instead.
        /// </summary>
        [ServerRpc]
        public void RequestSkill(AdminPanel target, string skill, int level)
        {
            if (!Allowed(target, out string who)) return;

            PlayerSkills skills = target.GetComponent<PlayerSkills>();
            if (skills == null || Array.IndexOf(Skills.All, skill) < 0 || level < 1 || level > Skills.MaxLevel)
            {
                Answer("There's no such skill or level (" + skill + " " + level + ").");
                return;
            }

            skills.ServerSetLevel(skill, level);

            Log("set " + who + "'s " + skill + " to level " + level);
            Answer(who + "'s " + Skills.Name(skill).ToLowerInvariant() + " is level " + level + ".");
        }

        /// <summary>The ship nearest the player, damaged or mended.</summary>
        [ServerRpc]
        public void RequestShipDamage(bool damage)
        {
            // Acts on the asker's own surroundings, so the target check is made against this
            // panel.
            if (!Allowed(this, out string who)) return;

            // Only a ship within 200 m of the player, rather than any in the world.
            ShipController ship = ShipController.All
                .Where(s => s != null)
                .OrderBy(s => Vector3.Distance(s.transform.position, transform.position))
                .FirstOrDefault();
            // A ship without ShipHealth or a blueprint is treated the same as no ship in range.
            var health = ship != null ? ship.GetComponent<ShipHealth>() : null;
            if (health == null || health.Blueprint == null || Vector3.Distance(ship.transform.position, transform.position) > 200f)
            {
                Answer("There's no ship within 200 m.");
                return;
            }

            if (damage)
            {
                // Everything to 40%, an engine knocked out, the first cell holed.
                health.ServerDamageAll(0.40f);

                // Only the first part whose Type is "engine" is knocked out; a blueprint without
                // one skips this step, and a ship without cells keeps its cells whole.
                int engine = health.Blueprint.Parts.FindIndex(p => p.Type == "engine");
                if (engine >= 0) health.ServerSet(true, engine, 0f);
                if (health.Cells.Count > 0) health.ServerSet(false, 0, 0f);
            }
            else
            {
                // Back to full.
                health.ServerRepairAll();
            }

            // The blueprint name is read after the change, for both the log line and the reply.
            string name = health.Blueprint.Name;
            Log((damage ? "damaged" : "mended") + " the ship '" + name + "'");
            Answer(damage
                ? "Damaged '" + name + "': everything at 40%, an engine broken and the first cell holed."
                : "Mended '" + name + "'.");
        }

        /// <summary>
        /// Fills health and hunger to the VitalsRules maximums; a dead target is left alone, with a
        /// reply saying how they come back.
        /// </summary>
        [ServerRpc]
        public void RequestHeal(AdminPanel target)
        {
            if (!Allowed(target, out string who)) return;

            PlayerVitals vitals = target.GetComponent<PlayerVitals>();
            if (vitals.IsDead)
            {
                Answer(who + " is dead: they come back at a temple or their reviver.");
                return;
            }

            vitals.ServerRestore(VitalsRules.MaxHealth, VitalsRules.MaxHunger);
            Log("healed and fed " + who);
            Answer("Healed and fed " + who + ".");
        }

        /// <summary>
        /// Teleports the asker to 1.5 m on the target's right and 0.5 m up; targeting yourself
        /// returns without any reply.
        /// </summary>
        [ServerRpc]
        private void RequestGoTo(AdminPanel target)
        {
            if (!Allowed(target, out string who) || target == this) return;

            GetComponent<PlayerMover>().ServerTeleport(target.transform.position + target.transform.right * 1.5f + Vector3.up * 0.5f);
            Log("went to " + who);
            Answer("Went to " + who + ".");
        }

        /// <summary>
        /// The reverse of RequestGoTo: the target is placed 1.5 m to the asker's right and 0.5 m
        /// up.
        /// </summary>
        [ServerRpc]
        private void RequestBring(AdminPanel target)
        {
            if (!Allowed(target, out string who) || target == this) return;

            target.GetComponent<PlayerMover>().ServerTeleport(transform.position + transform.right * 1.5f + Vector3.up * 0.5f);
            Log("brought " + who + " to them");
            Answer("Brought " + who + " here.");
        }

        /// <summary>
        /// The log line and the reply are sent before the target's connection is closed.
        /// </summary>
        [ServerRpc]
        private void RequestKick(AdminPanel target)
        {
            if (!Allowed(target, out string who) || target == this) return;

            Log("kicked " + who);
            Answer("Kicked " + who + ".");
            target.Owner.Disconnect(false);
        }

        /// <summary>
        /// The fraction goes to WorldClock as it is, and WorldClock.Name turns it into the words
        /// for the reply.
        /// </summary>
        [ServerRpc]
        public void RequestTimeOfDay(float fraction)
        {
            if (!Allowed(this, out string who)) return;

            WorldClock.ServerSet(fraction);
            Log("set the time of day to " + WorldClock.Name(fraction));
            Answer("It's now " + WorldClock.Name(fraction) + ".");
        }

        /// <summary>
        /// A raw value at or below -98 is reported as the weather's own, not by a weather name; any
        /// other value is named by building a WeatherHere from it.
        /// </summary>
        [ServerRpc]
        public void RequestWeather(float raw)
        {
            if (!Allowed(this, out string who)) return;

            WorldClock.ServerSetWeather(raw);
            string what = raw <= -98f ? "the weather's own" : new Weather.WeatherHere(raw).Name;
            Log("set the weather to " + what);
            Answer("The weather is now " + what + ".");
        }

        /// <summary>
        /// The design index is passed on unchecked; if SpawnDesign returns no ship, its reason text
        /// becomes the reply, and only a spawned ship leads to the lookup in ShipPresets.Designs.
        /// </summary>
        [ServerRpc]
        public void RequestSpawnShip(int design)
        {
            if (!Allowed(this, out string who)) return;

            ShipSpawner spawner = FindFirstObjectByType<ShipSpawner>();
            if (spawner == null)
            {
                Answer("Ships can't be spawned here.");
                return;
            }

            // A little way ahead, and lifted off the ground so it doesn't land inside anything,
            // facing the way this player already faces.
            Quaternion plane = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            // Taking only the yaw as the rotation keeps the offset level, so a player looking up
            // or down still gets the ship 45 m ahead and 8 m above.
            ShipController ship = spawner.SpawnDesign(design,
                transform.position + plane * new Vector3(0f, ShipAbove, ShipAhead),
                plane, out string reason);
            if (ship == null)
            {
                Answer(reason);
                return;
            }

            // Reached only after a successful spawn, so the design index is known to be one
            // SpawnDesign accepted.
            string what = ShipPresets.Designs[design].Name;
            Log("spawned a " + what);
            Answer("Spawned a " + what + " ahead of you.");
        }

        /// <summary>
        /// Learns or forgets one knowledge node on the target; the id must resolve through
        /// Knowledge.Get, or nothing changes.
        /// </summary>
        [ServerRpc]
        public void RequestTeach(AdminPanel target, string node, bool learn)
        {
            if (!Allowed(target, out string who)) return;

            if (Knowledge.Get(node) == null)
            {
                Answer("There's no such knowledge (" + node + ").");
                return;
            }

            target.GetComponent<PlayerKnowledge>().ServerSet(node, learn);

            Log((learn ? "taught" : "made forget") + " " + who + " " + node);
            Answer(who + " " + (learn ? "knows" : "has forgotten") + " " + Knowledge.Get(node).Name + ".");
        }

        /// <summary>
        /// One whole tree at once, or every tree when none is named.
        /// </summary>
        [ServerRpc]
        public void RequestTeachTree(AdminPanel target, string tree, bool learn)
        {
            // A null tree matches every entry in Knowledge.Trees, so this loop sets each tree in
            // turn; a named tree sets only its match.
            if (!Allowed(target, out string who)) return;

            PlayerKnowledge knowledge = target.GetComponent<PlayerKnowledge>();
            foreach (Knowledge.Tree t in Knowledge.Trees)
                if (tree == null || t.Id == tree) knowledge.ServerSetTree(t.Id, learn);

            // The reply names the tree, or falls back to the raw id when Knowledge.TreeOf finds
            // nothing.
            string what = tree == null ? "every tree" : Knowledge.TreeOf(tree)?.Name ?? tree;
            Log((learn ? "taught" : "made forget") + " " + who + " " + what);
            Answer(who + " " + (learn ? "knows all of" : "has forgotten") + " " + what + ".");
        }

        /// <summary>
        /// Points to spend in a tree rather than one thing in it.
        /// </summary>
        [ServerRpc]
        public void RequestKnowledge(AdminPanel target, string tree, int points)
        {
            if (!Allowed(target, out string who)) return;

            // Points may be negative, but zero and anything beyond 100,000 either way are refused
            // with the same reply as an unknown tree.
            if (Knowledge.TreeOf(tree) == null || points == 0 || Mathf.Abs(points) > 100_000)
            {
                Answer("There's no such tree (" + tree + ").");
                return;
            }

            PlayerKnowledge knowledge = target.GetComponent<PlayerKnowledge>();
            knowledge.ServerGive(tree, points);

            Log("gave " + who + " " + points + " knowledge in " + tree);
            // The reply shows the target's total in the tree after the change, not the amount
            // added.
            Answer(who + " has " + knowledge.Points(tree) + " knowledge in " + Knowledge.TreeOf(tree).Name + ".");
        }

        /// <summary>
        /// Starts a character again as if they'd never played: their inventory, what
        /// they're crafting, their skills and knowledge, what they'd put down,
        /// and where they'd got to.
        /// </summary>
        [ServerRpc]
        public void RequestStartAgain(AdminPanel target)
        {
            // The order of the steps below is inventory, crafting, skills and knowledge, vitals,
            // placed things, then the teleport to CharacterService.StartPlace.
            if (!Allowed(target, out string who)) return;

            PlayerInventory inventory = target.GetComponent<PlayerInventory>();
            PlayerCrafting crafting = target.GetComponent<PlayerCrafting>();

            // Inventory and crafting are used without null checks, unlike skills and knowledge
            // below.
            inventory.ServerEmpty();
            crafting.ServerStartAgain();

            // Skills and knowledge may not be on every character.
            target.GetComponent<PlayerSkills>()?.ServerStartAgain();
            target.GetComponent<PlayerKnowledge>()?.ServerStartAgain();

            PlayerVitals vitals = target.GetComponent<PlayerVitals>();
            // A dead character keeps their current vitals; only a living one is filled up.
            if (!vitals.IsDead) vitals.ServerRestore(VitalsRules.MaxHealth, VitalsRules.MaxHunger);

            // Placed things are found by the character key of the target's connection, and the
            // count goes into both the log and the reply.
            int placed = PlacedWorld.ClearFor(CharacterService.KeyOf(target.Owner));

            target.GetComponent<PlayerMover>().ServerTeleport(CharacterService.StartPlace());

            Log("started " + who + " again, " + placed + " placed things gone");
            Answer(who + " is back at the start with nothing (" + placed + " placed things gone).");
        }

        /// <summary>
        /// Removes everything the player has put down in the world.
        /// </summary>
        [ServerRpc]
        public void RequestClearPlaced(AdminPanel target)
        {
            if (!Allowed(target, out string who)) return;

            // Same clearing as in RequestStartAgain, without touching anything else about the
            // character.
            int placed = PlacedWorld.ClearFor(CharacterService.KeyOf(target.Owner));

            Log("cleared " + placed + " placed things of " + who);
            Answer(placed + " placed things of " + who + " gone.");
        }

        /// <summary>
        /// Bans their id and disconnects them at once; they aren't let back in until their id
        /// is taken back out of bans.json.
        /// </summary>
        [ServerRpc]
        private void RequestBan(AdminPanel target)
        {
            // The ban is recorded by the id from CharacterService.OwnerOf before the disconnect;
            // targeting yourself returns without a reply.
            if (!Allowed(target, out string who) || target == this) return;

            Admins.Ban(CharacterService.OwnerOf(target.Owner));

            Log("banned " + who);
            Answer("Banned " + who + ". To let them back, take their id out of bans.json.");
            target.Owner.Disconnect(false);
        }

        /// <summary>Mutes or unmutes their chat.</summary>
        [ServerRpc]
        public void RequestMute(AdminPanel target, bool muted)
        {
            // A target without PlayerChat returns without any reply or log line.
            if (!Allowed(target, out string who)) return;

            PlayerChat chat = target.GetComponent<PlayerChat>();
            if (chat == null) return;

            chat.ServerSetMuted(muted);
            Log((muted ? "muted " : "unmuted ") + who);
            Answer(muted
                ? "Muted " + who + ": nobody hears their chat. To unmute, press again or take their id out of mutes.json."
                : "Unmuted " + who + ".");
        }

        /// <summary>Carries the player to an island from the plan the world is built from.</summary>
        [ServerRpc]
        public void RequestTravel(AdminPanel target, int island)
        {
            // Looks up the island in WorldWaker's entries by plan id; no waker or no match gives
            // an error reply.
            if (!Allowed(target, out string who)) return;

            WorldWaker waker = FindFirstObjectByType<WorldWaker>();
            WorldWaker.Entry entry = waker != null
                ? waker.Entries.FirstOrDefault(e => e.Plan.Id == island)
                : null;

            if (entry == null)
            {
                Answer("There's no such island here.");
                return;
            }

            // Wake the island first, so there's ground to land on.
            waker.Wake(entry, null);

            // Land at the start of the island's walk if it has one, else at its spawn,
            // a little above the ground.
            IsleLayout layout = entry.Isle.Layout;
            // Only the x and z of the landing point are used; the height comes from the island
            // shape's top at that spot plus 2 m, and the result is offset by the island's world
            // position.
            Vector3 at = layout.Walk.Length > 0 ? layout.Walk[0] : layout.Spawn;
            target.GetComponent<PlayerMover>().ServerTeleport(entry.Position
                + new Vector3(at.x, entry.Isle.Shape.TopHeight(at.x, at.z) + 2f, at.z));

            Log("sent " + who + " to " + entry.Plan.Name);
            Answer("Sent " + who + " to " + entry.Plan.Name + ".");
        }

        [ServerRpc]
        public void RequestAnimal(string species)
        {
            // The species name goes to WorldContents unchecked; a false return, or no
            // WorldContents in the scene, gives the can't-spawn reply.
            if (!Allowed(this, out string who)) return;

            WorldContents contents = FindFirstObjectByType<WorldContents>();
            Quaternion plane = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            // The one species named "GaleRay" appears 15 m above the spot ahead; every other
            // species appears level with the player.
            bool glider = species == "GaleRay";

            if (contents == null || !contents.ServerSpawnAnimal(species,
                    transform.position + plane * new Vector3(0f, glider ? 15f : 0f, AnimalAhead)))
            {
                Answer("A " + species + " can't be spawned here.");
                return;
            }

            Log("spawned a " + species);
            Answer("Spawned a " + species + " ahead of you.");
        }

        [ServerRpc]
        public void RequestRefill()
        {
            if (!Allowed(this, out string who)) return;

            // Only the chest spawner nearest the player.
            LootChestSpawner island = FindObjectsByType<LootChestSpawner>(FindObjectsSortMode.None)
                .OrderBy(s => s.DistanceTo(transform.position)).FirstOrDefault();

            if (island == null)
            {
                Answer("There are no chests here.");
                return;
            }

            // The reply gives the count returned by ServerRefillNow on the one chosen spawner.
            int refilled = island.ServerRefillNow();
            Log("refilled " + refilled + " chests near them");
            Answer(refilled + " chests came back on the nearest island.");
        }

        [ServerRpc]
        public void RequestFinish(AdminPanel target)
        {
            // Finishes the target's own crafting, and then every machine through MachineWorld;
            // with no MachineWorld, the machine count is 0.
            if (!Allowed(target, out string who)) return;

            // What the player is making, and what's in the machines anywhere in the world.
            target.GetComponent<PlayerCrafting>().ServerFinishNow();
            int machines = MachineWorld.Instance != null ? MachineWorld.Instance.ServerFinishAll() : 0;

            Log("finished the crafting of " + who + " and " + machines + " things in machines");
            Answer("Finished what " + who + " was making, and " + machines + " things in machines.");
        }

        /// <summary>
        /// Checks that the asker is an admin and that the target is still here; who names the
        /// target for the messages.
        /// </summary>
        private bool Allowed(AdminPanel target, out string who)
        {
            // who is built before any check so that the messages in every branch below can use it;
            // a null target gives an empty string.
            who = target != null ? target.CharacterName + " (player " + target.OwnerId + ")" : "";

            // Admin status is asked of Admins on each request, not read from the synced _admin, so
            // a client's stale IsAdmin cannot grant anything.
            if (!Admins.IsAdmin(Owner))
            {
                Debug.LogWarning("[Prinodex] Admin: player " + OwnerId + " asked for an admin action but isn't an admin.");
                Answer("You're not an admin on this server.");
                return false;
            }

            // Catches a target that has despawned or disconnected between the click and the
            // request arriving.
            if (target == null || !target.IsSpawned || !target.Owner.IsValid)
            {
                Answer("That player isn't here any more.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes each action once to the Unity log and once to admin.log through Admins.Record,
        /// naming the asker by character name, player number and id.
        /// </summary>
        private void Log(string what)
        {
            string character = CharacterName + " (player " + OwnerId + ", id " + CharacterService.OwnerOf(Owner) + ")";
            string line = character + " " + what + ".";
            Debug.Log("[Prinodex] Admin: " + line);
            Admins.Record(line, "admin.log");
        }

        /// <summary>
        /// Replies go only to this panel's owner, who is the player that asked.
        /// </summary>
        private void Answer(string text) => TargetAnswer(Owner, text);

        /// <summary>
        /// Runs on the asking client: it stores the text and the time, and OnGUI shows the text
        /// while it is under six seconds old.
        /// </summary>
        [TargetRpc]
        private void TargetAnswer(NetworkConnection connection, string text)
        {
            _said = text;
            _saidAt = Time.unscaledTime;
        }

        // --- Drawing the panel -------------------------------------------------------------

        private GUIStyle _wrap;
        /// <summary>
        /// Both styles are created lazily inside OnGUI, because GUI.skin can only be read during
        /// OnGUI.
        /// </summary>
        private GUIStyle _title;

        private void OnGUI()
        {
            // Draws nothing on other players' instances, while the panel is closed, or while
            // screenshot mode hides overlays.
            if (!IsOwner || !IsOpen || ScreenshotMode.HideOverlays) return;

            if (_wrap == null) _wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
            if (_title == null) _title = new GUIStyle(GUI.skin.label) { fontSize = 18, richText = true };

            // An 840 by 700 box centred on the screen: its left edge is at half the width minus
            // 420, and its top at half the height minus 350.
            GUILayout.BeginArea(new Rect(Screen.width / 2f - 420f, Screen.height / 2f - 350f, 840f, 700f), GUI.skin.box);

            GUILayout.Label("<b>Admin</b>", _title);

            if (!IsAdmin)
            {
                GUILayout.Label("You're not an admin on this server. To be made one, give the server's operator your player id; they add it to admins.json in the server's data folder.", _wrap);
                GUILayout.Label("Your player id:");
                // The text field shows the local id so that it can be selected; whatever is typed
                // into it is thrown away, since the return value is not kept.
                GUILayout.TextField(CharacterStore.OwnerOf(PlayerKey.Local()));
                if (GUILayout.Button("Copy it")) GUIUtility.systemCopyBuffer = CharacterStore.OwnerOf(PlayerKey.Local());
            }
            else
            {
                DrawTools();
            }

            // The last server reply stays on screen for six seconds after it arrives.
            if (_said != null && Time.unscaledTime - _saidAt < 6f)
                GUILayout.Label(_said, _wrap);

            GUILayout.FlexibleSpace();

            if (GUILayout.Button("Close (F8 or Esc)"))
                Hide();

            GUILayout.EndArea();
        }

        // --- The tools themselves ------------------------------------------------------------

        private void DrawTools()
        {
            // Whoever was chosen and has since left: fall back to yourself.
            if (_target == null || !All.Contains(_target)) _target = this;

            // Player list on the left, 200 wide; the chosen tab's tools on the right.
            GUILayout.BeginHorizontal();

            GUILayout.BeginVertical(GUILayout.Width(200f));
            GUILayout.Label("Player");
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(300f));
            foreach (AdminPanel player in All)
            {
                // Entries that are gone or not yet spawned are left out of the list.
                if (player == null || !player.IsSpawned) continue;
                // A toggle drawn with the button style works as a radio button: clicking any entry
                // makes that player the target.
                if (GUILayout.Toggle(player == _target, player.CharacterName + (player == this ? " (you)" : ""), GUI.skin.button))
                    _target = player;
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.BeginVertical();
            _tab = GUILayout.Toolbar(_tab, Tabs);
            GUILayout.Space(6f);

            // Any tab index outside 0 to 3 draws the Travel tab.
            switch (_tab)
            {
                case 0: DrawItems(); break;
                case 1: DrawCharacter(); break;
                case 2: DrawKnowledge(); break;
                case 3: DrawWorld(); break;
                default: DrawTravel(); break;
            }

            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The items of one group: things, wood, or metal and ore.
        /// </summary>
        private static string[] InGroup(int group)
        {
            // Group 0 holds every item that is neither a material nor a knowledge disk, group 1
            // holds the wood materials, and group 2 holds all other materials, sorted by kind and
            // then by level.
            switch (group)
            {
                case 1:
                    return Materials.All.Where(m => m.Kind == Materials.Kind.Wood).Select(m => m.Id).ToArray();
                case 2:
                    return Materials.All.Where(m => m.Kind != Materials.Kind.Wood)
                        .OrderBy(m => m.Kind).ThenBy(m => m.Level).Select(m => m.Id).ToArray();
                default:
                    return Items.All.Where(id => Materials.Of(id) == null && !Items.IsDisk(id)).ToArray();
            }
        }

        private void DrawItems()
        {
            // Each group is rebuilt from the item tables on every draw rather than cached.
            int group = GUILayout.Toolbar(_itemGroup, ItemGroups);
            if (group != _itemGroup) { _itemGroup = group; _item = 0; }

            string[] items = InGroup(_itemGroup);
            var labels = new string[items.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                // Materials show their level in brackets, for example "Name (3)"; other items show
                // only their name.
                Materials.Material m = Materials.Of(items[i]);
                labels[i] = m != null
                    ? Items.Name(items[i]) + " (" + m.Level + ")"
                    : Items.Name(items[i]);
            }

            _item = GUILayout.SelectionGrid(Mathf.Clamp(_item, 0, labels.Length - 1), labels, 3);

            GUILayout.BeginHorizontal();
            GUILayout.Label("How many", GUILayout.Width(80f));
            // A typed amount, kept between 1 and MaxGive when given.
            _amount = GUILayout.TextField(_amount, 3, GUILayout.Width(60f));
            // Text that does not parse as a number sends nothing; a parsed number is clamped, so 0
            // becomes 1.
            if (GUILayout.Button("Give to " + _target.CharacterName))
                if (int.TryParse(_amount, out int typed))
                    RequestGive(_target, items[Mathf.Clamp(_item, 0, items.Length - 1)], Mathf.Clamp(typed, 1, MaxGive));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Holds the actions on the chosen player, their chat mute, their skill levels, and the two
        /// reset buttons.
        /// </summary>
        private void DrawCharacter()
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Heal and feed")) RequestHeal(_target);
            if (GUILayout.Button("Finish what's being made")) RequestFinish(_target);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Go to, Bring, Kick and Ban are greyed out while the target is yourself; GUI.enabled
            // is turned back on before the mute button.
            GUI.enabled = _target != this;
            if (GUILayout.Button("Go to them")) RequestGoTo(_target);
            if (GUILayout.Button("Bring them here")) RequestBring(_target);
            if (GUILayout.Button("Kick")) RequestKick(_target);
            if (GUILayout.Button("Ban")) RequestBan(_target);
            GUI.enabled = true;
            var chat = _target.GetComponent<PlayerChat>();
            // The button label follows the target's current mute state, and a click asks for the
            // opposite state.
            if (chat != null && GUILayout.Button(chat.Muted ? "Unmute chat" : "Mute chat"))
                RequestMute(_target, !chat.Muted);
            GUILayout.EndHorizontal();

            GUILayout.Space(8f);
            GUILayout.Label("Skills (click a level to set it)");

            var skills = _target.GetComponent<PlayerSkills>();
            foreach (string skill in Skills.All)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(Skills.Name(skill), GUILayout.Width(100f));
                // A target without PlayerSkills shows level 1 for every skill.
                int level = skills != null ? skills.SkillLevel(skill) : 1;
                // Toolbar index is level - 1; for example, at level 3 the toolbar shows index 2,
                // and clicking "5" returns 4, which sends a request for level 5.
                int chosen = GUILayout.Toolbar(level - 1, LevelNames);
                if (chosen != level - 1) RequestSkill(_target, skill, chosen + 1);
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(8f);
            if (GUILayout.Button("Clear everything they've placed")) RequestClearPlaced(_target);
            if (GUILayout.Button("Start again as a new character")) RequestStartAgain(_target);
        }

        private void DrawKnowledge()
        {
            // Targets without PlayerKnowledge get an empty tab.
            var knowledge = _target.GetComponent<PlayerKnowledge>();
            if (knowledge == null) return;

            int chosen = GUILayout.SelectionGrid(Mathf.Clamp(_tree, 0, TreeNames.Length - 1), TreeNames, 3);
            // A different tree resets the node selection to the first node, because node indices
            // are per tree.
            if (chosen != _tree) { _tree = chosen; _node = 0; }

            string tree = Knowledge.Trees[_tree].Id;
            Knowledge.Node[] nodes = Knowledge.All.Where(n => n.Tree == tree).ToArray();
            int known = nodes.Count(n => knowledge.Owns(n.Id));

            GUILayout.Label(knowledge.Points(tree) + " knowledge to spend; " + known + " of " + nodes.Length + " known.");

            GUILayout.BeginHorizontal();
            // Tier index 0 to 3 becomes disk tier 1 to 4 in the DiskId call.
            _diskTier = GUILayout.Toolbar(Mathf.Clamp(_diskTier, 0, TierNames.Length - 1), TierNames);
            if (GUILayout.Button("Give 5 disks"))
                RequestGive(_target, Knowledge.DiskId(tree, _diskTier + 1), 5);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Each button adds a fixed amount to the selected tree; these amounts are within the
            // 100,000 limit in RequestKnowledge.
            foreach (int amount in new[] { 10, 100, 1000 })
                if (GUILayout.Button("+" + amount + " knowledge"))
                    RequestKnowledge(_target, tree, amount);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Know this tree")) RequestTeachTree(_target, tree, true);
            if (GUILayout.Button("Forget this tree")) RequestTeachTree(_target, tree, false);
            if (GUILayout.Button("Know every tree")) RequestTeachTree(_target, null, true);
            if (GUILayout.Button("Forget every tree")) RequestTeachTree(_target, null, false);
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            // Each label is the tier, the name, a star when the node has a Built value, and
            // "(known)" when the target owns it.
            var labels = nodes.Select(n => n.Tier + " " + n.Name + (n.Built != null ? " *" : "") + (knowledge.Owns(n.Id) ? " (known)" : "")).ToArray();
            _node = GUILayout.SelectionGrid(Mathf.Clamp(_node, 0, labels.Length - 1), labels, 3);
            GUILayout.Label("The number is the tier; * marks what's in the game now.", _wrap);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Teach")) RequestTeach(_target, nodes[_node].Id, true);
            if (GUILayout.Button("Forget")) RequestTeach(_target, nodes[_node].Id, false);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Requests for ships, animals, chests, time of day and weather in the world around the
        /// asker.
        /// </summary>
        private void DrawWorld()
        {
            GUILayout.Label("Ships");
            ShipPresets.Design[] designs = ShipPresets.Designs;
            var names = new string[designs.Length];
            for (int i = 0; i < designs.Length; i++) names[i] = designs[i].Name;
            // One column per design, so all ship designs sit on a single row.
            _design = GUILayout.SelectionGrid(Mathf.Clamp(_design, 0, designs.Length - 1), names, designs.Length);
            if (GUILayout.Button("Spawn this ship")) RequestSpawnShip(_design);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Damage the nearest ship")) RequestShipDamage(true);
            if (GUILayout.Button("Mend the nearest ship")) RequestShipDamage(false);
            GUILayout.EndHorizontal();

            GUILayout.Space(8f);
            // The Animals section is drawn only when the scene has a WorldContents, and the
            // species list is read from it on each draw.
            var contents = FindFirstObjectByType<WorldContents>();
            if (contents != null)
            {
                GUILayout.Label("Animals");
                string[] species = contents.Species.ToArray();
                _animal = GUILayout.SelectionGrid(Mathf.Clamp(_animal, 0, species.Length - 1), species, 4);
                if (GUILayout.Button("Spawn this animal") && species.Length > 0) RequestAnimal(species[_animal]);
                GUILayout.Space(8f);
            }

            if (GUILayout.Button("Bring back the nearest island's chests")) RequestRefill();

            GUILayout.Space(8f);
            // Shows the clock as this client sees it, through WorldClock.Fraction.
            GUILayout.Label("Time of day: " + WorldClock.Name(WorldClock.Fraction));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Dawn")) RequestTimeOfDay(WorldClock.Sunrise);
            if (GUILayout.Button("Noon")) RequestTimeOfDay(WorldClock.Noon);
            if (GUILayout.Button("Dusk")) RequestTimeOfDay(WorldClock.Sunset);
            if (GUILayout.Button("Midnight")) RequestTimeOfDay(WorldClock.Midnight);
            GUILayout.EndHorizontal();

            // WeatherHeld adds a note when an admin has fixed the weather.
            GUILayout.Label("Weather here: " + WeatherSky.Now.Name + (WorldClock.WeatherHeld ? " (set by an admin)" : ""));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Fair")) RequestWeather(-1f);
            if (GUILayout.Button("Cloudy")) RequestWeather(0.5f);
            if (GUILayout.Button("Overcast")) RequestWeather(1f);
            if (GUILayout.Button("Rain")) RequestWeather(1.75f);
            // Passes WorldClock.NaturalWeather, the value that hands the weather back to
            // WorldClock's own course.
            if (GUILayout.Button("Natural")) RequestWeather(WorldClock.NaturalWeather);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Lists the world plan's zones, then a button for each island in the chosen zone that
        /// sends the current target there.
        /// </summary>
        private void DrawTravel()
        {
            WorldWaker waker = FindFirstObjectByType<WorldWaker>();
            if (waker == null)
            {
                GUILayout.Label("There's no world plan here.");
                return;
            }

            ZonePlan[] zones = waker.Plan.Zones;
            var zoneLabels = new string[zones.Length];
            // Each zone label shows the zone's name with its tier in brackets.
            for (int i = 0; i < zones.Length; i++) zoneLabels[i] = zones[i].Name + " (" + zones[i].Tier + ")";
            _zone = GUILayout.SelectionGrid(Mathf.Clamp(_zone, 0, zoneLabels.Length - 1), zoneLabels, 4);

            GUILayout.Space(6f);
            _islandScroll = GUILayout.BeginScrollView(_islandScroll, GUILayout.Height(240f));
            foreach (WorldWaker.Entry entry in waker.Entries)
            {
                // Islands are matched by their zone index against the selected grid index, so the
                // grid order has to follow the plan's Zones array.
                if (entry.Plan.Zone != _zone) continue;
                if (GUILayout.Button(entry.Plan.Name + ": " + entry.Plan.Size + ", " + entry.Plan.Shape + ", " + entry.Plan.Biome + ", " + entry.Plan.Theme))
                    RequestTravel(_target, entry.Plan.Id);
            }
            GUILayout.EndScrollView();
        }
    }
}
