/*
 * Keeps a player's state between visits on the server. When the player spawns, it resolves their
 * character key and takes back the boats, slips and mooring posts held under that character or its
 * away id. It then loads any usable save and restores vitals. For the first seconds, Update
 * repairs a spawn over empty air and brings back saved tamed creatures. It also snapshots the
 * current pets every second and writes a full save every 60 seconds. On despawn it saves with
 * leaving set, which removes the pets, and hands the player's holdings to the away id. On a host,
 * the owning player also gets front-end hooks for a save round trip.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.Net;
using Prinodex.Ship;
using Prinodex.World;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// Remembers a player between visits. Their bag, their health, where they stood and the
    /// tamed creatures walking with them, written under their character key and restored the
    /// next time that key's owner joins.
    /// </summary>
    public sealed class PlayerSaving : NetworkBehaviour
    {
        // How often the state is rewritten while the player is online. A crash loses at most
        // this much play; a clean departure always writes at once.
        private const float SaveEvery = 60f;

        /// <summary>
        /// Written on the server from the character key. As a SyncVar, it carries the tag to
        /// clients.
        /// </summary>
        public readonly SyncVar<string> _tag = new SyncVar<string>("");

        /// <summary>
        /// The client id captured at server start, used to match pet owners and for the release
        /// when the player leaves.
        /// </summary>
        private int _ownerId = -1;
        private CharacterService.SaveKey _key;
        private float _nextSave;
        /// <summary>
        /// Until this is set, a save copies the loaded pet list rather than counting live
        /// creatures. This keeps unrestored pets from being lost.
        /// </summary>
        private bool _restoredPets;
        /// <summary>
        /// The pet snapshot refreshed each second in Update and used only for a save made during
        /// quit.
        /// </summary>
        private readonly List<SavedPet> _pets = new List<SavedPet>();

        public CharacterService.SaveKey Key => _key;

        public string Tag => _tag.Value;

        /// <summary>
        /// Null when there is no stored state or its Saved flag is false. Vitals restore, the
        /// ground check and pet restore all depend on it.
        /// </summary>
        public CharacterState Saved { get; private set; }

        // Set when the application is shutting down, so the save uses the last pet count
        // instead of the creatures that may already be gone.
        private static bool _quitting;

        /// <summary>
        /// Runs at subsystem registration, before the scene loads, so the static flag starts false
        /// on each play session, even if statics carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void WatchQuitting()
        {
            _quitting = false;
            Application.quitting += () => _quitting = true;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The key, tag and owner id are fixed here. Every later save writes under this key.
            _key = CharacterService.KeyOf(Owner);
            _tag.Value = _key.Tag;
            _ownerId = OwnerId;
            Crews.Instance?.ServerArrive(OwnerId, _key);

            if (_key.Valid)
            {
                // The reverse of ServerLetGo: boats moored or owned under this character's away id
                // pass back to the new client id.
                int away = Crews.AwayId(_key.Tag);
                foreach (var ship in ShipController.All)
                {
                    if (ship != null && ship.Moored && ship.MooredBy == away)
                        ship.ServerSetMooredBy(OwnerId);
                    // A boat may still carry this player's away id as its owner.
                    if (ship != null && ship.OwnerPlayer == away)
                        ship.ServerSetOwnerPlayer(OwnerId);
                }
            }
            // Slips and posts are matched on the stored character, by Owner and Id, not on a
            // client id, because the client id changes between visits.
            foreach (var slip in ShipyardSlip.All)
                if (slip != null && _key.Valid && slip.OwnerCharacter.Valid
                    && slip.OwnerCharacter.Owner == _key.Owner && slip.OwnerCharacter.Id == _key.Id)
                    slip.ServerReclaim(OwnerId);
            foreach (var post in MooringPost.All)
                if (post != null && _key.Valid && post.OwnerCharacter.Valid
                    && post.OwnerCharacter.Owner == _key.Owner && post.OwnerCharacter.Id == _key.Id)
                    post.ServerReclaim(OwnerId);

            Saved = CharacterService.SavedState(_key);
            // A stored state with Saved false is treated as no save at all.
            if (Saved != null && Saved.Saved == false)
                Saved = null;
            // Starting height for the diagnostic log of how far the player dropped in the first
            // three seconds.
            _arrivedY = _lowestY = transform.position.y;
            // Until the first periodic save moves it, _nextSave − SaveEvery equals this start
            // time. The 1, 1.5 and 3 second checks in Update measure from here.
            _nextSave = Time.time + SaveEvery;

            if (Saved != null)
            {
                var vitals = GetComponent<PlayerVitals>();
                if (vitals != null)
                {
                    // A dead save restores health as -1. Buffs are skipped for it.
                    vitals.ServerRestore(Saved.Dead ? -1f : Saved.Health, Saved.Hunger);
                    // Buffs don't survive death.
                    if (Saved.Dead == false) vitals.ServerRestoreBuffs(Saved.Buffs);
                }
            }
        }

        private float _arrivedY;
        private float _lowestY;
        private bool _reportedArrival;

        private void Update()
        {
            // All of this is server work. Clients return at once.
            if (IsServerStarted == false) return;
            var mover = GetComponent<PlayerMover>();
            if (Saved != null && _reportedArrival == false)
            {
                _lowestY = Mathf.Min(_lowestY, transform.position.y);
                // Logs once, three seconds after arrival, only for players restored from a save.
                if (Time.time > _nextSave - SaveEvery + 3)
                {
                    _reportedArrival = true;
                    Debug.Log($"[Prinodex] Player {_ownerId} back at a saved spot: arrived at height {_arrivedY:F2}, lowest {_lowestY:F2} in the first 3 s, now {transform.position.y:F2}.");
                }
            }

            // Where they were standing, for the next save to remember instead of this
            // moment: a fall or a rescue ends with them over water.
            if (mover != null && mover.SimGrounded && mover.SimShip == null
                && GetComponent<PlayerVitals>()?.IsDead != true)
                _lastGround = transform.position;

            // Someone restored over empty air would just fall, so put them on the ground
            // below or back at the temple.
            if (_checkedGround == false && Saved != null && mover != null
                && mover.Settling == false
                && Time.time > _nextSave - SaveEvery + 1f)
            {
                // Set before testing, so the check runs once whether or not a move is needed.
                _checkedGround = true;
                // Every layer except Player, so the ray does not hit the player's own collider.
                int solid = ~LayerMask.GetMask("Player");
                // A move happens only when the player is not grounded, not aboard a ship, and has
                // nothing solid within 8 m below a point 1 m above them.
                if (mover != null && mover.SimGrounded == false && mover.SimShip == null
                    && Physics.Raycast(transform.position + Vector3.up, Vector3.down, 8f, solid,
                        QueryTriggerInteraction.Ignore) == false)
                {
                    // Prefer the seafloor, and only back at the temple if there is none.
                    bool sinking = Physics.Raycast(
                        transform.position + Vector3.up * 2f, Vector3.down,
                        out var floor, 300f, solid, QueryTriggerInteraction.Ignore);
                    // Found ground is used with 1.6 m added above the hit. If the 300 m ray finds
                    // nothing, the player goes to the temple.
                    Vector3 spot = sinking ? floor.point + Vector3.up * 1.6f
                        : HomeTemple.RespawnNear(transform.position, _ownerId);
                    // The ray starts 2 m up, so floor.distance minus 2 is the drop from the
                    // current position.
                    Debug.Log($"[Prinodex] Player {_ownerId} came back over empty air at {transform.position}: moved {(sinking ? $"down {floor.distance - 2f:F1} m onto the ground" : "to the home temple")}.");
                    mover.ServerTeleport(spot);
                }
            }

            if (_restoredPets == false && Saved != null
                && Time.time > _nextSave - SaveEvery + 1.5f)
            {
                _restoredPets = true;
                // This runs at 1.5 s, after the ground check at 1 s, so pets are placed around the
                // corrected position.
                RestorePets(Saved);
            }

            // Who's tamed with them right now, for a save made while quitting.
            if (Time.time >= _nextPetCheck)
            {
                // _nextPetCheck starts at 0, so the first server Update fills the snapshot at
                // once.
                _nextPetCheck = Time.time + 1f;
                _pets.Clear();
                foreach (var creature in Creature.All)
                {
                    // Only Fox and Hound report an owner. Other tameable creatures give -1 and are
                    // not counted.
                    if (creature is ITameable tame && tame.Tamed && OwnerOf(creature) == _ownerId && creature.Alive)
                        _pets.Add(new SavedPet { Species = creature.Species, Health = creature.Health });
                }
            }

            if (Time.time >= _nextSave)
            {
                // Rescheduled before writing. A save takes place every 60 s from the last one.
                _nextSave = Time.time + SaveEvery;
                Save(leaving: false);
            }
        }

        private bool _checkedGround;

        /// <summary>
        /// The last position where the player stood grounded, off any ship and alive. It stays null
        /// until that first happens, and a save then uses the temple.
        /// </summary>
        private Vector3? _lastGround;

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Only the owner on a host installs the hooks, since they teleport, give items and
            // spawn through server calls.
            if (IsOwner == false || IsServerStarted == false) return;

            FrontEnd.TestSaveMark = () =>
            {
                var mover = GetComponent<PlayerMover>();
                // A point 25 m ahead of where the body faces. A ray from 30 m above, reaching 80 m
                // down, drops it onto any ground, plus 1.6 m.
                var spot = transform.position + mover.Graphics.forward * 25f;
                if (Physics.Raycast(spot + Vector3.up * 30f, Vector3.down, out var floor, 80f,
                    ~LayerMask.GetMask("Player"), QueryTriggerInteraction.Ignore))
                    spot = floor.point + Vector3.up * 1.6f;
                mover.ServerTeleport(spot);
                GetComponent<PlayerInventory>().AddItem("antler", 3);
                // A tamed fox with 15 health, 1.5 m to the right of the new spot.
                SpawnTamed("fox", 15f, spot + mover.Graphics.right * 1.5f);
                Debug.Log($"[Prinodex] Save test: left at {spot} with {GetComponent<PlayerInventory>().Count("antler")} antlers and a tamed fox.");
            };
            // Reports position, antler count and tamed foxes owned by this client, so the result
            // can be compared after rejoining.
            FrontEnd.TestSaveCheck = () => $"at {transform.position} with " +
                $"{GetComponent<PlayerInventory>().Count("antler")} antlers and " +
                $"{Creature.All.Count(c => c is Fox f && f.Tamed && f.OwnerId == OwnerId)} tamed foxes";
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            if (IsOwner == false) return;
            FrontEnd.TestSaveMark = null;
            FrontEnd.TestSaveCheck = null;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // The save comes first, so pets are recorded and despawned before ownership is handed
            // to the away id.
            Save(leaving: true);
            ServerLetGo(_key, _ownerId);
        }

        // When a character leaves, their dockyard plot and moorings pass to their away id if
        // they are in a crew (and to nobody if not), and any boat they'd tied up or owned is
        // kept under their away id.
        public static void ServerLetGo(CharacterService.SaveKey key, int clientId)
        {
            // An invalid key owns nothing, so there is nothing to release.
            if (key.Valid == false) return;
            int away = Crews.AwayId(key.Tag);
            // Slips and posts go to the away id only for crew members. Otherwise they go to
            // int.MaxValue.
            var newOwner = Crews.InCrew(key) ? away : int.MaxValue;
            // A slip or post is released only if it matches both the leaving client id and this
            // character.
            foreach (var slip in ShipyardSlip.All)
                if (slip != null && slip.Owner == clientId
                    && slip.OwnerCharacter.Valid && slip.OwnerCharacter.Owner == key.Owner && slip.OwnerCharacter.Id == key.Id)
                    slip.ServerSetOwner(newOwner, default);
            foreach (var post in MooringPost.All)
                if (post != null && post.Owner == clientId
                    && post.OwnerCharacter.Valid && post.OwnerCharacter.Owner == key.Owner && post.OwnerCharacter.Id == key.Id)
                    post.ServerSetOwner(newOwner, default);
            foreach (var ship in ShipController.All)
            {
                // Moored and owned boats always pass to the away id, whether or not the character
                // is in a crew.
                if (ship != null && ship.Moored && ship.MooredBy == clientId)
                    ship.ServerSetMooredBy(away);
                if (ship != null && ship.OwnerPlayer == clientId)
                    ship.ServerSetOwnerPlayer(away);
            }
        }

        /// <summary>Writes this player's state to the save right now.</summary>
        public void LabSaveNow()
        {
            // A plain periodic-style save: pets are not despawned and the 60 s schedule is
            // unchanged.
            Save(leaving: false);
        }

        private void Save(bool leaving)
        {
            // Nothing is written without a valid key.
            if (_key.Valid == false) return;
            var state = new CharacterState();
            var mover = GetComponent<PlayerMover>();
            var vitals = GetComponent<PlayerVitals>();
            var inventory = GetComponent<PlayerInventory>();

            // A spot on a boat is no use once the boat has moved on, so someone aboard is
            // saved at the temple, anyone else where they last stood on the ground.
            state.Position = mover != null && mover.SimShip != null
                ? HomeTemple.RespawnNear(transform.position, _ownerId)
                : (_lastGround ?? HomeTemple.RespawnNear(transform.position, _ownerId));
            // Uses the visible body's heading when there is one, otherwise this transform's.
            state.Yaw = mover != null && mover.Graphics != null ? mover.Graphics.eulerAngles.y : transform.eulerAngles.y;
            if (vitals != null)
            {
                state.Health = vitals.Health;
                state.Hunger = vitals.Hunger;
                state.Dead = vitals.IsDead;
                state.Buffs = vitals.BuffsToSave();
            }
            GetComponent<PlayerCrafting>()?.SaveInto(state);
            if (inventory != null)
            {
                foreach (var stack in inventory.Stacks)
                    state.Stacks.Add(
                        new SavedStack { Item = stack.Item, Amount = stack.Amount, X = stack.X, Y = stack.Y, Turned = stack.Turned, Worn = (int)stack.Worn });
                // Null slots are written as "", so the hotbar list always has HotbarSlots entries.
                for (int i = 0; i < PlayerInventory.HotbarSlots; i++)
                    state.Hotbar.Add(inventory.Hotbar(i) ?? "");
            }
            // While quitting the creatures may already be gone, so the last count taken in
            // Update is used instead.
            if (Saved != null && _restoredPets == false)
            {
                // A save within the first 1.5 s keeps the loaded pets, since they have not been
                // respawned yet.
                if (Saved.Pets != null) state.Pets.AddRange(Saved.Pets);
            }
            else if (_quitting)
            {
                // During quit, the one-second snapshot is used instead of a live scan.
                state.Pets.AddRange(_pets);
            }
            else
            {
                // Iterates a copy, so despawning creatures during the loop does not depend on
                // Creature.All staying unchanged.
                foreach (var creature in Creature.All.ToArray())
                {
                    if (creature is ITameable tame && tame.Tamed && OwnerOf(creature) == _ownerId && creature.Alive)
                    {
                        state.Pets.Add(new SavedPet { Species = creature.Species, Health = creature.Health });
                        // On leaving, recorded pets are removed from the world. RestorePets brings
                        // them back on the next join.
                        if (leaving && creature.IsSpawned)
                            creature.Despawn();
                    }
                }
            }
            var knowledge = GetComponent<PlayerKnowledge>();
            if (knowledge != null)
            {
                state.Known.AddRange(knowledge.Owned);
                state.Knowledge = knowledge.PointsToSave();
            }
            var skills = GetComponent<PlayerSkills>();
            if (skills != null)
                state.Skills = skills.ToSave();
            GetComponent<PlayerChart>()?.SaveInto(state);

            // Stamped with the current format version just before storing.
            state.Version = CharacterState.CurrentVersion;
            CharacterService.Store(_key, state);
        }

        private static int OwnerOf(Creature creature)
        {
            // Only Fox and Hound carry an owner. Any other creature gives -1.
            return creature is Fox f ? f.OwnerId
                : creature is Hound h ? h.OwnerId
                : -1;
        }

        private void RestorePets(CharacterState saved)
        {
            if (saved.Pets == null) return;
            for (int i = 0; i < saved.Pets.Count; i++)
            {
                // Pets are staggered behind the player and alternate sides. Pet 0 is 1.5 m back
                // and 1 m right, pet 1 is 2.5 m back and 1 m left, and pet 2 is 3.5 m back and 1 m
                // right.
                var at = transform.position - transform.forward * (1.5f + i)
                       + transform.right * (i % 2 == 0 ? 1f : -1f);
                // A species with no matching prefab is skipped without a log.
                if (SpawnTamed(saved.Pets[i].Species, saved.Pets[i].Health, at))
                    Debug.Log($"[Prinodex] Player {_ownerId}'s tamed {saved.Pets[i].Species} came back with them.");
            }
        }

        private bool SpawnTamed(string species, float health, Vector3 at)
        {
            // The last registered tameable creature prefab of this species.
            var prefabs = NetworkManager.SpawnablePrefabs;
            FishNet.Object.NetworkObject match = null;
            // Scans every spawnable prefab, and a later match replaces an earlier one.
            for (int i = 0; i < prefabs.GetObjectCount(); i++)
            {
                var o = prefabs.GetObject(true, i);
                if (o != null && o.GetComponent<Creature>() is ITameable && o.GetComponent<Creature>().Species == species)
                    match = o;
            }
            // An unknown species spawns nothing and returns false.
            if (match == null) return false;
            var pet = Instantiate(match, at, transform.rotation);
            // Spawned on the network before taming, so the tame call acts on a live object.
            NetworkManager.ServerManager.Spawn(pet);
            var creature = pet.GetComponent<Creature>();
            // Health and owner are applied only to Fox and Hound. The method returns true once the
            // creature is spawned.
            if (creature is Fox fox)
                fox.ServerTameTo(_ownerId, health, at);
            else if (creature is Hound hound)
                hound.ServerTameTo(_ownerId, health, at);
            return true;
        }

        /// <summary>
        /// The time of the next pet snapshot in Update, one second apart.
        /// </summary>
        private float _nextPetCheck;
    }
}
