/*
 * Draws and drives the owning player's window for one machine, chosen by a string key, so the
 * player can put bag stacks in and take loaded or finished items out. Opening locks player input
 * and frees the cursor. Update closes the window when the machine can't be located, is more than 6
 * units away, or Escape or the bag key is pressed. OnGUI redraws everything each pass and only
 * sends load, unload, load-all and take-all requests to MachineWorld.Instance, then reads its
 * lists back. Inventory messages show only while a window is open and fade after four seconds.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using Prinodex.Combat;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// The window on a machine: a cooking pot, a furnace that smelts ore, or one that breaks down scrap.
    /// Same shape everywhere: your bag on the left; on the right, what's loaded, how far along it is,
    /// and what's lying done.
    /// </summary>
    public sealed class MachinePanel : NetworkBehaviour
    {
        private PlayerInventory _inventory;
        /// <summary>
        /// Machine key handed to every MachineWorld lookup and request; set by OpenOn and left as
        /// is by Hide.
        /// </summary>
        private string _key;

        private string _note;
        /// <summary>
        /// Starts far in the past so the four-second age check in OnGUI fails until a real note
        /// arrives.
        /// </summary>
        private float _noteAt = -100f;

        /// <summary>
        /// Static, so shared by every MachinePanel; with the guard in OpenOn, at most one machine
        /// window is open at a time.
        /// </summary>
        public static bool IsOpen { get; private set; }

        public override void Awake()
        {
            base.Awake();
            _inventory = GetComponent<PlayerInventory>();
            // Subscribes to a static event; OnDestroy removes the handler so the event doesn't
            // keep calling a destroyed panel.
            PlayerInventory.Said += Note;
        }

        private void OnDestroy() => PlayerInventory.Said -= Note;

        private void Note(string message)
        {
            // Messages raised while closed are dropped, not queued.
            if (IsOpen)
            {
                _note = message;
                _noteAt = Time.unscaledTime;
            }
        }

        // ---- Open and close

        public void OpenOn(string key)
        {
            // Refuses while another window holds the input lock, and keeps IsOpen and InputLocked
            // set together.
            if (IsOpen || LocalPlayer.InputLocked)
                return;
            _key = key;
            IsOpen = true;
            LocalPlayer.InputLocked = true;
            // Frees the cursor for clicking; Hide locks it again only when returning to the game.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Sound.Play2D("ui_click");
        }

        /// <summary>
        /// With toGame false the cursor lock is left untouched, which OnStopClient uses.
        /// </summary>
        private void Hide(bool toGame = true)
        {
            IsOpen = false;
            LocalPlayer.InputLocked = false;
            if (toGame)
                Cursor.lockState = CursorLockMode.Locked;
        }

        /// <summary>
        /// Null closes the window and any other key opens it; if a window is already open, OpenOn
        /// returns early, so the key doesn't change.
        /// </summary>
        public void LabShow(string key)
        {
            if (key != null)
            {
                OpenOn(key);
                return;
            }
            if (IsOpen)
                Hide();
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            // Releases the input lock when the client stops, so it doesn't stay locked after the
            // panel goes away.
            if (IsOwner && IsOpen)
                Hide(toGame: false);
        }

        private void Update()
        {
            if (!IsOwner || !IsOpen)
                return;
            // Checked every frame: a machine that no longer exists, or one 6.5 units away, closes
            // the window.
            if (!MachineWorld.Locate(_key, out Vector3 at, out _) || Vector3.Distance(at, transform.position) > 6f)
            {
                Hide();
                return;
            }
            if (Controls.EscapePressed)
            {
                Hide();
                return;
            }
            if (Controls.Pressed(Act.Bag))
            {
                Hide();
                // After closing, SwallowPress is called on PlayerUse when that component is
                // present.
                GetComponent<PlayerUse>()?.SwallowPress();
            }
        }

        // ---- The window

        private void OnGUI()
        {
            // OnGUI runs for several events per frame, so these guards apply to each event.
            if (!IsOwner || !IsOpen || ScreenshotMode.HideOverlays || _inventory == null || MachineWorld.Instance == null)
                return;
            if (!MachineWorld.Locate(_key, out _, out string title))
                return;
            // A lower depth draws this GUI in front of GUI with a higher depth.
            GUI.depth = -50;

            MachineWorld world = MachineWorld.Instance;
            Recipes.Kind kind = MachineWorld.KindOf(_key);
            float s = MenuStyle.S;
            // Every size is scaled by MenuStyle.S; at S = 1 on a 1920x1080 screen the 1180x640 box
            // sits at (370, 220).
            float w = 1180 * s;
            float h = 640 * s;
            Rect box = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            MenuStyle.Fill(box, new Color(MenuStyle.Ink.r, MenuStyle.Ink.g, MenuStyle.Ink.b, 0.88f));
            MenuStyle.Fill(new Rect(box.x, box.y, box.width, 2 * s), new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.7f));
            MenuStyle.Shadowed(new Rect(box.x + 30 * s, box.y + 18 * s, 700 * s, 54 * s), title, MenuStyle.Heading, 2 * s);
            MenuStyle.Shadowed(
                new Rect(box.xMax - 330 * s, box.y + 32 * s, 300 * s, 30 * s),
                Controls.Name(Act.Bag) + " or Esc to close",
                new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleRight },
                1 * s, MenuStyle.Dim);

            float cell = 52 * s;
            Rect grid = new Rect(box.x + 30 * s, box.y + 120 * s, Bag.Width * cell, Bag.Height * cell);
            Vector2 cursor = Event.current.mousePosition;

            MenuStyle.Shadowed(new Rect(grid.x, grid.y - 36 * s, grid.width, 30 * s), "Your bag", MenuStyle.Label, 1 * s, MenuStyle.Accent);
            MenuStyle.Fill(new Rect(grid.x - 2, grid.y - 2, grid.width + 4, grid.height + 4), new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.35f));
            for (int y = 0; y < Bag.Height; y++)
                for (int x = 0; x < Bag.Width; x++)
                    MenuStyle.Fill(new Rect(grid.x + x * cell + 1, grid.y + y * cell + 1, cell - 2, cell - 2), new Color(1, 1, 1, 0.05f));

            string hint = "";
            foreach (BagStack st in _inventory.Stacks)
            {
                if (!st.InGrid)
                    continue;
                Rect r = new Rect(grid.x + st.X * cell, grid.y + st.Y * cell, st.Width * cell, st.Height * cell);
                // Stacks with no recipe for this machine's kind are drawn at half alpha, never
                // highlighted, and only raise a note when clicked.
                bool fits = MachineWorld.RecipeFor(kind, st.Item) != null;
                bool over = r.Contains(cursor);
                InventoryPanel.StackBody(st, r, s, fits ? 1f : 0.5f, fits && over, st.Amount);
                if (over)
                    hint = Items.Describe(st.Item);
                // Clicked consumes the mouse event, so one click triggers at most one control.
                if (Clicked(r))
                {
                    if (fits)
                    {
                        // Asks to load the whole stack; the bag and machine change only through
                        // MachineWorld.
                        world.RequestLoad(_key, st.Item, st.Amount);
                        Sound.Play2D("ui_click");
                    }
                    else
                        Note("The " + Items.Name(st.Item) + " won't go in there.");
                }
            }

            // ---- Loaded, then done, down the right

            float right = grid.xMax + 50 * s;
            float top = grid.y - 36 * s;
            float slot = 92 * s;

            MenuStyle.Shadowed(new Rect(right, top, 500 * s, 30 * s), "Going in", MenuStyle.Label, 1 * s, MenuStyle.Accent);
            top += 36 * s;
            // False selects the loaded input list; true, further down, selects the finished
            // output.
            Slots(world.Load(_key, false).ToList(), right, top, slot, done: false, s, ref hint);
            top += slot + 14 * s;

            // made lists what the job will produce while busy; when idle, a non-empty made blocks
            // further work. An entry with value 3 prints as "3 " followed by the item's name.
            float left = world.SecondsLeft(_key, out Dictionary<string, int> made);
            bool busy = world.Working(_key, out MachineJob job);
            // Width covers four slots plus their three 6-unit gaps, which is 18*s.
            Rect gauge = new Rect(right, top, slot * 4 + 18 * s, 10 * s);
            MenuStyle.Fill(gauge, new Color(1, 1, 1, 0.15f));
            if (busy)
                MenuStyle.Fill(new Rect(gauge.x, gauge.y, gauge.width * world.Progress(job), gauge.height), MenuStyle.Accent);

            string doing = kind switch { Recipes.Kind.Cooking => "Cooking", Recipes.Kind.Smelting => "Smelting", _ => "Breaking down" };
            // Names only the first input of the running recipe.
            string raw = busy ? Items.Name(Recipes.Get(job.Recipe).Inputs[0].Item1) : "";
            string came = string.Join(", ", made.Select(c => string.Format("{0} {1}", c.Value, Items.Name(c.Key))));
            MenuStyle.Shadowed(
                new Rect(right, top + 14 * s, 620 * s, 60 * s),
                busy
                    ? string.Format("{0} {1}: {2} s left, {3} to come.", doing, raw, Mathf.CeilToInt(left), came)
                    : made.Count > 0
                        ? "It can't make more until its output is collected."
                        : kind switch
                        {
                            Recipes.Kind.Cooking => "Raw food goes in, and it cooks by itself. Anyone can take from it.",
                            Recipes.Kind.Smelting => "Ore goes in, and it smelts into metal by itself. Anyone can take from it.",
                            _ => "Metal scrap goes in, and it runs by itself. Anyone can take from it.",
                        },
                new GUIStyle(MenuStyle.Small) { wordWrap = true },
                1 * s, new Color(1, 1, 1, 0.75f));

            top += 76 * s;
            MenuStyle.Shadowed(new Rect(right, top, 500 * s, 30 * s), "Ready to collect", MenuStyle.Label, 1 * s, MenuStyle.Accent);
            top += 36 * s;
            List<MachineItem> doneLines = world.Load(_key, true).ToList();
            Slots(doneLines, right, top, slot, done: true, s, ref hint);
            top += slot + 16 * s;

            // Enables the load-all button only if some stack in the grid has a recipe for this
            // kind.
            bool anyFit = _inventory.Stacks.Any(st => st.InGrid && MachineWorld.RecipeFor(kind, st.Item) != null);
            Rect fillBtn = new Rect(right, top, 210 * s, 46 * s);
            string fillWord = kind switch { Recipes.Kind.Cooking => "Load all raw food", Recipes.Kind.Smelting => "Load all ore", _ => "Load all scrap" };
            if (MenuStyle.MenuButton(fillBtn, fillWord, anyFit, MenuStyle.Label))
                world.RequestLoadAll(_key);
            // Take all is enabled only when finished items are listed.
            if (MenuStyle.MenuButton(new Rect(right + 226 * s, top, 180 * s, 46 * s), "Take all", doneLines.Count > 0, MenuStyle.Label))
                world.RequestTakeAll(_key);
            if (kind == Recipes.Kind.Cooking && MenuStyle.MenuButton(new Rect(right + 422 * s, top, 200 * s, 46 * s), "Cooking pot", true, MenuStyle.Label))
            {
                // Hide runs first, clearing IsOpen and the input lock before CraftingPanel.OpenOn
                // is called.
                Hide();
                GetComponent<CraftingPanel>()?.OpenOn(Recipes.Kind.Cooking);
            }
            // hint holds the text of the last stack or slot found under the cursor in this pass;
            // otherwise the usage line is shown.
            if (hint.Length > 0)
                MenuStyle.Shadowed(new Rect(grid.x, grid.yMax + 12 * s, grid.width, 60 * s), hint, new GUIStyle(MenuStyle.Small) { wordWrap = true, fontSize = Mathf.RoundToInt(15 * s) }, 1 * s, new Color(1, 1, 1, 0.7f));
            else
                MenuStyle.Shadowed(new Rect(grid.x, grid.yMax + 12 * s, grid.width, 60 * s), "Click a lit stack to put it in. Click what's on the right to take it back.", new GUIStyle(MenuStyle.Small) { wordWrap = true, fontSize = Mathf.RoundToInt(15 * s) }, 1 * s, MenuStyle.Dim);

            // Uses unscaled time, so the four-second timer still runs when the time scale is zero.
            if (_note != null && Time.unscaledTime - _noteAt < 4f)
                MenuStyle.Shadowed(new Rect(box.x + 30 * s, box.yMax - 44 * s, box.width - 60 * s, 30 * s), _note, MenuStyle.Small, 1 * s, new Color(1f, 0.62f, 0.5f));
        }

        /// <summary>
        /// Always draws four empty cells; lines beyond the fourth aren't drawn, and hint is passed
        /// by reference so hovering here replaces the bag's text.
        /// </summary>
        private void Slots(List<MachineItem> lines, float x, float y, float size, bool done, float s, ref string hint)
        {
            for (int i = 0; i < 4; i++)
            {
                // Cells step by size plus a 6-unit gap; at S = 1 the second cell starts 98 units
                // right of x.
                Rect cell = new Rect(x + i * (size + 6 * s), y, size, size);
                MenuStyle.Fill(cell, new Color(1, 1, 1, 0.05f));
                if (i >= lines.Count)
                    continue;

                MachineItem line = lines[i];
                bool over = cell.Contains(Event.current.mousePosition);
                // Builds a temporary BagStack only to reuse the bag's stack drawing.
                InventoryPanel.StackBody(new BagStack { Item = line.Item, Amount = line.Amount }, cell, s, 1f, over, line.Amount);
                if (over)
                    hint = string.Format("{0}: {1}. Click to take it.", Items.Name(line.Item), line.Amount);

                if (Clicked(cell))
                {
                    // done tells the request which list the clicked cell came from.
                    MachineWorld.Instance.RequestUnload(_key, done, line.Item);
                    Sound.Play2D("ui_click");
                }
            }
        }

        private static bool Clicked(Rect r)
        {
            Event e = Event.current;
            // Reacts only to a left-button press inside the rect; Use marks the event consumed so
            // later controls in the same pass ignore it.
            if (e.type != EventType.MouseDown || e.button != 0 || !r.Contains(e.mousePosition))
                return false;
            e.Use();
            return true;
        }
    }
}
