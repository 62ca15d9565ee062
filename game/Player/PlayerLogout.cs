/*
 * Runs a player's log-out on both sides of the network. On the owner, Begin locks input and calls
 * RequestLogout on the server. The server checks whether the player's ships are engaged, sets a 5
 * or 60 second deadline, and answers with TargetStarted so the owner can show a countdown. When
 * the deadline passes, the server's Update stows the ships and sends TargetGo, which returns the
 * client to the title or quits. During the countdown, Esc or the Cancel button clears the server's
 * pending flag. OnStopServer stows when the object stops without a finished log-out, and
 * OnStartServer brings stowed ships back.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Object;
using Prinodex.Core;
using Prinodex.Ship;
using Prinodex.Net;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>Quit to menu. 5 seconds, or 60 while your ship is in a fight, in which case
    /// it isn't stowed and stays in the world. Always yours to cancel.</summary>
    public sealed class PlayerLogout : NetworkBehaviour
    {
        /// <summary>
        /// Server-side state. _pending runs from RequestLogout until the deadline fires or
        /// RequestCancel clears it. _done records that the stow has already happened, so a repeat
        /// request or OnStopServer won't stow twice.
        /// </summary>
        private bool _pending;
        private bool _done;
        /// <summary>
        /// Server Time.time at which the log-out fires. It is set in RequestLogout and compared in
        /// Update, so both use the same clock.
        /// </summary>
        private float _deadline;

        private List<ShipStowing.Player> Players()
        {
            // The owner's entry is built from the same fields as ServerPlayers, so ShipsFor and
            // Engagement treat the leaving player like everyone else.
            var list = ServerPlayers(ServerManager);
            // If this player isn't among them, add them from here.
            if (!list.Exists(p => p.Id == OwnerId))
            {
                var mover     = GetComponent<PlayerMover>();
                var vitals    = GetComponent<PlayerVitals>();
                // Without PlayerVitals the entry reads as never hurt: LastHurtBy is -1 and
                // LastHurtAgo is 999 seconds.
                list.Add(new ShipStowing.Player
                {
                    Id          = OwnerId,
                    Position    = transform.position,
                    Aboard      = mover != null ? mover.SimShip        : null,
                    GrappledTo  = mover != null ? mover.SimAnchorShip  : null,
                    LastHurtBy  = vitals != null ? vitals.LastHurtBy : -1,
                    LastHurtAgo = vitals != null ? Time.time - vitals.LastHurtByAt : 999f,
                });
            }
            return list;
        }

        /// <summary>Every player on the server.</summary>
        public static List<ShipStowing.Player> ServerPlayers(ServerManager serverManager)
        {
            var list = new List<ShipStowing.Player>();
            foreach (var connection in serverManager.Clients.Values)
            {
                var body = connection.FirstObject;
                // A client with no first object has no body to read, so it is left out of the
                // list.
                if (body == null) continue;
                var mover  = body.GetComponent<PlayerMover>();
                var vitals = body.GetComponent<PlayerVitals>();
                list.Add(new ShipStowing.Player
                {
                    Id          = connection.ClientId,
                    Position    = body.transform.position,
                    Aboard      = mover != null ? mover.SimShip        : null,
                    GrappledTo  = mover != null ? mover.SimAnchorShip  : null,
                    LastHurtBy  = vitals != null ? vitals.LastHurtBy : -1,
                    LastHurtAgo = vitals != null ? Time.time - vitals.LastHurtByAt : 999f,
                });
            }
            return list;
        }

        private void Update()
        {
            // Both flags change before stowing and disconnecting, so the OnStopServer that follows
            // the disconnect sees _done and does not stow a second time.
            if (IsServerStarted && _pending && Time.time >= _deadline)
            {
                _pending = false;
                _done    = true;
                var stowed = StowNow();
                TargetGo(Owner, stowed);
            }
            // Only the owner's copy watches for Esc.
            if (IsOwner) OwnerUpdate();
        }

        /// <summary>Bundles up whatever belongs to this player, if anything.</summary>
        private int StowNow()
        {
            var players = Players();
            var ships   = ShipStowing.ShipsFor(OwnerId, players);
            // Returns how many ships were stowed. The result is 0 when the player has no ships,
            // and also when they are engaged.
            if (ships.Count == 0) return 0;

            var reasons = ShipStowing.Engagement(ships, OwnerId, players);
            if (reasons.Count > 0)
            {
                // Left in a fight: it stays in the world, where the crew can board it and take
                // what isn't down.
                Debug.Log($"[Prinodex] Player {OwnerId} left; their ship stays in the world " +
                          $"(engaged: {string.Join("; ", reasons)}).");
                return 0;
            }

            var saving = GetComponent<PlayerSaving>();
            // Without PlayerSaving the identity is built from an empty tag and the owner id.
            var tag = saving != null ? saving.Tag : "";
            return ShipStowing.Stow(ships, ShipStowing.Identity(tag, OwnerId), StowStore.Server,
                NetworkManager);
        }

        // ----- Bringing the ship back -----

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Without a spawner or ship prefab, nothing is brought back.
            var spawner = FindFirstObjectByType<ShipSpawner>();
            if (spawner == null || spawner.ShipPrefab == null) return;

            var key = CharacterService.KeyOf(Owner);
            // Stowed ships are looked up by the character key's tag and owner id and placed at the
            // player's position. The rotation keeps only the player's yaw, so the ship comes back
            // level.
            ShipStowing.Return(ShipStowing.Identity(key.Tag, OwnerId), StowStore.Server,
                NetworkManager, spawner.ShipPrefab, transform.position,
                Quaternion.Euler(0f, transform.eulerAngles.y, 0f), OwnerId);
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // Only when the client chose to leave. A stop the server did itself (a disabled
            // host's clients) is a reset, and that must back everyone up.
            if (!_done && !ShipStowing.Quitting && ServerManager != null
                && ServerManager.Started && !LaunchArgs.Current.ShipLab)
            {
                // Set first, so a later call finds the stow already done.
                _done = true;
                StowNow();
            }
        }

        // ----- The countdown -----

        /// <summary>Begin, on a press of Esc. <paramref name="quit"/> closes the game afterwards.</summary>
        public void Begin(bool quit)
        {
            // A second press while any phase is active is ignored.
            if (_phase != Phase.None) return;
            _quit  = quit;
            _phase = Phase.Asking;
            // Input stays locked until Cancel or TargetGo releases it.
            LocalPlayer.InputLocked = true;
            RequestLogout();
        }

        public bool Busy => _phase != Phase.None;

        private enum Phase { None, Asking, Counting, Leaving }
        private Phase  _phase;
        private bool   _engaged;
        private bool   _quit;
        private string _reasons;
        private float  _endsAt;

        private void OwnerUpdate()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            // Only the Counting phase listens. While Asking, before the server answers, Esc does
            // nothing.
            if (_phase == Phase.Counting && keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
                Cancel();
        }

        private void Cancel()
        {
            // The client resets at once, whether or not the server has already fired. The server
            // ignores the cancel if it has.
            RequestCancel();
            _phase = Phase.None;
            LocalPlayer.InputLocked = false;
            // Take the mouse back.
            Cursor.lockState = CursorLockMode.Locked;
        }

        private void OnGUI()
        {
            if (!IsOwner || ScreenshotMode.HideOverlays || _phase == Phase.None) return;
            // A negative depth draws the overlay above GUI with a higher depth.
            GUI.depth = -50;
            float s = MenuStyle.S;
            int w = Screen.width, h = Screen.height;

            MenuStyle.Fill(new Rect(0, 0, w, h), new Color(MenuStyle.Ink.r, MenuStyle.Ink.g, MenuStyle.Ink.b, 0.62f));
            float x = w * 0.5f - 300f * s;
            float y = h * 0.3f;

            // The headline follows the phase. For example, Counting with _engaged true shows "Your
            // ship is in a fight", and Leaving shows "Logged out".
            string headline = _phase == Phase.Asking
                ? (_quit ? "Quitting..." : "Logging out...")
                : _phase == Phase.Leaving
                    ? "Logged out"
                    : _engaged ? "Your ship is in a fight" : (_quit ? "Quitting" : "Logging out");
            MenuStyle.Shadowed(new Rect(x, y, 600 * s, 60 * s), headline, MenuStyle.Heading, 2 * s);
            MenuStyle.Fill(new Rect(x + 6 * s, y + 62 * s, 200 * s, 2 * s),
                new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.8f));
            y += 84 * s;

            // The reason, the countdown and the Cancel button appear only while counting.
            if (_phase != Phase.Counting) return;

            string reason = _engaged
                ? $"It won't be stowed: {_reasons}. If you go now it stays in the world, " +
                  "where it can be boarded and robbed."
                : _reasons;
            // An empty reason (no ships, not engaged) skips this block, so the countdown moves up.
            if (!string.IsNullOrEmpty(reason))
            {
                MenuStyle.Shadowed(new Rect(x + 6 * s, y, 600 * s, 90 * s), reason,
                                   MenuStyle.Small, 1 * s, new Color(1, 1, 1, 0.8f));
                y += 96 * s;
            }

            // Uses unscaled time, matching _endsAt, and only for display; the server's deadline
            // decides. With 4.2 s left, CeilToInt shows "in 5 s".
            float remaining = Mathf.Max(0f, _endsAt - Time.unscaledTime);
            MenuStyle.Shadowed(new Rect(x + 6 * s, y, 600 * s, 44 * s),
                $"{(_quit ? "Quitting" : "Logging out")} in {Mathf.CeilToInt(remaining)} s",
                MenuStyle.Label, 1 * s, MenuStyle.Accent);
            y += 64 * s;

            if (MenuStyle.MenuButton(new Rect(x, y, 600 * s, 56 * s), "Cancel  (Esc)"))
                Cancel();
        }

        // ----- The RPCs themselves -----

        [ServerRpc]
        private void RequestLogout()
        {
            // Ignores a request while one is pending or after the stow has run.
            if (_pending || _done) return;

            var players = Players();
            var ships   = ShipStowing.ShipsFor(OwnerId, players);
            var reasons = ShipStowing.Engagement(ships, OwnerId, players);
            bool engaged = reasons.Count > 0;
            // Engaged means the reasons list is not empty. That gives 60 seconds; otherwise 5.
            float seconds = engaged ? 60f : 5f;
            _pending  = true;
            _deadline = Time.time + seconds;

            Debug.Log($"[Prinodex] Player {OwnerId} is logging out " +
                $"({ships.Count} ship(s), {(engaged ? "engaged: " + string.Join("; ", reasons) : "not engaged")}).");

            // The reasons travel as one "; "-joined string, which the client shows as is.
            TargetStarted(Owner, engaged, string.Join("; ", reasons), ships.Count, seconds);
        }

        [ServerRpc]
        private void RequestCancel()
        {
            if (!_pending) return;                       // too late: it has already gone
            _pending = false;
            Debug.Log($"[Prinodex] Player {OwnerId} cancelled their log-out.");
        }

        [TargetRpc]
        private void TargetStarted(NetworkConnection target, bool engaged, string reasons, int ships, float seconds)
        {
            _phase    = Phase.Counting;
            _engaged  = engaged;
            // With 1 ship it reads "Your ship is being stowed."; with 2 ships, "Your 2 ships are
            // being stowed."; with 0 ships it is empty.
            _reasons  = engaged ? reasons : (ships > 0 ? $"{(ships == 1 ? "Your ship is" : $"Your {ships} ships are")} being stowed." : "");
            // The end time is measured on the client's own clock from when this arrives, so it can
            // trail the server's deadline by the message delay.
            _endsAt   = Time.unscaledTime + seconds;
        }

        [TargetRpc]
        private void TargetGo(NetworkConnection target, int stowed)
        {
            _phase = Phase.Leaving;
            Debug.Log($"[Prinodex] Logged out ({stowed} ship(s) stowed){(_quit ? ", quitting" : ", back to the title")}.");
            LocalPlayer.InputLocked = false;

            var nm = NetworkManager;
            // Runs only when returning to the title, and before either connection stops.
            if (!_quit) FrontEnd.ReturnToTitle();   // first: the stop that follows is this log-out, not a lost connection
            // A listen server with no one left on it goes back down the way it went up.
            if (IsServerStarted) nm.ServerManager.StopConnection(true);
            nm.ClientManager.StopConnection();

            // Quitting happens after both connections have been told to stop.
            if (_quit) Application.Quit();
        }
    }
}
