using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Ship;
using UnityEngine;
using Prinodex.Net;
using Prinodex.World;

namespace Prinodex.Player
{
    /// <summary>Health and hunger. The server counts them (exact, fractional); clients see a
    /// number precise to a tenth, which is all an HUD needs.</summary>
    [RequireComponent(typeof(PlayerMover))]
    public sealed class PlayerVitals : NetworkBehaviour, IDamageable, IProtectable
    {
        public readonly SyncVar<float> _health = new(VitalsRules.MaxHealth);
        public readonly SyncVar<float> _hunger = new(80f);
        public readonly SyncVar<bool> _dead = new();
        /// <summary>Active meal buffs, synchronised so the owner sees them.
        /// Written by the server.</summary>
        public readonly SyncList<BuffState> _buffs = new();
        /// <summary>
        /// The server keeps these unrounded values; the SyncVars above carry them rounded to a
        /// tenth. Their starting values match the SyncVars' starting values, so nothing is resent
        /// before the first change.
        /// </summary>
        float _healthExact = VitalsRules.MaxHealth, _hungerExact = 80;
        float _lastDamageTime = -999;
        /// <summary>When this client last saw this player's health drop.</summary>
        public float LastHurtTime { get; private set; } = -999;
        float _mealLeft, _mealRate;
        float _testDamageAt = -1;
        /// <summary>Whether the player was lost to the abyss (cleared on respawn).</summary>
        public bool LostToAbyss { get; private set; }
        /// <summary>Spawn protection: until this time you can't be hurt
        /// by another player. Synchronised so the HUD reads it.</summary>
        public readonly SyncVar<float> _protectedUntil = new(-1f);
        readonly SpawnProtection.Kills _kills = new();
        public int LastHurtBy { get; private set; } = -1;
        public float LastHurtByAt { get; private set; } = -999;
        bool _repeatKill;
        public readonly SyncVar<bool> _toReviver = new();
        public bool ToReviver => _toReviver.Value;
        float _respawnAt;
        PlayerMover _mover;

        public float Health => _health.Value;
        public float Hunger => _hunger.Value;
        public bool IsDead => _dead.Value;
        public bool IsHungry => VitalsRules.IsHungry(Hunger);
        public string DamageName => $"player {OwnerId}";
        public bool IsPlayer => true;
        /// <summary>Fires on clients when health drops.</summary>
        public event Action Hurt;

        /// <summary>Your own vitals.</summary>
        public static PlayerVitals Mine { get; private set; }
        /// <summary>The buffs currently held.</summary>
        public IReadOnlyList<BuffState> Buffs => _buffs;
        // The synchronised tick clock; wall time while there's no tick clock.
        float Now => TimeManager != null ? (float)TimeManager.TicksToTime(TimeManager.Tick) : UnityEngine.Time.time;

        /// <summary>
        /// Never negative, even for a buff that has not been removed yet.
        /// </summary>
        public float BuffSecondsLeft(BuffState buff) => UnityEngine.Mathf.Max(0f, buff.Ends - Now);

        /// <summary>How much protection's left (0 if none); −1 means none.</summary>
        public float ProtectionLeft => _protectedUntil.Value >= 0f ? UnityEngine.Mathf.Max(0f, _protectedUntil.Value - Now) : 0f;
        public bool IsProtected => ProtectionLeft > 0f;
        /// <summary>Whether the shimmer's showing, for the HUD.</summary>
        public bool Shimmering { get { var s = GetComponent<PlayerShimmer>(); return s != null && s.Showing; } }

        /// <summary>The factor of a buff while it's active; 1 otherwise.</summary>
        public float Factor(Meals.Buff buff)
        {
            foreach (var b in _buffs)
                if (b.Buff == buff && b.Ends > Now) return Meals.Factor(buff, b.Level);
            return 1f;
        }

        /// <summary>Your own factor for a buff; 1 if there are no local vitals.</summary>
        public static float LocalFactor(Meals.Buff buff) => Mine != null ? Mine.Factor(buff) : 1f;

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (IsOwner) Mine = this;
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            // Clears Mine only if it still points here, so a newer owner isn't dropped.
            if (Mine == this) Mine = null;
        }

        public override void Awake()
        {
            base.Awake();
            _mover = GetComponent<PlayerMover>();
            // On clients, a drop in health counts as being hurt: raise Hurt and play
            // the hurt sound, louder for a bigger drop.
            _health.OnChange += (pv, nv, asServer) =>
            {
                // Synced health only moves in steps of 0.1, so this threshold ignores float noise.
                // Volume is 0.5 + drop/40, capped at 1: a drop of 8 gives 0.7, and a drop of 20 or
                // more gives 1.
                if (!asServer && nv < pv - 0.05f)
                {
                    LastHurtTime = UnityEngine.Time.time;
                    Hurt?.Invoke();
                    Sound.Play("hurt", transform.position + UnityEngine.Vector3.up * 1.5f,
                        UnityEngine.Mathf.Clamp(0.5f + (pv - nv) / 40f, 0.5f, 1f));
                }
            };
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            TimeManager.OnTick += ServerTick;
            SpawnProtection.Acted += EndProtection;
            if (LaunchArgs.Current.CombatTest) _testDamageAt = UnityEngine.Time.time + 10f;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // TimeManager may already be gone when the server stops.
            if (TimeManager != null) TimeManager.OnTick -= ServerTick;
            SpawnProtection.Acted -= EndProtection;
        }

        void EndProtection(int clientId)
        {
            // Acted is raised for every client, so only this owner's action ends this protection.
            if (clientId != OwnerId || !IsProtected) return;
            _protectedUntil.Value = -1f;
            UnityEngine.Debug.Log($"[Prinodex] Player {OwnerId}'s spawn protection ended: they attacked or took a helm.");
            var inv = GetComponent<PlayerInventory>();
            if (inv != null) inv.ServerSay("Your protection has ended.");
        }

        /// <summary>The labs' door: drop a player's spawn protection by hand.
        /// Call on the server.</summary>
        public void LabEndProtection() => _protectedUntil.Value = -1f;

        void ServerTick()
        {
            float t = (float)TimeManager.TickDelta;
            _hungerExact = VitalsRules.Drain(_hungerExact, t * Factor(Meals.Buff.WellFed));

            // A buff that's run out is gone.
            for (int i = _buffs.Count - 1; i >= 0; i--)
            {
                // An end equal to Now counts as expired, which LabEndBuffs relies on.
                if (_buffs[i].Ends > Now)
                    continue;
                UnityEngine.Debug.Log($"[Prinodex] Player {OwnerId}'s {Meals.Name(_buffs[i].Buff)} wore off.");
                _buffs.RemoveAt(i);
            }

            // -combat-test: one hit ten seconds in.
            if (_testDamageAt > 0f && UnityEngine.Time.time >= _testDamageAt)
            {
                _testDamageAt = -1f;
                ApplyDamage(new DamageInfo { Amount = 30, AttackerId = -1, Point = transform.position });
            }

            // While dead there is no regeneration. Only the respawn wait runs.
            if (_dead.Value)
            {
                if (UnityEngine.Time.time >= _respawnAt) Respawn();
                Share();
                return;
            }

            float regen = VitalsRules.Regeneration(UnityEngine.Time.time - _lastDamageTime, _hungerExact)
                * Factor(Meals.Buff.Hearty) * t;
            float heal = 0f;
            // A meal heals at _mealRate per second until its amount is spent. The amount is spent
            // even when health is already at the cap, so healing past full is lost.
            if (_mealLeft > 0f) { heal = UnityEngine.Mathf.Min(_mealLeft, _mealRate * t); _mealLeft -= heal; }
            _healthExact = UnityEngine.Mathf.Min(VitalsRules.MaxHealth, _healthExact + regen + heal);
            Share();
        }

        void Share()
        {
            // Rounding to a tenth, e.g. 57.46 to 57.5. Writing only on a visible change keeps each
            // tick from sending the same value again.
            float h = UnityEngine.Mathf.Round(_healthExact * 10f) / 10f;
            float u = UnityEngine.Mathf.Round(_hungerExact * 10f) / 10f;
            if (!UnityEngine.Mathf.Approximately(h, _health.Value)) _health.Value = h;
            if (!UnityEngine.Mathf.Approximately(u, _hunger.Value)) _hunger.Value = u;
        }

        public bool ApplyDamage(DamageInfo info)
        {
            if (!IsServerStarted || _dead.Value || info.Amount <= 0f) return false;
            // Player-on-player damage only where the zone allows it.
            if (info.FromPlayer && !ZoneRules.PlayerMayHurtPlayer(info.AttackerPosition, transform.position))
                return false;
            // A shipyard's shelter keeps other players from hurting its owner.
            if (info.FromPlayer && info.AttackerId != OwnerId && ShipyardField.Shelters(transform.position, OwnerId))
                return false;
            // No damage from crewmates, nor from any player while protected.
            if (info.FromPlayer && info.AttackerId != OwnerId
                && (Crews.SameCrew(info.AttackerId, OwnerId) || IsProtected))
                return false;
            // The stomach buff scales incoming damage.
            float amount = info.Amount * Factor(Meals.Buff.Sturdy);
            _healthExact = UnityEngine.Mathf.Max(0f, _healthExact - amount);
            // Each hit restarts the delay before regeneration.
            _lastDamageTime = UnityEngine.Time.time;
            if (info.FromPlayer) { LastHurtBy = info.AttackerId; LastHurtByAt = UnityEngine.Time.time; }
            if (info.Impulse != UnityEngine.Vector3.zero) _mover.ServerPush(info.Impulse);
            UnityEngine.Debug.Log($"[Prinodex] Player {OwnerId} took {amount:F0} damage{(info.FromPlayer ? $" from player {info.AttackerId}" : "")}: {_healthExact:F0} health left.");
            // Die runs before Share, so the zero health and the death are sent together.
            if (_healthExact <= 0f) Die();
            Share();
            return true;
        }

        /// <summary>Put back what a session saved; a negative health means none was
        /// saved and gives 60.</summary>
        public void ServerRestore(float health, float hunger)
        {
            // A restored health is at least 1, so a saved session never brings a player back dead.
            _healthExact = health < 0 ? VitalsRules.RespawnHealth : UnityEngine.Mathf.Clamp(health, 1f, VitalsRules.MaxHealth);
            _hungerExact = UnityEngine.Mathf.Clamp(hunger, 0f, VitalsRules.MaxHunger);
            Share();
        }

        /// <summary>The deep: health to nothing, unless the player is already
        /// dead, in which case this does nothing.</summary>
        public void ServerLostToAbyss()
        {
            if (_dead.Value) return;
            _healthExact = 0f;
            LostToAbyss = true;
            Die();
            Share();
        }

        void Die()
        {
            var saving = GetComponent<PlayerSaving>();
            _toReviver.Value = saving != null && ShipReviver.For(saving.Tag) != null;
            _dead.Value = true;
            // Healing still owed and every buff are lost at death.
            _mealLeft = 0f;
            _buffs.Clear();

            // Protection ends at death; note who killed us and whether it's a repeat kill.
            _protectedUntil.Value = -1f;
            // A fall into the abyss credits no killer. Otherwise the last player to hit counts,
            // given how long ago that was.
            int killer = LostToAbyss ? -1 : SpawnProtection.Killer(OwnerId, LastHurtBy, UnityEngine.Time.time - LastHurtByAt);
            // The repeat-kill flag is kept until Respawn, where it shapes the length of the fresh
            // protection.
            _repeatKill = killer >= 0 && _kills.Killed(killer, UnityEngine.Time.time);
            if (killer >= 0)
                UnityEngine.Debug.Log($"[Prinodex] Player {OwnerId} was killed by player {killer}{(_repeatKill ? ", again within ten minutes" : "")}.");

            // Where the zone says so, the pack is dropped where you fell.
            if (ZoneRules.DropsPackOnDeath(transform.position, LostToAbyss))
            {
                var inv = GetComponent<PlayerInventory>();
                if (inv != null && LootChest.ServerDropPack(inv, transform.position) != null)
                    inv.ServerSay($"Your pack is where you fell. Anyone can take from it for {30f:0} minutes.");
            }
            // The respawn wait uses wall time, not the tick clock.
            _respawnAt = UnityEngine.Time.time + VitalsRules.RespawnDelay;
            UnityEngine.Debug.Log($"[Prinodex] Player {OwnerId} died.");
        }

        void Respawn()
        {
            _dead.Value = false;
            LostToAbyss = false;
            _healthExact = VitalsRules.RespawnHealth;
            // The regeneration delay starts over at respawn, as if the player had just been hit.
            _lastDamageTime = UnityEngine.Time.time;
            // At the reviver if they set one, else near the home temple.
            var saving = GetComponent<PlayerSaving>();
            var reviver = saving != null ? ShipReviver.For(saving.Tag) : null;
            var spot = reviver != null ? reviver.RevivePoint : HomeTemple.RespawnNear(transform.position, OwnerId);
            _mover.ServerTeleport(spot);
            UnityEngine.Debug.Log($"[Prinodex] Player {OwnerId} respawned at {(reviver != null ? "their reviver" : "the home temple")} ({spot}).");
            // Fresh protection, by the zone and whether this was a repeat kill.
            float dur = SpawnProtection.Duration(ZoneRules.IsSafe(spot), _repeatKill);
            // The repeat-kill flag applies to one respawn only.
            _repeatKill = false;
            if (dur > 0f)
            {
                // Protection is stored on the tick clock, because clients compare it against their
                // own Now in ProtectionLeft.
                _protectedUntil.Value = Now + dur;
                UnityEngine.Debug.Log($"[Prinodex] Player {OwnerId} is protected for {dur:F0} s.");
                var inv = GetComponent<PlayerInventory>();
                // From 120 s up, the time is shown in minutes: 180 reads "3 minutes", and 90 reads
                // "90 seconds".
                if (inv != null) inv.ServerSay($"You're protected for {(dur >= 120f ? $"{dur / 60f:0} minutes" : $"{dur:0} seconds")}. Attacking or taking a helm ends it.");
            }
        }

        public bool Eat(string item)
        {
            if (!IsServerStarted || _dead.Value || !Items.TryGetFood(item, out var food))
                return false;
            // Meal healing stacks. The amount still owed grows, and the rate is never lowered. For
            // example, 20 left at 2/s, then a meal healing 30 over 10 s: 50 left at max(2, 50/10)
            // = 5/s, so it is done in 10 s.
            _mealLeft += food.Heal;
            _mealRate = UnityEngine.Mathf.Max(_mealRate, _mealLeft / food.Seconds);
            _hungerExact = UnityEngine.Mathf.Min(VitalsRules.MaxHunger, _hungerExact + food.Hunger);
            UnityEngine.Debug.Log($"[Prinodex] Player {OwnerId} ate {Items.Name(item)}: health {_healthExact:F0} (+{food.Heal:F0} over {food.Seconds:F0} s), hunger {_hungerExact:F0}.");
            if (Meals.Of(item) is { } meal && meal.Buff != Meals.Buff.None)
                GainBuff(meal);
            Share();
            return true;
        }

        /// <summary>Gain a meal's buff: its duration depends on the level
        /// and known recipes, and the meals rules pick whether it takes a slot or is added.</summary>
        void GainBuff(Meals.Meal meal)
        {
            // Without a PlayerKnowledge this is an empty set: no seasoning, and the default number
            // of buffs.
            var roster = new HashSet<string>(GetComponent<PlayerKnowledge>()?.Owned ?? Array.Empty<string>());
            float fresh = Meals.Duration(meal.Level, roster.Contains("provisions.seasoning"));
            var gained = new BuffState { Buff = meal.Buff, Level = meal.Level, Ends = Now + fresh };
            int slot = Meals.Slot(_buffs.Select(b => b.Buff).ToList(), _buffs.Select(b => b.Ends).ToList(), meal.Buff, Meals.MostBuffs(roster));
            // A negative slot means there is room for a new buff.
            if (slot < 0) _buffs.Add(gained);
            else _buffs[slot] = gained;
            UnityEngine.Debug.Log($"[Prinodex] Player {OwnerId} is {Meals.Name(meal.Buff)} (level {meal.Level}) for {fresh / 60f:F1} min: {Meals.Describe(meal.Buff, meal.Level)}.");
        }

        /// <summary>Remaining time in seconds, per buff — relative, because the
        /// clock doesn't carry over between sessions.</summary>
        public List<SavedBuff> BuffsToSave()
        {
            // Now is read once, so every saved buff is measured from the same instant.
            var now = Now;
            var saved = new List<SavedBuff>();
            foreach (var b in _buffs)
                if (b.Ends > now) saved.Add(new SavedBuff { Buff = b.Buff.ToString(), Level = b.Level, SecondsLeft = b.Ends - now });
            return saved;
        }

        public void ServerRestoreBuffs(List<SavedBuff> saved)
        {
            if (saved == null) return;
            foreach (var b in saved)
                if (Enum.TryParse<Meals.Buff>(b.Buff, out var buff) && buff != Meals.Buff.None && b.SecondsLeft > 0)
                    _buffs.Add(new BuffState { Buff = buff, Level = UnityEngine.Mathf.Max(1, b.Level), Ends = Now + b.SecondsLeft });
        }

        /// <summary>Labs' door: end every buff now — the expiry check removes them
        /// on the next server tick. Server-side.</summary>
        public void LabEndBuffs()
        {
            for (int i = 0; i < _buffs.Count; i++)
                _buffs[i] = new BuffState { Buff = _buffs[i].Buff, Level = _buffs[i].Level, Ends = Now };
        }

        /// <summary>Labs' door: health to nothing, dying as any death does (the pack where
        /// the zone drops it); yielded, it waits for that to settle. Server-side.</summary>
        public System.Collections.IEnumerator ServerKill()
        {
            _healthExact = 0f;
            Die();
            Share();
            yield return new UnityEngine.WaitForSeconds(0.5f);
        }

        /// <summary>Labs' door: back now rather than after the wait, at the reviver or the
        /// home temple; yielded, it waits for the landing. Server-side.</summary>
        public System.Collections.IEnumerator ServerRespawn()
        {
            Respawn();
            Share();
            yield return new UnityEngine.WaitForSeconds(1f);
        }
    }
}
