using FishNet.Object;
using UnityEngine;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Net;
using Prinodex.Player;
using Prinodex.Ship;
using Prinodex.World;

namespace Prinodex.Player
{
    /// <summary>
    /// Handles the local owner's use of nearby things. Each frame it picks a target and builds the
    /// HUD prompt and highlight. A tap uses the target and a 0.8 s hold picks it up.
    /// </summary>
    public sealed class PlayerUse : NetworkBehaviour
    {
        /// <summary>
        /// Also scales the highlight's emission in SetTint, so changing it changes the glow as
        /// well.
        /// </summary>
        private const float HoldSeconds = 0.8f;
        private PlayerMover _mover;

        // ------------------------------------------------------------------ HUD state

        public string Prompt { get; private set; } = "";
        /// <summary>
        /// The HUD reads -1 as no bar to draw.
        /// </summary>
        public float HoldProgress { get; private set; } = -1f;   // -1 = not holding

        public override void Awake()
        {
            base.Awake();
            _mover = GetComponent<PlayerMover>();
        }

        // ------------------------------------------------------------------ local owner

        /// <summary>The thing the prompt is offering, if any.</summary>
        public Component Claimed { get; private set; }

        private float _pressedAt = -1f;   // when hold started, -1 = not pressing
        public Transform Highlighted { get { return _highlighted; } }

        /// <summary>Ignores a Use press made in this very frame.</summary>
        public void SwallowPress()
        {
            // Only a press in exactly this frame number is ignored. A press in the next frame
            // counts again.
            _swallowFrame = Time.frameCount;
        }
        private int _swallowFrame = -1;

        private void OnDestroy()
        {
            // The overlays are parented under other objects, so they have to be removed here,
            // along with the material copy.
            Highlight(null);
            if (_highlight != null) Destroy(_highlight);
        }

        private void Update()
        {
            if (!IsOwner) return;
            // Reset each frame, so nothing stale is shown once there is no target or the player is
            // not free.
            Prompt = "";
            HoldProgress = -1f;

            PlayerMover mover = _mover;
            // Not while seated — there is nothing to open from there.
            bool free = !LocalPlayer.InputLocked && mover != null && !mover.Busy;

            // Aim first; nearby is found regardless of where the camera points, so nothing
            // hangs over the player's head like a floating label.
            Component aimed = free ? Aimed() : null;
            // The nearest-thing fallback runs only when nothing is aimed at.
            Component near = free && aimed == null ? Nearest() : null;
            // This is an extra cap on top of Nearest's own reaches. mover is non-null here because
            // near requires free.
            if (near != null && Vector3.Distance(near.transform.position, transform.position) >= mover.OtherUseDistance)
            {
                near = null;
            }

            _target = aimed ?? near;
            Claimed = _target;
            if (_target == null)
            {
                Highlight(null);
                // Losing the target cancels a press, so a hold never carries over to the next
                // thing.
                _pressedAt = -1f;
                return;
            }

            string key = Controls.Name(Act.Interact);

            // What kind of thing is this, and whose is it? The taking-it-off action is only
            // the owner's, so a stranger's lamp or locker says so instead.
            Placed placed = _target.GetComponent<Placed>();
            PlayerSaving saving = GetComponent<PlayerSaving>();
            // An empty tag means no reviver can count as mine.
            string character = saving != null ? saving.Tag : "";

            // Lockers and crates have Item when built; ship pieces do not, so their
            // ownership comes from the ship itself.
            bool mine;
            if (placed != null)
            {
                mine = placed.IsMine(OwnerId);
            }
            else if (_target is ShipReviver reviver)
            {
                mine = character.Length > 0 && reviver.Owner == character;
            }
            else if (_target is ShipFurniture piece)
            {
                mine = piece.Ship != null && piece.Ship.IsCrew(OwnerId);
            }
            else
            {
                mine = false;
            }
            // Picking up needs aiming straight at the thing. The nearest fallback never offers it,
            // and built-in pieces are never pickable.
            bool pickable = mine && aimed != null && (placed != null
                ? !placed.BuiltIn
                : _target is ShipReviver || _target is ShipFurniture);

            // Aboard a ship the thing rides along, so the prompt says that.
            ShipCargo aboard = _target.GetComponent<ShipCargo>();
            // && binds tighter than ||, so any reviver or furniture counts as riding even without
            // cargo.
            bool riding = aboard != null && aboard.Ship != null || _target is ShipReviver || _target is ShipFurniture;

            // What to call a placed container in the prompt.
            string thing = placed != null && placed.Item == "locker" ? "locker"
                        : placed != null && placed.Item == "crew_chest" ? "crew chest"
                        : "crate";
            // A crew chest reads as the docked chest — whose it is, and whether the crew is gone.
            CrewChest crewChest = placed != null ? placed.GetComponent<CrewChest>() : null;
            string hold = pickable
                ? $"    hold {key}: {(riding ? "take it off the ship" : "pick it up")}"
                : "";
            // Arm order matters. A loot chest matches before a crew chest, both match before a
            // plain container, and a stove matches before other furniture.
            Prompt = _target switch
            {
                ItemContainer c when c.GetComponent<LootChest>() != null => $"{key}: search the {c.Title.ToLowerInvariant()}",
                ItemContainer c when crewChest != null => mine
                    ? (crewChest.CrewGone ? $"{key}: open the crew chest (its crew is gone)" : $"{key}: open your crew's chest") + hold
                    : (crewChest.CrewName.Length > 0 ? $"{crewChest.CrewName}'s" : "Another crew's") + " chest (locked)",
                ItemContainer c => mine
                    ? $"{key}: open " + (placed != null && placed.BuiltIn ? "the ship's" : "your") + $" {thing}" + hold
                    : $"{(placed != null && placed.OwnerName.Length > 0 ? placed.OwnerName + "'s" : "Someone's")} {thing} (locked)",
                PartCrafterStation => $"{key}: use the part crafter" + hold,
                ShipReviver r => mine
                    ? $"Your {Items.Name(PlayerInventory.ItemFor(r.Part.Type) ?? "personal_reviver")}: you come back here" + hold
                    : $"{(r.OwnerName.Length > 0 ? r.OwnerName + "'s" : "Someone's")} {(r.Part.Type == "bunk" ? "bunk" : "reviver")}",
                ShipDoor door => $"{key}: {(door.Open ? "shut" : "open")} the door",
                ShipFurniture f when f.Part.Type == "stove" => $"{key}: cook at the stove" + hold,
                ShipFurniture f => (f.Part.Type == "table" ? "Table" : "Deck lamp") + hold,
                RecyclingStation => $"{key}: use the recycling station",
                FurnaceStation => $"{key}: use the furnace" + hold,
                Campfire => $"{key}: cook at the fire",
                _ => "",
            };
            // Only what could be picked up is highlighted.
            Highlight(pickable ? BodyOf(_target) : null);

            // Edge-detect the press ourselves so holding does not re-trigger.
            if (Controls.Pressed(Act.Interact) && Time.frameCount != _swallowFrame) _pressedAt = Time.time;

            float held = _pressedAt >= 0f ? Time.time - _pressedAt : 0f;
            // A slow pulse while idle so the thing you are about to use catches the eye; brighter
            // again the longer you hold, which is how the highlight tells you how close it is.
            if (_highlight != null)
            {
                // fill runs from 0 to 1 over the hold, so 0.4 s held gives 0.5. The alpha swings
                // between 0.22 and 0.30 while idle and reaches 0.60 at a full hold.
                float fill = _pressedAt >= 0f && Controls.Held(Act.Interact)
                    ? Mathf.Clamp01(held / HoldSeconds) : 0f;
                // A sine at 5 rad/s gives one cycle about every 1.26 s.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 5f);
                SetTint(0.22f + 0.08f * pulse + 0.3f * fill);
            }

            if (_pressedAt < 0f) return;

            // Holding picks the thing up; letting go early uses it instead.
            if (pickable && Controls.Held(Act.Interact))
            {
                HoldProgress = Mathf.Clamp01(held / HoldSeconds);
                // The request goes out once and the press is cleared. Keeping the button down does
                // nothing more until a fresh press.
                if (held >= HoldSeconds)
                {
                    if (placed != null) placed.RequestPickUp();
                    else if (_target is ShipFurniture piece)
                    {
                        PartPlacement part = piece.Part;
                        GetComponent<PlayerInventory>().RequestPickUpFurniture(piece.Ship,
                            part.X, part.Y, part.Z, part.OffsetX, part.OffsetZ, part.Type);
                    }
                    else GetComponent<PlayerInventory>().RequestPickUpReviver();
                    _pressedAt = -1f;
                }
                // While a pickable thing is held, using it waits for the release.
                return;
            }

            // Using fires on release, not on the press, including for things that cannot be picked
            // up.
            if (!Controls.Held(Act.Interact))
            {
                _pressedAt = -1f;
                switch (_target)
                {
                    // A locked container matches no case, so releasing on it does nothing.
                    case ItemContainer c when c.Public || mine:
                        // Only a public container or one's own opens.
                        GetComponent<InventoryPanel>()?.OpenWith(c);
                        break;
                    case PartCrafterStation:
                        GetComponent<CraftingPanel>()?.OpenOn(Recipes.Kind.PartCrafter);
                        break;
                    case RecyclingStation recycler:
                        GetComponent<MachinePanel>()?.OpenOn(MachineWorld.KeyOf(recycler));
                        break;
                    case Campfire cookingFire:
                        GetComponent<MachinePanel>()?.OpenOn(MachineWorld.KeyOf(cookingFire));
                        break;
                    case FurnaceStation furnace:
                        GetComponent<MachinePanel>()?.OpenOn(MachineWorld.KeyOf(furnace));
                        break;
                    case ShipFurniture cookingOnShip when cookingOnShip.Part.Type == "stove":
                        GetComponent<MachinePanel>()?.OpenOn(MachineWorld.KeyOf(cookingOnShip));
                        break;
                    case ShipDoor door:
                    {
                        // Doors open from either side; the prompt is the same everywhere.
                        ShipController ship = door.GetComponentInParent<ShipController>();
                        if (ship != null)
                        {
                            // Which side of the door the player stands on.
                            bool outside = Vector3.Dot(transform.position - door.Middle, door.Normal) > 0f;
                            ship.RequestDoor(door.Index, !outside);
                        }
                        break;
                    }
                }
            }
        }

        // ------------------------------------------------------------------ finding

        private Component Aimed()
        {
            Camera cam = Camera.main;
            if (cam == null) return null;
            const float Reach = 12f;
            // Straight at what is under the cursor, so a locker can be picked out among its
            // neighbours instead of the one you stand closest to.
            int mask = Physics.DefaultRaycastLayers & ~(1 << 8);
            // Physics.DefaultRaycastLayers already leaves out Ignore Raycast, where the overlays
            // sit, and layer 8 is removed as well. The 12 m reach is measured from the camera,
            // while the distance limit below is measured from the player.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, Reach, mask, QueryTriggerInteraction.Ignore))
                return null;

            // A ghost over a container steps back aside, so a locker can be open while being moved.
            Collider primary = hit.collider;
            Component found = primary.GetComponentInParent<CargoStandIn>() is { Crate: { } } ghost
                ? ghost.Crate.GetComponent<ItemContainer>() != null ? ghost.Crate.GetComponent<ItemContainer>() : ghost.Crate.GetComponent<PartCrafterStation>()
                : (Component)primary.GetComponentInParent<ItemContainer>()
                  ?? primary.GetComponentInParent<PartCrafterStation>()
                  ?? primary.GetComponentInParent<ShipReviver>()
                  ?? primary.GetComponentInParent<ShipFurniture>()
                  ?? primary.GetComponentInParent<ShipDoor>()
                  ?? primary.GetComponentInParent<Campfire>()
                  ?? primary.GetComponentInParent<FurnaceStation>()
                  ?? (Component)primary.GetComponentInParent<RecyclingStation>();
            if (found == null) return null;

            // The limit is 4 m for machines, 2.5 m for doors measured from their middle, and 3.5 m
            // for anything else.
            float limit = found is PartCrafterStation or RecyclingStation or Campfire or FurnaceStation
                        ? 4f : found is ShipDoor ? 2.5f : 3.5f;
            Vector3 where = found is ShipDoor door ? door.Middle : found.transform.position;
            return Vector3.Distance(where, transform.position) <= limit ? found : null;
        }

        private Component Nearest()
        {
            Component best = null;
            float bestDistance = float.MaxValue;

            void Consider(Component c, float reach)
            {
                if (c == null) return;
                float d = Vector3.Distance(c.transform.position, transform.position);
                // Only a strictly nearer thing wins, so on a tie the kind considered earlier keeps
                // the spot.
                if (d <= reach && d < bestDistance) { best = c; bestDistance = d; }
            }

            foreach (ItemContainer c in ItemContainer.All) Consider(c, 3.5f);
            foreach (PartCrafterStation c in PartCrafterStation.All) Consider(c, 4f);
            foreach (ShipReviver r in ShipReviver.All) Consider(r, 3.5f);
            foreach (ShipFurniture f in ShipFurniture.All)
                if (f.Part.Type == "stove") Consider(f, 3.5f);

            // Doors ride with the deck, so a ship anywhere near is worth asking once.
            foreach (ShipController ship in ShipController.All)
            {
                // Ships 40 m or more away are skipped without searching their doors.
                if (Vector3.Distance(ship.transform.position, transform.position) >= 40f) continue;
                foreach (ShipDoor door in ship.GetComponentsInChildren<ShipDoor>())
                {
                    float d = Vector3.Distance(door.Middle, transform.position);
                    // Doors use the same 2.5 m as the aimed limit, measured from the door's
                    // middle.
                    if (d <= 2.5f && d < bestDistance) { best = door; bestDistance = d; }
                }
            }

            // Machines are fixed, so a scan of a small set is quite enough to find one nearby.
            foreach (RecyclingStation c in RecyclingStation.All) Consider(c, 4f);
            foreach (Campfire f in Campfire.All) Consider(f, 4f);
            foreach (FurnaceStation f in FurnaceStation.All) Consider(f, 4f);
            return best;
        }

        // ------------------------------------------------------------------ highlight

        private Component _target;
        private Transform _highlighted;
        private readonly System.Collections.Generic.List<GameObject> _overlay = new System.Collections.Generic.List<GameObject>();
        private Material _highlight;

        // A ship's body is where it is aboard; a locker or a bench is where it sits.
        private static Transform BodyOf(Component target)
        {
            ShipCargo aboard = target.GetComponent<ShipCargo>();
            return aboard != null ? aboard.Body : target.transform;
        }

        /// <summary>
        /// Shows the thing under the crosshair highlighted. The prefab's own look is kept — a
        /// locker is still a locker — and a copy of its mesh is drawn over it in the build
        /// ghost material.
        /// </summary>
        private void Highlight(Transform body)
        {
            // When the body is unchanged but has no overlay, as with no ghost material yet or no
            // meshes, the build is retried every frame.
            if (body == _highlighted && (body == null || _overlay.Count > 0)) return;
            foreach (GameObject over in _overlay) if (over != null) Destroy(over);
            _overlay.Clear();
            _highlighted = body;
            if (body == null) return;

            // A copy of the thing's own mesh drawn over it, in the build ghost's material. This
            // draws the actual object rather than a box fitted around it.
            if (_highlight == null)
            {
                // The ghost asset is found through the placing component.
                PlayerPlacing placing = GetComponent<PlayerPlacing>();
                Material ghost = placing != null ? placing.GhostMaterial : null;
                if (ghost == null) return;
                // One copy is shared by every overlay, so SetTint changes them all at once and the
                // ghost asset itself is left alone.
                _highlight = new Material(ghost) { name = "Use Highlight" };
            }

            foreach (MeshRenderer part in body.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter from = part.GetComponent<MeshFilter>();
                if (from == null || from.sharedMesh == null) continue;

                GameObject over = new GameObject("Use Highlight");
                over.layer = 2;   // Ignore Raycast, so aiming passes through it
                // Local placement is kept, so the copy sits exactly on the part and moves with it.
                over.transform.SetParent(part.transform, false);
                over.AddComponent<MeshFilter>().sharedMesh = from.sharedMesh;
                MeshRenderer renderer = over.AddComponent<MeshRenderer>();

                // One slot per submesh, so every submesh is drawn over.
                Material[] all = new Material[from.sharedMesh.subMeshCount];
                for (int i = 0; i < all.Length; i++) all[i] = _highlight;
                renderer.sharedMaterials = all;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                _overlay.Add(over);
            }
        }

        /// <summary>
        /// Fills the highlight from "just marked" towards "about to go".
        /// </summary>
        private void SetTint(float alpha)
        {
            // Each renderer's shader has its own colour property name, but the tint is the
            // same colour in any of them, so one value is reused.
            if (_highlight.HasProperty("_BaseColor"))
                _highlight.SetColor("_BaseColor", new Color(HighlightColour.r, HighlightColour.g, HighlightColour.b, alpha));
            // Emission stays at colour × 0.8; only the base alpha follows the hold.
            if (_highlight.HasProperty("_EmissiveColor"))
                _highlight.SetColor("_EmissiveColor", HighlightColour * HoldSeconds);
        }

        private static readonly Color HighlightColour = new Color(1f, 0.72f, 0.22f);
    }
}
