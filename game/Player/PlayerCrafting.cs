using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using Prinodex.Combat;
using static Prinodex.Combat.Recipes;
using Prinodex.Core;
using Prinodex.Net;
using Prinodex.Ship;

namespace Prinodex.Player
{
    /// <summary>Makes things from what a player carries, at stations.
    ///
    /// Making is a queue the player writes: an order goes at the end, and each piece is taken
    /// when it actually starts (both inputs + room for the output). When something cannot be
    /// made, the queue says so to its owner and moves on.
    ///
    /// The current craft and the queue are saved with the character and carry on after a
    /// restart; items are taken when a craft starts.</summary>
    public sealed class PlayerCrafting : NetworkBehaviour
    {
        /// <summary>How many orders a player may have waiting, and how many of one at a time.</summary>
        const int MostOrders = 12, MostAtOnce = 99;
        /// <summary>
        /// Any of these may be missing. LevelFor, Locked and Affordable fall back when they are.
        /// </summary>
        PlayerInventory _inventory;
        PlayerSkills _skills;
        PlayerKnowledge _knowledge;

        /// <summary>
        /// Level 1 is used when the recipe has no skill or this player has no skills component.
        /// </summary>
        int LevelFor(Recipe recipe)
        {
            string skill = Skills.ForRecipe(recipe);
            return skill != null && _skills != null ? _skills.SkillLevel(skill) : 1;
        }

        /// <summary>What is queued, on every client (the panel reads it).</summary>
        public IReadOnlyList<CraftOrder> Queue => _queue;

        /// <summary>Why the recipe is still locked for this player; null if it isn't.</summary>
        public string Locked(Recipe recipe) => _knowledge != null ? _knowledge.Locked(recipe) : null;

        /// <summary>
        /// The current recipe id, "" when idle. The two ticks bound the craft for Progress and
        /// ServerTick.
        /// </summary>
        public readonly SyncVar<string> _recipe = new SyncVar<string>("");
        public readonly SyncVar<uint> _startTick = new SyncVar<uint>();
        public readonly SyncVar<uint> _doneTick = new SyncVar<uint>();
        public readonly SyncList<CraftOrder> _queue = new SyncList<CraftOrder>();

        /// <summary>
        /// Items and amounts taken for the current craft. They are given back on cancel and saved
        /// with the character.
        /// </summary>
        readonly List<(string, int)> _taken = new List<(string, int)>();

        public override void Awake()
        {
            void Awake() =>
                (_inventory, _skills, _knowledge) =
                    (GetComponent<PlayerInventory>(), GetComponent<PlayerSkills>(), GetComponent<PlayerKnowledge>());
            Awake();
        }

        /// <summary>Server-only: the current craft finishes on the next tick.</summary>
        public void ServerFinishNow()
        {
            // ServerTick finishes a craft once Tick reaches _doneTick, so this ends it on the
            // coming tick.
            if (Making != null) _doneTick.Value = TimeManager.Tick;
        }

        /// <summary>Server-only: drops the queue and the current craft.</summary>
        public void ServerStartAgain()
        {
            _queue.Clear();
            _recipe.Value = "";
        }

        /// <summary>Client check: is this player near enough the station that <paramref name="kind"/>
        /// is made at? (The server re-checks this in ServerCraft.)</summary>
        public bool AtStationFor(Kind kind) => kind switch
        {
            Kind.Crafting => true,
            Kind.PartCrafter => PartCrafterStation.Near(transform.position, StationReach) != null,
            Kind.Cooking or Kind.Meal => AtCookingPot(transform.position),
            _ => false,
        };

        /// <summary>A lit campfire or a stove within reach of <paramref name="at"/>.</summary>
        public static bool AtCookingPot(Vector3 at)
        {
            // A campfire must be lit; a stove counts by distance alone.
            return Campfire.NearestLit(at, CookingReach) != null
                   || ShipFurniture.All.Any(f => f.Part.Type == "stove" && Vector3.Distance(f.transform.position, at) <= CookingReach);
        }

        /// <summary>Client echo of _recipe for the UI and animation; null when idle.</summary>
        public Recipe Making => string.IsNullOrEmpty(_recipe.Value) ? null : Recipes.Get(_recipe.Value);

        /// <summary>Client echo: 0..1 of the current craft, 0 when idle.</summary>
        public float Progress
        {
            get
            {
                // Idle or a zero-length span gives 0, which also keeps the division off zero.
                // Example: start 100, done 160 and tick 130 give 0.5.
                if (Making == null || _doneTick.Value <= _startTick.Value) return 0f;
                return Mathf.Clamp01((TimeManager.Tick - _startTick.Value) / (float) (_doneTick.Value - _startTick.Value));
            }
        }

        /// <summary>Client check, as best it can know: how many of this can be asked for now.
        /// What is spoken for by the queue counts against it.</summary>
        public int Affordable(Recipe recipe)
        {
            if (_inventory == null) return 0;
            int most = MostAtOnce;
            foreach (var (item, amount) in recipe.Inputs)
            {
                int inQueue = 0;
                foreach (var o in _queue)
                {
                    var queued = Recipes.Get(o.Recipe);
                    if (queued == null) continue;
                    foreach (var (queuedItem, queuedAmount) in queued.Inputs)
                        if (queuedItem == item) inQueue += queuedAmount * o.Count;
                }
                // Inputs of queued orders are subtracted, since each piece takes its inputs only
                // when it starts. The current craft's inputs are already out of the bag. Example:
                // 10 iron, a queued order of 2 needing 3 iron each, and a recipe needing 2 gives
                // (10 − 6) / 2 = 2. A recipe with no inputs allows MostAtOnce.
                most = Mathf.Min(most, Mathf.Max(0, _inventory.Count(item) - inQueue) / amount);
            }
            return most;
        }

        /// <summary>Client check, as best it can know: could this be asked for now? The reason is null if so.</summary>
        public bool CanMake(Recipe recipe, out string why) => CanMake(recipe, 1, out why);

        public bool CanMake(Recipe recipe, int count, out string why)
        {
            // Checks run in order and the first that fails gives the reason, so a locked recipe is
            // reported before distance or cost.
            why = null;
            string locked = Locked(recipe);
            if (locked != null) why = $"It {locked}: read data disks from chests and spend the knowledge ({Controls.Name(Act.Knowledge)}).";
            else if (!AtStationFor(recipe.Kind))
                why = recipe.Kind switch
                {
                    Kind.PartCrafter => "Make it at a part crafter: stand next to one.",
                    Kind.Cooking or Kind.Meal => "Cook it in the pot: stand at a lit campfire or a stove.",
                    _            => "That's made in a machine.",
                };
            else if (Items.IsSlipway(recipe.Output)
                   && (count > 1 || HasOrMaking(recipe.Output)))
            {
                // A slipway is made one at a time, and only when none is carried, being made or
                // queued.
                why = "One is all you need: you already have a " + Items.Name(recipe.Output) + " to place.";
            }
            else if (_queue.Count >= MostOrders) why = "Your queue is full.";
            else if (Affordable(recipe) < count)
            {
                // Looks for an input short of the full amount. If none is short, the shortfall
                // comes only from the queue, and the line below names it.
                foreach (var (item, amount) in recipe.Inputs)
                    if (_inventory == null || _inventory.Count(item) < amount * count)
                    {
                        why = $"Needs {amount * count} {Items.Name(item)}.";
                        break;
                    }
            }
            // The queue is only named when nothing else is in the way.
            if (why == null && Affordable(recipe) < count) why = "What you carry is spoken for by your queue.";
            return why == null;
        }

        /// <summary>Asks the server to queue <paramref name="count"/> of recipe <paramref name="id"/>.</summary>
        public void RequestCraft(string id, int count = 1) => ServerCraft(id, count);

        [ServerRpc]
        void ServerCraft(string id, int count)
        {
            var r = Recipes.Get(id);
            // The server runs the same CanMake as the client, against its own position, bag and
            // queue, and bounds count to 1..MostAtOnce.
            if (r == null || count < 1 || count > MostAtOnce || !CanMake(r, count, out _)) return;
            // A repeat of the last order's recipe joins that entry instead of taking a new slot.
            if (_queue.Count > 0 && _queue[_queue.Count - 1].Recipe == id)
                _queue[_queue.Count - 1] = new CraftOrder { Recipe = id, Count = _queue[_queue.Count - 1].Count + count };
            else _queue.Add(new CraftOrder { Recipe = id, Count = count });
            // Starts at once if nothing is being made.
            StartNext();
        }

        /// <summary>Whether <paramref name="item"/> is in the player's bag, being made, or queued.</summary>
        bool HasOrMaking(string item)
            => (_inventory != null && _inventory.Count(item) > 0) || Making?.Output == item
               || _queue.Any(o => Recipes.Get(o.Recipe)?.Output == item);

        /// <summary>From the panel: take out order <paramref name="index"/> (or what is being
        /// made, at -1).</summary>
        [ServerRpc]
        public void RequestCancel(int index)
        {
            // A queued order has taken nothing yet, so removing it gives nothing back.
            if (index >= 0 && index < _queue.Count) _queue.RemoveAt(index);
            else if (index < 0 && Making != null)
            {
                // What was taken goes back: stopping is not spending.
                foreach (var (item, amount) in _taken) _inventory.AddItem(item, amount);
                _taken.Clear();
                _recipe.Value = "";
                StartNext();
            }
        }

        /// <summary>
        /// Starts the first piece that can be made, taking one piece of an order at a time. Orders
        /// that cannot be served are dropped with a message. Does nothing while a craft runs.
        /// </summary>
        void StartNext()
        {
            while (Making == null && _queue.Count > 0)
            {
                var order = _queue[0];
                var r = Recipes.Get(order.Recipe);
                // The piece is counted off the order before the checks, so a failing piece is
                // never retried.
                if (order.Count <= 1) _queue.RemoveAt(0);
                else _queue[0] = new CraftOrder { Recipe = order.Recipe, Count = order.Count - 1 };
                // Recipes no longer known are dropped silently.
                if (r == null) continue;
                // The inputs or the room for the output may have gone meanwhile.
                var missing = r.Inputs.FirstOrDefault(i => _inventory.Count(i.Item1) < i.Item2);
                if (missing.Item1 != null || _inventory.Room(r.Output, r.OutputCount) < r.OutputCount)
                {
                    // Here _queue[0] is the rest of the same order, dropped too because it would
                    // fail the same way. A single-piece order was already removed above.
                    if (order.Count > 1) _queue.RemoveAt(0);
                    _inventory.ServerSay(missing.Item1 != null
                        ? $"{r.Name}: you've run out of {Items.Name(missing.Item1)}."
                        : $"There's no room in your bag for the {Items.Name(r.Output)}.");
                    continue;
                }
                // _taken now holds this craft's inputs only.
                _taken.Clear();
                foreach (var (item, amount) in r.Inputs)
                {
                    _inventory.Take(item, amount, _taken);
                }
                _recipe.Value = r.Id;
                _startTick.Value = TimeManager.Tick;
                // Being practised at it makes the work faster.
                float seconds = r.Seconds * Skills.Faster(LevelFor(r));
                // Rounded up to whole ticks: 4.8 s at a TickDelta of 0.02 s is 240 ticks.
                _doneTick.Value = TimeManager.Tick + (uint) Mathf.CeilToInt(seconds / (float) TimeManager.TickDelta);
                Debug.Log($"[Prinodex] Player {OwnerId} started {r.Name.ToLowerInvariant()} ({seconds:F1} s).");
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Unsubscribed in OnStopServer.
            TimeManager.OnTick += ServerTick;
            // Carry on with what was saved for this character.
            Restore(CharacterService.SavedState(CharacterService.KeyOf(Owner)));
        }

        /// <summary>What a save of the player records about what they are making
        /// (server only): what is left of the craft in time, and the queue.</summary>
        public void SaveInto(CharacterState state)
        {
            if (TimeManager == null) return;
            state.Making = Making != null ? Making.Id : "";
            // The Min keeps the uint subtraction from wrapping when the tick is already past
            // _doneTick; the time left is then 0.
            state.MakingLeft = Making != null
                                   ? Mathf.Max(0f, (float) TimeManager.TicksToTime(_doneTick.Value - Math.Min(_doneTick.Value, TimeManager.Tick)))
                                   : 0f;
            state.Taken.Clear();
            // Taken is saved only while a craft runs, so a restored craft can still be refunded on
            // cancel.
            if (Making != null)
                foreach (var (item, amount) in _taken)
                    state.Taken.Add(new SavedStack { Item = item, Amount = amount });
            state.Queue.Clear();
            foreach (var o in _queue)
                state.Queue.Add(new SavedOrder { Recipe = o.Recipe, Count = o.Count });
        }

        /// <summary>Takes over the queue and a craft in progress from the saved player: what it
        /// had put in and how far it had got. Unknown recipes do not come back.</summary>
        void Restore(CharacterState saved)
        {
            // Nothing to take over for a character that was never saved.
            if (saved == null || !saved.Saved) return;
            if (saved.Queue != null)
                foreach (var o in saved.Queue)
                    if (Recipes.Get(o.Recipe) != null && o.Count > 0 && _queue.Count < MostOrders)
                        _queue.Add(new CraftOrder { Recipe = o.Recipe, Count = Mathf.Min(o.Count, MostAtOnce) });
            if (!string.IsNullOrEmpty(saved.Making))
            {
                var recipe = Recipes.Get(saved.Making);
                if (recipe != null)
                {
                    _taken.Clear();
                    if (saved.Taken != null) foreach (var t in saved.Taken) _taken.Add((t.Item, t.Amount));
                    // The saved time left cannot exceed the recipe's base time.
                    float seconds = Mathf.Clamp(saved.MakingLeft, 0f, recipe.Seconds);
                    _doneTick.Value = TimeManager.Tick + (uint) Mathf.CeilToInt(seconds / (float) TimeManager.TickDelta);
                    uint span = (uint) Mathf.CeilToInt(recipe.Seconds * Skills.Faster(LevelFor(recipe)) / (float) TimeManager.TickDelta);
                    // The start is set a full span before the end so Progress resumes partway: a
                    // 300-tick span with 100 ticks left shows 2/3 done. The start is floored at
                    // tick 0.
                    _startTick.Value = _doneTick.Value > span ? _doneTick.Value - span : 0;
                    _recipe.Value = recipe.Id;
                }
            }
            // The queue is not started here; the first ServerTick does it.
            _resume = _queue.Count > 0;
            if (Making != null || _resume)
                Debug.Log($"[Prinodex] Player {OwnerId}'s crafting carries on: {(Making != null ? $"{Making.Name.ToLowerInvariant()} ({saved.MakingLeft:F1} s left), " : "")}{_queue.Count} order(s) waiting.");
        }

        bool _resume;

        public override void OnStopServer()
        {
            base.OnStopServer();
            if (TimeManager != null) TimeManager.OnTick -= ServerTick;
        }

        void ServerTick()
        {
            Recipe recipe = Making;
            if (recipe == null && _resume)
            {
                _resume = false;
                StartNext();               // the restored queue, from the top
                return;
            }
            // Waits for the done tick. Nothing happens while idle.
            if (recipe == null || TimeManager.Tick < _doneTick.Value) return;

            string work = Skills.ForRecipe(recipe);
            int made = recipe.OutputCount;                      // a skilled metalworker sometimes gets one more
            // The extra piece needs metalwork and an output that has a material.
            if (work == "metalwork" && Materials.Of(recipe.Output) != null && UnityEngine.Random.value < Skills.ExtraChance(LevelFor(recipe))) made++;
            _inventory.AddItem(recipe.Output, made);
            if (work != null && _skills != null)                // practised by making
                _skills.Practise(work, Mathf.RoundToInt(Skills.Practice(Skills.WorkLevel(_taken.Select(t => t.Item1))) * Mathf.Clamp(recipe.Seconds / 6f, 0.5f, 3f)));
            // A finished slipway takes down the player's empty one, if there is one.
            if (Items.IsSlipway(recipe.Output) && ShipyardSlip.ServerClearEmpty(CharacterService.KeyOf(Owner), OwnerId) > 0)
                _inventory.ServerSay("Your empty slipway has been taken down: this new one replaces it.");
            // Cleared before StartNext so the loop there can begin the next piece.
            _recipe.Value = "";
            Done(recipe.Id);
            Debug.Log($"[Prinodex] Player {OwnerId} made {made} {Items.Name(recipe.Output)}.");
            StartNext();
        }

        /// <summary>
        /// Plays for every observer, not only the owner.
        /// </summary>
        [ObserversRpc]
        void Done(string id) => Sound.Play("gather", transform.position + Vector3.up, 0.6f, 1.2f);
    }
}
