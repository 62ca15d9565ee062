using System.Linq;
using FishNet.Object;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.Net;
using Prinodex.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Prinodex.Player
{
    /// <summary>Owner's screen: the hotbar with its health and hunger bars, a brief hit flash, the zone, the
    /// meals in effect, the hungry warning and the gathering, placing and taming prompts.</summary>
    [RequireComponent(typeof(PlayerVitals))]
    public sealed class PlayerHud : NetworkBehaviour
    {
        PlayerVitals _vitals;
        PlayerInventory _inventory;

        static float _salvageProgress = -1f;
        static string _salvageLabel = "";

        /// <summary>At work salvaging a tree: the shared bar shows it (hold the gather key, release to stop).</summary>
        public static bool Salvaging(out float progress, out string label)
        {
            // A negative tree progress means no tree is being worked, so the shared bar falls back
            // to the ship's repair progress. It reports true only when whichever one it shows is
            // at zero or above.
            var forShip = _salvageProgress < 0f;
            progress = forShip ? ShipRepairing.Progress : _salvageProgress;
            label = forShip ? "Mending the forShip" : _salvageLabel;
            return progress >= 0f;
        }

        IsleTree _salvaging;
        float _salvageStarted = -1f;
        float _salvageBeat;

        /// <summary>The tree the crosshair is on, if it stands within reach.</summary>
        IsleTree TreeAhead()
        {
            var cam = Camera.main;
            if (cam == null) return null;
            // Hits are sorted nearest first, and the first hit that isn't this player decides. If
            // anything other than a standing tree is in front, the tree behind it is blocked and
            // nothing is returned.
            foreach (var hit in Physics.RaycastAll(new Ray(cam.transform.position, cam.transform.forward), 14f, -1, QueryTriggerInteraction.Ignore)
                .OrderBy(h => h.distance))
            {
                if (hit.collider.GetComponentInParent<PlayerMover>() == GetComponent<PlayerMover>()) continue;
                var tree = hit.collider.GetComponent<IsleTree>();
                if (tree == null || tree.Felled) return null;
                Vector3 d = tree.transform.position - transform.position; d.y = 0f;
                // The reach is measured flat from the body, not the camera, so height is ignored.
                // The ray may run 14 units, but the tree must stand within 4.5 of the player.
                return d.magnitude <= 4.5f ? tree : null;
            }
            return null;
        }

        PlayerWeapon _weapon;
        Texture2D _white;

        public override void Awake()
        {
            base.Awake();
            _vitals = GetComponent<PlayerVitals>();
            _inventory = GetComponent<PlayerInventory>();
            _weapon = GetComponent<PlayerWeapon>();
        }

        /// <summary>The owner gets the crew panel.</summary>
        public override void OnStartClient()
        {
            base.OnStartClient();
            if (IsOwner) gameObject.AddComponent<CrewPanel>().Me = OwnerId;
        }

        /// <summary>How an action's key shows on its little hotbar plate: five letters or fewer.</summary>
        static string Short(Act act)
        {
            string name = Controls.Name(act);
            return name switch { "Left mouse" => "LMB", "Right mouse" => "RMB", "Middle mouse" => "MMB",
                                 "Mouse 4" => "M4", "Mouse 5" => "M5",
                                 _ => name.Length > 5 ? name[..5].ToUpperInvariant() : name.ToUpperInvariant() };
        }

        void Update()
        {
            if (!IsOwner || LocalPlayer.InputLocked || _vitals.IsDead || Keyboard.current == null) return;

            // Salvaging: holding the gather key on the tree ahead, when nothing to gather from is near.
            var thing = NearestHarvestable() != null ? null : TreeAhead();
            // A nearby harvestable takes the gather key first, so tree work only happens when none
            // is near.
            if (thing != null && Controls.Held(Act.Gather) && TreeFelling.Instance != null)
            {
                // Turning to a different tree restarts the timer and the beat, so progress never
                // carries over between trees.
                if (_salvaging != thing) { _salvaging = thing; _salvageStarted = Time.time; _salvageBeat = 0f;
                    _salvageLabel = (thing.Plant ? "Picking the " : thing.Vein ? "Mining the " : "Salvaging the ") + thing.Label; }
                float held = Time.time - _salvageStarted;
                // For example, 1.5 s held on a tree that takes 3 s gives a bar at 0.5.
                _salvageProgress = Mathf.Clamp01(held / TreeFelling.SecondsFor(thing));
                // The beat fires at 0, 0.9, 1.8 s and so on, playing one gesture and one sound per
                // beat rather than one per frame.
                if (held >= _salvageBeat) { _salvageBeat += 0.9f; GetComponentInChildren<PlayerFigure>()?.Trigger("Interact");
                    Sound.Play("gather", thing.transform.position + Vector3.up * 1.2f, 0.5f, 0.8f); }
                // The fell is only asked of the server here. Clearing the target makes the next
                // frame start a fresh timer if the tree still stands ahead.
                if (held >= TreeFelling.SecondsFor(thing))
                { TreeFelling.Instance.RequestFell(thing.Id); _salvaging = null; _salvageStarted = Time.time + 1000f; }
            }
            else { _salvaging = null; _salvageProgress = -1f; }
            if (!Controls.Held(Act.Gather)) _salvageProgress = -1f;

            if (Controls.Pressed(Act.Gather))
            {
                var harvestable = NearestHarvestable();
                if (harvestable != null) { harvestable.RequestHarvest(); GetComponentInChildren<PlayerFigure>()?.Trigger("Interact"); }
            }
            // The Eat key eats the bag's best food, and only while health or hunger is below its
            // threshold in CanEat.
            if (Controls.Pressed(Act.Eat) && CanEat(out var food)) _inventory.RequestEat(food);

            // The hotbar keys: food eats what is held, anything else takes it out for placing.
            var hotbarKeys = new[] { Act.HotbarSlot6, Act.HotbarSlot7, Act.HotbarSlot8 };
            // Slots 0 to 2 belong to keys 6 to 8, the same pairing FoodSlot uses in DrawHotbar.
            // Empty slots and items with a count of zero are ignored.
            for (int slot = 0; slot < hotbarKeys.Length; slot++)
            {
                var id = _inventory.Hotbar(slot);
                if (id == null || !Controls.Pressed(hotbarKeys[slot]) || _inventory.Count(id) == 0) continue;
                if (Items.TryGetFood(id, out var eats)) { if (CanEat(out var _)) _inventory.RequestEat(id); }
                else GetComponent<PlayerPlacing>()?.Toggle(id);
            }

            // Holding the offer key offers to the nearest wild creature; letting go takes the offer back.
            if (Controls.Held(Act.OfferBait)) { SetOffering(NearestWildKit()); _offeringByKey = true; }
            else if (_offeringByKey) { SetOffering(null); _offeringByKey = false; }
        }

        /// <summary>What was last offered to, and whether the offer is the key's own.</summary>
        ITameable _offeringTo;
        /// <summary>
        /// This flag lets releasing the key take back only an offer the key itself made, not one
        /// set through the public SetOffering.
        /// </summary>
        bool _offeringByKey;

        /// <summary>Offer to this creature, or take the offer off the one it was going to.</summary>
        public void SetOffering(ITameable kit)
        {
            // Holding the key calls this every frame, so an unchanged target is a no-op. The old
            // creature is cleared before the new one is set, so at most one creature is offered to
            // at a time.
            if (kit == _offeringTo) return;
            if (_offeringTo != null) _offeringTo.SetOffering(false);
            _offeringTo = kit;
            if (kit != null) kit.SetOffering(true);
        }

        const float OfferDistance = 8f;

        /// <summary>The nearest of the living creatures you could still offer bait to.</summary>
        public ITameable NearestWildKit()
        {
            ITameable found = null;
            // The search starts at OfferDistance and uses a strict comparison, so a creature
            // exactly 8 away is left out. Tamed creatures are skipped.
            float nearest = OfferDistance;
            foreach (var creature in Creature.All)
            {
                if (!(creature is ITameable kit) || kit.Tamed) continue;
                float d = Vector3.Distance(creature.transform.position, transform.position);
                if (d < nearest) { found = kit; nearest = d; }
            }
            return found;
        }

        public Harvestable NearestHarvestable()
        {
            Harvestable found = null;
            // This comparison is inclusive, so a harvestable exactly at Reach still counts.
            // Destroyed entries and ones that aren't ready are skipped.
            float nearest = Harvestable.Reach;
            foreach (var h in Harvestable.All)
            {
                if (h == null || !h.Ready) continue;
                float d = Vector3.Distance(h.transform.position, transform.position);
                if (d <= nearest) { found = h; nearest = d; }
            }
            return found;
        }

        static GUIStyle _buffStyle;
        static GUIStyle BuffStyle
        {
            get
            {
                // The style is built on first use because GUI.skin can only be read while OnGUI
                // runs.
                if (_buffStyle == null)
                {
                    _buffStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold };
                    _buffStyle.normal.textColor = new Color(0.75f, 1f, 0.6f);
                }
                return _buffStyle;
            }
        }

        bool CanEat(out string food)
        {
            food = _inventory != null ? _inventory.BestFood() : null;
            // Eating is offered only below 99 health or below 95 hunger, so a nearly full player
            // isn't prompted.
            return food != null && (_vitals.Health < 99f || _vitals.Hunger < 95f);
        }

        /// <summary>The zone you are standing in, as it is shown: name, then the rule. A pure function, so the
        /// words can be tested without a screen.</summary>
        public static (string zone, string rule) ZoneLines(int zone) => zone <= 1
            ? ("Safe skies", "Players can't hurt you here")
            : ($"Zone {zone}: PvP", "Players and ships can be hurt; your bag drops where you fall");

        /// <summary>The zone name the last frame showed.</summary>
        public static string ShownZone { get; private set; }

        static GUIStyle _zoneTitle, _zoneRule;

        /// <summary>Always on, top of the screen: the zone's name and what it lets them do to each other.</summary>
        void DrawZone()
        {
            int zone = ZoneRules.ZoneAt(transform.position);
            var (title, rule) = ZoneLines(zone);
            ShownZone = title;
            // The HUD scales with a 1080-line screen but never below 0.75. At 720 lines that gives
            // 0.75, and at 2160 it gives 2, which makes the title 34 pt.
            float scale = Mathf.Max(0.75f, Screen.height / 1080f);
            _zoneTitle ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperRight, fontStyle = FontStyle.Bold };
            _zoneRule ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperRight };
            _zoneTitle.fontSize = Mathf.RoundToInt(17 * scale);
            _zoneRule.fontSize = Mathf.RoundToInt(13 * scale);
            _zoneTitle.normal.textColor = zone <= 1 ? new Color(0.7f, 0.95f, 0.75f) : new Color(1f, 0.62f, 0.4f);
            _zoneRule.normal.textColor = new Color(1f, 1f, 1f, 0.75f);

            float w = 420f * scale, x = Screen.width - w - 16f * scale;
            Shadowed(new Rect(x, 12f * scale, w, 26f * scale), title, _zoneTitle);
            Shadowed(new Rect(x, 36f * scale, w, 22f * scale), rule, _zoneRule);
        }

        static void Shadowed(Rect r, string text, GUIStyle style)
        {
            // The black copy is drawn 1 px down and right first. The colour is then restored,
            // because the style is shared and reused the next frame.
            var c = style.normal.textColor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.6f);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, style);
            style.normal.textColor = c;
            GUI.Label(r, text, style);
        }

        void OnGUI()
        {
            if (!IsOwner || ScreenshotMode.HideOverlays || LocalPlayer.InputLocked) return;
            // Bar draws with _white, so it must be set here before any bar is drawn.
            if (_white == null) _white = Texture2D.whiteTexture;
            // A hit flashes the screen red and fades over half a second.
            float hit = Mathf.Clamp01(1f - (Time.time - _vitals.LastHurtTime) / 0.5f);
            if (hit > 0f)
            {
                GUI.color = new Color(0.8f, 0.05f, 0.05f, hit * 0.35f);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _white);
                GUI.color = Color.white;
            }
            if (_vitals.IsDead)
            {
                var big = new GUIStyle(GUI.skin.label) { fontSize = 26, alignment = TextAnchor.MiddleCenter };
                // Falling below -1150 reads as lost to the abyss even without the flag.
                GUI.Label(new Rect(0, Screen.height * 0.4f, Screen.width, 40), (_vitals.LostToAbyss || transform.position.y < -1150f ? "Lost to the abyss. " : "Knocked out. ") + (_vitals.ToReviver ? "Waking at your reviver..." : "Waking at the home temple..."), big);
                // While knocked out only this line shows: no hotbar, zone or prompts.
                return;
            }
            DrawHotbar();
            DrawZone();
            float top = HotbarView.Top;
            if (_vitals.IsHungry) GUI.Label(new Rect(Screen.width / 2f - 120f, top - 24f, 240f, 22f), "HUNGRY: healing slowly");
            // The meals in effect, with what is left of each; and whether they are shielding you.
            // Each meal's time left, shown only while it is on.
            var buffs = _vitals.Buffs.Where(b => _vitals.BuffSecondsLeft(b) > 0f)
                .Select(b => $"{Meals.Name(b.Buff)}: {Mathf.CeilToInt(_vitals.BuffSecondsLeft(b) / 60f)} min").ToList();
            // The shield goes first, ahead of the meals. Meal time rounds up to whole minutes, so
            // 61 s left shows as 2 min.
            if (_vitals.IsProtected) buffs.Insert(0, $"Protected: {Mathf.CeilToInt(_vitals.ProtectionLeft)} s");
            if (buffs.Count > 0)
                GUI.Label(new Rect(Screen.width / 2f + 20f, top - 24f, 300f * Mathf.Max(0.75f, Screen.height / 1080f), 22f), string.Join("    ", buffs), BuffStyle);

            // A creature you could offer bait to, and how much trust it has so far.
            var near = NearestWildKit();
            if (near != null)
            {
                bool haveBait = Taming.HasBait(_inventory, near.Bait);
                // A hidden creature is named by CalledHidden. With no bait and not visible, the
                // prompt stays empty and nothing is drawn.
                var calledHere = near.Visible ? near.Called : near.CalledHidden;
                string prompt = _offeringTo == near
                    ? $"Offering {near.BaitName}... trust {near.Trust:F0}%  (stay calm: walk slowly, weapon away)"
                    : haveBait ? $"{Controls.Name(Act.OfferBait)} (hold): offer {near.BaitName} to {calledHere}"
                    : near.Visible ? $"A {near.Called.Replace("the ", "")}! Bring {near.BaitName} to tame it." : "";
                // Trust runs 0 to 100 and fills the bar, which shows only while this creature is
                // the one being offered to.
                if (_offeringTo == near)
                    Bar(new Rect(Screen.width / 2f - 100f, top - 60f, 200f, 8f), near.Trust / 100f,
                        new Color(0.5f, 0.85f, 0.5f), "");
                if (prompt.Length > 0)
                    GUI.Label(new Rect(Screen.width / 2f - 200f, top - 85f, 480f, 22f), prompt);
            }

            // Hint priority: a harvestable, then a tree ahead, then ship mending. Placing or a
            // pick-up replaces that, falling replaces everything, and eating is appended last.
            string hint = "";
            var harvestable = NearestHarvestable();
            if (harvestable != null) hint = $"{Controls.Name(Act.Gather)}: gather from the {harvestable.Label}";
            else
            {
                var chop = TreeAhead();
                if (chop != null) hint = chop.Plant ? $"hold {Controls.Name(Act.Gather)}: pick the {chop.Label} for {Items.Name(chop.Item)}"
                    : chop.Vein ? $"hold {Controls.Name(Act.Gather)}: mine the {chop.Label}"
                    : $"hold {Controls.Name(Act.Gather)}: salvage the {chop.Label} for {Items.Name(chop.Item)}";
                else if (GetComponent<ShipRepairing>() is { } fix && fix.Prompt is { Length: > 0 } mend) hint = mend;
            }
            // Placing throws the item down as you hold; the prompt says that, and a problem before you start.
            var placing = GetComponent<PlayerPlacing>();
            if (placing != null && placing.Holding != null)
            {
                var what = Items.Name(placing.Holding);
                hint = placing.HoldProgress >= 0f && placing.Valid
                    ? $"Placing the {what}... {placing.HoldProgress * 100f:F0}%"
                    : placing.Valid ? $"hold {Controls.Name(Act.Fire)}: place the {what}    its key again: put it away"
                    : $"{placing.Problem}    (its key again: put it away)";
            }
            // Something to pick up: its prompt, or how far the hold over it has come.
            else if (GetComponent<PlayerUse>() is { Prompt: { Length: > 0 } carry } use)
                hint = use.HoldProgress >= 0f ? $"Picking it up... {use.HoldProgress * 100f:F0}%" : carry;
            // While flailing, only the glider or falling message shows, whatever the hint said
            // before.
            if (GetComponent<PlayerMover>() is { Flailing: true } flail)
                hint = flail.CanGlide ? $"{Controls.Name(Act.Jump)}: open the glider" : "Falling!";
            // The separator is added only when there is already a hint, so an eat prompt alone has
            // no leading gap.
            if (CanEat(out var food)) hint += (hint.Length > 0 ? "    " : "") + $"{Controls.Name(Act.Eat)}: eat {Items.Name(food)}";
            if (hint.Length > 0)
                GUI.Label(new Rect(Screen.width / 2f - 160f, top - 46f, 400f, 22f), hint);
        }

        /// <summary>How many of an item the bag holds; none without a bag.</summary>
        static int Have(PlayerInventory inv, string id) => inv != null ? inv.Count(id) : 0;
        /// <summary>A count worth showing on a slab: blank when there is none of it.</summary>
        static string NonZero(int n) => n > 0 ? n.ToString() : "";

        /// <summary>One hotbar slot, off the carried item it stands for.</summary>
        HotbarView.Slot FoodSlot(int slot, Act act)
        {
            var id = _inventory != null ? _inventory.Hotbar(slot) : null;
            // An empty slot still shows its key, dimmed, so the player can see which key it is.
            return id == null ? new HotbarView.Slot { Key = Short(act), Dim = true }
                : new HotbarView.Slot { Key = Short(act), Icon = HotbarView.IconOf(id),
                    Count = NonZero(Have(_inventory, id)), Dim = Have(_inventory, id) == 0,
                    Selected = GetComponent<PlayerPlacing>() is { Holding: var holding } && holding == id };
        }

        void DrawHotbar()
        {
            bool drawn = _weapon != null && _weapon.Drawn;
            var holding = GetComponent<PlayerPlacing>() is { } placing ? placing.Holding : null;
            // The ammo reads magazine over reserve, for example 6/24, or the word reload.
            string ammo = _weapon == null ? "" : _weapon.Reloading ? "reload" : $"{_weapon.Magazine}/{Have(_inventory, "pistol_ammo")}";

            // The placing row, then the weapon with its three item slots.
            var placingRow = new[]
            {
                new HotbarView.Slot { Key = Short(Act.Grapple), Icon = HotbarView.Icon.Grapple, Selected = !drawn && holding == null },
                new HotbarView.Slot { Key = Short(Act.PlacePost), Icon = HotbarView.Icon.Post, Count = NonZero(Have(_inventory, "mooring_post")),
                    Dim = Have(_inventory, "mooring_post") == 0, Selected = holding == "mooring_post" },
                new HotbarView.Slot { Key = Short(Act.PlaceSlipway), Icon = HotbarView.Icon.Slipway, Count = NonZero(Have(_inventory, "slipway")),
                    Dim = Have(_inventory, "slipway") == 0, Selected = holding == "slipway" },
                new HotbarView.Slot { Key = Short(Act.PlaceCampfire), Icon = HotbarView.Icon.Campfire, Count = NonZero(Have(_inventory, "campfire")),
                    Dim = Have(_inventory, "campfire") == 0, Selected = holding == "campfire" },
            };
            var weaponRow = new[]
            {
                new HotbarView.Slot { Key = Short(Act.PistolSlot), Icon = HotbarView.Icon.Pistol, Count = _weapon != null && _weapon.HasPistol ? ammo : "",
                    Selected = drawn, Dim = _weapon == null || !_weapon.HasPistol },
                FoodSlot(0, Act.HotbarSlot6),
                FoodSlot(1, Act.HotbarSlot7),
                FoodSlot(2, Act.HotbarSlot8),
            };
            // The last row: the bag, and the crew, dim while you have none.
            bool bagOpen = InventoryPanel.IsOpen;
            var bagRow = new[]
            {
                new HotbarView.Slot { Key = Short(Act.Bag), Icon = HotbarView.Icon.Bag, Selected = bagOpen },
                new HotbarView.Slot { Key = Short(Act.Crew), Icon = HotbarView.Icon.Crew,
                    Dim = Crews.Instance == null || Crews.Instance.CrewOf(OwnerId) == 0 },
            };
            // The rows are drawn in the order given: placing, then weapon with the food slots,
            // then bag.
            HotbarView.Draw(_vitals.Health, VitalsRules.MaxHealth, _vitals.Hunger, VitalsRules.MaxHunger, _vitals.IsHungry,
                new[] { placingRow, weaponRow, bagRow });
        }

        void Bar(Rect rect, float fill, Color colour, string label)
        {
            GUI.color = new Color(0f, 0f, 0f, 0.45f);
            GUI.DrawTexture(rect, _white);
            GUI.color = colour;
            // The fill is clamped to 0..1, so trust above 100 or below 0 can't overflow the bar.
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(fill), rect.height), _white);
            GUI.color = Color.white;
            GUI.Label(new Rect(rect.xMax + 8f, rect.y - 5f, 260f, 20f), label);
        }
    }
}
