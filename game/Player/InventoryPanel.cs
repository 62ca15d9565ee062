/*
 * Draws the owning player's bag as a grid, plus the worn back slot, the hotbar and, when a
 * container is open, that container's grid beside the bag. It does this with Unity's
 * immediate-mode GUI on every GUI event. Update opens and closes the panel from keys and the
 * player's state. Each OnGUI pass takes a snapshot of the stacks through Shown, recomputes the
 * cached rects in Layout, draws everything, and only then turns mouse events into carry, menu and
 * dialog state. That state becomes requests on PlayerInventory. Bag stacks are addressed by their
 * uid and container stacks by the negated uid, with 0 meaning none. The fields _carry, _menuUid,
 * _splitUid and _destroyUid decide which overlays draw and whether mouse handling runs at all.
 */
using System.Collections.Generic;
using System.Linq;
using Prinodex.Combat;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>The bag screen: pieces on a grid, moved about with the mouse.
    /// Click to pick a piece up, click again to put it down, right-click to turn
    /// it while carrying, escape to put it back. The inventory key opens and
    /// closes it.</summary>
    public sealed partial class InventoryPanel : FishNet.Object.NetworkBehaviour
    {
        /// <summary>
        /// Static, so it holds whatever the last Show or Hide on any instance set; other code can
        /// read it to tell whether the bag screen has the input.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Both are fetched from the same GameObject in Awake; _vitals may be absent, and Update
        /// checks it for null.
        /// </summary>
        private PlayerInventory _inventory;
        private PlayerVitals _vitals;

        // A pick-up the server hasn't confirmed yet. Dropped when the inventory
        // version changes, and after a second regardless, so a rejected move
        // never leaves a piece stranded outside the bag.
        private int _pendingUid = -1;
        /// <summary>
        /// Inventory version at the moment the pending pick-up began; Shown drops the pending entry
        /// as soon as PlayerInventory.Version differs from it.
        /// </summary>
        private int _pendingVersion;
        /// <summary>
        /// Copy of the stack that Shown puts into the snapshot in place of the real entry with
        /// _pendingUid.
        /// </summary>
        private BagStack _pendingAt;
        /// <summary>
        /// Unscaled time of the pending pick-up, used for the one-second cutoff in Shown.
        /// </summary>
        private float _pendingSince;

        // The piece in the hand: bag pieces by their uid, the open box's by the
        // negated uid. _grab is the cell of the piece it was taken by. A split
        // carry holds _carrySplit of the stack; the rest stays where it was.
        private int _carry;
        /// <summary>
        /// Zero means the whole stack is in the hand; a positive value is how many the split dialog
        /// took, and both the grid and the carried drawing subtract or show this count.
        /// </summary>
        private int _carrySplit;
        /// <summary>
        /// Orientation the piece would be placed with; PickUp seeds it from the stack, and
        /// right-click flips it, but only for non-square shapes.
        /// </summary>
        private bool _carryTurned;
        /// <summary>
        /// The placement target is the hovered cell minus this offset, so the piece keeps the cell
        /// it was picked up by under the cursor. For example, with _grab (1,0) and the mouse over
        /// cell (5,3), the target is (4,3).
        /// </summary>
        private Vector2Int _grab;
        /// <summary>
        /// True only after a whole-stack pick-up, so that a release far from the press drops the
        /// piece as a drag.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Screen position of the pick-up press; MouseUp measures the drag distance from here.
        /// </summary>
        private Vector2 _downAt;

        /// <summary>
        /// Uid of the stack whose right-click menu is open, 0 for none; _menuAt is the click point
        /// that DrawActions anchors the menu to.
        /// </summary>
        private int _menuUid;
        private Vector2 _menuAt;
        /// <summary>
        /// _splitAmount is a float because it round-trips through the slider in DrawSplit.
        /// </summary>
        private int _splitUid;
        private float _splitAmount;
        /// <summary>
        /// Uid of the stack in the destroy confirmation, 0 for none; it is set only from the menu's
        /// Destroy action.
        /// </summary>
        private int _destroyUid;
        private int _destroySplit;

        // A short message shown at the foot of the panel.
        private string _note;
        /// <summary>
        /// Starting far in the past keeps the four-second window in OnGUI from showing anything
        /// before the first note.
        /// </summary>
        private float _noteAt = -100f;

        /// <summary>
        /// Pixel size of one cell, together with the layout rects; Layout rewrites them on every
        /// OnGUI pass, so they track screen size and UI scale.
        /// </summary>
        private float _cell;
        private Rect _box, _grid, _back, _boxGrid;
        private ItemContainer _open;
        /// <summary>
        /// A snapshot of the open container's stacks, rebuilt in each OnGUI pass. It is an empty
        /// list when nothing is open, so Find with a negative uid then fails instead of reading an
        /// old box.
        /// </summary>
        private List<BagStack> _openStacks = new List<BagStack>();
        /// <summary>
        /// One rect per hotbar slot, sized by PlayerInventory.HotbarSlots and filled in Layout.
        /// </summary>
        private readonly Rect[] _hotbarSlots = new Rect[PlayerInventory.HotbarSlots];
        /// <summary>
        /// Item tag chosen through the menu's Place action, held until Update sees the cursor
        /// locked again.
        /// </summary>
        private string _placeNext;

        /// <summary>
        /// Subscribes to the static Said event, which is why OnDestroy must unsubscribe; otherwise
        /// the static event would keep calling a destroyed panel.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            _inventory = GetComponent<PlayerInventory>();
            _vitals = GetComponent<PlayerVitals>();
            PlayerInventory.Said += Note;
        }

        private void OnDestroy()
        {
            PlayerInventory.Said -= Note;
        }

        /// <summary>
        /// Messages are dropped while the panel is closed, so a note seen on opening is never a
        /// stale one.
        /// </summary>
        private void Note(string message)
        {
            if (!IsOpen) return;
            _note = message;
            _noteAt = Time.unscaledTime;
        }

        /// <summary>
        /// Only the owning client's copy reacts to input; the other copies of this behaviour on the
        /// same player do nothing.
        /// </summary>
        private void Update()
        {
            if (!base.IsOwner) return;
            if (!IsOpen)
            {
                // A piece chosen to place from the menu goes to the placer once
                // the cursor is back on the game.
                if (_placeNext != null
                    && Cursor.lockState == CursorLockMode.Locked)
                {
                    // The Place action calls Hide(toGame: true), which locks the cursor, so on the
                    // next closed frame the tag is handed over once and then cleared.
                    GetComponent<PlayerPlacing>()?.Select(_placeNext);
                    _placeNext = null;
                }
                // Opening is refused while something else holds the input lock; Show then takes
                // the lock itself.
                if (Controls.Pressed(Act.Bag) && !LocalPlayer.InputLocked) Show();
                return;
            }
            // An open box that's gone or too far away stops being shown.
            if (_open != null
                && (!_open.IsSpawned
                    || Vector3.Distance(_open.transform.position, transform.position) > 5f))
            {
                // Clearing the box also ends any carry taken from it, because DrawCarried can no
                // longer find the negative uid and resets _carry.
                _open = null;
            }
            if (Controls.EscapePressed)
            {
                // Escape closes a menu or dialog, then lets go of the carry, before it shuts the bag.
                if (_destroyUid != 0 || _splitUid != 0 || _menuUid != 0)
                {
                    _destroyUid = 0;
                    _splitUid = 0;
                    _menuUid = 0;
                }
                else if (_carry != 0) _carry = 0;
                else Hide(toGame: true);
            }
            else if (Controls.Pressed(Act.Bag))
            {
                // The inventory key always shuts the panel at once, even with a carry or a menu
                // open; Hide drops the carry.
                Hide(toGame: true);
            }
            // Death closes the panel without relocking the cursor. This runs after the key
            // handling, so it also overrides a close that Escape has just relocked.
            if (_vitals != null && _vitals.IsDead) Hide(toGame: false);
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            // Give input back when the client stops.
            if (IsOwner && IsOpen) Hide(toGame: false);
        }

        /// <summary>
        /// Resets the carry and every menu and dialog, so reopening never resumes a half-finished
        /// action, then locks other input and frees the cursor.
        /// </summary>
        private void Show()
        {
            IsOpen = true;
            _carry = 0;
            _menuUid = 0;
            _splitUid = 0;
            _destroyUid = 0;
            LocalPlayer.InputLocked = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Sound.Play2D("ui_click");
        }

        /// <summary>
        /// Does not clear the menu or dialog uids; Show clears them on the next opening. With
        /// toGame false the cursor lock is left as it was.
        /// </summary>
        private void Hide(bool toGame = true)
        {
            IsOpen = false;
            _carry = 0;
            _open = null;
            LocalPlayer.InputLocked = false;
            if (toGame) Cursor.lockState = CursorLockMode.Locked;
        }

        /// <summary>Shows the panel with a container beside the bag. Does nothing
        /// while the panel is closed and input is held elsewhere.</summary>
        public void OpenWith(ItemContainer container)
        {
            // If the panel is already open, the container just replaces whichever one was shown
            // before.
            if (!IsOpen)
            {
                if (LocalPlayer.InputLocked) return;
                Show();
            }
            _open = container;
        }

        // Hooks that put the panel into a given state from outside.
        public void LabShow(bool open)
        {
            if (open && !IsOpen) Show(); else if (!open && IsOpen) Hide();
        }

        /// <summary>
        /// Sets a whole-stack carry grabbed by its top-left cell.
        /// </summary>
        public void LabCarry(int uid, bool turned = false)
        {
            _carry = uid;
            _carrySplit = 0;
            _carryTurned = turned;
            _grab = Vector2Int.zero;
        }

        public void LabMenu(int uid, Vector2 at)
        {
            _menuUid = uid;
            _menuAt = at;
        }

        public void LabSplit(int uid, int amount)
        {
            _splitUid = uid;
            _splitAmount = amount;
        }

        /// <summary>
        /// Runs once per GUI event, not once per frame, so the snapshot and layout are rebuilt for
        /// each event before anything is drawn or hit-tested.
        /// </summary>
        private void OnGUI()
        {
            if (!base.IsOwner || !IsOpen || ScreenshotMode.HideOverlays) return;
            if (_inventory == null) return;
            // A lower depth draws this GUI over GUI scripts that have higher depth values.
            GUI.depth = -50;
            float s = MenuStyle.S;
            Event e = Event.current;
            var stacks = Shown();
            _openStacks = _open != null ? _open.Stacks.ToList() : new List<BagStack>();

            Layout(s);

            MenuStyle.Fill(_box, new Color(MenuStyle.Ink.r, MenuStyle.Ink.g, MenuStyle.Ink.b, 0.88f));
            MenuStyle.Fill(new Rect(_box.x, _box.y, _box.width, 2f * s), new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.7f));
            MenuStyle.Shadowed(new Rect(_box.x + 30f * s, _box.y + 18f * s, 500f * s, 54f * s),
                "Inventory", MenuStyle.Heading, 2f * s);
            MenuStyle.Shadowed(
                new Rect(_box.xMax - 330f * s, _box.y + 32f * s, 300f * s, 30f * s),
                Controls.Name(Act.Bag) + " or Esc to close", new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleRight }, 1f * s, MenuStyle.Dim);

            // While the split or destroy dialog is up, nothing is highlighted and HandleMouse is
            // skipped, so clicks go only to the dialog's buttons.
            bool dialog = _splitUid != 0 || _destroyUid != 0;
            var mouse = e.mousePosition;
            int hoverUid = dialog ? 0 : StackUnder(stacks, mouse);

            DrawWorn(stacks, s, hoverUid);
            DrawHotbar(stacks, s);
            DrawGrid(stacks, s, hoverUid);
            if (_open != null) DrawOpen(stacks, s, hoverUid, dialog);
            else DrawDetails(stacks, s, _carry != 0 ? _carry : (_menuUid != 0 ? _menuUid : hoverUid));
            // Tidy is disabled while a piece is in the hand or a dialog is up.
            if (MenuStyle.MenuButton(new Rect(_grid.xMax - 110f * s, _grid.yMax + 12f * s, 110f * s, 40f * s), "Tidy",
                _carry == 0 && !dialog, MenuStyle.Label))
                _inventory.RequestTidy();
            MenuStyle.Shadowed(new Rect(_grid.x, _grid.yMax + 14f * s, _grid.width - 120f * s, 60f * s),
                "Click to pick up, click to put down (or drag).  Right-click while carrying: turn.  Ctrl-click: split."
                + (_open != null ? "  Shift-click: move across." : "")
                + "  Right-click: more.  Let go outside: destroy.",
                new GUIStyle(MenuStyle.Small) { fontSize = Mathf.RoundToInt(15f * s) }, 1f * s, MenuStyle.Dim);
            // A note stays on screen for four seconds of unscaled time after Note set it.
            if (_note != null && Time.unscaledTime - _noteAt < 4f)
                MenuStyle.Shadowed(new Rect(_box.x + 30f * s, _box.yMax - 44f * s, _box.width - 60f * s, 30f * s),
                    _note, MenuStyle.Small, 1f * s, new Color(1f, 0.62f, 0.5f));

            // The menu and the dialogs draw over the rest.
            if (_menuUid != 0) DrawMenu(stacks, s);
            // Drawing order matters: the split and destroy dialogs, and the carried piece, come
            // after the board so they paint over it; HandleMouse comes last, after every button
            // has seen the event.
            if (_splitUid != 0) DrawSplit(stacks, s);
            if (_destroyUid != 0) DrawDestroy(stacks, s);
            if (_carry != 0) DrawCarried(stacks, s, mouse);
            if (!dialog) HandleMouse(stacks, e);
        }

        /// <summary>
        /// Builds the list the whole pass uses. With a pick-up pending, the stack with _pendingUid
        /// is swapped for _pendingAt, until the inventory version moves on or one second passes.
        /// </summary>
        private List<BagStack> Shown()
        {
            var stacks = _inventory.Stacks.ToList();
            if (_pendingUid < 0) return stacks;
            // The server has answered, or has taken too long.
            if (_inventory.Version != _pendingVersion
                || Time.unscaledTime - _pendingSince > 1f)
            { _pendingUid = -1; return stacks; }
            // If the pending uid is no longer in the bag, the snapshot is returned unchanged.
            int i = Bag.IndexOf(stacks, _pendingUid);
            if (i >= 0) stacks[i] = _pendingAt;
            return stacks;
        }

        /// <summary>
        /// Every size scales by s. With s = 1 on a 1920×1080 screen, the 1180×640 box sits at (370,
        /// 220), the grid starts at (600, 316) with 52-pixel cells, and the back slot is
        /// 140.4×187.2.
        /// </summary>
        private void Layout(float s)
        {
            _cell = 52f * s;
            float width = 1180f * s, height = 640f * s;
            _box = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            _grid = new Rect(_box.x + 230f * s, _box.y + 96f * s, Bag.Width * _cell, Bag.Height * _cell);
            _back = new Rect(_box.x + 40f * s, _grid.y + 30f * s, 3f * _cell * 0.9f, 4f * _cell * 0.9f);
            // Hotbar slots are 48·s wide and spaced 54·s apart, in a row below the back slot.
            for (int i = 0; i < PlayerInventory.HotbarSlots; i++)
                _hotbarSlots[i] = new Rect(_box.x + 34f * s + i * 54f * s, _back.yMax + 60f * s, 48f * s, 48f * s);
            // _boxGrid is recomputed only while a box is open; its old value is read only under an
            // _open check.
            if (_open != null)
                _boxGrid = new Rect(_grid.xMax + 40f * s, _grid.y + 40f * s, _open.Width * _cell, _open.Height * _cell);
        }

        /// <summary>The stack behind a uid: the bag's own, or (negative) the open box's.</summary>
        private bool Find(List<BagStack> stacks, int uid, out BagStack stack)
        {
            var list = uid < 0 ? _openStacks : stacks;
            int i = Bag.IndexOf(list, Mathf.Abs(uid));
            stack = i >= 0 ? list[i] : default;
            return i >= 0;
        }

        /// <summary>
        /// Uses floor, not truncation, so points left of or above the grid give negative cells
        /// rather than cell 0. For example, an x offset of 130 with 52-pixel cells gives column 2.
        /// </summary>
        private Vector2Int CellIn(Rect grid, Vector2 p)
            => new Vector2Int(Mathf.FloorToInt((p.x - grid.x) / _cell), Mathf.FloorToInt((p.y - grid.y) / _cell));

        // The open box beside the bag: a grid of its own, and where the piece in
        // the hand is put down decides which one gets it.
        private void DrawOpen(List<BagStack> stacks, float s, int hoverUid, bool modal)
        {
            string title;
            var placed = _open.GetComponent<Placed>();
            // The title names the owner only when the box has a Placed component with a non-empty
            // owner name.
            if (placed != null && placed.OwnerName.Length > 0)
                title = placed.OwnerName + "'s " + _open.Title.ToLowerInvariant();
            else
                title = _open.Title;
            MenuStyle.Shadowed(new Rect(_boxGrid.x, _boxGrid.y - 36f * s, _boxGrid.width + 60f * s, 30f * s),
                title, MenuStyle.Label, 1f * s, MenuStyle.Accent);
            MenuStyle.Fill(new Rect(_boxGrid.x - 2f, _boxGrid.y - 2f, _boxGrid.width + 4f, _boxGrid.height + 4f),
                new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.35f));
            for (int y = 0; y < _open.Height; y++)
                for (int x = 0; x < _open.Width; x++)
                    MenuStyle.Fill(new Rect(_boxGrid.x + x * _cell + 1f, _boxGrid.y + y * _cell + 1f, _cell - 2f, _cell - 2f),
                        new Color(1f, 1f, 1f, 0.05f));

            Vector2 mouse = Event.current.mousePosition;
            // Where the piece in the hand would come to rest here.
            if (_carry != 0 && _boxGrid.Contains(mouse) && Find(stacks, _carry, out var held))
            {
                // Placement preview inside the box: the target is the cell under the mouse minus
                // _grab. Width and height swap when turned, so a 2×1 shape shows as 1×2.
                var at = CellIn(_boxGrid, mouse);
                int tx = at.x - _grab.x, ty = at.y - _grab.y;
                var shape = Items.ShapeOf(held.Item);
                int w = _carryTurned ? shape.Height : shape.Width, h = _carryTurned ? shape.Width : shape.Height;
                var t = held;
                // The copy passed to MergeTarget gets the box uid when the piece came from this
                // box, and -1 when it came from the bag, so a bag uid is never matched against box
                // entries.
                t.Uid = _carry < 0 ? -_carry : -1;
                // The uid argument to Fits is the piece's own box uid only when it already sits in
                // this box, otherwise 0. Green means either a free fit or a stack that can be
                // merged into.
                bool ok = Bag.Fits(_openStacks, held.Item, tx, ty, _carryTurned, _carry < 0 ? -_carry : 0,
                    _open.Width, _open.Height) || Bag.MergeTarget(_openStacks, t, tx, ty, _carryTurned) >= 0;
                MenuStyle.Fill(new Rect(_boxGrid.x + tx * _cell, _boxGrid.y + ty * _cell, w * _cell, h * _cell),
                    ok ? new Color(0.5f, 1f, 0.5f, 0.18f) : new Color(1f, 0.4f, 0.3f, 0.22f));
            }
            foreach (var stack in _openStacks)
            {
                var r = new Rect(_boxGrid.x + stack.X * _cell, _boxGrid.y + stack.Y * _cell,
                    stack.Width * _cell, stack.Height * _cell);
                // Box stacks are compared through the negated uid, so the piece in the hand fades
                // to 0.3 in its old spot, and the hovered or menu stack is lit.
                DrawStack(stack, r, s, -stack.Uid == _carry ? 0.3f : 1f,
                    -stack.Uid == hoverUid || -stack.Uid == _menuUid, stack.Amount);
            }

            // Everything at once, out of the box or into it.
            float by = _boxGrid.yMax + 12f * s;
            // Take all needs an empty hand, no dialog and a non-empty box; Store all appears only
            // on boxes that are not public.
            if (MenuStyle.MenuButton(new Rect(_boxGrid.x, by, 150f * s, 40f * s), "Take all",
                _carry == 0 && !modal && _openStacks.Count > 0, MenuStyle.Label))
                _inventory.RequestMoveAll(_open, store: false);
            if (!_open.Public && MenuStyle.MenuButton(
                new Rect(_boxGrid.x + 170f * s, by, 150f * s, 40f * s), "Store all", _carry == 0 && !modal, MenuStyle.Label))
                _inventory.RequestMoveAll(_open, store: true);

            // Same priority as the details pane: carried first, then menu, then hovered.
            int shownUid = _carry != 0 ? _carry : (_menuUid != 0 ? _menuUid : hoverUid);
            if (shownUid != 0 && Find(stacks, shownUid, out var st))
            {
                var n = Items.Name(st.Item);
                MenuStyle.Shadowed(new Rect(_boxGrid.x, by + 50f * s, _box.xMax - _boxGrid.x - 30f * s, 60f * s),
                    char.ToUpperInvariant(n[0]) + n.Substring(1) + (Items.ShapeOf(st.Item).StackMax > 1 ? $": {st.Amount}" : "")
                    + ". " + Items.Describe(st.Item),
                    new GUIStyle(MenuStyle.Small) { fontSize = Mathf.RoundToInt(15f * s) }, 1f * s, new Color(1f, 1f, 1f, 0.7f));
            }
        }

        private Rect CellRect(int x, int y, int w, int h)
            => new Rect(_grid.x + x * _cell, _grid.y + y * _cell, w * _cell, h * _cell);

        /// <summary>
        /// Same as CellIn, fixed to the bag grid.
        /// </summary>
        private Vector2Int CellAt(Vector2 p)
            => new Vector2Int(Mathf.FloorToInt((p.x - _grid.x) / _cell), Mathf.FloorToInt((p.y - _grid.y) / _cell));

        /// <summary>
        /// Hit-tests the box grid first, then the bag grid, then the back slot. A box hit returns a
        /// negative uid, and 0 means nothing is there.
        /// </summary>
        private int StackUnder(List<BagStack> stacks, Vector2 p)
        {
            if (_open != null && _boxGrid.Contains(p))
            {
                var cell = CellIn(_boxGrid, p);
                int bi = Bag.At(_openStacks, cell.x, cell.y);
                return bi >= 0 ? -_openStacks[bi].Uid : 0;
            }
            if (_grid.Contains(p))
            {
                var cell = CellAt(p);
                int i = Bag.At(stacks, cell.x, cell.y);
                return i >= 0 ? stacks[i].Uid : 0;
            }
            // When nothing is worn on the back, this gives uid 0, the same none value that
            // DrawWorn checks.
            if (_back.Contains(p)) return stacks.FirstOrDefault(x => x.Worn == Items.Wear.Back).Uid;
            return 0;
        }

        private void DrawGrid(List<BagStack> stacks, float s, int hoverUid)
        {
            MenuStyle.Fill(new Rect(_grid.x - 2f, _grid.y - 2f, _grid.width + 4f, _grid.height + 4f),
                new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.35f));
            for (int y = 0; y < Bag.Height; y++)
                for (int x = 0; x < Bag.Width; x++)
                {
                    var r = CellRect(x, y, 1, 1);
                    MenuStyle.Fill(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), new Color(1f, 1f, 1f, 0.05f));
                }

            // The bag preview passes the carried uid to Fits only for a whole piece taken from
            // this bag; a split part or a box piece passes 0. A box piece's copy gets uid -1 so
            // its box uid cannot be mistaken for a bag uid.
            if (_carry != 0 && _grid.Contains(Event.current.mousePosition) && Find(stacks, _carry, out var held))
            {
                var t = Target(Event.current.mousePosition);
                int tx = t.Item1, ty = t.Item2;
                var shape = Items.ShapeOf(held.Item);
                int w = _carryTurned ? shape.Height : shape.Width, h = _carryTurned ? shape.Width : shape.Height;
                var mine = held;
                if (_carry < 0) mine.Uid = -1;
                bool ok = Bag.Fits(stacks, held.Item, tx, ty, _carryTurned,
                        _carrySplit > 0 || _carry < 0 ? 0 : _carry, Bag.Width, Bag.Height) || Bag.MergeTarget(stacks, mine, tx, ty, _carryTurned) >= 0;
                MenuStyle.Fill(CellRect(tx, ty, w, h),
                    ok ? new Color(0.5f, 1f, 0.5f, 0.18f) : new Color(1f, 0.4f, 0.3f, 0.22f));
            }
            foreach (var stack in stacks)
            {
                // Worn stacks live outside the grid and are drawn by DrawWorn instead.
                if (!stack.InGrid) continue;
                // A piece in the hand shows faded where it was; a split carry
                // leaves the rest of the stack at full strength.
                bool inHand = stack.Uid == _carry && _carrySplit == 0;
                var r = CellRect(stack.X, stack.Y, stack.Width, stack.Height);
                // A split stack shows what's left in it.
                DrawStack(stack, r, s, inHand ? 0.3f : 1f, stack.Uid == hoverUid || stack.Uid == _menuUid,
                    stack.Amount - (stack.Uid == _carry ? _carrySplit : 0));
            }
        }

        /// <summary>
        /// Adds the key name of every hotbar slot bound to this item's tag. Slots are matched by
        /// item tag, not uid, so every stack of that item shows the key.
        /// </summary>
        private void DrawStack(BagStack stack, Rect r, float s, float alpha, bool lit, int amount)
        {
            StackBody(stack, r, s, alpha, lit, amount);
            var inner = new Rect(r.x + 3f * s, r.y + 3f * s, r.width - 6f * s, r.height - 6f * s);
            for (int slot = 0; slot < PlayerInventory.HotbarSlots; slot++)
                if (_inventory.Hotbar(slot) == stack.Item)
                    MenuStyle.Shadowed(new Rect(inner.x + 4f * s, inner.y + 2f * s, 30f * s, 22f * s), SlotKey(slot),
                        new GUIStyle(MenuStyle.Small) { fontSize = Mathf.RoundToInt(14f * s), fontStyle = FontStyle.Bold }, 1f * s,
                        new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, alpha));
        }

        /// <summary>A stack's background, picture and amount, drawn inside the rect given.</summary>
        public static void StackBody(BagStack stack, Rect r, float s, float alpha, bool lit, int amount)
        {
            var inner = new Rect(r.x + 3f * s, r.y + 3f * s, r.width - 6f * s, r.height - 6f * s);
            MenuStyle.Fill(inner, new Color(0.55f, 0.4f, 0.25f, (lit ? 0.5f : 0.32f) * alpha));
            MenuStyle.Fill(new Rect(inner.x, inner.y, inner.width, 1.5f * s),
                new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, (lit ? 0.9f : 0.4f) * alpha));
            var picture = HotbarView.PictureFor(stack.Item);
            if (picture != null)
            {
                float size = Mathf.Min(inner.width, inner.height) * 0.86f;
                var pic = new Rect(inner.center.x - size / 2f, inner.center.y - size / 2f, size, size);
                Color old = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                var matrix = GUI.matrix;
                // Turned pictures are rotated 90° about their centre; the GUI matrix and colour
                // are saved and restored so the rotation and fade don't leak into later drawing.
                if (stack.Turned) GUIUtility.RotateAroundPivot(90f, pic.center);
                GUI.DrawTexture(pic, picture);
                GUI.matrix = matrix;
                GUI.color = old;
            }
            // Counts are drawn only for stackable items, meaning StackMax above 1.
            if (Items.ShapeOf(stack.Item).StackMax > 1)
                MenuStyle.Shadowed(new Rect(inner.x, inner.y, inner.width - 4f * s, inner.height - 1f * s),
                    amount.ToString(), new GUIStyle(MenuStyle.Small)
                    { alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Bold }, 1f * s,
                    new Color(MenuStyle.Warm.r, MenuStyle.Warm.g, MenuStyle.Warm.b, alpha));
        }

        /// <summary>
        /// Slot 0 shows the key bound to HotbarSlot6 and slot 1 the key for HotbarSlot7; every
        /// other index shows the key for HotbarSlot8.
        /// </summary>
        private static string SlotKey(int slot) => Controls.Name(
            slot == 0 ? Act.HotbarSlot6 : slot == 1 ? Act.HotbarSlot7 : Act.HotbarSlot8);

        private void DrawWorn(List<BagStack> stacks, float s, int hoverUid)
        {
            MenuStyle.Shadowed(new Rect(_back.x - 6f * s, _back.y - 32f * s, 200f * s, 28f * s), "Back", MenuStyle.Small, 1f * s, MenuStyle.Accent);
            MenuStyle.Fill(_back, new Color(1f, 1f, 1f, 0.05f));
            var worn = stacks.FirstOrDefault(x => x.Worn == Items.Wear.Back);
            if (worn.Uid != 0)
                DrawStack(worn, _back, s, worn.Uid == _carry ? 0.3f : 1f, worn.Uid == hoverUid || worn.Uid == _menuUid, worn.Amount);
            else
                MenuStyle.Shadowed(_back, "nothing", new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleCenter }, 1f * s, MenuStyle.Dim);
            if (_carry != 0 && _back.Contains(Event.current.mousePosition))
            {
                int i = Bag.IndexOf(stacks, _carry);
                // The back slot shows green only for a whole carried bag stack whose shape is worn
                // on the back.
                bool ok = i >= 0 && Items.ShapeOf(stacks[i].Item).Worn == Items.Wear.Back && _carrySplit == 0;
                MenuStyle.Fill(_back, ok ? new Color(0.5f, 1f, 0.5f, 0.18f) : new Color(1f, 0.4f, 0.3f, 0.22f));
            }
        }

        /// <summary>
        /// Draws each slot's picture at full strength while the inventory still holds some of that
        /// tag, and at 0.3 alpha when the count is 0. A slot's edges brighten when a carried piece
        /// is over it.
        /// </summary>
        private void DrawHotbar(List<BagStack> stacks, float s)
        {
            MenuStyle.Shadowed(new Rect(_hotbarSlots[0].x, _hotbarSlots[0].y - 32f * s, 200f * s, 28f * s),
                "Hotbar", MenuStyle.Small, 1f * s, MenuStyle.Accent);
            for (int i = 0; i < _hotbarSlots.Length; i++)
            {
                var r = _hotbarSlots[i];
                MenuStyle.Fill(r, new Color(0.05f, 0.05f, 0.06f, 0.6f));
                string tag = _inventory.Hotbar(i);
                // Faded when none are left.
                var picture = tag != null ? HotbarView.PictureFor(tag) : null;
                if (picture != null)
                {
                    var saved = GUI.color;
                    GUI.color = _inventory.Count(tag) > 0 ? Color.white : new Color(1f, 1f, 1f, 0.3f);
                    GUI.DrawTexture(new Rect(r.x + 6f * s, r.y + 6f * s, r.width - 12f * s, r.height - 12f * s), picture);
                    GUI.color = saved;
                }
                var edge = r.Contains(Event.current.mousePosition) && _carry != 0
                    ? MenuStyle.Accent : new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.45f);
                MenuStyle.Fill(new Rect(r.x, r.y, r.width, 1.5f * s), edge);
                MenuStyle.Fill(new Rect(r.x, r.yMax - 1.5f * s, r.width, 1.5f * s), edge);
                MenuStyle.Shadowed(new Rect(r.x + 3f * s, r.y, r.width, 20f * s), SlotKey(i),
                    new GUIStyle(MenuStyle.Small) { fontSize = Mathf.RoundToInt(13f * s), fontStyle = FontStyle.Bold }, 1f * s);
            }
            MenuStyle.Shadowed(new Rect(_hotbarSlots[0].x, _hotbarSlots[0].yMax + 6f * s, 180f * s, 60f * s),
                "Drop food or a placeable here. Right-click to clear.",
                new GUIStyle(MenuStyle.Small) { fontSize = Mathf.RoundToInt(14f * s) }, 1f * s, MenuStyle.Dim);
        }

        /// <summary>
        /// The right-hand pane, used when no box is open. If the uid is not a bag stack, including
        /// 0, it shows the skills list instead.
        /// </summary>
        private void DrawDetails(List<BagStack> stacks, float s, int uid)
        {
            float x = _grid.xMax + 30f * s, w = _box.xMax - x - 30f * s, y = _grid.y;
            MenuStyle.Fill(new Rect(x - 15f * s, y, 1f * s, _grid.height), new Color(1f, 1f, 1f, 0.12f));
            int i = Bag.IndexOf(stacks, uid);
            if (i < 0) { DrawSkills(x, y, w, s); return; }
            var stack = stacks[i];
            var shape = Items.ShapeOf(stack.Item);
            var name = Items.Name(stack.Item);
            MenuStyle.Shadowed(new Rect(x, y, w, 40f * s), char.ToUpperInvariant(name[0]) + name.Substring(1), MenuStyle.Label, 1f * s, MenuStyle.Warm);
            y += 40f * s;
            // Stackables show "amount of max". Other items say "One" in the grid or "Worn" outside
            // it.
            MenuStyle.Shadowed(new Rect(x, y, w, 26f * s), shape.StackMax > 1 ? $"{stack.Amount} of {shape.StackMax} in this stack" : stack.InGrid ? "One" : "Worn", MenuStyle.Small, 1f * s, MenuStyle.Accent);
            y += 32f * s;
            MenuStyle.Shadowed(new Rect(x, y, w, 90f * s), Items.Describe(stack.Item), MenuStyle.Small, 1f * s, new Color(1f, 1f, 1f, 0.7f));
            y += 96f * s;
            var food = default(Items.Food);
            if (Items.TryGetFood(stack.Item, out food))
            {
                MenuStyle.Shadowed(new Rect(x, y, w, 50f * s), $"Heals {food.Heal:0} over {food.Seconds:0} s, fills {food.Hunger:0} hunger.", MenuStyle.Small, 1f * s, new Color(0.7f, 1f, 0.7f, 0.85f));
                y += 52f * s;
            }
            MenuStyle.Shadowed(new Rect(x, y, w, 26f * s), $"Takes {shape.Width} by {shape.Height} cells.", MenuStyle.Small, 1f * s, MenuStyle.Dim);
        }

        // With nothing pointed at, the skills and how far along each one is.
        private void DrawSkills(float x, float y, float w, float s)
        {
            MenuStyle.Shadowed(new Rect(x, y, w, 40f * s), "Skills", MenuStyle.Label, 1f * s, MenuStyle.Warm);
            y += 44f * s;
            var skills = GetComponent<PlayerSkills>();
            var mouse = Event.current.mousePosition;
            string overKey = null;
            foreach (var key in Skills.All)
            {
                int total = skills != null ? skills.PracticeIn(key) : 0;
                int lv = Skills.LevelOf(total);
                var row = new Rect(x, y, w, 34f * s);
                if (row.Contains(mouse)) overKey = key;
                MenuStyle.Shadowed(new Rect(x, y, w * 0.5f, 26f * s), Skills.Name(key), MenuStyle.Small, 1f * s,
                    row.Contains(mouse) ? MenuStyle.Warm : Color.white);
                MenuStyle.Shadowed(new Rect(x, y, w, 26f * s), $"level {lv}", new GUIStyle(MenuStyle.Small)
                { alignment = TextAnchor.UpperRight }, 1f * s, MenuStyle.Accent);
                var bar = new Rect(x, y + 26f * s, w, 4f * s);
                MenuStyle.Fill(bar, new Color(1f, 1f, 1f, 0.1f));
                MenuStyle.Fill(new Rect(bar.x, bar.y, bar.width * Skills.Through(total), bar.height),
                    new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.8f));
                y += 38f * s;
            }
            y += 6f * s;
            MenuStyle.Shadowed(new Rect(x, y, w, 70f * s),
                overKey != null ? Skills.Describe(overKey)
                : "Skills rise by doing the work. Point at something to see what it is.",
                MenuStyle.Small, 1f * s, MenuStyle.Dim);
        }

        /// <summary>
        /// For example, with the mouse in cell (6,2) and _grab (1,1), the piece's origin would be
        /// (5,1).
        /// </summary>
        private (int, int) Target(Vector2 mouse)
        {
            var cell = CellAt(mouse);
            return (cell.x - _grab.x, cell.y - _grab.y);
        }

        private void DrawCarried(List<BagStack> stacks, float s, Vector2 mouse)
        {
            // A carried stack that has left the snapshot ends the carry, whether the server
            // removed it or its box closed.
            if (!Find(stacks, _carry, out var stack)) { _carry = 0; return; }
            // This modifies a local copy so the drawing shows the carried orientation. The rect
            // centres the grab cell under the cursor: with _grab (1,0), 52-pixel cells and the
            // mouse at (500,300), it starts at (422,274).
            stack.Turned = _carryTurned;
            stack.Worn = Items.Wear.None;
            var r = new Rect(mouse.x - (_grab.x + 0.5f) * _cell, mouse.y - (_grab.y + 0.5f) * _cell,
                stack.Width * _cell, stack.Height * _cell);
            DrawStack(stack, r, s, 0.85f, true, _carrySplit > 0 ? _carrySplit : stack.Amount);
        }

        private void HandleMouse(List<BagStack> stacks, Event e)
        {
            Vector2 p = e.mousePosition;
            // While a menu is open, DrawActions handles the clicks, so nothing here reacts.
            if (_menuUid != 0) return;
            switch (e.type)
            {
                case EventType.MouseDown:
                    // A left press with an empty hand either acts on the stack under the cursor or
                    // is swallowed on the hotbar; a left press while carrying always goes to Drop.
                    if (e.button == 0 && _carry == 0)
                    {
                        int on = StackUnder(stacks, p);
                        if (on != 0 && Find(stacks, on, out var picking))
                        {
                            // Shift-click moves across; ctrl-click splits off half a stack.
                            if (e.shift && _open != null) QuickMove(stacks, on, picking);
                            else if (e.control && picking.Amount > 1 && on > 0)
                            { _splitUid = on; _splitAmount = picking.Amount / 2; }
                            else PickUp(on, picking, p, split: 0);
                            e.Use();
                            break;
                        }
                        // Clicks on the hotbar with nothing in hand are swallowed.
                        if (_hotbarSlots.Any(r => r.Contains(p))) { e.Use(); break; }
                    }
                    else if (e.button == 0 && _carry != 0)
                    {
                        Drop(stacks, p);
                        e.Use();
                        break;
                    }
                    if (e.button == 1 && _carry != 0)
                    {
                        // Only non-square shapes turn. The grab offset is transposed with them, so
                        // (1,0) on a 2×1 piece becomes (0,1) on the turned 1×2 piece.
                        if (Find(stacks, _carry, out var held) && Items.ShapeOf(held.Item).Width != Items.ShapeOf(held.Item).Height)
                        {
                            _carryTurned = !_carryTurned;
                            _grab = new Vector2Int(_grab.y, _grab.x);
                            Sound.Play2D("ui_hover", 0.8f);
                        }
                        e.Use();
                        break;
                    }
                    if (e.button == 1)
                    {
                        // Right-click clears a hotbar slot.
                        for (int i = 0; i < _hotbarSlots.Length; i++)
                            if (_hotbarSlots[i].Contains(p) && _inventory.Hotbar(i) != null)
                            { _inventory.RequestHotbar(i, null); e.Use(); return; }
                        // Right-click on an empty hand opens the menu for any stack under the
                        // cursor, in the bag, the box or the back slot.
                        int on = StackUnder(stacks, p);
                        if (on != 0) { _menuUid = on; _menuAt = p; e.Use(); }
                        break;
                    }
                    break;
                case EventType.MouseUp:
                    // The release drops the piece only after a whole-stack pick-up, and only when
                    // the cursor moved more than 8·S pixels. A shorter release counts as a click
                    // and leaves the piece in the hand for a second click.
                    if (e.button != 0 || _carry == 0 || !_dragging) break;
                    _dragging = false;
                    if ((p - _downAt).magnitude > 8f * MenuStyle.S)
                        Drop(stacks, p);
                    e.Use();
                    break;
            }
        }

        /// <summary>Shift-click: straight across the open box and the bag, in
        /// either direction, where there's room.</summary>
        private void QuickMove(List<BagStack> stacks, int uid, BagStack stack)
        {
            if (uid < 0)
            {
                if (Bag.FindRoom(stacks, stack.Item, out int x, out int y, out bool t, 0, Bag.Width, Bag.Height))
                    _inventory.RequestTake(_open, stack.Uid, x, y, t);
                else
                    Note("There's no room in your bag for the " + Items.Name(stack.Item) + ".");
            }
            else if (_open.Public)
                Note("Chests are for taking from.");
            else if (stack.InGrid && Bag.FindRoom(_openStacks, stack.Item, out int x, out int y, out bool t,
                0, _open.Width, _open.Height))
                _inventory.RequestStore(_open, stack.Uid, x, y, t);
            else
                Note("There's no room in the " + _open.Title.ToLowerInvariant() + " for the " + Items.Name(stack.Item) + ".");
            Sound.Play2D("ui_click");
        }

        /// <summary>
        /// The grab offset is the pressed cell relative to the piece, clamped to its size. A piece
        /// at (3,2) sized 2×2 pressed in cell (4,3) gives (1,1). Worn pieces, split carries and
        /// presses outside the grid use (0,0).
        /// </summary>
        private void PickUp(int uid, BagStack stack, Vector2 p, int split)
        {
            _carry = uid;
            _carrySplit = split;
            // Worn pieces start unturned because Turned applies only to grid placement.
            _carryTurned = stack.InGrid && stack.Turned;
            _grab = Vector2Int.zero;
            var g = uid < 0 ? _boxGrid : _grid;
            if (stack.InGrid && split == 0 && g.Contains(p))
            {
                var cell = CellIn(g, p);
                _grab = new Vector2Int(
                    Mathf.Clamp(cell.x - stack.X, 0, stack.Width - 1),
                    Mathf.Clamp(cell.y - stack.Y, 0, stack.Height - 1));
            }
            // Split carries are placed by a second click, never by releasing the button.
            _dragging = split == 0;
            _downAt = p;
            Sound.Play2D("ui_click");
        }

        /// <summary>
        /// Rebuilds the action list on every event. The lambdas capture the stack copy and the room
        /// found at that moment, so the request uses the state from when the action was drawn.
        /// </summary>
        private void DrawMenu(List<BagStack> stacks, float s)
        {
            if (!Find(stacks, _menuUid, out var stack)) { _menuUid = 0; return; }
            var actions = new List<(string label, System.Action run)>();
            // A piece in the open box can only be taken into the bag.
            if (_menuUid < 0)
            {
                // The destination cell and turn come from Bag.FindRoom here in the client; when
                // the bag has no room, the entry does nothing and just closes the menu.
                if (Bag.FindRoom(stacks, stack.Item, out int rx, out int ry, out bool rt, 0, Bag.Width, Bag.Height))
                    actions.Add(("Take", () => _inventory.RequestTake(_open, stack.Uid, rx, ry, rt)));
                else
                    actions.Add(("No room in your bag", () => { }));
            }
            else
            {
                // Storing needs an open box that isn't public and has room.
                if (_open != null && !_open.Public && stack.InGrid
                    && Bag.FindRoom(_openStacks, stack.Item, out int sx, out int sy, out bool st,
                        0, _open.Width, _open.Height))
                    actions.Add(("Store", () => _inventory.RequestStore(_open, stack.Uid, sx, sy, st)));
                if (Items.IsDisk(stack.Item))
                    actions.Add(("Read", () => _inventory.RequestRead(stack.Uid)));
                if (Items.IsPlaceable(stack.Item))
                    actions.Add(("Place", () => { _placeNext = stack.Item; Hide(toGame: true); }));
            }
            // Box stacks get only the Take entry; all other actions are for bag and worn stacks.
            if (_menuUid < 0) { DrawActions(actions, s); return; }
            var food = default(Items.Food);
            if (Items.TryGetFood(stack.Item, out food))
                actions.Add(("Eat", () => _inventory.RequestEat(stack.Item)));
            if (Items.ShapeOf(stack.Item).Worn != Items.Wear.None)
                actions.Add(stack.InGrid
                    ? ("Wear", () => _inventory.RequestWear(stack.Uid))
                    : ("Take off", () => _inventory.RequestTakeOff(stack.Worn)));
            if (stack.Amount > 1)
                actions.Add(("Split", () => { _splitUid = stack.Uid; _splitAmount = stack.Amount / 2; }));
            if (PlayerInventory.Usable(stack.Item))
            {
                // on is the first slot already holding this tag, or -1. free is the first empty
                // slot, or slot 2 when none are empty, so on a full hotbar the item replaces
                // whatever is in slot 2.
                int on = Enumerable.Range(0, PlayerInventory.HotbarSlots).Where(n => _inventory.Hotbar(n) == stack.Item).DefaultIfEmpty(-1).First();
                int free = Enumerable.Range(0, PlayerInventory.HotbarSlots).Where(n => _inventory.Hotbar(n) == null).DefaultIfEmpty(2).First();
                if (on >= 0)
                    actions.Add(("Off the hotbar", () => _inventory.RequestHotbar(on, null)));
                else
                    actions.Add(($"On the hotbar ({SlotKey(free)})", () => _inventory.RequestHotbar(free, stack.Item)));
            }
            // Destroy opens the confirmation dialog instead of acting straight away.
            actions.Add(("Destroy…", () => { _destroyUid = stack.Uid; _destroySplit = 0; }));
            DrawActions(actions, s);
        }

        /// <summary>
        /// The menu starts at the click but is clamped on screen. With a 1920-wide screen, s = 1
        /// and a click at x 1800, it opens at x 1676.
        /// </summary>
        private void DrawActions(List<(string label, System.Action run)> actions, float s)
        {
            float w = 240f * s, h = 38f * s;
            var r = new Rect(Mathf.Min(_menuAt.x, Screen.width - w - 4f), Mathf.Min(_menuAt.y, Screen.height - h * actions.Count - 16f * s), w, h * actions.Count + 12f * s);
            MenuStyle.Fill(r, new Color(0.02f, 0.03f, 0.05f, 0.96f));
            MenuStyle.Fill(new Rect(r.x, r.y, r.width, 1.5f * s), MenuStyle.Accent);
            for (int i = 0; i < actions.Count; i++)
            {
                // Running an action closes the menu and returns, so no later button sees the same
                // event.
                if (MenuStyle.MenuButton(new Rect(r.x + 8f * s, r.y + 6f * s + i * h, w - 16f * s, h), actions[i].label, true, MenuStyle.Label))
                { actions[i].run(); _menuUid = 0; return; }
            }
            var e = Event.current;
            // A press outside the menu closes it and uses the event, which turns it into a Used
            // event, so the HandleMouse call later in the same pass ignores that click.
            if (e.type == EventType.MouseDown && !r.Contains(e.mousePosition)) { _menuUid = 0; e.Use(); }
        }

        /// <summary>
        /// Dims the whole screen, then draws a 520·s-wide panel centred on it; the caller lays its
        /// content into the returned rect.
        /// </summary>
        private Rect Dialog(float s, float h)
        {
            float w = 520f * s;
            var r = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            MenuStyle.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.35f));
            MenuStyle.Fill(r, new Color(0.02f, 0.03f, 0.05f, 0.97f));
            MenuStyle.Fill(new Rect(r.x, r.y, r.width, 2f * s), MenuStyle.Accent);
            return r;
        }

        private void DrawSplit(List<BagStack> stacks, float s)
        {
            int i = Bag.IndexOf(stacks, _splitUid);
            // The dialog closes itself once the stack is gone or down to one, since a split must
            // leave at least one behind.
            if (i < 0 || stacks[i].Amount < 2) { _splitUid = 0; return; }
            var stack = stacks[i];
            var r = Dialog(s, 230f * s);
            MenuStyle.Shadowed(new Rect(r.x + 24f * s, r.y + 16f * s, r.width, 36f * s),
                $"Splitting a stack of {stack.Amount} {Items.Name(stack.Item)}", MenuStyle.Label, 1f * s);
            // The slider runs from 1 to amount − 1 and is rounded to whole numbers. With 7 and the
            // default 3, it reads "Leave 4" and "Take 3".
            _splitAmount = Mathf.Round(MenuStyle.Slider(new Rect(r.x + 24f * s, r.y + 70f * s, r.width - 48f * s, 30f * s),
                Mathf.Clamp(_splitAmount, 1f, stack.Amount - 1), 1f, stack.Amount - 1));
            int take = Mathf.Clamp((int)_splitAmount, 1, stack.Amount - 1);
            MenuStyle.Shadowed(new Rect(r.x + 24f * s, r.y + 106f * s, 240f * s, 30f * s), $"Leave {stack.Amount - take}", MenuStyle.Small, 1f * s, MenuStyle.Dim);
            MenuStyle.Shadowed(new Rect(r.xMax - 264f * s, r.y + 106f * s, 240f * s, 30f * s), $"Take {take}", new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.UpperRight }, 1f * s, MenuStyle.Accent);
            if (MenuStyle.MenuButton(new Rect(r.x + 24f * s, r.yMax - 64f * s, 200f * s, 48f * s), "Take", true))
            { _splitUid = 0; PickUp(stack.Uid, stack, Event.current.mousePosition, take); _dragging = false; }
            if (MenuStyle.MenuButton(new Rect(r.xMax - 200f * s, r.yMax - 64f * s, 180f * s, 48f * s), "Cancel", true))
                _splitUid = 0;
        }

        private void DrawDestroy(List<BagStack> stacks, float s)
        {
            // Looks only in the bag list, so the dialog closes if the stack leaves the bag.
            // Confirming requests the whole stack be destroyed.
            int i = Bag.IndexOf(stacks, _destroyUid);
            if (i < 0) { _destroyUid = 0; return; }
            var stack = stacks[i];
            var r = Dialog(s, 180f * s);
            string what = Items.ShapeOf(stack.Item).StackMax > 1 ? $"{stack.Amount} {Items.Name(stack.Item)}" : "the " + Items.Name(stack.Item);
            MenuStyle.Shadowed(new Rect(r.x + 24f * s, r.y + 20f * s, r.width - 48f * s, 60f * s), "Destroy " + what + "? It's gone for good.", MenuStyle.Label, 1f * s);
            if (MenuStyle.MenuButton(new Rect(r.x + 24f * s, r.yMax - 70f * s, 200f * s, 50f * s), "Destroy", true))
            { _inventory.RequestDestroy(stack.Uid); _destroyUid = 0; }
            if (MenuStyle.MenuButton(new Rect(r.xMax - 200f * s, r.yMax - 70f * s, 180f * s, 50f * s), "Keep it", true))
                _destroyUid = 0;
        }
    }
}
