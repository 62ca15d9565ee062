using System.Collections.Generic;
using Prinodex.Combat;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Player
{
    public sealed partial class InventoryPanel
    {
        /// <summary>Puts the piece in the hand down where the mouse is: on the bag's grid
        /// (moved, split off, or taken out of the open box), on the open box's grid (moved
        /// about in it, or stored), on the back (worn) or on a hotbar slot. Let go outside
        /// the panel, a piece of the bag is offered for destroying; anywhere else it goes
        /// back where it was. The server decides; a refusal comes back as a note.</summary>
        private void Drop(List<BagStack> stacks, Vector2 p)
        {
            // The hand is emptied before any check, so every return below leaves nothing carried.
            // A piece that no longer exists is simply let go.
            int uid = _carry, split = _carrySplit;
            bool turned = _carryTurned;
            _carry = 0;
            _carrySplit = 0;
            if (!Find(stacks, uid, out var stack)) return;
            Sound.Play2D("ui_click");

            // A hotbar slot takes food or a placeable by name; the piece stays where it was.
            for (int i = 0; i < _hotbarSlots.Length; i++)
                if (_hotbarSlots[i].Contains(p))
                {
                    // The hotbar is set by item name, not by uid. The piece itself doesn't move.
                    if (PlayerInventory.Usable(stack.Item)) _inventory.RequestHotbar(i, stack.Item);
                    else Note("Only food or a placeable goes on the hotbar.");
                    return;
                }

            if (_back.Contains(p))
            {
                // Only a whole bag piece can be worn. A box piece (negative uid) or a split carry
                // is refused with a note.
                if (Items.ShapeOf(stack.Item).Worn != Items.Wear.Back)
                    Note("You can't wear the " + Items.Name(stack.Item) + " on your back.");
                else if (uid > 0 && split == 0)
                    _inventory.RequestWear(uid);
                else
                    Note("Take the " + Items.Name(stack.Item) + " into your bag first.");
                return;
            }

            if (_grid.Contains(p))
            {
                var (x, y) = Target(p);
                // A negative uid is the open box's piece, taken into the bag at the target cell.
                if (uid < 0)
                    _inventory.RequestTake(_open, stack.Uid, x, y, turned);
                else if (split > 0)
                    _inventory.RequestSplit(uid, split, x, y, turned);
                else
                {
                    // Shown where it was put down until the server answers.
                    _inventory.RequestMove(uid, x, y, turned);
                    // Recorded so Shown() draws the piece at its new cell until the inventory
                    // version moves on or a second passes.
                    _pendingUid = uid;
                    _pendingVersion = _inventory.Version;
                    _pendingSince = Time.unscaledTime;
                    _pendingAt = stack;
                    (_pendingAt.X, _pendingAt.Y, _pendingAt.Turned, _pendingAt.Worn) = (x, y, turned, Items.Wear.None);
                }
                return;
            }

            if (_open != null && _boxGrid.Contains(p))
            {
                var cell = CellIn(_boxGrid, p);
                // Offset by the grab cell, as Target() does for the bag grid.
                int x = cell.x - _grab.x, y = cell.y - _grab.y;
                if (uid < 0)
                    _inventory.RequestMoveIn(_open, stack.Uid, x, y, turned);
                else if (_open.Public)
                    Note("Chests are for taking from.");
                else if (split > 0)
                    Note("Put the split-off " + Items.Name(stack.Item) + " in your bag first.");
                else
                    _inventory.RequestStore(_open, uid, x, y, turned);
                return;
            }

            // Only bag pieces let go outside the panel are offered for destroying. A box piece, or
            // a drop inside the panel but off every grid, sends nothing, and the piece stays where
            // it was.
            if (uid > 0 && !_box.Contains(p))
            {
                _destroyUid = uid;
                _destroySplit = split;
            }
        }
    }
}
