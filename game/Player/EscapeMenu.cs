using FishNet.Object;
using Prinodex.Core;
using Prinodex.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Prinodex.Player
{
    /// <summary>
    /// The Esc menu: Resume, a respawn at home, Settings, Log out and Quit to desktop. Logging out or
    /// quitting goes through PlayerLogout when there is one.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class EscapeMenu : NetworkBehaviour
    {
        enum Page { Closed, Main, Settings }

        /// <summary>
        /// The client button (unscaled time) and the server RPC (scaled time) each enforce this gap
        /// on their own.
        /// </summary>
        const float RespawnCooldown = 10f;   // seconds between home temple spawns

        Page _page;
        PlayerLogout _logout;
        /// <summary>
        /// Starting far in the past means the first respawn is never on cooldown: 0 - (-99) is at
        /// least 10.
        /// </summary>
        float _respawnedAt = -99f;
        float _serverRespawnAt = -99f;

        public static bool IsOpen { get; private set; }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Only the owning client wires the test handles and reads its own PlayerLogout.
            if (!IsOwner) return;

            _logout = GetComponent<PlayerLogout>();
            GameSettings.Load();
            FrontEnd.TestMenu    = TestMenu;
            FrontEnd.TestLogOut  = () => _logout?.Begin(false);
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            if (!IsOwner) return;

            // Closing here gives back InputLocked and the cursor lock, which an open menu would
            // otherwise leave set.
            if (_page != Page.Closed) Close();
            FrontEnd.TestMenu   = null;
            FrontEnd.TestLogOut = null;
        }

        void Update()
        {
            if (!IsOwner) return;
            if (FrontEnd.Showing) return;              // the title menu owns Esc until the world is up
            if (Keyboard.current == null) return;

            // Esc backs out of Settings first; a fresh press closes (or opens) the menu. It does not open
            // while the crew page, the chart or the admin page is up, while input is locked, or mid-logout.
            if (Controls.EscapePressed)
            {
                // Esc first steps back from Settings to Main and only closes on the next press.
                if (_page == Page.Settings) _page = Page.Main;
                else if (_page == Page.Main) Close();
                else if (!CrewPanel.IsOpen && !ChartPanel.IsOpen && !AdminPanel.IsOpen && !LocalPlayer.InputLocked
                         && (_logout == null || !_logout.Busy))
                    Open();
            }
        }

        void Open()
        {
            _page   = Page.Main;
            IsOpen  = true;
            LocalPlayer.InputLocked = true;
            Cursor.lockState = CursorLockMode.None;
        }

        void Close()
        {
            _page   = Page.Closed;
            IsOpen  = false;
            LocalPlayer.InputLocked = false;
            Cursor.lockState = CursorLockMode.Locked;
        }

        /// <summary>Test handle on the menu: 0 shut, 1 the escape menu, 2 its settings.</summary>
        void TestMenu(int page)
        {
            if (page == 0) { Close(); return; }
            Open();
            // Any page other than 0 or 2 opens the main page.
            _page = page == 2 ? Page.Settings : Page.Main;
        }

        // ------------------------------------------------------------------ respawn

        [ServerRpc]
        void RequestRespawn()
        {
            // The server keeps its own stamp, so repeated RPCs within 10 s are dropped whatever
            // the client shows.
            if (Time.time - _serverRespawnAt < RespawnCooldown) return;
            _serverRespawnAt = Time.time;

            var mover = GetComponent<PlayerMover>();
            if (mover == null) return;
            var dest = HomeTemple.RespawnNear(transform.position, OwnerId);
            Debug.Log($"[Prinodex] Player {OwnerId} respawned from the menu at the home temple ({dest}).");
            mover.ServerTeleport(dest);
        }

        // ------------------------------------------------------------------ GUI

        void OnGUI()
        {
            if (!IsOwner || _page == Page.Closed || ScreenshotMode.HideOverlays) return;

            // A depth of -50 draws this over GUI with a higher depth.
            GUI.depth = -50;
            float s = MenuStyle.S;
            int w = Screen.width, h = Screen.height;
            MenuStyle.Fill(new Rect(0, 0, w, h), new Color(MenuStyle.Ink.r, MenuStyle.Ink.g, MenuStyle.Ink.b, 0.62f));

            float left = w * 0.5f - 300 * s;
            float top  = h * 0.22f;

            if (_page == Page.Main)
            {
                DrawMain(left, top, s);
            }
            else if (SettingsPanel.Draw(left, top))
            {
                _page = Page.Main;
            }
        }

        void DrawMain(float left, float top, float s)
        {
            MenuStyle.Shadowed(new Rect(left, top, 600 * s, 60 * s), "Menu", MenuStyle.Heading, 2f * s);
            MenuStyle.Fill(new Rect(left + 6 * s, top + 62 * s, 200 * s, 2 * s),
                           new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.8f));
            float y = top + 96 * s;

            if (MenuStyle.MenuButton(new Rect(left, y, 600 * s, 56 * s), "Resume"))
            {
                Close();
            }
            y += 62 * s;

            bool ready = Time.unscaledTime - _respawnedAt >= RespawnCooldown;
            // The countdown rounds up. Pressed 2.4 s ago gives ceil(10 - 2.4) = 8 s.
            string label = ready ? "Respawn at home" : $"Respawn at home  ({Mathf.CeilToInt(RespawnCooldown - (Time.unscaledTime - _respawnedAt))} s)";
            if (MenuStyle.MenuButton(new Rect(left, y, 600 * s, 56 * s), label, ready))
            {
                // The stamp is set before the RPC, so the button counts down even if the server
                // refuses.
                _respawnedAt = Time.unscaledTime;
                RequestRespawn();
                Close();
            }
            y += 62 * s;

            if (MenuStyle.MenuButton(new Rect(left, y, 600 * s, 56 * s), "Settings"))
            {
                _page = Page.Settings;
            }
            y += 62 * s;

            if (MenuStyle.MenuButton(new Rect(left, y, 600 * s, 56 * s), "Log out"))
            {
                Leave(false);
            }
            y += 62 * s;

            if (MenuStyle.MenuButton(new Rect(left, y, 600 * s, 56 * s), "Quit to desktop"))
            {
                Leave(true);
            }
            y += 62 * s + 16 * s;

            MenuStyle.Shadowed(new Rect(left + 6 * s, y, 600 * s, 60 * s),
                               "Logging out or quitting stows your ships with you after a short countdown, unless one is in a fight.",
                               MenuStyle.Small, 1f * s, new Color(1f, 1f, 1f, 0.6f));
        }

        /// <summary>Log out to the title menu, or quit. Handed to PlayerLogout when there is one;
        /// otherwise quitting quits straight away.</summary>
        void Leave(bool quit)
        {
            _page  = Page.Closed;
            // Only the page and IsOpen are reset. InputLocked and the cursor stay as Open left
            // them.
            IsOpen = false;     // the menu is out of the way now
            if (_logout != null) _logout.Begin(quit);
            else if (quit) Application.Quit();
        }
    }
}
