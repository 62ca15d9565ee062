using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Net;
using Prinodex.Ship;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// A character's loose items: a synced list the owner sees and drives by
    /// request. Everything validates server-side: the client previews, the server decides,
    /// and a refusal comes back as a line in the log.
    ///
    /// A pack is a grid: moves come as "put this stack of mine at that cell, maybe
    /// turned", "split off N at a cell", and clothes are worn from the grid onto a body slot
    /// (see <see cref="Bag"/>). The hotbar holds item ids; a placeable's slot is emptied once
    /// none of it is left.
    /// </summary>
    public sealed class PlayerInventory : NetworkBehaviour, IInventory, IItemReceiver
    {
        public readonly SyncList<BagStack> _stacks = new();
        public readonly SyncList<string> _hotbar = new();

        public IReadOnlyList<BagStack> Stacks => _stacks;
        public int Version { get; private set; }

        /// <summary>Pistol ammo a combat or creature test starts with.</summary>
        private const int TestAmmo = 36;

        public const int HotbarSlots = 3;

        private PlayerVitals _vitals;
        private PlayerKnowledge _knowledge;

        private int _nextUid = 1;

        private void Awake() => _vitals = GetComponent<PlayerVitals>();

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // OnStartNetwork runs on the server and on every client, so Version counts list
            // changes on each side. A reader can keep the Version it last drew and redraw only
            // when the number differs.
            _stacks.OnChange += (_, _, _, _, _) => Version++;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // A saved character brings back only what it saved. The launch-test items below go to
            // a fresh character only.
            var saved = CharacterService.SavedState(CharacterService.KeyOf(Owner));
            if (saved is { Saved: true })
            {
                Restore(saved); // a character who's been there before
                return;
            }

            var launch = LaunchArgs.Current;
            if (launch.StartSlipway) AddItem("slipway", 1);            // boat against boat, no build step
            if (launch.CombatTest || launch.CreatureTest) AddItem("pistol_ammo", TestAmmo);
        }

        /// <summary>New life: the bag was emptied on the body it left behind; a revived
        /// character starts over like a fresh one.</summary>
        public void ServerEmpty()
        {
            _stacks.Clear();
            _hotbar.Clear();
        }

        private void Restore(CharacterState saved)
        {
            foreach (var s in saved.Stacks)
            {
                // Saved stacks with no item or with zero or fewer are dropped, not restored.
                if (string.IsNullOrEmpty(s.Item) || s.Amount <= 0) continue;
                // Uids are handed out again from _nextUid on every restore, so a uid is good only
                // for this session.
                var stack = new BagStack
                {
                    Uid = _nextUid++, Item = s.Item, Amount = s.Amount,
                    X = s.X, Y = s.Y, Turned = s.Turned, Worn = (Prinodex.Combat.Items.Wear)s.Worn,
                };
                // The saved grid may no longer fit (a taken body slot, or a cell that's no
                // longer free): falling back is the adding-items path, which puts it wherever
                // there's room or says why it was lost.
                if (stack.Worn != 0
                        ? _stacks.Any(o => o.Worn == stack.Worn)
                        : !Bag.Fits(_stacks, s.Item, s.X, s.Y, s.Turned))
                {
                    // This may restore fewer than were saved. AddItem tells the owner how many
                    // didn't fit.
                    AddItem(s.Item, s.Amount);
                    continue;
                }
                _stacks.Add(stack);
            }
            // The hotbar always ends up HotbarSlots long. Missing or empty saved entries become
            // null.
            for (var i = 0; i < HotbarSlots; i++)
                _hotbar.Add(i < saved.Hotbar.Count && !string.IsNullOrEmpty(saved.Hotbar[i]) ? saved.Hotbar[i] : null);
            Debug.Log($"[Prinodex] Player {OwnerId} came back with {_stacks.Count} stacks.");
        }

        /// <summary>A note to this character, wherever they're playing: the log picks it
        /// up on the owner's client.</summary>
        public static event Action<string> Said;
        public static string LastSaid { get; private set; }
        public static float LastSaidAt { get; private set; } = -100f;

        public void ServerSay(string message)
        {
            // Nothing is sent when there is no valid owner connection to send it to.
            if (Owner.IsValid) TargetSay(Owner, message);
        }

        [TargetRpc]
        private void TargetSay(NetworkConnection target, string message)
        {
            Debug.Log($"[Prinodex] Inventory says: {message}");
            LastSaid = message;
            // LastSaidAt starts at -100 so, at startup, nothing timed from it looks recently said.
            LastSaidAt = Time.unscaledTime;
            Said?.Invoke(message);
        }

        // --- Placing: build slips into the water ----------

        /// <summary>How far ahead of you a placed slipway goes (the request carries the yaw;
        /// the floor is sampled then).</summary>
        public const float SlipwayAhead = 14f;

        /// <summary>The most the ground may rise and fall under a slipway's footprint, in metres.</summary>
        public const float SlipwayMaxSpan = 7f;

        /// <summary>How far a new slipway must be from another one, centre to centre.</summary>
        public const float SlipwaySpacing = 40f;
        public const float SlipwayPostSpacing = 12f;

        /// <summary>How far above the footprint's highest ground a slipway's floor goes.</summary>
        public const float SlipwayClearance = 3.6f;

        /// <summary>A large slipway goes further ahead of you and needs more room from
        /// other slipways.</summary>
        public const float LargeSlipwayAhead = 20f;
        public const float LargeSlipwaySpacing = 50f;

        public const float PostReach = 8f;
        public const float PostMaxSlope = 37f;
        public const float PostSpacing = 12f;

        public const float PlacedSpacing = 2.5f;
        public const float PlacedMaxSlope = 30f;
        private const float ReviverClearance = 1.4f;

        /// <summary>You read the footprint off your own ground as you're about to place:
        /// white where it's buildable, red where it isn't and your click would refuse. Five
        /// across by five down, matching the server's checks in <see cref="ServerPlaceSlipway"/>.
        /// A large slipway is wider and longer. The run length is named back to you too.</summary>
        public static (float[] X, float[] Z, string Length) SlipwayFootprint(bool large) => large
            ? (new[] { -10f, -5f, 0f, 5f, 10f }, new[] { -17f, -9f, 0f, 8f, 15f }, "20 by 32 m")
            : (new[] { -8f, -4f, 0f, 4f, 8f }, new[] { -12f, -6f, 0f, 6f, 11f }, "16 by 24 m");

        /// <summary>A slipway where you stand: buildable ground, clear of boats, posts
        /// and other slipways, taken only when it's accepted. The request carries the aim's
        /// yaw; a refusal is answered.</summary>
        [ServerRpc]
        public void RequestPlaceSlipway(float yaw, bool large = false) => Answer(ServerPlaceSlipway(yaw, large));

        /// <summary>Checked across the whole footprint at the same 5×5 grid the client shows,
        /// so a box the server accepts is one you drew in white: ground under every
        /// point, nothing in the way, and no more rise and fall than the span limit.</summary>
        private string ServerPlaceSlipway(float yaw, bool large)
        {
            var spawner = SlipwaySpawner.Instance;
            var item = large ? "large_slipway" : "slipway";
            // A null return refuses without a message: there is no spawner, or none of the item is
            // in the bag.
            if (spawner == null || Count(item) < 1) return null;
            var rotation = Quaternion.Euler(0, yaw, 0);
            // The centre is taken at the player's own height, straight ahead along the yaw. Every
            // footprint point is turned by the same rotation.
            var ground = transform.position + rotation * Vector3.forward * (large ? LargeSlipwayAhead : SlipwayAhead);
            var (cols, rows, length) = SlipwayFootprint(large);
            // Each of the 25 points either sets both bounds or returns early, so the span below is
            // always taken from real hits.
            var highest = float.MinValue;
            var lowest = float.MaxValue;
            foreach (var col in cols) foreach (var row in rows)
            {
                var point = ground + rotation * new Vector3(col, 0, row);
                // The ray starts 30 m above the point and runs 80 m down, so ground up to 50 m
                // below the player's height still counts. All layers are tested and triggers are
                // ignored.
                if (!Physics.Raycast(point + Vector3.up * 30f, Vector3.down, out var hit, 80f, ~0, QueryTriggerInteraction.Ignore))
                    return $"There's no ground there for a slipway (it needs about {length}).";
                if (hit.collider.GetComponentInParent<ShipController>() != null
                    || hit.collider.GetComponentInParent<PlayerMover>() != null
                    || hit.collider.GetComponentInParent<ShipyardSlip>() != null)
                    return "Something's in the way of the slipway.";
                highest = Mathf.Max(highest, hit.point.y);
                lowest = Mathf.Min(lowest, hit.point.y);
            }
            // For example, a highest hit at 12 and a lowest at 4 gives 8 m, which is over the 7 m
            // limit, so it is refused.
            if (highest - lowest > SlipwayMaxSpan)
                return $"The ground's too uneven there for a slipway ({highest - lowest:F0} m up and down; {SlipwayMaxSpan:F0} at most).";
            var spacing = large ? LargeSlipwaySpacing : SlipwaySpacing;
            // Distances are full 3D, measured from the centre at the player's height, not from the
            // floor height.
            foreach (var slip in ShipyardSlip.All)
                if (Vector3.Distance(slip.transform.position, ground) < spacing)
                    return $"Too close to another slipway (they need {spacing:F0} m between them).";
            foreach (var post in MooringPost.All)
                if (Vector3.Distance(post.transform.position, ground) < SlipwayPostSpacing)
                    return "Too close to a mooring post.";
            // The item is taken only after every check has passed, so a refused placement costs
            // nothing.
            if (!Take(item, 1)) return null;
            // The floor sits above the highest sampled ground: highest 2.0 gives a floor at 5.6.
            var floor = new Vector3(ground.x, highest + SlipwayClearance, ground.z);
            spawner.Spawn(NetworkManager, floor, rotation, OwnerId, CharacterService.KeyOf(Owner),
                large);
            return null;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Only the owner's client asks, and it waits two seconds before sending the request.
            if (IsOwner && LaunchArgs.Current.EditTest) Invoke(nameof(PlaceForEditTest), 2f);
        }

        private void PlaceForEditTest() => RequestPlaceSlipway(0f); // -editTest: one boat

        /// <summary>A mooring post where you stand: it holds wherever it's put.</summary>
        [ServerRpc]
        public void RequestPlacePost(Vector3 at)
        {
            var spawner = MooringPostSpawner.Instance;
            // The request point must be within 9 m of the player. Every refusal here is silent.
            if (spawner == null || Count("mooring_post") < 1 || Vector3.Distance(at, transform.position) > 9f) return;
            // The ray starts 1 m above the point and runs 3 m, so ground must lie within 2 m below
            // it.
            if (!Physics.Raycast(at + Vector3.up, Vector3.down, out var hit, 3f, ~0, QueryTriggerInteraction.Ignore)
                || hit.collider.GetComponentInParent<ShipController>() != null
                || hit.collider.GetComponentInParent<ShipyardSlip>() != null
                || hit.collider.GetComponentInParent<PlayerMover>() != null
                || Vector3.Angle(hit.normal, Vector3.up) > PostMaxSlope) return;
            foreach (var post in MooringPost.All)
                if (Vector3.Distance(post.transform.position, hit.point) < PostSpacing) return;
            if (!Take("mooring_post", 1)) return;
            // The post faces the player on the flat. If the player is within 0.1 m of the point,
            // there is no direction to face, so it keeps its default turn.
            var face = transform.position - hit.point;
            face.y = 0;
            spawner.Spawn(NetworkManager, hit.point, face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face) : Quaternion.identity,
                OwnerId, CharacterService.KeyOf(Owner));
        }

        // --- Camp: your first night needs somewhere safe ----------------

        /// <summary>A campfire: where you stand, on ground, taken when it's accepted.</summary>
        [ServerRpc]
        public void RequestPlaceCampfire(Vector3 at) => ServerPlaceCampfire(at);

        private void ServerPlaceCampfire(Vector3 at)
        {
            var spawner = CampfireSpawner.Instance;
            if (spawner == null || Count("campfire") < 1 || Vector3.Distance(at, transform.position) > 9f) return;
            if (!Physics.Raycast(at + Vector3.up, Vector3.down, out var hit, 3f, ~0, QueryTriggerInteraction.Ignore)
                || hit.collider.GetComponentInParent<ShipController>() != null || hit.collider.GetComponentInParent<ShipyardSlip>() != null
                || hit.collider.GetComponentInParent<PlayerMover>() != null)
                return;
            if (Vector3.Angle(hit.normal, Vector3.up) > PlacedMaxSlope)
            {
                TargetSay(Owner, "Too steep for a campfire.");
                return;
            }
            foreach (var camp in Campfire.All) // a fire per place
                if (Vector3.Distance(camp.transform.position, hit.point) < Campfire.Spacing)
                {
                    TargetSay(Owner, "There's a campfire there already.");
                    return;
                }
            if (!Take("campfire", 1)) return;
            spawner.Spawn(NetworkManager, hit.point, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0), OwnerId);
        }

        // --- The bag: counting, adding, taking, and the owner's grid requests ---

        public int Count(string id) => Bag.Count(_stacks, id, Materials.IsAny(id) ? Workable : null);

        /// <summary>Which materials this character knows how to work, or null if any do.</summary>
        private Func<string, bool> Workable
        {
            get
            {
                // Once found, PlayerKnowledge is kept. Without one, there is no filter.
                if ((_knowledge ??= GetComponent<PlayerKnowledge>()) == null) return null;
                return _knowledge.CanWork;
            }
        }

        public bool Wearing(string id)
        {
            foreach (var stack in _stacks)
                if (stack.Item == id && !stack.InGrid) return true;
            return false;
        }

        public int Room(string id, int count) => Bag.Room(_stacks, id, count, Bag.Width, Bag.Height);

        public void AddItem(string id, int count)
        {
            // Only the server adds. A count of zero or less does nothing.
            if (!IsServerStarted || count <= 0) return;
            // left is how many didn't fit: adding 10 with room for 6 gives left = 4.
            var left = Bag.Add(_stacks, id, count, ref _nextUid, Bag.Width, Bag.Height);
            Debug.Log($"[Prinodex] Player {OwnerId} got {count - left} {Items.Name(id)} ({Count(id)} now{(left > 0 ? $", {left} didn't fit" : "")}).");
            if (left > 0 && Owner.IsValid)
                TargetSay(Owner, $"Your bag is full: {left} {Items.Name(id)} left behind.");
        }

        public bool Take(string id, int count, List<(string, int)> taken = null)
            => IsServerStarted && Bag.Take(_stacks, id, count, taken, Materials.IsAny(id) ? Workable : null);

        private void Answer(string error)
        {
            // A null answer means it went through, or it was refused silently.
            if (error != null) TargetSay(Owner, error);
        }

        [ServerRpc]
        public void RequestMove(int uid, int x, int y, bool turned) => Answer(Bag.Move(_stacks, uid, x, y, turned, Bag.Width, Bag.Height));

        [ServerRpc]
        public void RequestSplit(int uid, int amount, int x, int y, bool turned)
            => Answer(Bag.Split(_stacks, uid, amount, x, y, turned, ref _nextUid, Bag.Width, Bag.Height));

        [ServerRpc]
        public void RequestWear(int uid) => Answer(Bag.Wear(_stacks, uid));

        [ServerRpc]
        public void RequestTakeOff(Items.Wear slot) => Answer(Bag.TakeOff(_stacks, slot));

        [ServerRpc]
        public void RequestDestroy(int uid)
        {
            var i = Bag.IndexOf(_stacks, uid);
            if (i < 0) return;
            Debug.Log($"[Prinodex] Player {OwnerId} destroyed {_stacks[i].Amount} {Items.Name(_stacks[i].Item)}.");
            _stacks.RemoveAt(i);
        }

        [ServerRpc]
        public void RequestTidy() => Bag.Tidy(_stacks, Bag.Width, Bag.Height);

        /// <summary>Put an item on a hotbar slot (or clear it with null); an item already on
        /// another slot trades places with what was there.</summary>
        [ServerRpc]
        public void RequestHotbar(int slot, string item)
        {
            // && binds tighter than ||, so a null item skips the Usable check and clears the slot.
            if (slot < 0 || slot >= HotbarSlots || item != null && !Usable(item)) return;
            while (_hotbar.Count < HotbarSlots) _hotbar.Add(null);
            for (var i = 0; i < HotbarSlots; i++)
                if (i != slot && item != null && _hotbar[i] == item) _hotbar[i] = _hotbar[slot];
            _hotbar[slot] = item;
        }

        private void Update()
        {
            if (!IsServerStarted) return;
            // This runs each server frame. A placeable slot is cleared once none is left. A food
            // slot stays when it runs out.
            for (var i = 0; i < _hotbar.Count; i++)
            {
                var item = _hotbar[i];
                if (item != null && Items.IsPlaceable(item) && Count(item) == 0) _hotbar[i] = null;
            }
        }

        /// <summary>
        /// An out-of-range slot, or a hotbar not yet padded, reads as empty.
        /// </summary>
        public string Hotbar(int slot) => slot >= 0 && slot < _hotbar.Count ? _hotbar[slot] : null;

        /// <summary>What the hotbar takes: food to eat, a placeable to set down.</summary>
        public static bool Usable(string item)
            => Prinodex.Combat.Items.TryGetFood(item, out _) || Prinodex.Combat.Items.IsPlaceable(item);

        // --- Island placements: built where you stand ---

        /// <summary>The ship part an item is set down as; null for anything that isn't one.</summary>
        public static string PartFor(string item) => item switch
        {
            "personal_reviver" => "reviver",
            "bunk" => "bunk",
            "ship_table" => "table",
            "ship_stove" => "stove",
            "deck_lamp" => "lamp",
            _ => null,
        };

        public static string ItemFor(string type) => type switch
        {
            "reviver" => "personal_reviver",
            "bunk" => "bunk",
            "table" => "ship_table",
            "stove" => "ship_stove",
            "lamp" => "deck_lamp",
            _ => null,
        };

        /// <summary>Place the thing in hand where you're standing (ship parts): a spot on
        /// your own ship's deck (the part rides her), otherwise buildable ground on the island.
        /// Placing one more reviver of yours is how you move it; your old reviver or bunk is
        /// taken back then.</summary>
        [ServerRpc]
        public void RequestPlace(string item, Vector3 at)
        {
            var spawner = PlacedWorld.Instance;
            // This reads as: no world, or an item that is neither placed in the world nor a ship
            // part, or none in the bag.
            if (spawner == null || !spawner.Places(item) && PartFor(item) == null || Count(item) < 1)
            {
                Debug.Log($"[Prinodex] Player {OwnerId} can't place a {Items.Name(item)} (world {spawner != null}, places it {spawner != null && spawner.Places(item)}, has {Count(item)}).");
                return;
            }
            // Refused has to be *answered* at this end too. AT is where your eyes were,
            // so it's where the item goes.
            if (Vector3.Distance(at, transform.position) > 9f)
            {
                TargetSay(Owner, PartFor(item) != null
                    ? "That's too far away: stand on the deck where you want it." : "That's too far away to place.");
                Debug.Log($"[Prinodex] Place too far: at {at}, player at {transform.position} ({Vector3.Distance(at, transform.position):F1} m).");
                return;
            }
            var key = CharacterService.KeyOf(Owner);
            // Placements carry the character's save key, so only a saved character can place.
            if (!key.Valid)
            {
                TargetSay(Owner, "You can only place that playing a saved character.");
                return;
            }
            if (PartFor(item) != null) { Answer(ServerPlaceOnShip(item, at, key)); return; }

            // A crew's chest: it carries its crew so the whole crew opens the same one.
            var crew = Prinodex.Net.Crews.Instance != null ? Prinodex.Net.Crews.Instance.CrewOf(OwnerId) : 0;
            if (item == "crew_chest" && crew == 0)
            {
                TargetSay(Owner, "A crew chest is for a crew: start or join one first (O).");
                return;
            }
            // Crates go on a ship's deck as furniture or stand alone on the island.
            if ((Items.IsCrateLike(item) || item == "part_crafter")
                && Physics.Raycast(at + Vector3.up, Vector3.down, out var cratecast, 3f, ~0, QueryTriggerInteraction.Ignore)
                && cratecast.collider.GetComponentInParent<ShipController>() is { } onDeck)
            {
                Answer(ServerPlaceCrateOnDeck(item, cratecast, onDeck, key, spawner));
                return;
            }
            if (!Physics.Raycast(at + Vector3.up, Vector3.down, out var hit, 3f, ~0, QueryTriggerInteraction.Ignore)
                || hit.collider.GetComponentInParent<ShipController>() != null
                || hit.collider.GetComponentInParent<ShipyardSlip>() != null
                || hit.collider.GetComponentInParent<PlayerMover>() != null)
            {
                TargetSay(Owner, "There's no island ground there to place it on.");
                return;
            }
            if (Vector3.Angle(hit.normal, Vector3.up) > PlacedMaxSlope)
            {
                TargetSay(Owner, $"Too steep for the {Items.Name(item)}.");
                return;
            }
            // An ashore crate needs the slipway's shield and nobody else's.
            if (Items.IsCrateLike(item) || item == "part_crafter")
                if (!Prinodex.Ship.ShipyardField.Shelters(hit.point, OwnerId))
                {
                    TargetSay(Owner, ShelterProblem(item, Prinodex.Ship.ShipyardField.Around(hit.point) != null));
                    return;
                }
            foreach (var placed in Placed.All)
                if (Vector3.Distance(placed.transform.position, hit.point) < PlacedSpacing)
                {
                    TargetSay(Owner, "Something's already there.");
                    return;
                }
            // The item is taken only after all ground checks have passed.
            if (!Take(item, 1)) return;
            var face = transform.position - hit.point;
            // The placed thing turns to face the player, with yaw 0 when the player is within 0.1
            // m of the point.
            var yaw = face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(new Vector3(face.x, 0, face.z)).eulerAngles.y : 0f;
            var spawned = spawner.Spawn(item, hit.point, yaw, key, 0);
            // Only a crew chest takes the crew. spawned may be null, and the chain skips it then.
            spawned?.GetComponent<CrewChest>()?.ServerSetCrew(crew);
            Debug.Log($"[Prinodex] Player {OwnerId} placed a {Items.Name(item)} at {hit.point}.");
        }

        private string ServerPlaceOnShip(string item, Vector3 at, CharacterService.SaveKey key)
        {
            var part = PartFor(item);
            var what = Items.Name(item);
            // The thing goes on whichever ship's deck you're standing over.
            if (!Physics.Raycast(at + Vector3.up, Vector3.down, out var deck, 3f, ~0, QueryTriggerInteraction.Ignore)
                || deck.collider.GetComponentInParent<ShipController>() is not { } ship)
                return $"The {what} goes on a ship: aim at a deck or floor of your ship.";
            if (!ship.IsCrew(OwnerId)) return "That ship isn't your crew's.";
            // Only the flat of the deck takes a part.
            if (Vector3.Angle(deck.normal, ship.transform.up) > PlacedMaxSlope) return "Set it on the flat of the deck.";
            var builder = ship.GetComponent<ShipBuilder>();
            // There is no blueprint to edit, so this refuses silently.
            if (builder == null || builder.Blueprint == null) return null;
            // Edits go to a copy. Any refusal below leaves the ship's own blueprint untouched.
            var blueprint = BlueprintEdits.Clone(builder.Blueprint);
            var tag = key.Tag;
            var reviver = ShipParts.IsReviver(part);
            // This ship's old reviver of yours is dropped from the copy. Revivers on other ships
            // are handled after the take.
            if (reviver) blueprint.Parts.RemoveAll(p => ShipParts.IsReviver(p.Type) && p.Owner == tag); // one of yours, one place

            // The cell under the point you aimed at, and how far off its centre (at most 1.5 m).
            var local = ship.transform.InverseTransformPoint(deck.point);
            var cell = HullMesher.CellAt(blueprint, local);
            var centre = HullMesher.CellCentre(blueprint, cell.X, cell.Z);
            // Parts may sit up to 1.5 m off their cell centre: an aim 2.2 m off along x clamps to
            // 1.5.
            var maxOffset = 0.5f * 3f;
            var offset = new Vector2(Mathf.Clamp(local.x - centre.x, -maxOffset, maxOffset),
                                     Mathf.Clamp(local.z - centre.z, -maxOffset, maxOffset));
            var spot = new Vector2(centre.x + offset.x, centre.z + offset.y);
            var half = ShipParts.FootprintHalf(part);
            foreach (var p in blueprint.Parts)
            {
                // Only parts on the same deck level can block.
                if (p.Y != cell.Y) continue;
                var c = HullMesher.CellCentre(blueprint, p.X, p.Z);
                var other = new Vector2(c.x + p.OffsetX, c.z + p.OffsetZ);
                // A part from the bag is cleared by both parts' widths; anything else by a fixed margin.
                var clear = ShipParts.IsFromInventory(p.Type)
                    ? 0.3f + Mathf.Max(half.x, half.z) * 0.5f
                          + Mathf.Max(ShipParts.FootprintHalf(p.Type).x, ShipParts.FootprintHalf(p.Type).z) * 0.5f
                    : ReviverClearance;
                if (Vector2.Distance(spot, other) < clear) return "There's a part in the way there.";
            }

            // Which way round: the part faces the way you stand from it.
            var toward = ship.transform.InverseTransformDirection(transform.position - deck.point);
            // The facing is rounded to quarter turns: -90° gives -1, which becomes 3, and 180°
            // gives 2. C# % keeps the sign, hence the correction.
            var facing = Mathf.RoundToInt(Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg / 90f) % 4;
            if (facing < 0) facing += 4;
            // And nothing physical in the way.
            if (!Fits(ship.transform.TransformPoint(HullMesher.CellCentre(blueprint, cell.X, cell.Y, cell.Z)
                        + new Vector3(offset.x, 0, offset.y)),
                    ship.transform.rotation * Quaternion.Euler(0, facing * 90, 0), half))
                return "There's something in the way there.";

            blueprint.Parts.Add(new PartPlacement
            {
                Type = part, X = cell.X, Y = cell.Y, Z = cell.Z, OffsetX = offset.x, OffsetZ = offset.y,
                Facing = (byte)facing, Owner = tag, OwnerName = CharacterService.NameOf(key) ?? "",
                PlacedAt = System.DateTime.UtcNow.Ticks,
            });
            // The part is validated in the copy before anything is taken from the bag.
            var problems = blueprint.Validate();
            if (problems.Count > 0) return $"The {what} won't fit there: {string.Join(" ", problems)}";
            // The order matters here. The item is taken first, then revivers on other ships are
            // removed (this ship's was already dropped from the copy), then the copy is applied.
            if (!Take(item, 1)) return null;
            var moved = reviver && RemoveReviver(tag, ship); // "Your reviver is set here now" means the old one goes
            builder.ApplyOnServer(blueprint); // she saves the part
            Debug.Log($"[Prinodex] Player {OwnerId} set a {what} on '{blueprint.Name}' (cell {cell.X},{cell.Y},{cell.Z}).");
            // moved is true only when a reviver or bunk came off another ship.
            return reviver
                ? moved ? $"Your old {(part == "bunk" ? "reviver or bunk" : "reviver")} is gone: you'll come back at this {what} now."
                        : $"Your {what} is set: you'll come back here." : null;
        }

        /// <summary>What stops a crate going ashore where you placed it:
        /// nobody's shelter, or somebody else's, in words that name what you're allowed.</summary>
        public static string ShelterProblem(string item, bool anotherCrews)
            => Items.IsCrateLike(item)
                ? (anotherCrews
                    ? "That shield is another crew's: a crate goes inside your own, or on your ship's deck."
                    : "A crate goes on your ship's deck, or inside your slipway's shield (berth a ship in it).")
                : (anotherCrews
                    ? "That shield is another crew's: a part crafter goes inside your own."
                    : "A part crafter goes inside your slipway's shield (berth a ship in it).");

        /// <summary>Whether a crate, locker or part crafter has room at this spot and turn.</summary>
        public static bool CrateFits(Vector3 at, Quaternion rotation, string item = "storage_crate")
            => item == "locker" ? Fits(at, rotation, new Vector3(.5f, .85f, .32f))
             : item == "part_crafter" ? Fits(at, rotation, new Vector3(.95f, .45f, .475f))
             : !Physics.CheckBox(at + rotation * new Vector3(0, .5f, 0), new Vector3(.55f, .33f, .37f), rotation,
                    PlacingMask, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Layers 2, 8 and 9 are left out of every placing check.
        /// </summary>
        private static int PlacingMask => ~((1 << 2) | (1 << 8) | (1 << 9)); // all but Ignore Raycast and layers 8 and 9

        /// <summary>True when a box of these half extents, sitting on FLOOR, clears ship
        /// pieces and buildings. Triggers don't count.</summary>
        public static bool Fits(Vector3 floor, Quaternion rotation, Vector3 half)
            => !Physics.CheckBox(floor + rotation * new Vector3(0, half.y + 0.15f, 0), half, rotation,
                PlacingMask, QueryTriggerInteraction.Ignore);

        /// <summary>The turn a deck piece faces you at, from where you stand. One function the
        /// client's preview and the server's spawn both use.</summary>
        public static float DeckYaw(ShipController ship, Vector3 at, Vector3 player)
        {
            var toward = ship.transform.InverseTransformDirection(player - at);
            // This is the yaw in the ship's own frame, in degrees. Unlike a part's facing, it is
            // not rounded to quarter turns.
            return Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
        }

        /// <summary>A crate on a ship's deck: furniture of the crew like a part,
        /// answered the same way; the preview named the same cell and turn.</summary>
        private string ServerPlaceCrateOnDeck(string item, RaycastHit deck, ShipController ship,
            CharacterService.SaveKey key, PlacedWorld world)
        {
            if (!ship.IsCrew(OwnerId)) return "That ship isn't your crew's.";
            if (Vector3.Angle(deck.normal, ship.transform.up) > PlacedMaxSlope) return "Set it on the flat of the deck.";
            var builder = ship.GetComponent<ShipBuilder>();
            // A ship with no cells refuses silently.
            if (builder == null || builder.Blueprint == null || builder.Blueprint.Cells.Count == 0) return null;
            var yaw = DeckYaw(ship, deck.point, transform.position);
            // The room check comes before the take, so a blocked spot costs nothing.
            if (!CrateFits(deck.point, ship.transform.rotation * Quaternion.Euler(0, yaw, 0), item))
                return "There's something in the way there.";
            var blueprint = builder.Blueprint;
            var local = ship.transform.InverseTransformPoint(deck.point);
            var cell = HullMesher.CellAt(blueprint, local);
            var centre = HullMesher.CellCentre(blueprint, cell.X, cell.Z);
            if (!Take(item, 1)) return null;
            // The world yaw is the ship's yaw plus the yaw in ship space, so the crate keeps its
            // turn as the ship turns.
            var spawned = world.Spawn(item, deck.point, ship.transform.eulerAngles.y + yaw,
                key, 0);
            spawned.GetComponent<CrewChest>()?.ServerSetCrew(Prinodex.Net.Crews.Instance != null
                ? Prinodex.Net.Crews.Instance.CrewOf(OwnerId) : 0); // (placed cases carry their owner's crew)
            // The offset from the cell centre is passed through as it is, not clamped like a
            // part's.
            spawned.GetComponent<ShipCargo>()?.ServerMount(ship, cell.X, cell.Y, cell.Z,
                local.x - centre.x, local.z - centre.z, yaw);
            Debug.Log($"[Prinodex] Player {OwnerId} set a {Items.Name(item)} on '{blueprint.Name}' (cell {cell.X},{cell.Y},{cell.Z}).");
            return null;
        }

        /// <summary>Takes every reviver and bunk the character has off any ship but EXCEPT.
        /// True if there was one.</summary>
        internal static bool RemoveReviver(string tag, ShipController except)
        {
            var found = false;
            foreach (var ship in ShipController.All)
            {
                // The excepted ship is skipped. With except null, every ship is searched.
                var builder = ship != except ? ship.GetComponent<ShipBuilder>() : null;
                if (builder == null || builder.Blueprint == null) continue;
                // Ships without a reviver of this tag are neither copied nor re-applied.
                if (!builder.Blueprint.Parts.Exists(p => ShipParts.IsReviver(p.Type) && p.Owner == tag)) continue;
                var blueprint = BlueprintEdits.Clone(builder.Blueprint);
                blueprint.Parts.RemoveAll(p => ShipParts.IsReviver(p.Type) && p.Owner == tag);
                builder.ApplyOnServer(blueprint);
                found = true;
            }
            return found;
        }

        /// <summary>Take your reviver back as an item: where you stand next to it.</summary>
        [ServerRpc]
        public void RequestPickUpReviver()
        {
            PlayerSaving save = GetComponent<PlayerSaving>();
            var tag = save != null ? save.Key.Tag : "";
            var reviver = ShipReviver.For(tag);
            // The player must stand within 4.5 m of the reviver.
            if (reviver == null || Vector3.Distance(reviver.transform.position, transform.position) > 4.5f) return;
            var item = ItemFor(reviver.Part.Type) ?? "personal_reviver";
            // Room is checked before the reviver is removed, so a full bag loses nothing.
            if (Room(item, 1) < 1)
            {
                TargetSay(Owner, $"There's no room in your bag for the {Items.Name(item)}.");
                return;
            }
            // Passing null clears this character's revivers and bunks from every ship.
            RemoveReviver(tag, null);
            AddItem(item, 1);
            Debug.Log($"[Prinodex] Player {OwnerId} picked up their {Items.Name(item)}.");
        }

        /// <summary>Take one of your deck pieces back off the boat: what you aim at, where
        /// you stand, and into your bag. The client sends the placement's own key (ship, cell,
        /// offset, type) so the server isn't guessing which part you meant.</summary>
        [ServerRpc]
        public void RequestPickUpFurniture(ShipController ship, int x, int y, int z, float offsetX, float offsetZ, string type)
        {
            var item = ItemFor(type);
            var builder = ship != null ? ship.GetComponent<ShipBuilder>() : null;
            // Revivers never come back this way; they go through RequestPickUpReviver. The ship
            // must be the player's crew's.
            if (item == null || ShipParts.IsReviver(type) || builder == null || builder.Blueprint == null || !ship.IsCrew(OwnerId)) return;
            var blueprint = BlueprintEdits.Clone(builder.Blueprint);
            // Offsets match within 0.01 m, because the client sends back floats it read from the
            // same blueprint.
            var index = blueprint.Parts.FindIndex(p => p.Type == type && p.X == x && p.Y == y && p.Z == z
                && Mathf.Abs(p.OffsetX - offsetX) < .01f && Mathf.Abs(p.OffsetZ - offsetZ) < .01f);
            if (index < 0) return;
            // The player must be within 4.5 m of the part's world position.
            if (Vector3.Distance(ship.transform.TransformPoint(HullMesher.CellCentre(blueprint, x, y, z)
                + new Vector3(offsetX, 0, offsetZ)), transform.position) > 4.5f) return;
            if (Room(item, 1) < 1)
            {
                TargetSay(Owner, $"There's no room in your bag for the {Items.Name(item)}.");
                return;
            }
            blueprint.Parts.RemoveAt(index);
            builder.ApplyOnServer(blueprint); // she saves it without; the item goes to the bag
            AddItem(item, 1);
            Debug.Log($"[Prinodex] Player {OwnerId} took a {Items.Name(item)} off '{blueprint.Name}'.");
        }

        /// <summary>Read a knowledge disk in the bag: the disk is used up and its points
        /// go to its tree.</summary>
        [ServerRpc]
        public void RequestRead(int uid)
        {
            var i = Prinodex.Combat.Bag.IndexOf(_stacks, uid);
            var knowledge = GetComponent<PlayerKnowledge>();
            if (i < 0 || knowledge == null || !Prinodex.Combat.Knowledge.TryDisk(_stacks[i].Item, out var type, out var tier)) return;
            if (!Take(_stacks[i].Item, 1)) return;
            knowledge.ServerGive(type, Prinodex.Combat.Knowledge.DiskValue(tier));
            TargetSay(Owner, $"Read it: {Prinodex.Combat.Knowledge.DiskValue(tier)} knowledge in {Prinodex.Combat.Knowledge.TreeOf(type).Name} ({knowledge.Points(type)} to spend). "
                + $"Spend it on the knowledge screen ({Prinodex.Core.Controls.Name(Prinodex.Core.Act.Knowledge)}).");
        }

        // --- Containers: storing in and taking out of a chest you may open ---

        private bool MayReach(ItemContainer container)
            => container != null && container.IsSpawned && container.MayOpen(Owner) && container.Near(Owner);

        [ServerRpc]
        public void RequestStore(ItemContainer container, int uid, int x, int y, bool turned)
        {
            // MayReach requires the container to be spawned, openable by this owner and near them.
            if (!MayReach(container)) return;
            Answer(container.ServerTransferIn(_stacks, uid, x, y, turned));
        }

        [ServerRpc]
        public void RequestTake(ItemContainer container, int uid, int x, int y, bool turned)
        {
            if (!MayReach(container)) return;
            Answer(Bag.Transfer(container.ServerStacks, uid, _stacks, x, y, turned, ref _nextUid, Bag.Width, Bag.Height));
        }

        [ServerRpc]
        public void RequestMoveIn(ItemContainer container, int uid, int x, int y, bool turned)
        {
            if (!MayReach(container)) return;
            Answer(Bag.Move(container.ServerStacks, uid, x, y, turned, container.Width, container.Height));
        }

        [ServerRpc]
        public void RequestMoveAll(ItemContainer container, bool store)
        {
            if (!MayReach(container)) return;
            if (store)
            {
                container.ServerTransferAllIn(_stacks);
                return;
            }
            Bag.TransferAll(container.ServerStacks, _stacks, ref _nextUid, Bag.Width, Bag.Height);
        }

        /// <summary>Everything in the bag's grid goes into the container; worn things stay.</summary>
        public void ServerEmptyInto(ItemContainer container)
        {
            // The worn stacks stay. The loose ones are copied first, then removed below.
            var loose = _stacks.Where(s => s.InGrid).ToList();
            container.ServerRestore(loose.Select(s => new SavedStack
            {
                Item = s.Item, Amount = s.Amount, X = s.X, Y = s.Y, Turned = s.Turned,
            }));
            // Stacks are removed back to front so the indices still to visit don't shift.
            for (var i = _stacks.Count - 1; i >= 0; i--)
                if (_stacks[i].InGrid) _stacks.RemoveAt(i);
        }

        // --- Food ---

        private static readonly string[] Edible = Items.All.Where(f => Items.TryGetFood(f, out _)).ToArray();

        /// <summary>The food to eat first: plain food before meals, the most healing first.</summary>
        public string BestFood()
            => Edible.Where(f => Count(f) > 0)
                .OrderBy(f => Meals.IsMeal(f) ? 1 : 0)
                .ThenByDescending(f => Items.TryGetFood(f, out var food) ? food.Heal : 0f)
                .FirstOrDefault();

        [ServerRpc]
        public void RequestEat(string id)
        {
            // The dead can't eat.
            if (_vitals == null || !Items.TryGetFood(id, out _) || _vitals.IsDead) return;
            // The food is taken before eating. If Eat refuses, one is added back, possibly at a
            // different grid cell.
            if (!Take(id, 1)) return;
            if (!_vitals.Eat(id))
            {
                AddItem(id, 1);
                return;
            }
            Ate();
        }

        /// <summary>
        /// Every observer hears the eating sound, not just the owner.
        /// </summary>
        [ObserversRpc]
        private void Ate() => Sound.Play("eat", transform.position + Vector3.up * 1.5f, 0.8f, 1f);
    }
}
