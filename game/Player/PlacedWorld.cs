using System.Collections.Generic;
using System.IO;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using Prinodex.Core;
using Prinodex.Net;
using Prinodex.Ship;
using UnityEngine;
using UnityEngine.SceneManagement;
using Character = Prinodex.Net.CharacterService.SaveKey;

namespace Prinodex.Player
{
    /// <summary>
    /// What stays in the world when nobody is holding it. This remembers every placed thing and
    /// what is inside it, the campfires, dropped packs, mooring posts and slipways, and the ships
    /// left afloat, and brings them back when the server starts again.
    ///
    /// If a character is deleted, we take away what they placed.
    /// </summary>
    public sealed class PlacedWorld : MonoBehaviour
    {
        /// <summary>
        /// Item names map to prefabs here. Prefab() takes the first match, so a later entry with
        /// the same name is never used, and an item not listed cannot be spawned.
        /// </summary>
        [SerializeField] private Entry[] _entries = new Entry[0];

        [System.Serializable]
        private sealed class CargoData
        {
            public string Owner;
            public int Character;
            public float Yaw;
            public int Crew;                      // what the crew chest inside it was left with
            public List<SavedStack> Stacks = new List<SavedStack>();
        }

        [System.Serializable] public struct Entry
        {
            public string Item;
            public NetworkObject Prefab;
        }

        public static PlacedWorld Instance { get; private set; }

        private NetworkManager _manager;
        private WorldStore _store;
        private float _nextLook;
        /// <summary>
        /// The Signature() value at the last load or save. Update compares against it to decide
        /// whether the world file needs writing.
        /// </summary>
        private int _savedSignature;

        private StowStore _shipsInWorld;
        private string _savedShips = "";          // what the blueprints looked like, so the file is not rewritten for nothing
        /// <summary>
        /// Update calls SaveShips no more than once every 12 seconds. ShipStowing.Changed and
        /// server stop can call it sooner.
        /// </summary>
        private float _nextShips;

        private void Awake()
        {
            Instance = this;

            // The ship spawner cannot see this script, so it is handed these.
            ShipSpawner.TakeCargo = TakeCargo;
            ShipSpawner.LandCargo = LandCargo;

            ShipStowing.MooringIdOf = MooringIdOf;
            // An id counts as free only when a spawned post or slip carries it and holds no ship.
            // An id of 0, or one no spawned mooring carries, is never free.
            ShipStowing.MooringFree = id => FindMooring(id, out var m, out var s)
                && (m != null ? m.Tied == null : s.Berthed == null);
            ShipStowing.MoorAgain = MoorAgain;

            CharacterService.Deleted += OnCharacterDeleted;
        }

        private int MooringIdOf(NetworkObject mooring)
        {
            // A return of 0 means "not moored to anything saved". That is what you get before
            // Load, or for a mooring with no valid owner. An owned mooring gets its number the
            // first time it is asked for one.
            if (mooring == null || _store == null) return 0;
            var post = mooring.GetComponent<MooringPost>();
            if (post != null && post.OwnerCharacter.Valid)
            {
                if (post.WorldId == 0) post.WorldId = _store.NextId();
                return post.WorldId;
            }
            var slip = mooring.GetComponent<ShipyardSlip>();
            if (slip != null && slip.OwnerCharacter.Valid)
            {
                if (slip.WorldId == 0) slip.WorldId = _store.NextId();
                return slip.WorldId;
            }
            return 0;
        }

        private static bool FindMooring(int id, out MooringPost post, out ShipyardSlip slip)
        {
            post = null; slip = null;
            if (id == 0) return false;
            // Posts are searched before slips, so a post wins if both carry the same id.
            foreach (var m in MooringPost.All)
                if (m != null && m.IsServerStarted && m.WorldId == id) { post = m; return true; }
            foreach (var s in ShipyardSlip.All)
                if (s != null && s.IsServerStarted && s.WorldId == id) { slip = s; return true; }
            return false;
        }

        // Asked for again by ShipStowing once a ship loaded from the file has one.
        private static bool MoorAgain(ShipController ship, int id, int player)
        {
            // A mooring holds one ship. Nothing already berthed or tied is pushed aside; false
            // leaves the loaded ship where it lies.
            if (!FindMooring(id, out var post, out var slip)) return false;
            if (slip != null)
            {
                if (slip.Berthed != null) return false;
                var blueprint = ship.GetComponent<ShipBuilder>().Blueprint;
                if (blueprint == null) return false;
                ship.ServerMoor(slip.NetworkObject, slip.BerthPosition(blueprint), player,
                    slip.transform.rotation, instant: true);
                return true;
            }
            if (post.Tied != null) return false;
            // A slip places the ship from its blueprint and the slip's own rotation. A post keeps
            // the ship's rotation and holds it at a point taken from both positions.
            ship.ServerMoor(post.NetworkObject,
                MooringPost.HoldPoint(post.transform.position, ship.transform.position),
                player, ship.transform.rotation, instant: true);
            return true;
        }

        private void OnCharacterDeleted(Character key)
        {
            // Deletions heard while no server is running are ignored here. Callers of the public
            // ClearFor get no such check.
            if (_manager == null || !_manager.IsServerStarted) return;
            ClearFor(key);
        }

        /// <summary>Takes away everything this character placed, in the world and in the saved list.</summary>
        public static int ClearFor(Character key)
        {
            int taken = 0;
            // This walks a copy, so despawning can take entries out of All without breaking the
            // loop.
            foreach (var placed in new List<Placed>(Placed.All))
            {
                if (placed == null || !placed.IsServerStarted) continue;
                if (placed.Owner.Owner != key.Owner || placed.Owner.Id != key.Id) continue;
                placed.Despawn();
                taken++;
            }

            // A reviver they left in nobody's bag will come around later and ask for a character
            // that is not there.
            bool spare = PlayerInventory.RemoveReviver(key.Tag, null);

            foreach (var slip in new List<ShipyardSlip>(ShipyardSlip.All))
            {
                if (slip == null || !slip.IsServerStarted) continue;
                if (!Same(slip.OwnerCharacter, key)) continue;
                slip.ServerRemove();
                taken++;
            }

            foreach (var post in new List<MooringPost>(MooringPost.All))
            {
                if (post == null || !post.IsServerStarted) continue;
                if (!Same(post.OwnerCharacter, key)) continue;
                post.ServerRemove();
                taken++;
            }

            // Ships stowed for this character go with it.
            int ships = StowStore.Server.DropFor(ShipStowing.Identity(key.Tag));

            Debug.Log($"[Prinodex] World: for character #{key.Id}, {taken} placed things{(spare ? " and a reviver" : "")}{(ships > 0 ? $" and {ships} stowed ship(s)" : "")} went.");
            // The count covers placed things, slips and posts only. The reviver and stowed ships
            // are not included.
            return taken;
        }

        /// <summary>
        /// An invalid key never matches, even when its fields equal the other key.
        /// </summary>
        private static bool Same(Character a, Character b)
            => a.Valid && a.Owner == b.Owner && a.Id == b.Id;

        // Takes away things whose owner is known to no longer exist. An owner that cannot be
        // looked up is left alone.
        private static void DropOrphans()
        {
            foreach (var slip in new List<ShipyardSlip>(ShipyardSlip.All))
            {
                if (slip == null || !slip.IsServerStarted) continue;
                if (!slip.OwnerCharacter.Valid) continue;
                if (CharacterService.Exists(slip.OwnerCharacter) == false)
                {
                    Debug.Log($"[Prinodex] World: a slipway of character #{slip.OwnerCharacter.Id}, who no longer exists, taken away.");
                    slip.ServerRemove();
                }
            }

            foreach (var post in new List<MooringPost>(MooringPost.All))
            {
                if (post == null || !post.IsServerStarted) continue;
                if (!post.OwnerCharacter.Valid) continue;
                if (CharacterService.Exists(post.OwnerCharacter) == false)
                {
                    Debug.Log($"[Prinodex] World: a mooring post of character #{post.OwnerCharacter.Id}, who no longer exists, taken away.");
                    post.ServerRemove();
                }
            }

            foreach (var placed in new List<Placed>(Placed.All))
            {
                if (placed == null || !placed.IsServerStarted) continue;
                if (!placed.Owner.Valid) continue;
                if (CharacterService.Exists(placed.Owner) == false)
                {
                    Debug.Log($"[Prinodex] World: a {placed.Item} of character #{placed.Owner.Id}, who no longer exists, taken away.");
                    placed.Despawn();
                }
            }
        }

        // How the cargo goes over with the ship. It comes off the deck into a note that travels
        // with the ship, and is put back in its places when the ship arrives again.
        private List<PartPlacement> TakeCargo(ShipController ship) => CargoOf(ship, lift: true);

        // What is on the deck. With lift set, each piece is also taken off the deck.
        private List<PartPlacement> CargoOf(ShipController ship, bool lift)
        {
            var cargo = new List<PartPlacement>();
            // This walks a copy, because lifting despawns crates while the loop runs.
            foreach (var crate in new List<ShipCargo>(ShipCargo.All))
            {
                if (crate == null || crate.Ship != ship) continue;
                var placed = crate.GetComponent<Placed>();
                // A crate without a spawned Placed is skipped, and it stays on deck even when
                // lifting.
                if (placed == null || !placed.IsServerStarted) continue;

                var where = crate.Where;
                var data = new CargoData
                {
                    Owner = placed.Owner.Owner,
                    Character = placed.Owner.Id,
                    Yaw = where.Yaw,
                    Crew = placed.GetComponent<CrewChest>()?.Crew ?? 0
                };

                var container = placed.GetComponent<ItemContainer>();
                if (container != null)
                    foreach (var stack in container.Stacks)
                        data.Stacks.Add(new SavedStack { Item = stack.Item, Amount = stack.Amount, X = stack.X, Y = stack.Y, Turned = stack.Turned });

                cargo.Add(new PartPlacement
                {
                    Type = "cargo",
                    X = where.X, Y = where.Y, Z = where.Z,
                    OffsetX = where.OffsetX, OffsetZ = where.OffsetZ,
                    // A hold knows what it was made of, so a locker stays a locker instead of coming
                    // home as a plain crate.
                    Owner = placed.Item,
                    Cargo = UnityEngine.JsonUtility.ToJson(data)
                });

                // Lifting happens only after the stacks are copied into the note.
                if (lift) placed.Despawn();
            }
            return cargo;
        }

        // And when the ship lands, the holds go on the deck again with what was in them.
        private void LandCargo(ShipController ship, List<PartPlacement> cargo)
        {
            var builder = ship.GetComponent<ShipBuilder>();

            foreach (var part in cargo)
            {
                // A part with no note takes its yaw from Facing in quarter turns, so Facing 3
                // gives 270°.
                var data = string.IsNullOrEmpty(part.Cargo)
                    ? new CargoData { Yaw = part.Facing * 90f }
                    : UnityEngine.JsonUtility.FromJson<CargoData>(part.Cargo);
                // When the ship has no builder or blueprint, none of its holds are spawned, and
                // they are not kept anywhere else.
                if (data == null || builder == null || builder.Blueprint == null) continue;

                Vector3 local = ShipCargo.LocalPosition(
                    builder.Blueprint, part.X, part.Y, part.Z, part.OffsetX, part.OffsetZ);
                // An empty Owner comes back as a storage_crate. A name missing from _entries
                // spawns nothing, and that hold and its contents are not restored.
                var item = Spawn(string.IsNullOrEmpty(part.Owner) ? "storage_crate" : part.Owner,
                    ship.transform.TransformPoint(local),
                    ship.transform.eulerAngles.y + data.Yaw,
                    new Character(data.Owner, data.Character));
                if (item == null) continue;

                item.GetComponent<ShipCargo>()?.ServerMount(ship, part.X, part.Y, part.Z,
                    part.OffsetX, part.OffsetZ, data.Yaw);
                item.GetComponent<ItemContainer>()?.ServerRestore(data.Stacks);
                item.GetComponent<CrewChest>()?.ServerSetCrew(data.Crew);
            }
        }

        private void Start()
        {
            // With no network manager nothing is ever loaded or saved.
            _manager = InstanceFinder.NetworkManager;
            if (_manager == null) return;

            _manager.ServerManager.OnServerConnectionState += OnServerState;
            // When the server is already running, the Started event has passed, so this loads now.
            // Load's own guard makes a second call do nothing.
            if (_manager.IsServerStarted) Load();
        }

        private void OnDestroy()
        {
            CharacterService.Deleted -= OnCharacterDeleted;
            ShipStowing.Changed -= SaveShips;
            if (_manager != null) _manager.ServerManager.OnServerConnectionState -= OnServerState;
        }

        private void OnServerState(ServerConnectionStateArgs args)
        {
            if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Started) Load();
            if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Stopping)
            {
                // Saving on Stopping, not Stopped, catches the objects while they are still
                // spawned.
                SaveNow();
                SaveShips();
            }
            // Gone with the server: a host started again in this process loads the file again.
            if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Stopped) _store = null;
        }

        public bool Places(string item) => Prefab(item) != null;

        private NetworkObject Prefab(string item)
        {
            foreach (var e in _entries)
                if (e.Item == item) return e.Prefab;
            return null;
        }

        /// <summary>Spawns one on the server.</summary>
        public Placed Spawn(string item, Vector3 at, float yaw, Character owner, int worldId = 0)
        {
            var prefab = Prefab(item);
            // This returns null for an item not in _entries, or when there is no network manager.
            if (prefab == null || _manager == null) return null;

            var nob = Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            var placed = nob.GetComponent<Placed>();
            // The number is set before the network spawn. A saved id is kept. A new thing takes
            // the store's next id, or 0 before Load.
            placed.WorldId = worldId != 0 ? worldId : (_store != null ? _store.NextId() : 0);
            _manager.ServerManager.Spawn(nob);
            placed.ServerSetOwner(owner);
            return placed;
        }

        private void Load()
        {
            // Loads once per server run. _store is cleared on Stopped, which allows the next load.
            if (_store != null) return;
            string path = Path.Combine(CharacterService.DataFolder(), "world.json");
            _store = new WorldStore(path);

            // Which restored thing each saved machine key points at, so the machines can be handed
            // back to the right one.
            var map = new Dictionary<string, string>();

            foreach (var saved in _store.Things)
            {
                // The saved Id goes back in, so moorings and keys that refer to this thing find
                // the same number.
                var made = Spawn(saved.Item, saved.Position, saved.Yaw, new Character(saved.Owner, saved.Character), saved.Id);
                if (made != null)
                {
                    var container = made.GetComponent<ItemContainer>();
                    if (container != null) container.ServerRestore(saved.Stacks);
                }

                made?.GetComponent<CrewChest>()?.ServerSetCrew(saved.Crew);

                if (made != null && !string.IsNullOrEmpty(saved.MachineKey))
                {
                    var station = made.GetComponent<FurnaceStation>();
                    // The furnace's key is taken from the freshly spawned station, so the saved
                    // machine is handed to this one.
                    if (station != null) map[saved.MachineKey] = MachineWorld.KeyOf(station);
                }
            }

            // Campfires that still had fuel begin again with what they had left.
            int fires = 0;
            foreach (var saved in _store.Fires)
            {
                if (saved.SecondsLeft <= 0f) continue;                       // a fire that could only go out again
                // Without a campfire spawner no fire can be built, so the rest are not tried.
                if (CampfireSpawner.Instance == null) break;

                var built = CampfireSpawner.Instance.Spawn(_manager, saved.Position, saved.Rotation, -1);
                if (built == null) continue;

                built.ServerSetSecondsLeft(saved.SecondsLeft);
                if (!string.IsNullOrEmpty(saved.MachineKey)) map[saved.MachineKey] = MachineWorld.KeyOf(built);
                fires++;
            }

            // This must come after things and fires, so the map holds every furnace and fire it
            // may need.
            MachineWorld.Restore(_store.Machines, map);

            // Packs on the ground, back for whatever of their time is left.
            int packs = 0;
            foreach (var saved in _store.Packs)
            {
                // GoneAt is a round-trip UTC time, so time the server was down counts against the
                // pack. Sixty seconds left and five minutes down gives -240. A value that cannot
                // be read gives 0. The Min keeps a pack from ever getting more than PackSeconds.
                float left = System.DateTime.TryParse(saved.GoneAt, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var when)
                    ? (float)(when - System.DateTime.UtcNow).TotalSeconds : 0f;
                var pack = LootChest.ServerRestorePack(saved.Position, saved.Yaw, saved.Stacks, Mathf.Min(left, LootChest.PackSeconds));
                if (pack != null) packs++;
            }

            // Mooring posts and slipways, each with the number a stowed ship finds it by.
            int tied = 0;
            foreach (var saved in _store.Moorings)
            {
                var owner = new Character(saved.Owner, saved.Character);
                // A slipway entry that cannot be spawned is not turned into a post; it is dropped.
                // tied counts only what came back.
                if (saved.Slipway && SlipwaySpawner.Instance != null)
                {
                    var slip = SlipwaySpawner.Instance.Spawn(_manager, saved.Position, saved.Rotation,
                        Prinodex.Net.Crews.AwayOr(owner, int.MaxValue), owner, saved.Large);
                    if (slip != null)
                    {
                        // The saved id is restored, so a stowed ship's MooredTo finds this slip
                        // again.
                        slip.WorldId = saved.Id;
                        if (!string.IsNullOrEmpty(saved.Working))
                        {
                            var working = ShipBlueprint.FromJson(saved.Working);
                            if (working != null) slip.ServerSetWorking(working);
                        }
                        tied++;
                        continue;
                    }
                }
                if (!saved.Slipway && MooringPostSpawner.Instance != null)
                {
                    var post = MooringPostSpawner.Instance.Spawn(_manager, saved.Position, saved.Rotation,
                        Prinodex.Net.Crews.AwayOr(owner, int.MaxValue), owner);
                    if (post != null) { post.WorldId = saved.Id; tied++; }
                }
            }

            // Taken after everything is back, so the first look does not rewrite the file just
            // read.
            _savedSignature = Signature();
            Debug.Log($"[Prinodex] World: {_store.Things.Count} placed things, {tied} mooring posts and slipways, {fires} campfires and {packs} dropped packs back from {path}.");

            // And the ships that were still in the world when it last went down. They are moved
            // into the stowage store, to wait for who flew them.
            _shipsInWorld = new StowStore(Path.Combine(CharacterService.DataFolder(),"ships-in-world.json"));
            // Ships afloat at the last shutdown are moved into the server stowage store.
            int back = _shipsInWorld.MoveAllTo(StowStore.Server);
            if (back > 0) Debug.Log($"[Prinodex] World: {back} ships left in the world last run wait for who flew them.");

            // Removing first keeps a second Load from subscribing SaveShips twice.
            ShipStowing.Changed -= SaveShips;
            ShipStowing.Changed += SaveShips;
        }

        // What would have to be saved differently, so a quiet look-out does not write the file again.
        private static int Signature()
        {
            // A cheap hash of what is saved. It wraps on overflow under C#'s default unchecked
            // arithmetic. Position, yaw and fuel left are not part of it, so they are written only
            // with the next save some other change causes, or on stop.
            int s = Placed.All.Count * 7919 + (MachineWorld.Instance != null ? MachineWorld.Instance.Version : 0);
            foreach (var p in Placed.All)
            {
                s = s * 31 + p.WorldId;
                var container = p.GetComponent<ItemContainer>();
                if (container != null) s = s * 31 + container.Version;
            }
            foreach (var pack in LootChest.Packs)
                if (pack != null) s = s * 31 + pack.GetComponent<ItemContainer>().Version + 1;
            foreach (var fire in Campfire.All) s = s * 31 + fire.ObjectId;
            foreach (var post in MooringPost.All) s = s * 31 + post.WorldId + 3;
            // The slip's working keel is hashed in, so editing it causes a save.
            foreach (var slip in ShipyardSlip.All) s = s * 31 + slip.WorldId + (slip.WorkingJson?.GetHashCode() ?? 0);
            return s;
        }

        // Gives every owned post and slip without a number one.
        private void NumberMoorings()
        {
            foreach (var post in MooringPost.All)
                if (post != null && post.IsServerStarted && post.WorldId == 0) MooringIdOf(post.NetworkObject);
            foreach (var slip in ShipyardSlip.All)
                if (slip != null && slip.IsServerStarted && slip.WorldId == 0) MooringIdOf(slip.NetworkObject);
        }

        private void Update()
        {
            // Runs on the server, after Load, at most every 3 seconds.
            if (_store == null || _manager == null || !_manager.IsServerStarted || Time.time < _nextLook) return;
            _nextLook = Time.time + 3f;

            // Orphans are dropped and moorings numbered before the signature is taken. Both change
            // what Signature sees, so they are saved in the same pass.
            DropOrphans();
            NumberMoorings();
            if (Signature() != _savedSignature) SaveNow();
            if (Time.time >= _nextShips) SaveShips();
            StowLeftShips();
        }

        // A ship left with nobody aboard for a while goes to storage for its keeper rather than
        // staying in the world until the server is stopped.
        private void StowLeftShips()
        {
            foreach (var ship in ShipStowing.DueToStow(PlayerLogout.ServerPlayers(_manager.ServerManager), Time.time))
            {
                Debug.Log($"[Prinodex] '{ship.GetComponent<ShipBuilder>().Blueprint?.Name}' was left with nobody aboard for {10f:0} minutes: stowed for {ship.Keeper}.");
                ShipStowing.Stow(new[] { ship }, ship.Keeper, StowStore.Server, _manager);
            }
        }

        /// <summary>Writes every ship afloat to its blueprint in the stowage file, so one a player walks away from comes back where they left it.</summary>
        private void SaveShips()
        {
            if (_shipsInWorld == null || _manager == null || !_manager.IsServerStarted) return;
            // Any call, including one from ShipStowing.Changed, pushes the next periodic write 12
            // seconds on.
            _nextShips = Time.time + 12f;

            var list = new List<StowStore.Entry>();
            var sig = new System.Text.StringBuilder();
            foreach (var ship in ShipController.All)
            {
                // Ships with no keeper are not written and do not survive a restart.
                if (ship == null || !ship.IsSpawned || string.IsNullOrEmpty(ship.Keeper)) continue;

                var blueprint = ship.GetComponent<ShipBuilder>().Blueprint;
                if (blueprint == null) continue;

                // The holds on deck ride in a copy of its blueprint and are put back when it lands.
                var cargo = CargoOf(ship, lift: false);
                if (cargo.Count > 0)
                {
                    blueprint = BlueprintEdits.Clone(blueprint);
                    blueprint.Parts.AddRange(cargo);
                }

                string name = blueprint.Name;
                string json = blueprint.ToJson(false);
                // A ship tied to an unowned mooring is saved with MooredTo 0.
                int moored = ship.Moored ? MooringIdOf(ship.MooredTo) : 0;
                var owner = ship.ServerOwnership;

                list.Add(new StowStore.Entry
                {
                    Owner = ship.Keeper,
                    Name = name,
                    Blueprint = json,
                    StowedAt = System.DateTime.UtcNow.ToString("o"),
                    // Where it was lying, as it left.
                    MooredTo = moored,
                    Position = ship.transform.position,
                    Rotation = ship.transform.rotation,
                    OwnedByCrew = owner.Crew, OwnedByTag = owner.Tag, OwnedByName = owner.Name,
                });
                // StowedAt, position and rotation are left out of the signature. A ship that has
                // only moved does not rewrite the file.
                sig.Append(ship.Keeper).Append(json).Append(moored)
                   .Append(owner.Crew).Append(owner.Tag).Append(owner.Name);
            }

            if (sig.ToString() == _savedShips) return;   // most often, nothing has changed
            _savedShips = sig.ToString();
            // The whole list replaces what the file held, so an empty list leaves no ships in it.
            _shipsInWorld.Replace(list);
        }

        private void SaveNow()
        {
            if (_store == null) return;

            var list = new List<WorldStore.Placed>();
            foreach (var placed in Placed.All)
            {
                if (!placed.IsServerStarted) continue;
                // A piece of cargo is the ship's to save, with the ship.
                var cargo = placed.GetComponent<ShipCargo>();
                // A hold that has come off its ship (Ship null) is saved as an ordinary placed
                // thing.
                if (cargo != null && cargo.Ship != null) continue;
                var owner = placed.Owner;
                // Things with no valid owner are not saved, so they are gone after a restart.
                if (!owner.Valid) continue;

                var saved = new WorldStore.Placed
                {
                    Id = placed.WorldId, Item = placed.Item,
                    Position = placed.transform.position, Yaw = placed.transform.eulerAngles.y,
                    Owner = owner.Owner, Character = owner.Id,
                    Crew = placed.GetComponent<CrewChest>()?.Crew ?? 0
                };

                var container = placed.GetComponent<ItemContainer>();
                if (container != null) saved.Stacks.AddRange(Stacks(container));

                // The furnace's machine key, so a machine still mid-run comes back with what it holds.
                var station = placed.GetComponent<FurnaceStation>();
                if (station != null) saved.MachineKey = MachineWorld.KeyOf(station);

                list.Add(saved);
            }

            // Dropped packs with time left, and what is still in them. One being carried is left out.
            var packs = new List<WorldStore.Pack>();
            foreach (var pack in LootChest.Packs)
            {
                if (pack == null || !pack.IsServerStarted || pack.Rode || pack.SecondsLeft <= 0f) continue;
                packs.Add(new WorldStore.Pack
                {
                    Position = pack.transform.position,
                    Yaw = pack.transform.eulerAngles.y,
                    GoneAt = System.DateTime.UtcNow.AddSeconds(pack.SecondsLeft).ToString("o"),
                    Stacks = Stacks(pack.GetComponent<ItemContainer>())
                });
            }

            var fires = new List<WorldStore.Fire>();
            foreach (var fire in Campfire.All)
            {
                if (!fire.IsServerStarted) continue;
                // A fire with nothing left to burn is still saved, at its lowest.
                fires.Add(new WorldStore.Fire
                {
                    Position = fire.transform.position, Rotation = fire.transform.rotation,
                    SecondsLeft = Mathf.Max(1f, fire.SecondsLeft),
                    MachineKey = MachineWorld.KeyOf(fire)
                });
            }

            var moorings = new List<WorldStore.Mooring>();
            // Numbering first means every mooring written has a nonzero id for ships to find.
            NumberMoorings();
            foreach (var post in MooringPost.All)
            {
                if (post == null || !post.IsServerStarted) continue;
                if (!post.OwnerCharacter.Valid) continue;
                moorings.Add(new WorldStore.Mooring
                {
                    Id = post.WorldId,
                    Position = post.transform.position, Rotation = post.transform.rotation,
                    Owner = post.OwnerCharacter.Owner, Character = post.OwnerCharacter.Id
                });
            }
            foreach (var slip in ShipyardSlip.All)
            {
                if (slip == null || !slip.IsServerStarted) continue;
                if (!slip.OwnerCharacter.Valid) continue;
                moorings.Add(new WorldStore.Mooring
                {
                    Id = slip.WorldId, Slipway = true, Large = slip.Large,
                    Position = slip.transform.position, Rotation = slip.transform.rotation,
                    Owner = slip.OwnerCharacter.Owner, Character = slip.OwnerCharacter.Id,
                    // A keel part-built between restarts.
                    Working = slip.WorkingJson
                });
            }

            var machines = MachineWorld.Instance;
            // Without a running MachineWorld, null is saved in place of the machines.
            _store.Save(list, machines != null && machines.IsServerStarted ? machines.Snapshot() : null, packs, fires, moorings);
            // Taken after the write, so the next look only saves once something changes.
            _savedSignature = Signature();
            Debug.Log($"[Prinodex] World: saved {list.Count} placed things, {moorings.Count} mooring posts and slipways, {fires.Count} campfires and {packs.Count} dropped packs.");
        }

        private static List<SavedStack> Stacks(ItemContainer container)
        {
            var list = new List<SavedStack>();
            foreach (var stack in container.Stacks)
                list.Add(new SavedStack { Item = stack.Item, Amount = stack.Amount, X = stack.X, Y = stack.Y, Turned = stack.Turned });
            return list;
        }
    }
}
