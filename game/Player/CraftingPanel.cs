/*
 * An owner-only menu drawn with Unity's immediate-mode GUI that picks recipes and hands crafting
 * requests to PlayerCrafting. Update opens and closes it from key presses and from standing at a
 * station. Show and Hide switch the static IsOpen flag, LocalPlayer.InputLocked and the cursor
 * together. While open, OnGUI redraws three columns every frame: the recipe list, the chosen
 * recipe with a count picker, and the queue with cancel buttons. While closed, it draws only the
 * small progress bar. The fields _kind, _chosen and _count carry the menu's state from one frame
 * to the next.
 */
using System.Linq;
using FishNet.Object;
using Prinodex.Combat;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>The crafting menu: the tool crafter from anywhere, and each station's own recipes while you stand at it.
    /// The queue keeps running after the menu closes. Queueing, progress and the cost live in PlayerCrafting; this is the
    /// display and the chooser.</summary>
    public sealed class CraftingPanel : NetworkBehaviour
    {
        /// <summary>
        /// Static, so a single flag is shared by every instance in the process; Show sets it and
        /// Hide clears it.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// The recipe kind of the open menu; it sets the title, the close key, the walk-off check
        /// and the Cook or Craft verb.
        /// </summary>
        private Prinodex.Combat.Recipes.Kind _kind;
        /// <summary>
        /// A recipe Id, or null. It is kept across openings, so reopening the same kind returns to
        /// the last pick.
        /// </summary>
        private string _chosen;
        /// <summary>
        /// How many to queue. It is reset to 1 by Show, by picking a row and after each request,
        /// and OnGUI clamps it every frame.
        /// </summary>
        private int _count = 1;
        private PlayerCrafting _crafting;
        private PlayerInventory _inventory;

        public override void Awake()
        {
            base.Awake();
            // Looked up once. A missing PlayerCrafting stops OnGUI from drawing anything, and a
            // missing inventory counts as owning nothing.
            _crafting = GetComponent<PlayerCrafting>();
            _inventory = GetComponent<PlayerInventory>();
        }

        private void Update()
        {
            // Only the owning client reads input, so other players' copies of this component stay
            // idle.
            if (!IsOwner) return;
            if (!IsOpen)
            {
                // The craft key opens the tool crafter from anywhere; the stations open their own menus.
                if (Controls.Pressed(Act.Crafting) && !LocalPlayer.InputLocked) Show(Prinodex.Combat.Recipes.Kind.Crafting);
                // Returning here stops the same craft-key press that just opened the menu from
                // reaching the close check below in this frame.
                return;
            }
            // A station's menu closes when you walk off the station.
            if (_kind != Prinodex.Combat.Recipes.Kind.Crafting && _crafting != null && !_crafting.AtStationFor(_kind)) { Hide(true); return; }
            // For the tool crafter the craft key toggles the menu. Station menus close only on
            // Esc, on Interact or on walking away.
            if (Controls.EscapePressed || (_kind == Prinodex.Combat.Recipes.Kind.Crafting && Controls.Pressed(Act.Crafting)))
            { Hide(true); return; }
            // A station's menu also closes on the key that opened it, and the press is spent there.
            if (_kind != Prinodex.Combat.Recipes.Kind.Crafting && Controls.Pressed(Act.Interact))
            {
                Hide(true);
                GetComponent<PlayerUse>()?.SwallowPress();
            }
        }

        /// <summary>Stopping with the menu open lets go of the input, without locking the cursor again.</summary>
        public override void OnStopClient()
        {
            base.OnStopClient();
            // The IsOwner check matters because IsOpen is static, so a remote copy stopping must
            // not close the local menu.
            if (IsOwner && IsOpen) Hide(toGame: false);
        }

        /// <summary>Open the menu for the given kind of recipes, unless a menu already holds the input.</summary>
        public void OpenOn(Prinodex.Combat.Recipes.Kind kind) { if (!IsOpen && !LocalPlayer.InputLocked) Show(kind); }

        private void Show(Prinodex.Combat.Recipes.Kind kind)
        {
            IsOpen = true;
            _kind = kind;
            _count = 1;
            // The previous choice is kept only if it still resolves and has exactly this kind.
            // Otherwise the first recipe of this kind in Recipes.All is chosen, or null if there
            // is none. So a Meal chosen in the cooking pot is replaced on reopening, because its
            // Kind is Meal, not Cooking.
            if (Prinodex.Combat.Recipes.Get(_chosen) is not { } chosen || chosen.Kind != kind)
            {
                _chosen = Prinodex.Combat.Recipes.All.FirstOrDefault(r => r.Kind == kind)?.Id;
            }
            // Locks player input and frees the cursor so the mouse can work the menu. Hide undoes
            // the lock.
            LocalPlayer.InputLocked = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>Open the menu for the given kind, or close it when there is none, straight from the lab.</summary>
        public void LabShow(Prinodex.Combat.Recipes.Kind? kind)
        {
            // Calls Show directly, skipping OpenOn's guards, so it can switch kinds while a menu
            // is already open.
            if (kind is { } k) Show(k);
            else Hide();
        }

        private void Hide(bool toGame = true)
        {
            IsOpen = false;
            LocalPlayer.InputLocked = false;
            // Only the lock state is restored; Cursor.visible is left as Show set it.
            if (toGame) Cursor.lockState = CursorLockMode.Locked;
        }

        private void OnGUI()
        {
            if (!IsOwner || ScreenshotMode.HideOverlays || _crafting == null) return;
            if (!IsOpen) { DrawHudBar(); return; }

            // In Unity's GUI a lower depth draws on top, so -50 puts the menu over GUI drawn at
            // higher depths.
            GUI.depth = -50;
            // Every size is a base value times MenuStyle.S; at S = 1 the card is 1180 by 600,
            // centred on screen.
            float s = MenuStyle.S, w = 1180f * s, h = 600f * s;
            var card = new Rect((Screen.width - w) / 2, (Screen.height - h) / 2, w, h);
            MenuStyle.Fill(card, new Color(MenuStyle.Ink.r, MenuStyle.Ink.g, MenuStyle.Ink.b, 0.86f));
            MenuStyle.Fill(new Rect(card.x, card.y, card.width, 2 * s), new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.7f));

            float cx = card.x + 30 * s, cy = card.y + 20 * s;
            MenuStyle.Shadowed(new Rect(cx, cy, 700 * s, 54 * s),
                _kind == Prinodex.Combat.Recipes.Kind.Crafting ? "Crafting" : _kind == Prinodex.Combat.Recipes.Kind.Cooking ? "Cooking pot" : "Part crafter",
                MenuStyle.Heading, 2 * s);
            var close = _kind == Prinodex.Combat.Recipes.Kind.Crafting ? Act.Crafting : Act.Interact;
            MenuStyle.Shadowed(new Rect(card.xMax - 330 * s, cy + 14 * s, 300 * s, 30 * s), Controls.Name(close) + " or Esc to close",
                new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleRight }, 1f * s, MenuStyle.Dim);
            cy += 76 * s;

            // The recipe list: what you can afford first, the gated ones last.
            float lx = cx, ly = cy;
            // Sort key: 0 for unlocked and affordable now, 1 for unlocked but not affordable, 2
            // for locked whatever the stock. OrderBy is stable, so each group keeps its
            // Recipes.All order.
            foreach (var r in Prinodex.Combat.Recipes.All.Where(Lists)
                .OrderBy(r => _crafting.Locked(r) != null ? 2 : _crafting.Affordable(r) > 0 ? 0 : 1).ToArray())
            {
                var row = new Rect(lx, ly, 320 * s, 40 * s);
                bool chosen = r.Id == _chosen;
                int can = _crafting.Affordable(r);
                bool locked = _crafting.Locked(r) != null;
                // The chosen row gets a 0.12 white wash and a row under the mouse gets 0.06.
                if (chosen || row.Contains(Event.current.mousePosition)) MenuStyle.Fill(row, new Color(1, 1, 1, chosen ? 0.12f : 0.06f));
                if (chosen) MenuStyle.Fill(new Rect(row.x, row.y, 4 * s, row.height), MenuStyle.Accent);

                // Accent if chosen, warm if it can be made now, otherwise dim white: 0.55 alpha
                // when merely short of materials, 0.3 when locked.
                var tint = chosen ? MenuStyle.Accent : (can > 0 && !locked ? MenuStyle.Warm : new Color(1, 1, 1, locked ? 0.3f : 0.55f));
                MenuStyle.Shadowed(new Rect(row.x + 16 * s, row.y, row.width, row.height), r.Name,
                    new GUIStyle(MenuStyle.Label) { alignment = TextAnchor.MiddleLeft }, 1f * s, tint);
                MenuStyle.Shadowed(new Rect(row.x, row.y, row.width - 10 * s, row.height), locked ? "knowledge" : $"x{can}",
                    new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleRight }, 1f * s, tint);
                // An invisible button covers the whole row, so clicking anywhere on it picks the
                // recipe and resets the count.
                if (GUI.Button(row, GUIContent.none, GUIStyle.none)) { _chosen = r.Id; _count = 1; }
                ly += 44 * s;
            }

            float rx = cx + 350 * s, ry = cy;
            MenuStyle.Fill(new Rect(rx - 15 * s, cy, 1 * s, card.yMax - cy - 30 * s), new Color(1, 1, 1, 0.12f));
            // The detail column shows only when the chosen Id resolves and this menu lists it.
            if (Prinodex.Combat.Recipes.Get(_chosen) is { } r2 && Lists(r2))
            {
                MenuStyle.Shadowed(new Rect(rx, ry, 440 * s, 40 * s), r2.Name, MenuStyle.Label, 1f * s, MenuStyle.Warm); ry += 40 * s;
                // The cooking pot's descriptions run longer, so its box is taller.
                float descH = _kind == Prinodex.Combat.Recipes.Kind.Cooking ? 100f : 74f;
                MenuStyle.Shadowed(new Rect(rx, ry, 440 * s, descH * s), r2.Description,
                    new GUIStyle(MenuStyle.Small) { wordWrap = true }, 1f * s, new Color(1, 1, 1, 0.7f)); ry += (descH + 8f) * s;
                // Locked returns a reason or null. The reason is printed as "It {why}.", so it
                // must read on after "It".
                if (_crafting.Locked(r2) is { } why)
                {
                    MenuStyle.Shadowed(new Rect(rx, ry, 440 * s, 30 * s), $"It {why}.",
                        new GUIStyle(MenuStyle.Small) { wordWrap = true }, 1f * s, new Color(1, 0.62f, 0.5f));
                    ry += 34 * s;
                }
                MenuStyle.Shadowed(new Rect(rx, ry, 300 * s, 30 * s), "Needs", MenuStyle.Small, 1f * s, MenuStyle.Accent); ry += 30 * s;
                foreach (var (item, count) in r2.Inputs)
                {
                    int have = _inventory != null ? _inventory.Count(item) : 0;
                    MenuStyle.Shadowed(new Rect(rx + 8 * s, ry, 240 * s, 32 * s), $"{count} {Items.Name(item)}", MenuStyle.Small, 1f * s, MenuStyle.Warm);
                    MenuStyle.Shadowed(new Rect(rx + 250 * s, ry, 190 * s, 32 * s), $"you have {have}", MenuStyle.Small, 1f * s,
                        have >= count ? new Color(0.7f, 1f, 0.7f, 0.85f) : new Color(1, 0.62f, 0.5f));
                    ry += 32 * s;
                }
                ry += 8 * s;
                // Seconds is printed with no decimals, so 2.6 shows as 3.
                MenuStyle.Shadowed(new Rect(rx, ry, 440 * s, 30 * s), $"Makes {r2.OutputCount} {Items.Name(r2.Output)}   ·   {r2.Seconds:0} s each", MenuStyle.Small, 1f * s, MenuStyle.Dim); ry += 42 * s;

                int max = _crafting.Affordable(r2);
                // The upper bound is never below 1, so the count stays at least 1. With max 0 the
                // count is 1 and "+" is disabled; with max 5 and a count of 7 left from before, it
                // drops to 5.
                _count = Mathf.Clamp(_count, 1, Mathf.Max(1, max));
                if (MenuStyle.MenuButton(new Rect(rx, ry, 50 * s, 44 * s), "-", _count > 1, MenuStyle.Label)) _count--;
                MenuStyle.Shadowed(new Rect(rx + 58 * s, ry, 60 * s, 44 * s), _count.ToString(),
                    new GUIStyle(MenuStyle.Label) { alignment = TextAnchor.MiddleCenter }, 1f * s, MenuStyle.Warm);
                if (MenuStyle.MenuButton(new Rect(rx + 126 * s, ry, 50 * s, 44 * s), "+", _count < max, MenuStyle.Label)) _count++;
                // Max is enabled only when more than one can be made.
                if (MenuStyle.MenuButton(new Rect(rx + 186 * s, ry, 90 * s, 44 * s), "Max", max > 1, MenuStyle.Label)) _count = max;
                ry += 52 * s;

                // CanMake gives the final verdict for the chosen count, and its reason is printed
                // under the disabled button.
                bool could = _crafting.CanMake(r2, _count, out string why2);
                string verb = _kind == Prinodex.Combat.Recipes.Kind.Cooking ? "Cook" : "Craft";
                if (MenuStyle.MenuButton(new Rect(rx, ry, 276 * s, 52 * s), _count > 1 ? $"{verb} {_count}" : verb, could))
                { _crafting.RequestCraft(r2.Id, _count); _count = 1; }
                if (!could) MenuStyle.Shadowed(new Rect(rx, ry + 54 * s, 440 * s, 30 * s), why2, MenuStyle.Small, 1f * s, new Color(1, 0.62f, 0.5f));
            }

            // The queue, independent of the panel: it keeps running while you roam.
            float qx = rx + 460 * s, qy = cy;
            MenuStyle.Fill(new Rect(qx - 15 * s, cy, 1 * s, card.yMax - cy - 30 * s), new Color(1, 1, 1, 0.12f));
            MenuStyle.Shadowed(new Rect(qx, qy, 300 * s, 30 * s), "Your queue", MenuStyle.Small, 1f * s, MenuStyle.Accent); qy += 36 * s;
            var making = _crafting.Making;
            if (making != null)
            {
                // Index -1 marks the item in progress, so its cancel button calls
                // RequestCancel(-1); queued orders pass their queue index.
                QueueRow(qx, qy, s, making.Name, MenuStyle.Warm, -1);
                var bar = new Rect(qx, qy + 36 * s, 280 * s, 8 * s);
                MenuStyle.Fill(bar, new Color(1, 1, 1, 0.15f));
                // The fill is the bar width times Progress: at 0.25 a 280-unit bar fills 70 units.
                MenuStyle.Fill(new Rect(bar.x, bar.y, bar.width * _crafting.Progress, bar.height), MenuStyle.Accent);
                qy += 52 * s;
            }
            for (int i = 0; i < _crafting.Queue.Count; i++)
            {
                var o = _crafting.Queue[i];
                // Falls back to the raw recipe Id when Recipes.Get finds nothing.
                string name = Prinodex.Combat.Recipes.Get(o.Recipe)?.Name ?? o.Recipe;
                QueueRow(qx, qy, s, o.Count > 1 ? $"{name} x{o.Count}" : name, new Color(1, 1, 1, 0.7f), i);
                qy += 38 * s;
            }
            if (making == null && _crafting.Queue.Count == 0)
                MenuStyle.Shadowed(new Rect(qx, qy, 280 * s, 60 * s), "Nothing yet.", MenuStyle.Small, 1f * s, MenuStyle.Dim);
        }

        /// <summary>Whether this menu lists the recipe: its own kind, and the meals in the cooking pot.</summary>
        private bool Lists(Prinodex.Combat.Recipes.Recipe r) => r.Kind == _kind || _kind == Prinodex.Combat.Recipes.Kind.Cooking && r.Kind == Prinodex.Combat.Recipes.Kind.Meal;

        /// <summary>
        /// Draws one queue line with a cancel button that calls RequestCancel at once, with no
        /// confirmation.
        /// </summary>
        private void QueueRow(float x, float y, float s, string text, Color colour, int index)
        {
            MenuStyle.Shadowed(new Rect(x, y, 240 * s, 34 * s), text,
                new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleLeft }, 1f * s, colour);
            if (MenuStyle.MenuButton(new Rect(x + 246 * s, y + 2 * s, 34 * s, 30 * s), "x", true, MenuStyle.Small))
                _crafting.RequestCancel(index);
        }

        /// <summary>With the menu closed, a small bar at the right of the screen shows what is being made and how many
        /// more are queued. Hidden while something else holds the input.</summary>
        private void DrawHudBar()
        {
            var making = _crafting.Making;
            // Hidden when nothing is being made, or while any menu, including this one, holds the
            // input.
            if (making == null || LocalPlayer.InputLocked) return;
            float s = MenuStyle.S;
            // Counts items, not orders: queued orders of x3 and x2 show "(+5)".
            int rest = _crafting.Queue.Sum(o => o.Count);
            // Anchored 330 units in from the right edge, at 30% of the screen height.
            var label = new Rect(Screen.width - 330 * s, Screen.height * 0.3f, 300 * s, 28 * s);
            MenuStyle.Fill(new Rect(label.x - 8 * s, label.y - 2 * s, label.width + 16 * s, 44 * s), new Color(MenuStyle.Ink.r, MenuStyle.Ink.g, MenuStyle.Ink.b, 0.55f));
            MenuStyle.Shadowed(label, rest > 0 ? $"{making.Name}  (+{rest})" : making.Name,
                MenuStyle.Small, 1f * s, MenuStyle.Warm);
            var bar = new Rect(label.x, label.yMax + 2 * s, label.width, 6 * s);
            MenuStyle.Fill(bar, new Color(1, 1, 1, 0.15f));
            MenuStyle.Fill(new Rect(bar.x, bar.y, bar.width * _crafting.Progress, bar.height), MenuStyle.Accent);
        }
    }
}
