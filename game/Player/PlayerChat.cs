using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Core;
using Prinodex.Net;

namespace Prinodex.Player
{
    /// <summary>
    /// Chat in two channels: what is said near you and what a crew says to
    /// its own members. Enter opens the box, Tab switches the channel, Enter
    /// sends. Lines show above the hotbar and fade after a few seconds; the
    /// last few are kept to read back. The server cleans the text, refuses
    /// crew messages from players without a crew, and limits the rate.
    /// Admins can mute players: a muted account is heard nowhere and is
    /// told so.
    /// </summary>
    public sealed class PlayerChat : NetworkBehaviour
    {
        /// <summary>
        /// Note is for the server's own notices to one player. ServerSay refuses it from clients,
        /// and its lines show with no channel tag or name.
        /// </summary>
        public enum Channel : byte { Near = 0, Crew = 1, Note = 2 }

        /// <summary>
        /// One received chat line. At is Time.unscaledTime when the line arrived on this machine,
        /// and it drives the fade in OnGUI.
        /// </summary>
        public readonly struct Line
        {
            public readonly Channel Channel;
            public readonly string Name, Text;
            public readonly float At;
            public Line(Channel channel, string name, string text, float at)
            { Channel = channel; Name = name; Text = text; At = at; }
        }

        /// <summary>Within which near-talk is heard (m).</summary>
        public const float NearRange = 100f;
        /// <summary>
        /// Characters kept after cleaning. The typing field is given the same limit.
        /// </summary>
        public const int MaxLength = 200;
        /// <summary>Messages a player may send in this long...</summary>
        public const int RateCount = 5;
        /// <summary>
        /// A send counts against the window while it is at most this many seconds old.
        /// </summary>
        public const float RateWindow = 10f;

        /// <summary>
        /// Every enabled chat on this machine. On the server, ServerSay picks its recipients from
        /// this list.
        /// </summary>
        public static readonly List<PlayerChat> All = new List<PlayerChat>();

        /// <summary>What has been heard lately on this machine. Newest last;
        /// a handful shown on screen, the rest kept to read back.</summary>
        public static readonly List<Line> Lines = new List<Line>();

        /// <summary>
        /// Seconds a line stays on screen while the box is closed. It fades out over the last
        /// FadeFor of them.
        /// </summary>
        const float ShowFor = 20f, FadeFor = 3f;
        /// <summary>
        /// Lines shown with the box closed and with it open, and the most kept in Lines before the
        /// oldest is dropped.
        /// </summary>
        const int ShownClosed = 8, ShownOpen = 14, Kept = 60;

        /// <summary>Whether this player's account is muted, synced so the
        /// owner's side knows it too.</summary>
        [System.NonSerialized] public readonly SyncVar<bool> _muted = new SyncVar<bool>();
        /// <summary>
        /// Server-side send times for the rate limit, oldest first.
        /// </summary>
        readonly Queue<float> _sent = new Queue<float>();

        /// <summary>
        /// Static, so there is one box for the whole machine, opened by the owner's chat.
        /// </summary>
        public static bool IsOpen { get; private set; }
        public bool Muted => _muted.Value;

        Channel _channel;
        string _typing = "";
        /// <summary>
        /// The frame the box opened in, so the Enter that opened it is not also taken as a send.
        /// </summary>
        int _openedFrame;
        bool _caretToEnd;
        /// <summary>
        /// The next Time.unscaledTime at which the server re-reads this account's mute.
        /// </summary>
        float _checkAt;

        void OnEnable() => All.Add(this);

        void OnDisable()
        {
            All.Remove(this);
            // Closing here gives back the input lock and the typing flag if the owner's chat goes
            // away while the box is open.
            if (IsOwner && IsOpen) Close();
        }

        /// <summary>Picks up a mute already on record for this account.</summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            _muted.Value = Admins.IsMuted(CharacterService.OwnerOf(Owner));
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Lines is static, so the owner starts its session with an empty history.
            if (IsOwner) Lines.Clear();
        }

        // --- rules ---

        /// <summary>Is a message of this channel heard over here.</summary>
        public static bool Hears(Channel channel, Vector3 speaker, Vector3 listener,
            bool sameCrew)
        {
            switch (channel)
            {
                // Comparing squared distances avoids a square root: within 100 m means a squared
                // distance of at most 10000.
                case Channel.Near: return (listener - speaker).sqrMagnitude <= NearRange * NearRange;
                case Channel.Crew: return sameCrew;
                default: return false;
            }
        }

        /// <summary>The text as it is to be shown and passed on: controls
        /// turned to spaces, ends trimmed, length clipped.</summary>
        public static string Clean(string text)
        {
            // Null and empty both come back as "", which ServerSay refuses.
            if (string.IsNullOrEmpty(text)) return "";
            var b = new StringBuilder(System.Math.Min(text.Length, MaxLength));
            foreach (char c in text)
            {
                // The length is clipped before trimming. Spaces at the ends count toward it, so
                // the result can be shorter than MaxLength.
                if (b.Length >= MaxLength) break;
                b.Append(char.IsControl(c) ? ' ' : c);
            }
            return b.ToString().Trim();
        }

        /// <summary>Whether a send at this moment is within the rate (and
        /// records it if so); times older than the window are dropped first.</summary>
        public static bool WithinRate(Queue<float> sent, float now)
        {
            while (sent.Count > 0 && now - sent.Peek() > RateWindow) sent.Dequeue();
            // A refused send is not enqueued, so it does not extend the wait. Example: sends at 0,
            // 1, 2, 3 and 4 s fill the window. One at 9 s is refused; one at 10.5 s is allowed
            // because the 0 s entry has been dropped.
            if (sent.Count >= RateCount) return false;
            sent.Enqueue(now);
            return true;
        }

        // --- the path ---

        [ServerRpc]
        public void RequestSay(Channel channel, string text) => ServerSay(channel, text);

        /// <summary>Carries the message where it goes. Returns how many it
        /// reached (0 when refused - muted, out of channel, or too fast).</summary>
        public int ServerSay(Channel channel, string text)
        {
            // Cleaned again on the server, since the client's text cannot be relied on. Blank or
            // control-only text ends here.
            text = Clean(text);
            if (text.Length == 0 || channel == Channel.Note) return 0;

            string playerId = CharacterService.OwnerOf(Owner);
            // The record is read on every send, so a mute takes effect on the next message without
            // waiting for the check in Update.
            if (Admins.IsMuted(playerId))
            {
                _muted.Value = true;
                Note("You're muted on this server: nobody hears you.");
                return 0;
            }
            if (channel == Channel.Crew)
            {
                if (Prinodex.Net.Crews.Instance == null
                    || Prinodex.Net.Crews.Instance.CrewOf(OwnerId) == 0)
                {
                    Note("You're not in a crew: start or join one (O), or press Tab for Near.");
                    return 0;
                }
            }
            // Rate is checked last, so messages refused for a mute or a missing crew do not use up
            // a slot.
            if (!WithinRate(_sent, Time.unscaledTime))
            {
                Note("Slow down: a few messages at a time.");
                return 0;
            }

            // Without an AdminPanel on this object, the speaker is named by connection id.
            string name = GetComponent<AdminPanel>() is AdminPanel panel
                ? panel.CharacterName : $"Player {OwnerId}";
            int reached = 0;
            foreach (var chat in All)
            {
                // The speaker is included: near talk reaches them at distance zero and counts in
                // the return value. Entries with no live owner connection are skipped, since a
                // TargetRpc needs one.
                if (!chat.IsSpawned || chat.Owner == null || !chat.Owner.IsValid
                    || !Hears(channel, transform.position, chat.transform.position,
                        Crews.SameCrew(OwnerId, chat.OwnerId)))
                    continue;
                chat.TargetHear(chat.Owner, channel, name, text);
                reached++;
            }

            // Logged only for messages that went out, with the account id so admins can match it.
            string entry = $"[{(channel == Channel.Crew ? "crew" : "near")}] {name} (player {OwnerId}, id {playerId}): {text}";
            Debug.Log($"[Prinodex] Chat: {entry}");
            Admins.Record(entry, "chat.log");
            return reached;
        }

        /// <summary>
        /// Notes go to this player's own connection only.
        /// </summary>
        void Note(string text) => TargetHear(Owner, Channel.Note, "", text);

        /// <summary>An admin's act: mutes or unmutes this player's account
        /// and tells them.</summary>
        public void ServerSetMuted(bool muted)
        {
            string playerId = CharacterService.OwnerOf(Owner);
            if (muted) Admins.Mute(playerId); else Admins.Unmute(playerId);
            // Set at once so the client knows without waiting for the periodic check.
            _muted.Value = muted;
            Note(muted ? "An admin has muted you: nobody hears your chat."
                       : "An admin has unmuted you.");
        }

        [TargetRpc]
        void TargetHear(NetworkConnection connection, Channel channel,
            string name, string text)
        {
            // Runs on the receiving owner's machine. Lines stays in arrival order, which lets
            // OnGUI stop at the first line too old to show.
            Lines.Add(new Line(channel, name, text, Time.unscaledTime));
            if (Lines.Count > Kept) Lines.RemoveAt(0);
        }

        // --- saying and seeing ---

        void Update()
        {
            // Mutes and unmutes recorded elsewhere are picked up within about five seconds. The
            // synced value is written only when it differs.
            if (IsServerStarted && Time.unscaledTime >= _checkAt)
            {
                _checkAt = Time.unscaledTime + 5f;
                bool muted = Admins.IsMuted(CharacterService.OwnerOf(Owner));
                if (muted != _muted.Value) _muted.Value = muted;
            }

            // While the box is open, OnGUI handles Enter instead.
            if (!IsOwner || IsOpen) return;
            var keyboard = Keyboard.current;
            // Enter does nothing while another panel holds the input or the front end is showing.
            if (keyboard == null || LocalPlayer.InputLocked || FrontEnd.Showing) return;
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                Open();
        }

        public void Open()
        {
            if (!IsOwner) return;
            IsOpen = true;
            _typing = "";
            _openedFrame = Time.frameCount;
            LocalPlayer.InputLocked = true;
            Controls.Typing = true;
            // A null Crews.MyCode is taken as having no crew, so the box opens on Near rather than
            // a channel the server would refuse.
            if (_channel == Channel.Crew && Prinodex.Net.Crews.MyCode == null)
                _channel = Channel.Near; // no crew to send to
        }

        public void Close()
        {
            IsOpen = false;
            LocalPlayer.InputLocked = false;
            Controls.Typing = false;
            // Drops IMGUI keyboard focus so the field stops taking keys.
            GUIUtility.keyboardControl = 0;
        }

        // --- test hooks ---
        public void LabSay(Channel channel, string text) => RequestSay(channel, text);
        /// <summary>
        /// Sets the box's channel and text directly, without opening it.
        /// </summary>
        public void LabType(Channel channel, string text)
        { _channel = channel; _typing = text; }

        // --- the room ---

        GUIStyle _style, _field;
        const string Hint = "Enter send   Tab switch channel   Esc close";

        void OnGUI()
        {
            // Only the owner draws, and nothing is drawn while overlays are hidden.
            if (!IsOwner || ScreenshotMode.HideOverlays) return;
            // Styles are built lazily because GUI.skin is usable only inside OnGUI.
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label)
                { richText = false, wordWrap = true, fontSize = 15 };
            if (_field == null)
                _field = new GUIStyle(GUI.skin.textField) { fontSize = 15 };

            // The chat sits 140 px above the hotbar and grows upward from there.
            float bottom = HotbarView.Top - 140f;
            float left = 16f;

            if (IsOpen) Typing(new Rect(left, bottom - 26f, 520f, 26f));

            int shown = 0;
            // With the box open, the lines start above its 26 px field.
            float y = bottom - (IsOpen ? 30f : 4f);
            float now = Time.unscaledTime;
            // Walks from the newest line upward until the count for the box's state is reached.
            for (int i = Lines.Count - 1; i >= 0
                && shown < (IsOpen ? ShownOpen : ShownClosed); i--)
            {
                var line = Lines[i];
                float age = now - line.At;
                // Lines are in arrival order, so once one is too old every earlier one is too.
                if (!IsOpen && age > ShowFor) break;
                // Full alpha until the last FadeFor seconds, then linear to zero: at age 18.5 s,
                // alpha is (20 − 18.5) / 3 = 0.5. With the box open, every shown line is at full
                // alpha whatever its age.
                float alpha = IsOpen ? 1f : Mathf.Clamp01((ShowFor - age) / FadeFor);
                string text = line.Channel == Channel.Note ? line.Text
                    : $"[{(line.Channel == Channel.Crew ? "Crew" : "Near")}] {line.Name}: {line.Text}";
                float height = _style.CalcHeight(new GUIContent(text), 520f);
                // Each line takes at least 21 px, more when the text wraps in the 520 px width.
                y -= Mathf.Max(21f, height);
                var colour = line.Channel == Channel.Crew ? new Color(0.55f, 0.9f, 1f)
                    : line.Channel == Channel.Note ? new Color(1f, 0.82f, 0.45f)
                    : Color.white;
                // A hairline shadow as good as an outline in a label.
                GUI.color = new Color(0f, 0f, 0f, 0.8f * alpha);
                GUI.Label(new Rect(left + 1f, y + 1f, 520f, height), text, _style);
                GUI.color = new Color(colour.r, colour.g, colour.b, alpha);
                GUI.Label(new Rect(left, y, 520f, height), text, _style);
                shown++;
            }
            // GUI.color is shared IMGUI state, so it is put back for whatever draws next.
            GUI.color = Color.white;
        }

        void Typing(Rect at)
        {
            var e = Event.current;
            // Keys are handled before the TextField is drawn, so Enter, Escape and Tab are used up
            // and never reach the field.
            if (e.type == EventType.KeyDown)
            {
                // On the opening frame Enter is not acted on, so the box does not close the moment
                // it opens. Only non-blank text is sent; the raw text goes, and the server cleans
                // it.
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                { if (Time.frameCount != _openedFrame)
                    { if (Clean(_typing).Length > 0) RequestSay(_channel, _typing);
                      e.Use(); Close(); return; } }
                if (e.keyCode == KeyCode.Escape)
                { Controls.TakeEscape(); e.Use(); Close(); return; }
                // IMGUI delivers one press as a keyCode event and a character event. Both are used
                // up, but only the keyCode one switches, so each press switches the channel once.
                if (e.keyCode == KeyCode.Tab || e.character == '\t')
                {
                    if (e.keyCode == KeyCode.Tab)
                        _channel = _channel == Channel.Near ? Channel.Crew : Channel.Near;
                    e.Use();
                }
                if (e.character == '\n' || e.character == '\r') e.Use();
            }

            string tag = _channel == Channel.Crew ? "Crew" : $"Near ({NearRange:F0} m)";
            GUI.Box(new Rect(at.x - 2f, at.y - 2f, at.width + 4f, at.height + 4f),
                GUIContent.none);
            GUI.Label(new Rect(at.x + 4f, at.y + 3f, 110f, at.height), tag, _style);
            GUI.SetNextControlName("chat");
            // MaxLength here matches the clip in Clean, so what is typed is what gets sent.
            _typing = GUI.TextField(new Rect(at.x + 112f, at.y, at.width - 112f, at.height),
                _typing, MaxLength, _field);
            // Focus is taken back whenever it is lost. The caret moves on a later pass, once the
            // field holds focus and has an editor.
            if (GUI.GetNameOfFocusedControl() != "chat")
            {
                GUI.FocusControl("chat");
                _caretToEnd = true;
            }
            else if (_caretToEnd && GUIUtility.GetStateObject(typeof(TextEditor),
                GUIUtility.keyboardControl) is TextEditor editor)
            {
                editor.MoveTextEnd();
                _caretToEnd = false;
            }

            // The key hint under the field, drawn with a shadow first, like the lines.
            var help = new Rect(at.x, at.y + at.height + 4f, at.width, 20f);
            var was = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(new Rect(help.x + 1f, help.y + 1f, help.width, help.height),
                Hint, _style);
            GUI.color = was;
            GUI.Label(help, Hint, _style);
        }
    }
}
