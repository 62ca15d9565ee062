using System;
using System.Collections.Generic;
using System.Linq;

namespace Prinodex.Combat
{
    /// <summary>One item stack in a bag: a distinct item-uid, its amount, and where it sits.</summary>
    public struct BagStack
    {
        /// <summary>
        /// IndexOf returns the first stack with a matching uid, so lookups assume uids are distinct
        /// within one bag. 0 is also the "ignore nothing" value of Fits and FindRoom.
        /// </summary>
        public int Uid;
        public string Item;
        public int Amount;
        /// <summary>Grid cell of its top-left corner, in cells from the bag's own corner.</summary>
        public int X, Y;
        /// <summary>True when it's laid sideways (its width and height swapped).</summary>
        public bool Turned;
        /// <summary>None while it's in the bag's grid; otherwise which slot it's worn in.</summary>
        public Items.Wear Worn;

        /// <summary>
        /// Read from the item's shape on every call and swapped when turned, so a 3-by-1 item laid
        /// sideways has Width 1 and Height 3.
        /// </summary>
        public int Width => Turned ? Items.ShapeOf(Item).Height : Items.ShapeOf(Item).Width;
        public int Height => Turned ? Items.ShapeOf(Item).Width : Items.ShapeOf(Item).Height;
        /// <summary>
        /// Worn stacks take no grid cells; Fits, At, MergeTarget and FindRoom all skip them.
        /// </summary>
        public bool InGrid => Worn == Items.Wear.None;
    }

    /// <summary>
    /// A bag is a 10 by 8 grid, and each item has a shape and a stack limit. Stacks are
    /// placed, moved, merged, split, moved between bags, worn in their own slots and
    /// tidied here.
    /// </summary>
    public static class Bag
    {
        /// <summary>
        /// The default size; most methods take a width and height for other bags, but Wear and
        /// TakeOff always search a grid of this size.
        /// </summary>
        public const int Width = 10, Height = 8;

        /// <summary>Can a shape of this item fit somewhere at (x, y) within a width-by-height bag, ignoring whichever stack is moving?</summary>
        public static bool Fits(IList<BagStack> stacks, string item, int x, int y, bool turned,
            int ignore = 0, int width = Width, int height = Height)
        {
            Items.Shape stackShape = Items.ShapeOf(item);
            int itemWidth = turned ? stackShape.Height : stackShape.Width;
            int itemHeight = turned ? stackShape.Width : stackShape.Height;
            // Bounds are half-open, so x + itemWidth may equal width: a 2-wide item fits a 10-wide
            // bag at x 0 to 8.
            if (x < 0 || y < 0 || x + itemWidth > width || y + itemHeight > height) return false;
            foreach (BagStack other in stacks)
            {
                if (!other.InGrid || other.Uid == ignore) continue;
                // Two rectangles overlap only if each starts before the other ends, so stacks that
                // share only an edge don't collide.
                if (x < other.X + other.Width && other.X < x + itemWidth
                    && y < other.Y + other.Height && other.Y < y + itemHeight) return false;
            }
            return true;
        }

        /// <summary>Somewhere a shape of this item fits, the first such spot reading along rows; tries sideways, too.</summary>
        public static bool FindRoom(IList<BagStack> stacks, string item, out int x, out int y,
            out bool turned, int ignore = 0, int width = Width, int height = Height)
        {
            // Every upright spot in the whole grid is tried before any sideways one, so an item
            // goes upright far down the bag rather than sideways at the top.
            foreach (bool asTurned in new[] { false, true })
                for (y = 0; y < height; y++)
                    for (x = 0; x < width; x++)
                        if (Fits(stacks, item, x, y, asTurned, ignore, width, height))
                        {
                            turned = asTurned;
                            return true;
                        }
            // On failure the outputs are (0, 0) and upright, which is also a real spot, so callers
            // must go by the return value.
            x = y = 0;
            turned = false;
            return false;
        }

        /// <summary>Which stack (by index in <paramref name="stacks" />) occupies this cell, or -1.</summary>
        public static int At(IList<BagStack> stacks, int x, int y)
        {
            // The first grid stack covering the cell is returned; a cell is never reported as held
            // by something worn.
            for (int i = 0; i < stacks.Count; i++)
            {
                if (!stacks[i].InGrid) continue;
                BagStack s = stacks[i];
                if (x >= s.X && x < s.X + s.Width && y >= s.Y && y < s.Y + s.Height) return i;
            }
            return -1;
        }

        /// <summary>
        /// First match, or -1; worn stacks are found as well as grid ones.
        /// </summary>
        public static int IndexOf(IList<BagStack> stacks, int uid)
        {
            for (int i = 0; i < stacks.Count; i++)
                if (stacks[i].Uid == uid) return i;
            return -1;
        }

        /// <summary>How many of this item you're carrying; a group asks instead for how many you hold of anything it counts as.</summary>
        public static int Count(IList<BagStack> stacks, string item, Func<string, bool> workable = null)
        {
            // A group item counts exact matches plus every kind it accepts; a null workable leaves
            // the test true for every kind. Worn stacks count as well.
            bool any = Materials.IsAny(item);
            int total = 0;
            foreach (BagStack s in stacks)
                if (s.Item == item || (any && Materials.Pays(item, s.Item) && workable?.Invoke(s.Item) != false)) total += s.Amount;
            return total;
        }

        /// <summary>How many of <paramref name="amount" /> of <paramref name="item" /> would fit in the bag, found by adding them to a copy of it.</summary>
        public static int Room(IList<BagStack> stacks, string item, int amount, int width = Width, int height = Height)
        {
            // BagStack is a struct, so the copy holds separate values and Add changes them without
            // touching the real bag.
            List<BagStack> copy = stacks.ToList();
            // A local uid counter for the trial stacks, so the caller's counter never advances.
            int uid = 1 << 30;
            return amount - Add(copy, item, amount, ref uid, width, height);
        }

        /// <summary>Adds up to <paramref name="amount" /> of <paramref name="item" /> to the bag: tops up stacks of it that have room, then puts the rest in free space, a stack at a time. Returns what wouldn't fit.</summary>
        public static int Add(IList<BagStack> stacks, string item, int amount, ref int nextUid,
            int width = Width, int height = Height)
        {
            // This pass also tops up worn stacks, since it doesn't check InGrid. With a limit of
            // 20, stacks of 15 and 18, and 30 to add, 5 and 2 go to those stacks, then new stacks
            // of 20 and 3 are laid out.
            int max = Items.ShapeOf(item).StackMax;
            for (int i = 0; i < stacks.Count && amount > 0; i++)
            {
                BagStack s = stacks[i];
                if (s.Item != item || s.Amount >= max) continue;
                int give = Math.Min(max - s.Amount, amount);
                s.Amount += give;
                stacks[i] = s;
                amount -= give;
            }
            // Each new stack takes the first spot FindRoom gives. When none is left, the rest is
            // returned rather than dropped.
            while (amount > 0 && FindRoom(stacks, item, out int x, out int y, out bool turned,
                       width: width, height: height))
            {
                int give = Math.Min(max, amount);
                stacks.Add(new BagStack
                {
                    Uid = nextUid++, Item = item, Amount = give, X = x, Y = y, Turned = turned,
                });
                amount -= give;
            }
            return amount;
        }

        /// <summary>Takes <paramref name="amount" /> of <paramref name="item" /> out of the bag and, for a group, out of whatever you carry of the kinds it counts as, and adds what's taken to <paramref name="taken" /> if given. Returns whether there was enough.</summary>
        public static bool Take(IList<BagStack> stacks, string item, int amount,
            List<(string, int)> taken = null, Func<string, bool> workable = null)
        {
            // Nothing is removed unless the whole amount is there; a group checks with the same
            // workable filter used below.
            if (Count(stacks, item, workable) < amount) return false;     // all or nothing
            if (Materials.IsAny(item))
            {
                // Kinds are taken in PaidFrom's order, each used up as far as needed before the
                // next.
                foreach (string paid in Materials.PaidFrom(item))
                {
                    if (workable != null && !workable(paid)) continue;
                    int from = Math.Min(amount, Count(stacks, paid));
                    if (from <= 0) continue;
                    // The inner take is for one exact kind, so taken records that kind rather than
                    // the group, and no filter is needed.
                    Take(stacks, paid, from, taken, null);
                    amount -= from;
                    if (amount == 0) break;
                }
                return true;
            }
            // A plain item is recorded once, for the whole amount, before any stack is drained.
            taken?.Add((item, amount));
            while (amount > 0)
            {
                int best = -1;
                for (int i = 0; i < stacks.Count; i++)                    // grid stacks first, then worn ones, smallest first
                    if (stacks[i].Item == item
                        && (best < 0 || (stacks[i].InGrid ? 0 : 1, stacks[i].Amount).CompareTo(
                           (stacks[best].InGrid ? 0 : 1, stacks[best].Amount)) < 0)) best = i;
                // best is always found here, because the count check above guarantees enough of
                // this exact item.
                BagStack s = stacks[best];
                int from = Math.Min(s.Amount, amount);
                s.Amount -= from;
                amount -= from;
                if (s.Amount == 0) stacks.RemoveAt(best);
                else stacks[best] = s;
            }
            return true;
        }

        /// <summary>Moves a stack to a new spot, merging it instead when it lands on a stack of the same item with room; null on success, otherwise the reason it can't go there.</summary>
        public static string Move(IList<BagStack> stacks, int uid, int x, int y, bool turned,
            int width = Width, int height = Height)
        {
            int i = IndexOf(stacks, uid);
            if (i < 0) return "That's gone.";
            BagStack s = stacks[i];
            // A merge is tried before placement, so dropping onto a stack of the same item tops it
            // up instead of failing for lack of room.
            int onto = MergeTarget(stacks, s, x, y, turned);
            if (onto >= 0)
            {
                BagStack target = stacks[onto];
                int give = Math.Min(Items.ShapeOf(target.Item).StackMax - target.Amount, s.Amount);
                if (give <= 0) return "That stack of " + Items.Name(target.Item) + " is full.";
                target.Amount += give;
                stacks[onto] = target;
                // Only what the target can hold moves; any remainder stays at its old spot.
                s.Amount -= give;
                if (s.Amount == 0) stacks.RemoveAt(i);
                else stacks[i] = s;
                return null;
            }
            // The mover is ignored, so it can be laid partly over its own old cells. A worn stack
            // placed this way is also taken off.
            if (!Fits(stacks, s.Item, x, y, turned, uid, width, height)) return "There's no room there.";
            (s.X, s.Y, s.Turned, s.Worn) = (x, y, turned, Items.Wear.None);
            stacks[i] = s;
            return null;
        }

        /// <summary>The stack that laying this one at this spot would merge into, or -1 if it overlaps none, a different item, or more than one stack.</summary>
        public static int MergeTarget(IList<BagStack> stacks, BagStack moving, int x, int y, bool turned)
        {
            // Overlap is tested with the shape at the proposed turn, not the stack's current one.
            Items.Shape shape = Items.ShapeOf(moving.Item);
            int width = turned ? shape.Height : shape.Width;
            int height = turned ? shape.Width : shape.Height;
            int onto = -1;
            for (int i = 0; i < stacks.Count; i++)
            {
                BagStack other = stacks[i];
                if (!other.InGrid || other.Uid == moving.Uid) continue;
                if (x < other.X + other.Width && other.X < x + width
                    && y < other.Y + other.Height && other.Y < y + height)
                {
                    // Touching a second stack, even of the same item, cancels the merge, and the
                    // drop falls through to the normal room check.
                    if (other.Item != moving.Item || onto >= 0) return -1;
                    onto = i;
                }
            }
            return onto;
        }

        /// <summary>Takes <paramref name="amount" /> out of a stack into a new one at (x, y). Fails, touching nothing, if there'd be no room for it.</summary>
        public static string Split(IList<BagStack> stacks, int uid, int amount, int x, int y,
            bool turned, ref int nextUid, int width = Width, int height = Height)
        {
            int i = IndexOf(stacks, uid);
            if (i < 0) return "That's gone.";
            BagStack from = stacks[i];
            // Both sides keep at least one, so a stack of 10 can give 1 to 9.
            if (amount < 1 || amount >= from.Amount) return "Split off at least one, and leave at least one.";
            // The new stack starts out of the grid and holds no cells, so Move places it, merges
            // it, or leaves it out of the grid.
            BagStack split = new BagStack { Uid = nextUid++, Item = from.Item, Amount = amount, X = -100, Y = -100, Worn = Items.Wear.Back };
            from.Amount -= amount;
            stacks[i] = from;
            stacks.Add(split);
            string error = Move(stacks, split.Uid, x, y, turned, width, height);
            int left = IndexOf(stacks, split.Uid);
            // Out of the grid means Move refused it or merged only part of it. The rest goes back
            // into the source stack, so the source never loses any amount.
            if (left >= 0 && !stacks[left].InGrid)
            {
                int back = stacks[left].Amount;
                stacks.RemoveAt(left);
                from = stacks[IndexOf(stacks, uid)];
                from.Amount += back;
                stacks[IndexOf(stacks, uid)] = from;
            }
            return error;
        }

        /// <summary>Moves the whole stack at <paramref name="uid" /> from one bag to another at (x, y), merging into a stack of the same item on the way; returns why if it can't, leaving both bags as they were.</summary>
        public static string Transfer(IList<BagStack> from, int uid,
            IList<BagStack> to, int x, int y, bool turned, ref int toNextUid,
            int toWidth, int toHeight)
        {
            int i = IndexOf(from, uid);
            if (i < 0) return "That's gone.";
            BagStack s = from[i];
            // Only grid stacks can leave the bag.
            if (!s.InGrid) return "Take it off first.";
            BagStack probe = s;
            probe.Uid = -1;         // its uid belongs to the other bag, so no stack here is skipped as itself
            int onto = MergeTarget(to, probe, x, y, turned);
            if (onto >= 0)
            {
                BagStack target = to[onto];
                int give = Math.Min(Items.ShapeOf(target.Item).StackMax - target.Amount, s.Amount);
                if (give <= 0) return "That stack of " + Items.Name(target.Item) + " is full.";
                target.Amount += give;
                to[onto] = target;
                // As with Move, a partial merge leaves the rest in the source bag.
                s.Amount -= give;
                if (s.Amount == 0) from.RemoveAt(i);
                else from[i] = s;
                return null;
            }
            // No uid is ignored, since the stack isn't in the target bag yet.
            if (!Fits(to, s.Item, x, y, turned, width: toWidth, height: toHeight)) return "There's no room there.";
            from.RemoveAt(i);
            // The stack gets a fresh uid from the target's counter; its old uid goes with the
            // removed entry.
            to.Add(new BagStack { Uid = toNextUid++, Item = s.Item, Amount = s.Amount, X = x, Y = y, Turned = turned });
            return null;
        }

        /// <summary>Moves everything in this bag's grid into another, at each item's own size and stack limits; returns how many stacks came over whole. What doesn't fit stays behind.</summary>
        public static int TransferAll(IList<BagStack> from, IList<BagStack> to, ref int toNextUid,
            int toWidth, int toHeight)
        {
            int moved = 0;
            // Walks backward so RemoveAt doesn't shift stacks that haven't been visited yet.
            for (int i = from.Count - 1; i >= 0; i--)
            {
                BagStack s = from[i];
                if (!s.InGrid) continue;
                // Add picks positions and turns itself, so nothing of the old layout carries over,
                // and it tops up stacks already in the target, worn ones included.
                int left = Add(to, s.Item, s.Amount, ref toNextUid, toWidth, toHeight);
                if (left == 0)
                {
                    from.RemoveAt(i);
                    moved++;
                }
                else if (left < s.Amount)
                {
                    // A partly moved stack keeps its spot with the remainder; moved counts whole
                    // stacks only.
                    s.Amount = left;
                    from[i] = s;
                }
            }
            return moved;
        }

        /// <summary>Puts a stack in its own slot, out of the bag's grid; null on success. Whatever was worn in that slot goes back into the grid.</summary>
        public static string Wear(IList<BagStack> stacks, int uid)
        {
            int i = IndexOf(stacks, uid);
            if (i < 0) return "That's gone.";
            BagStack s = stacks[i];
            // The slot comes from the item's shape, never from the caller.
            Items.Wear slot = Items.ShapeOf(s.Item).Worn;
            if (slot == Items.Wear.None) return "You can't wear the " + Items.Name(s.Item) + ".";
            if (!s.InGrid) return null;                                    // already in one of the slots
            // FindIndex runs on a copy; ToList keeps the order, so the index still points into
            // stacks.
            int current = stacks.ToList().FindIndex(o => o.Worn == slot);
            // These are set by the room check below. That check searches without the stack being
            // put on, since its cells come free when it goes to the slot.
            int nx = 0, ny = 0;
            bool nturned = false;
            // Checked before anything moves, so a failure leaves the bag as it was.
            if (current >= 0
                && !FindRoom(stacks.ToList().Where(o => o.Uid != s.Uid).ToList(), stacks[current].Item,
                    out nx, out ny, out nturned)) return "There's no room in your bag for what you're wearing.";
            (s.Worn, s.X, s.Y, s.Turned) = (slot, -1, -1, false);
            // Both writes come after the room check, so either the swap happens in full or nothing
            // changes.
            stacks[i] = s;
            if (current >= 0)
            {
                BagStack worn = stacks[current];
                (worn.Worn, worn.X, worn.Y, worn.Turned) = (Items.Wear.None, nx, ny, nturned);
                stacks[current] = worn;
            }
            return null;
        }

        /// <summary>Puts what's worn in this slot back into the bag's grid, in a spot that fits; null on success, also when there's nothing in that slot.</summary>
        public static string TakeOff(IList<BagStack> stacks, Items.Wear slot)
        {
            // Only the first stack worn in this slot comes off.
            int i = stacks.ToList().FindIndex(o => o.Worn == slot);
            if (i < 0) return null;
            BagStack s = stacks[i];
            if (!FindRoom(stacks, s.Item, out int x, out int y, out bool turned, s.Uid))
                return "There's no room in your bag for it.";
            (s.Worn, s.X, s.Y, s.Turned) = (Items.Wear.None, x, y, turned);
            stacks[i] = s;
            return null;
        }

        /// <summary>Lays out what's in the grid afresh: the worn slots aren't touched. Each item's stacks are merged into full ones and a remainder, and big items go first, the way you'd pack a suitcase. If something doesn't fit, the bag is left as it was.</summary>
        public static void Tidy(IList<BagStack> stacks, int width = Width, int height = Height)
        {
            // Worn stacks go into the result first and stay as they are; FindRoom skips them
            // because they aren't in the grid.
            List<BagStack> worn = stacks.Where(s => !s.InGrid).ToList();
            // An item missing from Items.All gets index -1 and sorts first.
            List<IGrouping<string, BagStack>> groups = stacks.Where(s => s.InGrid).GroupBy(s => s.Item)
                .OrderBy(g => Array.IndexOf(Items.All, g.Key)).ToList();
            // Merge each item's stacks down into full ones and a remainder, keeping the oldest uids.
            var merged = new List<BagStack>(worn);
            var pieces = new List<BagStack>();
            foreach (IGrouping<string, BagStack> group in groups)
            {
                int max = Items.ShapeOf(group.Key).StackMax;
                int have = group.Sum(s => s.Amount);
                // With a limit of 20, uids 3, 7 and 9 holding 5, 18 and 12 make 35: uid 3 becomes
                // 20, uid 7 becomes 15, and uid 9 is dropped. The count of stacks never grows.
                foreach (BagStack existing in group.OrderBy(s => s.Uid))
                {
                    if (have <= 0) break;
                    BagStack s = existing;
                    s.Amount = Math.Min(max, have);
                    have -= s.Amount;
                    pieces.Add(s);
                }
            }
            // Big items first, each finding the first spot free of the ones already placed.
            foreach (BagStack piece in pieces.OrderByDescending(p => Items.ShapeOf(p.Item).Width * Items.ShapeOf(p.Item).Height)
                         .ThenBy(p => Array.IndexOf(Items.All, p.Item)))
            {
                // OrderBy is stable, so pieces of the same area keep catalogue order, and within
                // one item their uid order. A failure returns before stacks is cleared.
                if (!FindRoom(merged, piece.Item, out int x, out int y, out bool turned, width: width, height: height))
                    return;                                 // a crowded bag is left as it was
                BagStack s = piece;
                (s.X, s.Y, s.Turned) = (x, y, turned);
                merged.Add(s);
            }
            // The bag is replaced only after every piece has a spot, with worn stacks first in the
            // new order.
            stacks.Clear();
            foreach (BagStack s in merged) stacks.Add(s);
        }
    }
}
