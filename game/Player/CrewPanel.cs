/*
 * Draws the crew page as an immediate-mode GUI window and opens or closes it from the keyboard.
 * Update opens it on the crew key and closes it on Esc. Show and Hide hand the mouse cursor and
 * the shared LocalPlayer.InputLocked flag back and forth. OnGUI picks one of three views from
 * Crews.Instance and the local player's crew number, and passes every button press on to Crews as
 * a request.
 */
using Prinodex.Core;
using Prinodex.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Prinodex.Player
{
    /// <summary>
    /// The crew page: found a crew and show its code, join one with the code, or look at the
    /// roster and see who's away.
    /// </summary>
    public sealed class CrewPanel : MonoBehaviour
    {
        /// <summary>
        /// Static so other screens can tell the page is up; the escape menu will not open while it
        /// is.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>The local player's client id, set by the player's own component once it has one.</summary>
        public int Me { get; set; } = -1;

        /// <summary>
        /// The typed join code. It is cleared on each Show and upper-cased on every draw, so
        /// RequestJoin always receives upper case.
        /// </summary>
        string _code = "";
        /// <summary>
        /// Created lazily inside OnGUI, because GUI.skin can only be read during OnGUI.
        /// </summary>
        GUIStyle _big, _wrap;
        GUIStyle _rich;
        Vector2  _scroll;

        void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) return;

            if (!IsOpen)
            {
                // Opening needs the crew key and no screen already holding input, so this page
                // never stacks over a menu that has locked input.
                if (Controls.Pressed(Act.Crew) && !LocalPlayer.InputLocked) Show();
            }
            else if (keyboard.escapeKey.wasPressedThisFrame) Hide();
        }

        void OnDisable()
        {
            // Passing false clears the open flag and the input lock without locking the cursor
            // again.
            if (IsOpen) Hide(false);
        }

        void Show()
        {
            IsOpen = true;
            _code  = "";
            // Locks player input and frees the cursor so the buttons and the text field can be
            // used.
            LocalPlayer.InputLocked = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible   = true;
        }

        void Hide(bool toGame = true)
        {
            IsOpen = false;
            LocalPlayer.InputLocked = false;
            if (toGame) Cursor.lockState = CursorLockMode.Locked;
            // Dropping keyboard focus keeps the code field from holding on to keystrokes after the
            // page closes.
            GUIUtility.keyboardControl = 0;
        }

        void OnGUI()
        {
            if (!IsOpen || ScreenshotMode.HideOverlays) return;
            if (_big == null)
                _big = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold,
                                                     alignment = TextAnchor.MiddleCenter };
            if (_wrap == null) _wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };

            // A 460 by 400 box centred on screen; at 1920 by 1080 it spans x 730 to 1190 and y 340
            // to 740.
            GUILayout.BeginArea(new Rect(Screen.width / 2f - 230, Screen.height / 2f - 200, 460, 400), GUI.skin.box);
            GUILayout.Label("<b>Crew</b>", new GUIStyle(GUI.skin.label)
                { richText = true, fontSize = 18 });

            var crews   = Crews.Instance;
            // 0 means no crew, both when the player has none and when there is no Crews object.
            int mine    = crews != null ? crews.CrewOf(Me) : 0;

            if (crews == null)
            {
                GUILayout.Label("There are no crews here.", _wrap);
            }
            else if (mine == 0)
            {
                GUILayout.Label("You're not in a crew. A crew shares its ships, slipways and mooring posts: " +
                                "crewmates can take the helm of a parked ship, build at its slipway and pack up its posts.", _wrap);
                if (GUILayout.Button("Start a crew")) crews.RequestCreate();
                GUILayout.Space(10f);
                GUILayout.Label("Or join a crew with its code:");
                GUILayout.BeginHorizontal();
                GUI.SetNextControlName("CrewCode");
                // The field accepts at most 8 characters.
                _code = GUILayout.TextField(_code, 8, GUILayout.Width(150f)).ToUpperInvariant();
                // Return submits only when something has been typed, while the Join button sends
                // the field as it is, even empty.
                if (GUILayout.Button("Join")
                    || (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return && _code.Length > 0))
                    crews.RequestJoin(_code);
                GUILayout.EndHorizontal();
            }
            else
            {
                GUILayout.Label("Your crew's code (friends type it in their crew panel to join):", _wrap);
                GUILayout.Label(Crews.MyCode ?? "...", _big);

                var roster = Crews.MyRoster;
                bool iAmCaptain = false;
                // The captain controls below appear only if the local player's own roster entry is
                // marked Captain.
                foreach (var m in roster) iAmCaptain |= m.Me && m.Captain;

                GUILayout.Label($"In the crew ({roster.Count}/{CrewBook.MaxMembers}), still yours while they're away:");
                _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(150f));
                foreach (var m in roster)
                {
                    GUILayout.BeginHorizontal();
                    string line = (m.Captain ? "Captain " : "") + m.Name + (m.Me ? " (you)" : "")
                                + "   <color=" + (m.Online ? "#9be39b>here" : "#aaaaaa>away") + "</color>";
                    _rich ??= new GUIStyle(GUI.skin.label) { richText = true };
                    GUILayout.Label(line, _rich);
                    // A captain gets these buttons on every row but their own.
                    if (iAmCaptain && !m.Me)
                    {
                        if (GUILayout.Button("Make captain", GUILayout.Width(100f))) crews.RequestMakeCaptain(m.Key);
                        if (GUILayout.Button("Remove", GUILayout.Width(70f)))         crews.RequestRemove(m.Key);
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndScrollView();

                GUILayout.BeginHorizontal();
                if (iAmCaptain && GUILayout.Button("New code")) crews.RequestNewCode();
                if (GUILayout.Button("Leave the crew")) crews.RequestLeave();
                GUILayout.EndHorizontal();
            }

            // The latest message from Crews stays visible for 6 seconds of unscaled time, which
            // keeps counting while timeScale is 0.
            if (Crews.LastSaid != null && Time.unscaledTime - Crews.LastSaidAt < 6f)
                GUILayout.Label(Crews.LastSaid, _wrap);

            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close (Esc)")) Hide();
            GUILayout.EndArea();
        }
    }
}
