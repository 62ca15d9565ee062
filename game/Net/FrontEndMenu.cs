/*
 * Runs the whole front end as an IMGUI state machine keyed on `_screen`, drawn over the running
 * world. `Awake` shows the title only in the scene the front end opens in. `Update` handles
 * Escape, the character stage, where chunks stream from, the title's settle delay and the loading
 * bar, and `OnGUI` draws whichever screen is current. A join goes from the title to the server
 * browser, then `Play` launches through `NetBootstrap` into the loading screen; the first
 * character list moves it to the character pages, and `PlayCharacter` returns to loading until the
 * player has spawned and the ground under him has streamed in. The browser keeps its community
 * list, favourites and recent joins in `PlayerPrefs` and queries each server on background tasks
 * that are polled while drawing, while `MenuShots` can drive the same path for screenshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;

using Prinodex.Core;

namespace Prinodex.Net
{
    /// <summary>
    /// The front end drawn over the running world: the title, settings, the server browser, the
    /// character pages, and the loading screen that leads into play.
    /// </summary>
    [RequireComponent(typeof(NetBootstrap))]
    public sealed class FrontEndMenu : MonoBehaviour
    {
        /// <summary>
        /// Measured in unscaled seconds from `_shownAt`. Once this much has passed, `Update` stamps
        /// `_sceneAt`, and until then `OnGUI` draws the loading screen in place of the title.
        /// </summary>
        private const float MenuSettle = 0.5f;     // let the title settle before it shows
        /// <summary>
        /// Length of the wash from the loading sky into the title: wash = 1 − clamp01((now −
        /// `_sceneAt`) / 1.6), so 0.8 s after settling the sky still covers the title at half
        /// opacity.
        /// </summary>
        private const float FadeIn = 1.6f;         // the front end washes in; same beat at start and on back
        /// <summary>
        /// Alpha on entering loading is clamp01((now − `_loadingAt`) / 0.35), so the screen is
        /// fully opaque about a third of a second after `Play` or `PlayCharacter`.
        /// </summary>
        private const float LoadingFade = 0.35f;   // loading screens wash in promptly
        /// <summary>
        /// Seconds from `_fadeOutAt` over which the loading screen's alpha drops to zero; once this
        /// has passed, `Update` hides the front end and clears `FrontEnd.Showing`.
        /// </summary>
        private const float FadeOut = 0.7f;
        /// <summary>
        /// The fade-out test in `Update` also requires this many seconds since `_loadingAt`. The
        /// screenshot coroutines reuse the value as a pause between shots.
        /// </summary>
        private const float MinLoading = 1.5f;     // fade once chunks settle, but never faster than this
        /// <summary>
        /// Counted from `_readyAt`, the first frame the player existed. Past this, pending close
        /// chunks no longer hold the bar below 1 or block the fade-out.
        /// </summary>
        private const float GroundTimeout = 25f;   // give up waiting for close chunks after this long
        /// <summary>
        /// A second bound in the title's settle test and the cap on how long `MenuShots` waits for
        /// the title after logging out.
        /// </summary>
        private const float SceneTimeout = 30f;    // stop waiting for the title to settle after this long

        // Official servers: always listed, and never removable. Entries are keyed on address and port,
        // so a server is only ever listed once. PRINODEX_OFFICIAL_HOST points the entry elsewhere (a test machine).
        private static readonly (string name, string region, string address, ushort port)[] OfficialServers =
        {
            ("Prinodex Official 1", "US Central", Environment.GetEnvironmentVariable("PRINODEX_OFFICIAL_HOST") ?? "203.0.113.10", 7770)
        };

        // Two colours for each outfit, in outfit order.
        private static readonly Color[] ColourwaySwatches =
        {
            new Color(0.24f, 0.45f, 0.2f), new Color(0.42f, 0.3f, 0.16f),
            new Color(0.8f, 0.76f, 0.64f), new Color(0.2f, 0.22f, 0.17f),
            new Color(0.13f, 0.36f, 0.38f), new Color(0.5f, 0.2f, 0.14f)
        };

        /// <summary>A row in the server browser. Official entries first in any list.</summary>
        private sealed class ServerEntry
        {
            /// <summary>
            /// `Name` is what the list calls the server, either the official name, the saved name,
            /// or the address if none was typed; `Region` is the official region or "Community".
            /// </summary>
            public string Name, Region, Address;
            public ushort Port;
            public bool Official;

            // Asked on demand: a row's name, players, and version once it has been queried (the list is
            // queried when it is opened and by Refresh; nothing asks again while it stays open).
            public System.Threading.Tasks.Task<ServerInfo?> Asking;
            /// <summary>
            /// Filled by `PollServers` from the finished `Asking` task. It stays null when the task
            /// faulted, was cancelled, or produced no answer.
            /// </summary>
            public ServerInfo? Info;
            /// <summary>
            /// `Answered` becomes true only when `PollServers` collects a finished query, and
            /// `RefreshServers` sets it false again, so the row shows "…" until the next answer
            /// arrives.
            /// </summary>
            public bool Answered, Asked;

            /// <summary>
            /// Identity of a row across the whole browser: duplicate checks, favourites and the
            /// recent list all store this string. For example, host "h" on port 7770 gives
            /// "h:7770".
            /// </summary>
            public string Key => Address + ":" + Port;

            /// <summary>What the row shows: the server's own name once it has answered, else what the
            /// list calls it.</summary>
            public string Shown => !string.IsNullOrEmpty(Info?.Name) ? Info.Value.Name : Name;
            /// <summary>
            /// A row still waiting is neither online nor dead. Only an answered query with no info
            /// counts as offline.
            /// </summary>
            public bool Online => Answered && Info.HasValue;
            /// <summary>
            /// False while offline, so the `Outdated` and `OtherWorld` tests can read `Info.Value`
            /// without a null check.
            /// </summary>
            public bool Outdated => Online && !BuildStamp.Matches(Info.Value.Version, BuildStamp.Version);

            /// <summary>Up and the right version, but running a different build of the world: its world
            /// cannot be joined either.</summary>
            public bool OtherWorld => Online && !Outdated && Info.Value.World != WorldFingerprint.Current;
        }

        /// <summary>
        /// `Hidden` means nothing is drawn and the player is in the world. `Title`, `Join` and
        /// `Settings` share `DrawTitle`, `Loading` covers both the connect and the character spawn,
        /// and `Characters` holds the list, creator and delete pages.
        /// </summary>
        private enum Screen { Hidden, Title, Join, Settings, Loading, Characters }
        private enum ServerTab { Official, Community, Favorites, Recent }
        private enum CreatorTab { Body, Hair, Outfit }

        /// <summary>
        /// Both are taken from this GameObject in `Awake`; `RequireComponent` guarantees the
        /// bootstrap. `OnEnable`, which runs after `Awake`, subscribes to events on both.
        /// </summary>
        private NetBootstrap _bootstrap;
        private NetworkManager _manager;
        /// <summary>
        /// Starts hidden. `Awake` moves to `Title` only in the scene the front end opens in, so
        /// other scenes never draw a menu.
        /// </summary>
        private Screen _screen = Screen.Hidden;
        private LaunchMode _launched = LaunchMode.Client;
        /// <summary>
        /// The target as strings: `Play` parses `_port` and falls back to the default port if it
        /// does not parse. `_error` is shown under the title buttons or at the foot of the browser
        /// until the next `Play`.
        /// </summary>
        private string _address, _port, _error;
        /// <summary>
        /// When the title was last asked for; the settle delay in `Update` counts from here.
        /// </summary>
        private float _shownAt;
        /// <summary>
        /// When the current loading screen started; drives its fade-in, the `MinLoading` floor and
        /// the startup timing logs.
        /// </summary>
        private float _loadingAt;
        /// <summary>
        /// −1 means not spawned yet. `Play` and `OnTitleRequested` reset it, so every entry into
        /// the world measures afresh.
        /// </summary>
        private float _readyAt = -1f;     // first frame the player existed; fade-out waits for the ground under him too
        /// <summary>
        /// −1 until every fade-out condition holds. Once set, `OnGUI` fades the loading screen out
        /// over `FadeOut`, and `Update` then hides the front end.
        /// </summary>
        private float _fadeOutAt = -1f;
        /// <summary>
        /// Loading-bar fill, 0 to 1. `Update` moves it toward a target rather than jumping, and
        /// `DrawLoading` multiplies the bar width by it.
        /// </summary>
        private float _progress;
        private float _sceneAt = -1f;
        /// <summary>
        /// Kept in step with FishNet's local server and client connection events. The loading bar,
        /// the status line and the Cancel button all read these flags.
        /// </summary>
        private bool _serverUp, _clientUp;

        /// <summary>
        /// Built once in `Styles` with DontSave flags: a horizontal shade that darkens the left
        /// side behind text, and a vertical sky gradient under the loading screen.
        /// </summary>
        private Texture2D _shade;
        private Texture2D _loadingSky;
        private GUIStyle _title, _heading, _tagline, _button, _small, _field, _status, _row, _tag, _tabStyle;

        // The browser's own memory and its open page.
        private readonly List<ServerEntry> _servers = new List<ServerEntry>();
        /// <summary>
        /// Both hold `ServerEntry.Key` strings, so they outlive the entry objects that
        /// `LoadServers` rebuilds. `_recent` is newest first and `JoinServer` caps it at eight.
        /// </summary>
        private readonly HashSet<string> _favourites = new HashSet<string>();
        private readonly List<string> _recent = new List<string>();
        private ServerTab _tab = ServerTab.Official;
        /// <summary>
        /// A reference into `_servers`. `LoadServers` creates new entries, so after `OpenServers`
        /// reloads, the old reference is no longer contained and the first row of the open tab is
        /// chosen instead.
        /// </summary>
        private ServerEntry _chosen;
        /// <summary>
        /// The double-click test in `DrawServers` joins when the same row is clicked again within
        /// 0.35 s of this time.
        /// </summary>
        private float _lastClickAt = -1f;   // a second click on the selected row joins, like every list ever
        /// <summary>
        /// While true, the browser's button rows are replaced by `DrawAddServer`'s fields.
        /// </summary>
        private bool _adding;
        /// <summary>
        /// The add form's text, kept between openings; the port starts as the default port, and a
        /// successful save clears the name and address but leaves the port.
        /// </summary>
        private string _addName = "", _addAddress = "", _addPort = LaunchArgs.DefaultPort.ToString(), _addError;
        private Vector2 _scroll;

        // Saved once, with every change: the community list, who is favourite, and who was joined last.
        private const string SavedKey = "Prinodex.Servers", FavouritesKey = "Prinodex.Favourites", RecentKey = "Prinodex.Recent";
        /// <summary>
        /// `JsonUtility` cannot write a bare list at the top level, so the list is wrapped in a
        /// serialisable class with public fields.
        /// </summary>
        [Serializable] private sealed class Saved { public List<SavedServer> servers = new List<SavedServer>(); }
        [Serializable] private sealed class SavedServer { public string name, address; public int port; }

        // The character pages, and the creation page's tabs.
        private bool _awaitingCharacter;          // joined, waiting for the character list
        private int _selected;                    // the highlighted character's id; 0: none
        /// <summary>
        /// `_creating` shows the creator in place of the list; `_confirming` is its second step,
        /// which asks before sending the name.
        /// </summary>
        private bool _creating, _confirming;
        private string _newName = "";
        /// <summary>
        /// Edited by `DrawCreate`, reset by `Randomise`, and shown on the stage by `UpdateStage`
        /// together with the typed name.
        /// </summary>
        private CharacterLook _newLook;
        private int _deleting;                    // the character being deleted (name to retype); 0: none
        private string _deleteTyped = "";
        private string _charactersError;          // the last refusal, shown until the next action
        private bool _sent;                       // a create, play, or delete is in flight
        private CreatorTab _creatorTab = CreatorTab.Body;
        /// <summary>
        /// Each hair channel is multiplied by this, so a palette white of (1, 1, 1) is drawn as a
        /// 0.57 grey.
        /// </summary>
        private const float HairBase = 0.57f;     // keeps the hair swatches from going white at the top end

        // Where the highlighted character last was, while the character pages or the loading screen are up.
        private Nullable<Vector3> ChosenPlace()
        {
            if (_screen != Screen.Characters && _screen != Screen.Loading) return null;
            var chosen = Characters().FirstOrDefault(c => c.Id == _selected);
            // `FirstOrDefault` gives a default summary with `Id` 0 when nothing matches, so the
            // `Id` test stands in for a null check. A null result lets `Update` stream around the
            // fallback spawn.
            return chosen.Id > 0 && chosen.HasPlace ? chosen.Place : null;
        }

        // The server's answers about this account's characters.
        private void OnCharacterList(CharacterListBroadcast list)
        {
            // Any answer ends the request in flight and replaces the error, so a list without an
            // error clears an earlier refusal.
            _sent = false;
            _charactersError = list.Error;
            var characters = list.Characters ?? new CharacterSummary[0];
            // A non-zero `Created` is the server confirming a create; play goes straight on and
            // skips the rest of the update, including the highlight.
            if (list.Created != 0)
            {
                // The server made the character just asked for: play it.
                _creating = _confirming = false;
                PlayCharacter(list.Created);
                return;
            }

            // The highlight survives only if its character is still listed; otherwise it moves to
            // the first character, or 0 when none. For example, deleting id 7 from [3, 7, 9]
            // leaves the highlight on 3.
            var known = _selected;
            var stillThere = characters.Any(c => c.Id == known);
            if (!stillThere) _selected = characters.Length > 0 ? characters[0].Id : 0;
            // Only the first list after a join switches screens; later lists update the pages in
            // place. An account with no characters opens the creator at once.
            if (_screen == Screen.Loading && _awaitingCharacter)
            {
                _screen = Screen.Characters;
                FrontEnd.StageTurn = 0f;
                if (characters.Length == 0) StartCreating();
            }
            // The delete prompt closes when its character has gone from the list, which is how a
            // successful delete ends the prompt.
            if (_deleting != 0 && characters.All(c => c.Id != _deleting)) _deleting = 0;
        }

        private void StartCreating()
        {
            // Every new character starts from a blank name, a random look, no refusal shown, and
            // the Body tab, whose `SetTab` also resets zoom and turn.
            _creating = true;
            _confirming = false;
            _newName = "";
            Randomise();
            _charactersError = null;
            SetTab(CreatorTab.Body);
        }

        private void PlayCharacter(int id)
        {
            // Clears `_awaitingCharacter`, so a later list no longer reopens the pages and
            // `Status` reports waiting for the character. `_sent` keeps the page's buttons
            // disabled.
            _awaitingCharacter = false;
            _sent = true;
            _screen = Screen.Loading;
            _loadingAt = Time.unscaledTime;
            // Emptying the stage here keeps the preview model from standing in while the real
            // player spawns.
            FrontEnd.StageLook = null;
            CharacterService.Play(id);
        }

        private void UpdateStage()
        {
            // Runs every frame from `Update`. Off the character pages, the stage is cleared,
            // except during the loading that follows a join, which leaves the stage unchanged.
            var want = _screen == Screen.Characters;
            var loading = _screen == Screen.Loading && _awaitingCharacter;
            if (!want) { if (!loading) FrontEnd.StageLook = null; return; }
            if (_creating)
            {
                // While creating, the stage shows the look being edited with the typed name, so
                // each click is seen at once.
                var look = _newLook;
                look.Name = _newName;
                // The hood comes down on the hair tab, so the hair can be seen.
                if (_creatorTab == CreatorTab.Hair) look.Hood = false;
                FrontEnd.StageLook = look;
                return;
            }
            // Otherwise the stage shows the highlighted character; a default summary with `Id` 0
            // empties it.
            var on = Characters().FirstOrDefault(c => c.Id == _selected);
            if (on.Id > 0) FrontEnd.StageLook = on.Look;
            else FrontEnd.StageLook = null;
        }

        /// <summary>The last list, or an empty one before any has come.</summary>
        private static CharacterSummary[] Characters() => CharacterService.List?.Characters ?? new CharacterSummary[0];

        /// <summary>
        /// `s` is the height ÷ 1080 scale used for every size here: 110 × `s` is 110 px at 1080
        /// lines and about 73 px at 720.
        /// </summary>
        private void DrawCharacters(float s)
        {
            var w = UnityEngine.Screen.width;
            var h = UnityEngine.Screen.height;
            GUI.DrawTexture(new Rect(0, 0, w * 0.5f, h), _shade);
            var list = CharacterService.List;
            var left = 110 * s;
            var top = h * 0.16f;
            MenuStyle.Shadowed(new Rect(left, top, 1000 * s, 70 * s), _creating ? "New character" : "Characters", _heading, 2f * s);
            MenuStyle.Shadowed(new Rect(left + 4 * s, top + 74 * s, 1000 * s, 34 * s), list?.ServerName ?? "", _tagline, 2f * s);
            MenuStyle.Fill(new Rect(left + 4 * s, top + 122 * s, 260 * s, 2f * s),
                new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.8f));
            var y = top + 150 * s;

            // One of three pages: the creator, the delete prompt, or the list.
            if (_creating) DrawCreate(left, y, s);
            else if (_deleting != 0) DrawDelete(left, y, s);
            else DrawCharacterList(left, y, s, list);

            if (!string.IsNullOrEmpty(_charactersError))
                MenuStyle.Shadowed(new Rect(left + 6 * s, h - 110 * s, 1000 * s, 34 * s), _charactersError,
                    _status, s, new Color(1f, 0.62f, 0.5f));

            // Spin the stage with a drag over the right half of the screen; the wheel zooms in.
            var evt = Event.current;
            // Only the right half, where the stage is, takes drags and the wheel, so clicks on the
            // list in the left half are not swallowed. Zoom moves by 0.08 per wheel unit, so a
            // delta of 3 zooms in by 0.24, held within 0 to 1.
            if (evt.mousePosition.x > w * 0.5f)
            {
                if (evt.type == EventType.MouseDrag) { FrontEnd.StageTurn += evt.delta.x * 0.5f; evt.Use(); }
                else if (evt.type == EventType.ScrollWheel)
                {
                    FrontEnd.StageZoom = Mathf.Clamp01(FrontEnd.StageZoom - evt.delta.y * 0.08f);
                    evt.Use();
                }
            }
            MenuStyle.Shadowed(new Rect(w * 0.55f, h - 64 * s, 800 * s, 30 * s), "Drag to turn   ·   scroll to look closer",
                _small, s, new Color(1f, 1f, 1f, 0.5f));
        }

        private void DrawCharacterList(float left, float y, float s, CharacterListBroadcast? list)
        {
            var characters = Characters();
            var max = list?.Max ?? CharacterStore.MaxPerPlayer;
            // One row per slot up to the server's maximum, falling back to
            // `CharacterStore.MaxPerPlayer` before any list has come; rows past the known
            // characters are empty slots.
            for (var i = 0; i < max; i++)
            {
                var r = new Rect(left, y + i * 64 * s, 560 * s, 56 * s);
                var hover = r.Contains(Event.current.mousePosition);
                if (i < characters.Length)
                {
                    var c = characters[i];
                    var chosen = c.Id == _selected;
                    if (chosen || hover)
                        MenuStyle.Fill(r, new Color(1f, 1f, 1f, chosen ? 0.12f : 0.06f));
                    if (chosen)
                        MenuStyle.Fill(new Rect(r.x, r.y, 4 * s, r.height), MenuStyle.Accent);
                    MenuStyle.Shadowed(new Rect(r.x + 22 * s, r.y, r.width, r.height), c.Name,
                        _button, 2f * s, chosen ? MenuStyle.Accent : MenuStyle.Warm);
                    // `chosen` was read before this click, so a first click on a row only
                    // highlights it; `clickCount` above 1 on the already highlighted row plays it.
                    if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                    {
                        // Clicking the highlighted one again plays it, the way every character list goes.
                        if (chosen && Event.current.clickCount > 1) PlayCharacter(c.Id);
                        _selected = c.Id;
                    }
                }
                else
                {
                    MenuStyle.Shadowed(new Rect(r.x + 22 * s, r.y, r.width, r.height), "Empty slot", _button, 2f * s,
                        new Color(1f, 1f, 1f, hover ? 0.6f : 0.3f));
                    // An empty slot starts a new character.
                    if (GUI.Button(r, GUIContent.none, GUIStyle.none)) StartCreating();
                }
            }

            // The buttons sit 30 × `s` below the last slot, so the layout grows with the server's
            // maximum.
            var at = y + max * 64 * s + 30 * s;
            var hasChosen = characters.Any(c => c.Id == _selected);
            // Play and Delete need a highlighted character that is still listed, and all but Back
            // wait for any request in flight.
            if (MenuButton(new Rect(left, at, 240 * s, 56 * s), "Play", hasChosen && !_sent, s)) PlayCharacter(_selected);
            // Create is disabled once every slot is taken.
            if (MenuButton(new Rect(left + 260 * s, at, 240 * s, 56 * s), "Create", characters.Length < max && !_sent, s)) StartCreating();
            if (MenuButton(new Rect(left, at + 62 * s, 240 * s, 56 * s), "Delete", hasChosen && !_sent, s))
            { _deleting = _selected; _deleteTyped = ""; _charactersError = null; }
            if (MenuButton(new Rect(left + 260 * s, at + 62 * s, 240 * s, 56 * s), "Back", true, s)) LeaveServer();
        }

        // The skin tone the swatches are tinted from.
        private static Color SkinBase => CharacterLook.PaleSkin;

        /// <summary>Leaves the server (a host stops its own too) and goes back to the server list.</summary>
        private void LeaveServer()
        {
            // Page state is cleared first, so nothing leftover reopens the character pages or
            // keeps a look on the stage while the connection stops.
            _awaitingCharacter = _creating = _confirming = false;
            _deleting = 0;
            FrontEnd.StageLook = null;
            _manager.ClientManager.StopConnection();
            // A host brings its server down as well.
            if (_manager.ServerManager.Started) _manager.ServerManager.StopConnection(true);
            _serverUp = _clientUp = false;
            OpenServers();
        }

        private void SetTab(CreatorTab tab)
        {
            _creatorTab = tab;
            // A close look for the hair; the other tabs keep the whole of him in view.
            FrontEnd.StageZoom = tab == CreatorTab.Hair ? 1f : 0f;
            FrontEnd.StageTurn = 0f;
        }

        /// <summary>
        /// The seed adds a random offset below 100000 to the tick count, and each press builds a
        /// whole new look.
        /// </summary>
        private void Randomise() =>
            _newLook = CharacterLook.Random(Environment.TickCount + UnityEngine.Random.Range(0, 100000));

        private void DrawCreate(float left, float y, float s)
        {
            var where = CharacterService.List?.ServerName ?? "this server";
            if (_confirming)
            {
                // The tidied name is both shown in the question and sent, so the player confirms
                // exactly what the server receives.
                var tidy = NameRules.Tidy(_newName);
                MenuStyle.Shadowed(new Rect(left + 6 * s, y, 900 * s, 34 * s), "Make " + tidy + " on " + where + "?",
                    _status, s, MenuStyle.Warm);
                MenuStyle.Shadowed(new Rect(left + 6 * s, y + 34 * s, 900 * s, 34 * s),
                    "A character lives on the server it's made on, for good.", _status, s,
                    new Color(1f, 1f, 1f, 0.7f));
                // `_sent` disables both buttons until the list comes back; a list carrying
                // `Created` then plays the new character through `OnCharacterList`.
                if (MenuButton(new Rect(left, y + 90 * s, 320 * s, 56 * s), "Make and play", !_sent, s))
                { _sent = true; CharacterService.Create(tidy, _newLook); }
                if (MenuButton(new Rect(left + 340 * s, y + 90 * s, 240 * s, 56 * s), "Not yet", !_sent, s))
                    _confirming = false;
                return;
            }

            // Each tab is 170 × `s` apart, and the chosen one is underlined in the accent colour.
            var tabs = new[] { (CreatorTab.Body, "Body"), (CreatorTab.Hair, "Hair"), (CreatorTab.Outfit, "Outfit") };
            for (var t = 0; t < tabs.Length; t++)
            {
                var (tab, label) = tabs[t];
                var r = new Rect(left + t * 170 * s, y - 6 * s, 160 * s, 44 * s);
                var chosen = _creatorTab == tab;
                var over = r.Contains(Event.current.mousePosition);
                MenuStyle.Shadowed(new Rect(r.x + 6 * s, r.y, r.width, r.height), label, _tabStyle, 2f * s,
                    chosen ? MenuStyle.Accent : over ? MenuStyle.Warm : new Color(1f, 1f, 1f, 0.55f));
                if (chosen) MenuStyle.Fill(new Rect(r.x + 6 * s, r.yMax - 2 * s, 120 * s, 2 * s), MenuStyle.Accent);
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) SetTab(tab);
            }

            // The page edits a local `look`, and the result is stored back into `_newLook` once,
            // after the switch.
            var look = _newLook;
            var gridTop = y + 62 * s;
            switch (_creatorTab)
            {
                case CreatorTab.Body:
                    Caption(left, gridTop, s, "Body");
                    // Switching body keeps the hair style only if that body's list has it;
                    // `IndexOf` below 0 falls back to style 1 for male and 4 for female.
                    if (Option(new Rect(left, gridTop + 30 * s, 170 * s, 46 * s), "Male", !look.Female, s))
                    { look.Female = false; look.HairStyle = (byte)(System.Array.IndexOf(CharacterLook.HairStylesFor(false), look.HairStyle) < 0 ? 1 : look.HairStyle); }
                    if (Option(new Rect(left + 180 * s, gridTop + 30 * s, 170 * s, 46 * s), "Female", look.Female, s))
                    { look.Female = true; look.Beard = false; look.HairStyle = (byte)(System.Array.IndexOf(CharacterLook.HairStylesFor(true), look.HairStyle) < 0 ? 4 : look.HairStyle); }
                    Caption(left, gridTop + 100 * s, s, "Skin");
                    // Each skin swatch is the pale base tone multiplied channel by channel by the
                    // palette entry and held within 0 to 1.
                    look.Skin = (byte)Swatches(left, gridTop + 130 * s, s, look.Skin,
                        CharacterLook.SkinTones, c => new Color(Mathf.Clamp01(SkinBase.r * c.r), Mathf.Clamp01(SkinBase.g * c.g), Mathf.Clamp01(SkinBase.b * c.b)), 44f);
                    break;

                case CreatorTab.Hair:
                {
                    Caption(left, gridTop, s, "Style");
                    var styles = CharacterLook.HairStylesFor(look.Female);
                    for (var i = 0; i < styles.Length; i++)
                        if (Option(new Rect(left + (i % 3) * 180 * s, gridTop + 30 * s + (i / 3) * 54 * s, 170 * s, 46 * s),
                            CharacterLook.HairStyleNames[styles[i]], look.HairStyle == styles[i], s))
                            look.HairStyle = (byte)styles[i];
                    Caption(left, gridTop + 154 * s, s, "Color");
                    look.HairColour = (byte)Swatches(left, gridTop + 184 * s, s, look.HairColour,
                        CharacterLook.HairColours, c => new Color(Mathf.Clamp01(HairBase * c.r), Mathf.Clamp01(HairBase * c.g), Mathf.Clamp01(HairBase * c.b)), 44f);
                    // The beard choice is offered only for male looks.
                    if (!look.Female)
                    {
                        Caption(left, gridTop + 300 * s, s, "Beard");
                        if (Option(new Rect(left, gridTop + 330 * s, 170 * s, 46 * s), "None", !look.Beard, s)) look.Beard = false;
                        if (Option(new Rect(left + 180 * s, gridTop + 330 * s, 170 * s, 46 * s), "Beard", look.Beard, s)) look.Beard = true;
                    }
                    break;
                }

                case CreatorTab.Outfit:
                    Caption(left, gridTop, s, "Outfit");
                    for (var o = 0; o < CharacterLook.Outfits; o++)
                        if (Option(new Rect(left + o * 180 * s, gridTop + 30 * s, 170 * s, 46 * s),
                            CharacterLook.OutfitNames[o], look.Outfit == o, s))
                            look.Outfit = (byte)o;
                    Caption(left, gridTop + 100 * s, s, "Colors");
                    var pair = new Color[CharacterLook.Colourways];
                    for (var i = 0; i < pair.Length; i++)
                        pair[i] = ColourwaySwatches[Mathf.Min(look.Outfit * CharacterLook.Colourways + i, ColourwaySwatches.Length - 1)];
                    look.Colourway = (byte)Swatches(left, gridTop + 130 * s, s, look.Colourway, pair,
                        c => c, 64f);
                    // The hood option appears only for outfit 0.
                    if (look.Outfit == 0)
                    {
                        Caption(left, gridTop + 220 * s, s, "Hood");
                        if (Option(new Rect(left, gridTop + 250 * s, 170 * s, 46 * s), "Down", !look.Hood, s)) look.Hood = false;
                        if (Option(new Rect(left + 180 * s, gridTop + 250 * s, 170 * s, 46 * s), "Up", look.Hood, s)) look.Hood = true;
                    }
                    break;
            }
            _newLook = look;

            // Name and commit, beneath whichever page is up.
            var bottom = y + 470 * s;
            Caption(left, bottom, s, "Name");
            GUI.SetNextControlName("CharacterName");
            // At most 20 characters can be typed; `?? ""` keeps `TextField` from being handed
            // null.
            _newName = GUI.TextField(new Rect(left, bottom + 30 * s, 520 * s, 46 * s), _newName ?? "", 20, _field);
            // An empty field shows the hint, not an error; `NameRules.Check` returns a message for
            // a bad name and null for a good one.
            var problem = string.IsNullOrWhiteSpace(_newName) ? null : NameRules.Check(_newName);
            MenuStyle.Shadowed(new Rect(left + 6 * s, bottom + 80 * s, 900 * s, 30 * s),
                problem ?? "3 to 16 letters; numbers, spaces, hyphens and apostrophes too.",
                _small, s, problem != null ? new Color(1f, 0.62f, 0.5f) : new Color(1f, 1f, 1f, 0.45f));

            // Return confirms only when the Create button would be enabled, which opens the
            // confirm step rather than sending.
            var can = !string.IsNullOrWhiteSpace(_newName) && problem == null && !_sent;
            var at = bottom + 124 * s;
            if (MenuButton(new Rect(left, at, 220 * s, 56 * s), "Randomize", true, s)) Randomise();
            if (MenuButton(new Rect(left + 230 * s, at, 180 * s, 56 * s), "Create", can, s)
                || (can && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return))
                { _confirming = true; _charactersError = null; }
            if (MenuButton(new Rect(left + 420 * s, at, 180 * s, 56 * s), "Cancel", !_sent, s))
            { _creating = false; _charactersError = null; FrontEnd.StageZoom = 0f; if (Characters().Length == 0) LeaveServer(); }
        }

        private void Caption(float left, float y, float s, string text) =>
            MenuStyle.Shadowed(new Rect(left + 6 * s, y, 400 * s, 28 * s), text, _small, s, new Color(1f, 1f, 1f, 0.7f));

        /// <summary>
        /// Returns true on the frame the option is clicked; callers set their field then. The fill
        /// is 0.16 alpha when chosen, 0.09 on hover and 0.04 otherwise.
        /// </summary>
        private bool Option(Rect r, string label, bool chosen, float s)
        {
            var hover = r.Contains(Event.current.mousePosition);
            MenuStyle.Fill(r, new Color(1f, 1f, 1f, chosen ? 0.16f : hover ? 0.09f : 0.04f));
            Outline(r, chosen ? MenuStyle.Accent : new Color(1f, 1f, 1f, hover ? 0.4f : 0.2f), chosen ? 2f * s : s);
            // A new centred copy of `_status` is made on each call, so `_status` itself keeps its
            // alignment.
            var centred = new GUIStyle(_status) { alignment = TextAnchor.MiddleCenter };
            MenuStyle.Shadowed(r, label, centred, s, chosen ? MenuStyle.Accent : MenuStyle.Warm);
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>A row of flat colour patches; a click changes the index given back.</summary>
        private int Swatches(float left, float y, float s, int chosen, Color[] palette, Func<Color, Color> shown, float size = 44f)
        {
            for (var i = 0; i < palette.Length; i++)
            {
                var r = new Rect(left + (i % 6) * (size + 10) * s, y + (i / 6) * (size + 10) * s, size * s, size * s);
                var hover = r.Contains(Event.current.mousePosition);
                var c = shown(palette[i]);
                // The `shown` mapping may produce any alpha; it is forced to 1.
                c.a = 1f;   // a swatch is always drawn opaque
                MenuStyle.Fill(r, c);
                // The chosen swatch gets an accent frame 4 × `s` outside its edges, and a hovered
                // one a thin white frame inside.
                if (i == chosen) Outline(new Rect(r.x - 4 * s, r.y - 4 * s, r.width + 8 * s, r.height + 8 * s), MenuStyle.Accent, 2f * s);
                else if (hover) Outline(r, new Color(1f, 1f, 1f, 0.6f), s);
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) chosen = i;
            }
            return chosen;
        }

        /// <summary>
        /// Four strips drawn inside `r`, so a frame never grows the rectangle it outlines.
        /// </summary>
        private static void Outline(Rect r, Color colour, float width)
        {
            MenuStyle.Fill(new Rect(r.x, r.y, r.width, width), colour);
            MenuStyle.Fill(new Rect(r.x, r.yMax - width, r.width, width), colour);
            MenuStyle.Fill(new Rect(r.x, r.y, width, r.height), colour);
            MenuStyle.Fill(new Rect(r.xMax - width, r.y, width, r.height), colour);
        }

        private void DrawDelete(float left, float y, float s)
        {
            var chosen = Characters().FirstOrDefault(c => c.Id == _deleting);
            // If the character being deleted is no longer listed, the prompt closes and the list
            // is drawn from the next frame.
            if (chosen.Id == 0) { _deleting = 0; return; }
            MenuStyle.Shadowed(new Rect(left + 6 * s, y, 900 * s, 34 * s), "Delete " + chosen.Name + " for good?",
                _status, s, MenuStyle.Warm);
            MenuStyle.Shadowed(new Rect(left + 6 * s, y + 34 * s, 900 * s, 30 * s), "Type the name to confirm.", _small, s,
                new Color(1f, 1f, 1f, 0.7f));
            _deleteTyped = GUI.TextField(new Rect(left, y + 72 * s, 520 * s, 46 * s), _deleteTyped ?? "", 20, _field);
            // Compares names through `NameRules.Key`, so whatever that key ignores does not need
            // retyping exactly.
            var matches = NameRules.Key(_deleteTyped) == NameRules.Key(chosen.Name);
            // The server's next list drops the character, and `OnCharacterList` then closes the
            // prompt.
            if (MenuButton(new Rect(left, y + 136 * s, 240 * s, 56 * s), "Delete", matches && !_sent, s)) { _sent = true; CharacterService.Delete(chosen.Id); }
            if (MenuButton(new Rect(left + 260 * s, y + 136 * s, 240 * s, 56 * s), "Cancel", true, s)) _deleting = 0;
        }

        private void OnCharactersDisconnected(ClientConnectionStateArgs args)
        {
            // Only a stopped connection matters; Starting and Started pass through.
            if (args.ConnectionState != LocalConnectionState.Stopped) return;
            // Put out of the world (kicked, or the server gone): back to the title, saying so.
            if (_screen == Screen.Hidden && FrontEnd.OpensHere && !FrontEnd.Showing)
            {
                _error = CharacterService.RefusedWith ?? "Lost the connection to the server.";
                FrontEnd.ReturnToTitle();
                return;
            }
            // Otherwise only the character pages, or a loading that had actually connected and was
            // waiting for characters, go back to the browser. A connect that never came up leaves
            // `_clientUp` false and is left to `OnConnectFailed`.
            if (_screen != Screen.Characters && !(_screen == Screen.Loading && _awaitingCharacter && _clientUp)) return;
            _awaitingCharacter = _creating = _confirming = false;
            FrontEnd.StageLook = null;
            OpenServers();
            // The error is set after `OpenServers`, which does not touch it, so it shows at the
            // foot of the browser.
            _error = CharacterService.RefusedWith ?? "Lost the connection to the server.";
        }

        private void OpenServers()
        {
            // Opening the browser always reloads from `PlayerPrefs` and queries every row, so each
            // visit shows fresh answers.
            _screen = Screen.Join;
            _adding = false;
            LoadServers();
            if (_chosen == null || !_servers.Contains(_chosen)) _chosen = Listed().FirstOrDefault();
            RefreshServers();
        }

        private void LoadServers()
        {
            _servers.Clear();
            // Official entries go in first, so the duplicate check below drops any saved copy of
            // an official server.
            foreach (var (name, region, address, port) in OfficialServers)
                _servers.Add(new ServerEntry { Name = name, Region = region, Address = address, Port = port, Official = true });
            var saved = Read<Saved>(SavedKey) ?? new Saved();
            // Saved rows with a blank address are skipped, and a repeated address and port is kept
            // only once.
            foreach (var s in saved.servers.Where(s => !string.IsNullOrWhiteSpace(s.address)))
                if (_servers.All(e => e.Key != s.address + ":" + s.port))
                    _servers.Add(new ServerEntry { Name = s.name, Region = "Community", Address = s.address, Port = (ushort)s.port });

            _favourites.Clear();
            // Favourites and recent keys are stored newline-separated, and empty pieces from an
            // empty setting are dropped.
            foreach (var key in PlayerPrefs.GetString(FavouritesKey, "").Split('\n').Where(k => k.Length > 0)) _favourites.Add(key);
            _recent.Clear();
            _recent.AddRange(PlayerPrefs.GetString(RecentKey, "").Split('\n').Where(k => k.Length > 0));
        }

        private static T Read<T>(string key) where T : class
        {
            // An empty setting gives null, and callers fall back to a new instance.
            try { var text = PlayerPrefs.GetString(key, ""); return text.Length > 0 ? JsonUtility.FromJson<T>(text) : null; }
            // A corrupt saved list is a nuisance, not a crash: start again rather than dying here.
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Only non-official rows are written, so the official list always comes from code.
        /// `PlayerPrefs.Save` writes to disk immediately rather than at quit.
        /// </summary>
        private void SaveServers()
        {
            var saved = new Saved();
            foreach (var e in _servers.Where(e => !e.Official))
                saved.servers.Add(new SavedServer { name = e.Name, address = e.Address, port = e.Port });
            PlayerPrefs.SetString(SavedKey, JsonUtility.ToJson(saved));
            PlayerPrefs.SetString(FavouritesKey, string.Join("\n", _favourites));
            PlayerPrefs.SetString(RecentKey, string.Join("\n", _recent));
            PlayerPrefs.Save();
        }

        /// <summary>Asks every server in the list for its name, players, and version. A state query each,
        /// on their own tasks; anything that cannot be answered in time is simply marked as not answering.</summary>
        private void RefreshServers()
        {
            // Each row gets a new query; a task still running from an earlier refresh is dropped
            // without being awaited. 1500 is passed to `ServerStatus.Query` as its limit.
            foreach (var e in _servers) { e.Asking = ServerStatus.Query(e.Address, e.Port, 1500); e.Answered = false; e.Asked = true; }
        }

        /// <summary>Collects the answers that have arrived (cheap: no new traffic).</summary>
        private void PollServers()
        {
            foreach (var e in _servers)
            {
                // `IsCompleted` is also true for faulted or cancelled tasks. Only
                // `RanToCompletion` yields a result; the rest count as answered and offline.
                if (e.Asking != null && e.Asking.IsCompleted)
                { e.Info = e.Asking.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? e.Asking.Result : null; e.Answered = true; e.Asking = null; }
            }
        }

        private IEnumerable<ServerEntry> Listed()
        {
            switch (_tab)
            {
                case ServerTab.Official: return _servers.Where(e => e.Official);
                case ServerTab.Community: return _servers.Where(e => !e.Official);
                case ServerTab.Favorites: return _servers.Where(e => _favourites.Contains(e.Key));
                // Recent keeps its own order, newest first, and drops keys whose server is no
                // longer listed, such as a removed community entry.
                default: return _recent.Select(k => _servers.FirstOrDefault(e => e.Key == k)).Where(e => e != null);
            }
        }

        /// <summary>
        /// The recent key moves to the front, and the list is cut to eight. With eight entries, a
        /// new join makes nine, and the oldest is removed.
        /// </summary>
        private void JoinServer(ServerEntry e)
        {
            _address = e.Address;
            _port = e.Port.ToString();
            _recent.Remove(e.Key); _recent.Insert(0, e.Key);
            if (_recent.Count > 8) _recent.RemoveRange(8, _recent.Count - 8);
            SaveServers();
            Play(LaunchMode.Client);
        }

        private void DrawServers(float left, float top, float s)
        {
            // Answers are gathered on every draw, so rows change from "…" as queries finish.
            PollServers();
            var width = 1060 * s;       // the server browser's width, wider than the title's pages

            MenuStyle.Shadowed(new Rect(left + 6 * s, top - 8 * s, 600 * s, 44 * s), "Servers", _button, 2f * s);

            // Category tabs, with the selected one underlined (no boxes: the way the title's own links read).
            var x = left;
            var tabY = top + 44 * s;
            // Tabs follow the enum's order. Clicking the open tab does nothing; switching
            // highlights the new tab's first row.
            foreach (ServerTab tab in Enum.GetValues(typeof(ServerTab)))
            {
                var label = tab.ToString();
                var r = new Rect(x, tabY, 190 * s, 40f * s);
                var chosen = tab == _tab;
                MenuStyle.Fill(new Rect(r.x, r.yMax - 3 * s, r.width - 10 * s, 3 * s), chosen ? MenuStyle.Accent : new Color(1, 1, 1, 0.15f));
                MenuStyle.Shadowed(new Rect(r.x + 4 * s, r.y, r.width, r.height), label, _small, s, chosen ? MenuStyle.Accent : r.Contains(Event.current.mousePosition) ? MenuStyle.Warm : MenuStyle.Dim);
                if (GUI.Button(r, GUIContent.none, GUIStyle.none) && !chosen) { _tab = tab; _chosen = Listed().FirstOrDefault(); }
                x += 200 * s;
            }

            // Column captions, so a number in the list reads as what it is.
            var colY = tabY + 56 * s;
            // The columns are absolute x positions for the captions; rows drawn inside the scroll
            // view subtract `left`, since its content starts at 0.
            float nameX = left + 18 * s, playersX = left + 560 * s, pingX = left + 720 * s, regionX = left + 840 * s;
            var caption = new Color(1f, 1f, 1f, 0.5f);
            MenuStyle.Shadowed(new Rect(nameX, colY, 300 * s, 28 * s), "Name", _small, s, caption);
            MenuStyle.Shadowed(new Rect(playersX, colY, 150 * s, 28 * s), "Players", _small, s, caption);
            MenuStyle.Shadowed(new Rect(pingX, colY, 120 * s, 28 * s), "Ping", _small, s, caption);
            MenuStyle.Shadowed(new Rect(regionX, colY, 220 * s, 28 * s), "Region", _small, s, caption);

            var listY = colY + 32 * s;
            var rowH = 48 * s;
            // Six rows are visible; more rows scroll.
            var paneH = rowH * 6;
            MenuStyle.Fill(new Rect(left, listY, width, paneH), new Color(MenuStyle.Ink.r, MenuStyle.Ink.g, MenuStyle.Ink.b, 0.45f));

            var rows = Listed().ToList();
            if (rows.Count == 0)
                MenuStyle.Shadowed(new Rect(nameX, listY + 14 * s, width - 40 * s, 30 * s),
                    _tab == ServerTab.Favorites ? "No favorites yet. Pick a server and press Favorite."
                    : _tab == ServerTab.Recent ? "Servers you join show up here."
                    : _tab == ServerTab.Community ? "No community servers yet. Use Add server to add one by its address."
                    : "No servers.", _small, s, MenuStyle.Dim);

            // The content is at least the pane's height, so a short list does not shrink the
            // scroll area.
            _scroll = GUI.BeginScrollView(new Rect(left, listY, width, paneH), _scroll,
                new Rect(0, 0, width - 20 * s, Mathf.Max(paneH, rows.Count * rowH)), GUIStyle.none, GUIStyle.none);
            for (var i = 0; i < rows.Count; i++)
            {
                var entry = rows[i];
                var r = new Rect(0, i * rowH, width, rowH);
                var hover = r.Contains(Event.current.mousePosition);
                if (ReferenceEquals(entry, _chosen)) MenuStyle.Fill(r, new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.22f));
                else if (hover) MenuStyle.Fill(r, new Color(1f, 1f, 1f, 0.06f));

                // A server that has answered that it is not there is dimmed.
                var dead = entry.Answered && !entry.Online;
                var colour = dead ? MenuStyle.Dim : MenuStyle.Warm;

                // The tag is wider for the longer word, so COMMUNITY doesn't spill into the name beside it.
                var kind = entry.Official ? "OFFICIAL" : "COMMUNITY";
                var tagWidth = (entry.Official ? 92 : 112) * s;
                MenuStyle.Fill(new Rect(18 * s, r.y + 13 * s, tagWidth, 22 * s), entry.Official ? new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, dead ? 0.3f : 0.85f) : new Color(1, 1, 1, dead ? 0.12f : 0.25f));
                MenuStyle.Shadowed(new Rect(26 * s, r.y + 11 * s, tagWidth, 26 * s), kind, _tag, 0, entry.Official ? MenuStyle.Ink : MenuStyle.Warm);

                var label = entry.Shown + (entry.Online && entry.Info.Value.Locked ? "  · password" : "");
                var nameRect = new Rect(18 * s + tagWidth + 12 * s, r.y + 9 * s, 420 * s, 30 * s);
                MenuStyle.Shadowed(nameRect, label, _row, s, colour);
                if (_favourites.Contains(entry.Key))
                {
                    // The star follows the text's measured width, capped at the name box, so a
                    // long clipped name still keeps its star in view.
                    var offset = Mathf.Min(_row.CalcSize(new GUIContent(label)).x, nameRect.width) + 10 * s;
                    MenuStyle.Shadowed(new Rect(nameRect.x + offset, nameRect.y, 30 * s, nameRect.height), "★", _row, s, MenuStyle.Accent);
                }
                string queried, pingText;
                if (!entry.Answered) queried = pingText = "…";
                else if (!entry.Online) { queried = "offline"; pingText = "—"; }
                else
                {
                    // A server running another version or world build shows "update" in place of a
                    // player count, in the warning colour.
                    queried = entry.Outdated || entry.OtherWorld ? "update" : entry.Info.Value.Players + " / " + entry.Info.Value.MaxPlayers;
                    pingText = entry.Info.Value.PingMs + " ms";
                }
                MenuStyle.Shadowed(new Rect(playersX - left, r.y + 9 * s, 150 * s, 30 * s), queried, _row, s, entry.Outdated || entry.OtherWorld ? new Color(1f, 0.62f, 0.5f) : colour);
                MenuStyle.Shadowed(new Rect(pingX - left, r.y + 9 * s, 120 * s, 30 * s), pingText, _row, s, colour);
                MenuStyle.Shadowed(new Rect(regionX - left, r.y + 9 * s, 220 * s, 30 * s), entry.Region, _row, s, colour);

                if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                { var repeat = ReferenceEquals(_chosen, entry) && Time.unscaledTime - _lastClickAt < 0.35f; _chosen = entry; _lastClickAt = Time.unscaledTime; if (repeat && CanJoin(entry)) JoinServer(entry); }
            }
            GUI.EndScrollView();

            // The selected row's own status line: version, and whether it is open to you.
            var detailsY = listY + paneH + 10 * s;
            if (_chosen != null)
            {
                // The status line for the chosen row, with a note on the version or world-build
                // mismatch that blocks joining.
                var note = !_chosen.Answered ? "Asking…" : !_chosen.Online ? "Not answering" : "Version " + _chosen.Info.Value.Version + "   ·   " + _chosen.Info.Value.Mode;
                if (_chosen.Outdated) note += "   ·   you have " + BuildStamp.Version + ": update the game to join";
                else if (_chosen.OtherWorld) note += "   ·   this server runs a different build of the world: one of you needs updating before you can join";
                MenuStyle.Shadowed(new Rect(left + 6 * s, detailsY, width, 26 * s), note, _small, s, new Color(1f, 1f, 1f, 0.45f));
            }

            // The buttons, in two rows so Join and Back are never off the edge of the pane.
            var buttonsY = detailsY + 40 * s;
            // While adding, the add form takes the place of both button rows.
            if (_adding)
            {
                DrawAddServer(left, buttonsY, s);
                return;
            }
            if (MenuButton(new Rect(left, buttonsY, 240 * s, 56 * s), "Join", _chosen != null && CanJoin(_chosen), s)) JoinServer(_chosen);
            if (MenuButton(new Rect(left + 260 * s, buttonsY, 240 * s, 56 * s), "Refresh", true, s)) RefreshServers();
            var favourite = _chosen != null && _favourites.Contains(_chosen.Key);
            // Favouriting toggles on the chosen key and saves at once.
            if (MenuButton(new Rect(left + 520 * s, buttonsY, 280 * s, 56 * s), favourite ? "Unfavorite" : "Favorite", _chosen != null, s))
            { if (favourite) _favourites.Remove(_chosen.Key); else _favourites.Add(_chosen.Key); SaveServers(); }
            if (MenuButton(new Rect(left, buttonsY + 62 * s, 300 * s, 56 * s), "Add server", true, s)) { _adding = true; _addError = null; }
            // Official entries are hard-coded and cannot be removed; additions can.
            if (_chosen != null && !_chosen.Official && MenuButton(new Rect(left + 320 * s, buttonsY + 62 * s, 240 * s, 56 * s), "Remove", true, s))
            { _favourites.Remove(_chosen.Key); _recent.Remove(_chosen.Key); _servers.Remove(_chosen); _chosen = Listed().FirstOrDefault(); SaveServers(); }
            if (MenuButton(new Rect(left + 580 * s, buttonsY + 62 * s, 240 * s, 56 * s), "Back", true, s)) _screen = Screen.Title;
        }

        /// <summary>A server that answered and runs this version and this build of the world.</summary>
        private static bool CanJoin(ServerEntry e) => e.Online && !e.Outdated && !e.OtherWorld;

        private void DrawAddServer(float left, float y, float s)
        {
            MenuStyle.Shadowed(new Rect(left + 6 * s, y, 300 * s, 28 * s), "Name", _small, s);
            _addName = GUI.TextField(new Rect(left + 6 * s, y + 28 * s, 380 * s, 40 * s), _addName, _field);
            MenuStyle.Shadowed(new Rect(left + 406 * s, y, 300 * s, 28 * s), "Address", _small, s);
            _addAddress = GUI.TextField(new Rect(left + 406 * s, y + 28 * s, 340 * s, 40 * s), _addAddress, _field);
            MenuStyle.Shadowed(new Rect(left + 766 * s, y, 120 * s, 28 * s), "Port", _small, s);
            _addPort = GUI.TextField(new Rect(left + 766 * s, y + 28 * s, 120 * s, 40 * s), _addPort, _field);
            if (MenuButton(new Rect(left, y + 84 * s, 240 * s, 56 * s), "Save", true, s))
            {
                // Checks run in order: an empty address, then a port that is not 1 to 65535
                // (`ushort.TryParse` rejects negatives and values above 65535), then an address
                // and port already listed.
                var address = _addAddress.Trim();
                if (address.Length == 0) { _addError = "Enter the server's address."; }
                else if (!ushort.TryParse(_addPort.Trim(), out var port) || port == 0) { _addError = "The port is a number, 7770 unless the server says otherwise."; }
                else if (_servers.Any(e => e.Key == address + ":" + port)) { _addError = "That server is already in the list."; }
                else
                {
                    // An empty name falls back to the address. The new row is saved, shown on the
                    // Community tab as the chosen row, and only it is queried.
                    var entry = new ServerEntry { Name = _addName.Trim().Length > 0 ? _addName.Trim() : address, Region = "Community", Address = address, Port = port };
                    _servers.Add(entry);
                    SaveServers();
                    _tab = ServerTab.Community;
                    _chosen = entry;
                    _adding = false;
                    _addName = ""; _addAddress = "";
                    entry.Asking = ServerStatus.Query(entry.Address, entry.Port, 1500);
                    entry.Asked = true;
                }
            }
            if (MenuButton(new Rect(left + 260 * s, y + 84 * s, 240 * s, 56 * s), "Cancel", true, s)) _adding = false;
            if (!string.IsNullOrEmpty(_addError)) MenuStyle.Shadowed(new Rect(left + 6 * s, y + 150 * s, 900 * s, 30 * s), _addError, _status, s, new Color(1f, 0.62f, 0.5f));
        }

        private void Awake()
        {
            _bootstrap = GetComponent<NetBootstrap>();
            _manager = GetComponent<NetworkManager>();
            var args = LaunchArgs.Current;
            // Settings load and apply in every scene, including those without a front end, before
            // the early return below.
            GameSettings.Load();
            GameSettings.Apply();
            if (!FrontEnd.OpensHere) return; // not the scene the front end opens in
            _address = args.Address;
            _port = args.Port.ToString();
            // The title starts settling from now, and `FrontEnd.Showing` tells the rest of the
            // game that the front end is up.
            _screen = Screen.Title;
            _shownAt = Time.unscaledTime;
            FrontEnd.Showing = true;
            Cursor.lockState = CursorLockMode.None;
            Debug.Log($"[Prinodex] Startup: front end awake at {Time.realtimeSinceStartup:F1} s.");
        }

        private void OnEnable()
        {
            FrontEnd.TitleRequested += OnTitleRequested;
            // `Awake` has already filled `_bootstrap` and `_manager`, which these subscriptions
            // need.
            _bootstrap.ConnectFailed += OnConnectFailed;
            _manager.ServerManager.OnServerConnectionState += OnServerState;
            _manager.ClientManager.OnClientConnectionState += OnClientState;
            CharacterService.ListChanged += OnCharacterList;
        }

        private void OnDisable()
        {
            FrontEnd.TitleRequested -= OnTitleRequested;
            _bootstrap.ConnectFailed -= OnConnectFailed;
            CharacterService.ListChanged -= OnCharacterList;
            // Events on the bootstrap and the static hooks are removed before the check, since
            // `_manager` may already be gone.
            if (_manager == null) return;
            _manager.ServerManager.OnServerConnectionState -= OnServerState;
            _manager.ClientManager.OnClientConnectionState -= OnClientState;
        }

        private void Start()
        {
            // The screenshot run starts only when the front end is actually shown and a folder was
            // given at launch.
            if (_screen != Screen.Hidden && !string.IsNullOrEmpty(LaunchArgs.Current.MenuShotFolder))
                StartCoroutine(MenuShots(LaunchArgs.Current.MenuShotFolder));
        }

        /// <summary>
        /// Any state other than Started, including Starting, counts as down.
        /// </summary>
        private void OnServerState(ServerConnectionStateArgs args) => _serverUp = args.ConnectionState == LocalConnectionState.Started;
        private void OnClientState(ClientConnectionStateArgs args)
        {
            // The disconnect handler runs before `_clientUp` is updated, so it can still see
            // whether the client had been up.
            OnCharactersDisconnected(args);
            _clientUp = args.ConnectionState == LocalConnectionState.Started;
        }

        // Back to the title, over the world that keeps running beneath it.
        private void OnTitleRequested()
        {
            // Sets the address and port from launch arguments only if nothing has set them yet, so
            // the last joined server is kept.
            if (_address == null) _address = LaunchArgs.Current.Address;
            if (_port == null) _port = LaunchArgs.Current.Port.ToString();
            _screen = Screen.Title;
            _shownAt = Time.unscaledTime;
            _sceneAt = _readyAt = _fadeOutAt = -1f;
            _progress = 0f;
            _serverUp = _clientUp = false;
            _awaitingCharacter = false;
            FrontEnd.StageLook = null;
            Cursor.lockState = CursorLockMode.None;
        }

        private void OnConnectFailed()
        {
            // A failed connect counts only while the loading screen is up.
            if (_screen != Screen.Loading) return;
            _error = "Couldn't reach " + _address + ":" + _port + ".";
            _screen = Screen.Title;
            // `_sceneAt` is still set from `Play`, so the title is drawn at once; this shift moves
            // the settle clock as if the settle had already passed.
            _shownAt = Time.unscaledTime - FadeIn;   // slide back in fully readable, at the cost of having skipped the fade in
        }

        private void Play(LaunchMode mode)
        {
            // A look review never joins anywhere, whatever screen it was asked from: spare it a stray click.
            if (mode == LaunchMode.Client && !string.IsNullOrEmpty(LaunchArgs.Current.MenuShotFolder))
            { Debug.Log("[Prinodex] Front end: a look review doesn't join servers; only hosting."); return; }
            _error = null;
            _launched = mode;
            _sceneAt = Mathf.Max(_sceneAt, 0f);
            _screen = Screen.Loading;
            _loadingAt = Time.unscaledTime;
            _readyAt = -1f;
            _progress = 0f;
            // Host or client alike, the character pages follow once connected.
            _awaitingCharacter = true;
            _sent = false;
            // An unparsable port string joins on the default port.
            var port = ushort.TryParse(_port, out var p) ? p : LaunchArgs.DefaultPort;
            _bootstrap.Launch(mode, _address, port);
        }

        private void Update()
        {
            var escape = Controls.EscapePressed;
            // Escape on Settings or the browser goes back to the title.
            if (_screen is Screen.Settings or Screen.Join && escape) _screen = Screen.Title;
            else if (_screen == Screen.Characters && escape)
            {
                // On the character pages, Escape first closes the creator or delete prompt, and
                // only then leaves the server.
                if (_creating || _deleting != 0) { _creating = _confirming = false; _deleting = 0; }
                else LeaveServer();
            }

            UpdateStage();

            // Before there is a player, stream the ground where the highlighted character last was, else the spawn.
            ChunkFocus.ViewFrom = _screen == Screen.Hidden || LocalPlayer.Transform != null
                ? null
                : ChosenPlace() ?? FallbackSpawn.Position;

            if (_screen == Screen.Title && _sceneAt < 0f)
            {
                // While settling, the waking bar fills at 2 per second, so it is full after 0.5 s,
                // the same as `MenuSettle`.
                _progress = Mathf.MoveTowards(_progress, 1f, Time.unscaledDeltaTime * 2f);
                // Let the title settle a moment before it shows.
                if (Time.unscaledTime - _shownAt > MenuSettle || Time.unscaledTime - _shownAt > SceneTimeout)
                {
                    _sceneAt = Time.unscaledTime;
                    Debug.Log($"[Prinodex] Startup: title up at {Time.realtimeSinceStartup:F1} s.");
                }
            }

            if (_screen != Screen.Loading) return;

            // A rough idea of progress: nothing is reported back, so these steps stand in for it.
            var target = 0.08f;
            if (_launched == LaunchMode.Client || _serverUp) target = 0.3f;
            if (_clientUp) target = 0.5f;
            var spawned = LocalPlayer.Transform != null;
            if (spawned)
            {
                if (_readyAt < 0f) _readyAt = Time.unscaledTime;
                var left = ChunkFocus.PendingClose;
                // Pending close chunks map into 0.7 to 0.95. With 10 left, 1 ÷ (1 + 1.5) = 0.4, so
                // the target is 0.7 + 0.25 × 0.4 = 0.8. With none left, or after `GroundTimeout`,
                // the target is 1.
                target = left > 0 && Time.unscaledTime - _readyAt <= GroundTimeout ? Mathf.Lerp(0.7f, 0.95f, 1f / (1f + left * 0.15f)) : 1f;
            }
            // At 0.8 per second, going from empty to full takes at least 1.25 s.
            _progress = Mathf.MoveTowards(_progress, target, Time.unscaledDeltaTime * 0.8f);

            // Only fade once holding on the ground is no longer needed, and never before the bar and a beat have run.
            var grounded = spawned && (ChunkFocus.PendingClose == 0 || Time.unscaledTime - _readyAt > GroundTimeout);
            // The fade starts once, after spawn and settled ground, with a full bar, `MinLoading`
            // since loading began and 0.6 s since spawn all true.
            if (_fadeOutAt < 0f & grounded && _progress >= 0.999f
                && Time.unscaledTime - _loadingAt > MinLoading && Time.unscaledTime - _readyAt > 0.6f)
            {
                _fadeOutAt = Time.unscaledTime;
                Debug.Log($"[Prinodex] Startup: in the world {Time.unscaledTime - _loadingAt:F1} s after joining (spawned after {_readyAt - _loadingAt:F1} s).");
            }
            // When the fade-out ends, the front end is hidden and `FrontEnd.Showing` is cleared,
            // so the game takes over.
            if (_fadeOutAt >= 0f && Time.unscaledTime - _fadeOutAt > FadeOut)
            {
                _screen = Screen.Hidden;
                FrontEnd.Showing = false;
            }
        }

        private void OnGUI()
        {
            // Hidden draws nothing, and the styles are not touched.
            if (_screen == Screen.Hidden) return;
            // Drawn above the game's own GUI.
            GUI.depth = -100;
            Styles();
            // Everything is laid out for a 1080-line screen and scaled by the real height.
            var s = UnityEngine.Screen.height / 1080f;
            var now = Time.unscaledTime;

            if (_screen == Screen.Title || _screen == Screen.Join || _screen == Screen.Settings)
            {
                // Until the title has settled, the loading screen stands in for it.
                if (_sceneAt < 0f)
                {
                    DrawLoading(s, 1f, "Waking the islands...");
                    return;
                }
                DrawTitle(s);
                // The sky covers the title fully at the moment of settling and fades to nothing
                // over `FadeIn`.
                var wash = 1f - Mathf.Clamp01((now - _sceneAt) / FadeIn);
                if (wash > 0f)
                {
                    var was = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, wash);
                    GUI.DrawTexture(new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height), _loadingSky);
                    GUI.color = was;
                }
            }
            else if (_screen == Screen.Characters) DrawCharacters(s);
            else
            {
                // Loading fades in from `_loadingAt`; once a fade-out has started, its falling
                // alpha takes over.
                var a = Mathf.Clamp01((now - _loadingAt) / LoadingFade);
                if (_fadeOutAt >= 0f) a = 1f - Mathf.Clamp01((now - _fadeOutAt) / FadeOut);
                DrawLoading(s, a);
            }
        }

        private void DrawTitle(float s)
        {
            var w = UnityEngine.Screen.width;
            var h = UnityEngine.Screen.height;
            var left = 110 * s;
            var top = h * 0.2f;
            // On the browser the shade reaches 85% of the width, so the wider list sits on dark;
            // other pages use 55%.
            GUI.DrawTexture(new Rect(0, 0, w * (_screen == Screen.Join ? 0.85f : 0.55f), h), _shade);

            MenuStyle.Shadowed(new Rect(left, top, 1200 * s, 130 * s), "PRINODEX", _title, 3f * s);
            MenuStyle.Shadowed(new Rect(left + 6 * s, top + 118 * s, 1000 * s, 40 * s), "Islands adrift above the cloud sea",
                _tagline, 2f * s);
            MenuStyle.Fill(new Rect(left + 6 * s, top + 172 * s, 260 * s, 2f * s),
                new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.8f));

            var buttonsTop = top + 215 * s;
            if (_screen == Screen.Settings)
            {
                // Returns true when the panel asks to close.
                if (SettingsPanel.Draw(left, buttonsTop - 20 * s)) _screen = Screen.Title;
                return;
            }

            if (_screen == Screen.Title)
            {
                if (MenuButton(new Rect(left, buttonsTop, 520 * s, 56 * s), "Play", true, s)) OpenServers();
                if (MenuButton(new Rect(left, buttonsTop + 62 * s, 520 * s, 56 * s), "Settings", true, s)) _screen = Screen.Settings;
                if (MenuButton(new Rect(left, buttonsTop + 124 * s, 520 * s, 56 * s), "Quit", true, s)) Application.Quit();
            }
            else
                DrawServers(left, buttonsTop, s);

            // The error sits under the title's buttons, or at the foot of the server list.
            var errorY = _screen == Screen.Join ? h - 110 * s : buttonsTop + 262 * s;
            if (!string.IsNullOrEmpty(_error)) MenuStyle.Shadowed(
                new Rect(left + 6 * s, errorY, 1000 * s, 34 * s), _error, _status, s,
                new Color(1f, 0.62f, 0.5f));

            // Hosting is a faint link in the footer.
            if (_screen != Screen.Join)
            {
                MenuStyle.Shadowed(new Rect(left + 6 * s, h - 64 * s, 800 * s, 30 * s),
                    "Development build",
                    _small, s, new Color(1f, 1f, 1f, 0.55f));
                var host = new Rect(left + 220 * s, h - 64 * s, 260 * s, 30 * s);
                var hostHover = host.Contains(Event.current.mousePosition);
                MenuStyle.Shadowed(host, "Host on this PC", _small, s,
                    hostHover ? MenuStyle.Accent : new Color(1f, 1f, 1f, 0.55f));
                // The footer also draws on Settings, but hosting can only be clicked from the
                // title.
                if (_screen == Screen.Title && GUI.Button(host, GUIContent.none, GUIStyle.none))
                    Play(LaunchMode.Host);
            }
        }

        private bool MenuButton(Rect r, string label, bool enabled, float s)
        {
            // A disabled button neither highlights nor returns a click.
            var hover = enabled && r.Contains(Event.current.mousePosition);
            var color = !enabled ? new Color(1f, 1f, 1f, 0.35f) : hover ? MenuStyle.Accent : MenuStyle.Warm;
            MenuStyle.Shadowed(new Rect(r.x + 6 * s, r.y, r.width, r.height), label, _button, 2f * s, color);
            return enabled && GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>The loading screen, also used briefly under the title on first open so the fade to it isn't blind.</summary>
        private void DrawLoading(float s, float alpha, string statusText = null)
        {
            var w = UnityEngine.Screen.width;
            var h = UnityEngine.Screen.height;

            var was = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(new Rect(0, 0, w, h), _loadingSky);

            var wordmark = new Rect(0, h * 0.38f, w, 120 * s);
            var loadingTitle = new GUIStyle(_title) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(84 * s) };
            MenuStyle.Shadowed(wordmark, "PRINODEX", loadingTitle, 3f * s,
                new Color(MenuStyle.Warm.r, MenuStyle.Warm.g, MenuStyle.Warm.b, alpha));

            // Load bar, then a line of status. Status names the step we are on; it helps when something stalls.
            var bar = new Rect(w * 0.5f - 230 * s, h * 0.38f + 150 * s, 460 * s, 4f * s);
            MenuStyle.Fill(bar, new Color(1f, 1f, 1f, 0.18f * alpha));
            // The fill is the bar width times `_progress`, drawn over a faint full-width track.
            MenuStyle.Fill(new Rect(bar.x, bar.y, bar.width * _progress, bar.height),
                new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, alpha));

            var centred = new GUIStyle(_status) { alignment = TextAnchor.MiddleCenter };
            MenuStyle.Shadowed(new Rect(0, bar.y + 20 * s, w, 34 * s), statusText ?? Status(),
                centred, s, new Color(1f, 1f, 1f, 0.75f * alpha));

            // Cancel, offered while a join is still connecting.
            if (_launched == LaunchMode.Client && !_clientUp && _fadeOutAt < 0f)
            {
                var cancel = new Rect(w * 0.5f - 90 * s, bar.y + 70 * s, 180 * s, 46 * s);
                var cancelStyle = new GUIStyle(_button)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.RoundToInt(24 * s)
                };
                var hover = cancel.Contains(Event.current.mousePosition);
                // Gives up on the connect.
                MenuStyle.Shadowed(cancel, "Cancel", cancelStyle, 2f * s, hover ? MenuStyle.Accent : MenuStyle.Warm);
                if (GUI.Button(cancel, GUIContent.none, GUIStyle.none))
                {
                    // The bootstrap drops the attempt, and the title returns readable at once, as
                    // after a failed connect.
                    _bootstrap.CancelConnect();
                    _screen = Screen.Title;
                    _shownAt = Time.unscaledTime - FadeIn;
                }
            }

            GUI.color = was;
        }

        /// <summary>What we're currently waiting on, phrased for someone reading a progress line.</summary>
        private string Status()
        {
            // Checks run from the latest step back, so the line names the furthest point reached.
            if (LocalPlayer.Transform != null)
            {
                // Waiting for the ground under him.
                if (ChunkFocus.PendingClose > 0) return "Raising the ground beneath you...";
                return "Ready";
            }
            if (_clientUp)
            {
                if (_awaitingCharacter) return "Asking for your characters...";
                return "Waiting for your character...";
            }
            if (_launched == LaunchMode.Client) return "Connecting to " + _address + "...";
            if (!_serverUp) return "Waking the islands...";
            return "Joining your world...";
        }

        /// <summary>Built once, in OnGUI rather than Awake: GUI.skin can only be read from OnGUI, and these
        /// styles need none of the scene.</summary>
        private void Styles()
        {
            // Styles are created once, but font sizes and field padding are recomputed on each
            // call, so a change of window height rescales the text.
            var s = UnityEngine.Screen.height / 1080f;
            if (_title == null) _title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };
            if (_heading == null) _heading = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };
            if (_tabStyle == null) _tabStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            if (_tagline == null) _tagline = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Italic, wordWrap = false };
            if (_button == null) _button = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            if (_small == null) _small = new GUIStyle(GUI.skin.label) { wordWrap = false };
            if (_status == null) _status = new GUIStyle(GUI.skin.label) { wordWrap = false };
            if (_field == null) _field = new GUIStyle(GUI.skin.textField) { alignment = TextAnchor.MiddleLeft };
            if (_row == null) _row = new GUIStyle(GUI.skin.label) { wordWrap = false, clipping = TextClipping.Clip };
            if (_tag == null) _tag = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = false };
            _title.fontSize = Mathf.RoundToInt(112 * s);
            _heading.fontSize = Mathf.RoundToInt(60 * s);
            _tabStyle.fontSize = Mathf.RoundToInt(28 * s);
            _tagline.fontSize = Mathf.RoundToInt(26 * s);
            _button.fontSize = Mathf.RoundToInt(32 * s);
            _small.fontSize = Mathf.RoundToInt(18 * s);
            _status.fontSize = Mathf.RoundToInt(20 * s);
            _field.fontSize = Mathf.RoundToInt(20 * s);
            _row.fontSize = Mathf.RoundToInt(22 * s);
            _tag.fontSize = Mathf.RoundToInt(13 * s);
            _field.padding = new RectOffset(Mathf.RoundToInt(10 * s), Mathf.RoundToInt(10 * s), 4, 4);

            if (_shade == null)
            {
                // 256 pixels fading left to right with alpha 0.78 × (1 − k²): 0.78 at the left
                // edge, about 0.58 halfway, and 0 at the right, so text on the left sits on the
                // darkest part.
                _shade = new Texture2D(256, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
                for (var x = 0; x < 256; x++)
                {
                    var k = x / 255f;
                    _shade.SetPixel(x, 0, new Color(MenuStyle.Ink.r, MenuStyle.Ink.g, MenuStyle.Ink.b, 0.78f * (1f - k * k)));
                }
                _shade.Apply();
            }
            if (_loadingSky == null)
            {
                // A 1 × 256 column blending from a deep blue at row 0 to `MenuStyle.Ink` at row
                // 255, stretched over the whole screen.
                _loadingSky = new Texture2D(1, 256, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
                for (var y = 0; y < 256; y++)
                {
                    var t = y / 255f;
                    _loadingSky.SetPixel(0, y, Color.Lerp(new Color(0.09f, 0.13f, 0.2f), MenuStyle.Ink, t));
                }
                _loadingSky.Apply();
            }
        }

        private static IEnumerator Shot(string folder, string name)
        {
            // The capture must wait for the end of the frame, after rendering, so the picture
            // includes this frame's GUI.
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(folder, name + ".png"), tex.EncodeToPNG());
            // The captured texture is destroyed once written, so repeated shots do not pile up
            // textures.
            Destroy(tex);
        }

        // Hosts and goes in through the character pages, shooting each page on the way.
        private IEnumerator HostAndEnter(string folder, string label)
        {
            // Hosts, shoots the loading screen, and waits up to 60 s for the character pages
            // before going on regardless.
            Play(LaunchMode.Host);
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Shot(folder, label + "-loading");
            var stop = Time.unscaledTime + 60f;
            while (_screen != Screen.Characters && Time.unscaledTime < stop) yield return null;
            yield return new WaitForSecondsRealtime(3f);
            // A fresh save lands in the creator, and each tab is shot in turn; an existing save
            // shoots the list and a turned view, then plays the highlighted character.
            if (_creating)
            {
                _newName = "Wren"; _newLook.Skin = 1;
                yield return new WaitForSecondsRealtime(0.5f);
                yield return Shot(folder, label + "-create");
                SetTab(CreatorTab.Hair);
                yield return new WaitForSecondsRealtime(MinLoading);
                yield return Shot(folder, label + "-create-hair");
                SetTab(CreatorTab.Outfit);
                _newLook.Outfit = 2; _newLook.Female = true; _newLook.Beard = false;
                yield return new WaitForSecondsRealtime(MinLoading);
                yield return Shot(folder, label + "-create-outfit");
                _newLook.Female = false;
                SetTab(CreatorTab.Body);
                yield return new WaitForSecondsRealtime(1f);
                yield return Shot(folder, label + "-create-body");
                _confirming = true;
                yield return new WaitForSecondsRealtime(1f);
                yield return Shot(folder, label + "-confirm");
                // The run creates by setting `_sent` and calling the service, as the confirm
                // button does; the answering list then plays the new character.
                _sent = true;
                CharacterService.Create(_newName, _newLook);
            }
            else
            {
                yield return Shot(folder, label + "-characters");
                FrontEnd.StageTurn = 120f;
                yield return new WaitForSecondsRealtime(1f);
                yield return Shot(folder, label + "-characters-turned");
                FrontEnd.StageTurn = 0f;
                PlayCharacter(_selected);
            }
        }

        /// <summary>Captures each front-end screen the player passes through, paced, for checking.</summary>
        private IEnumerator MenuShots(string folder)
        {
            // The folder is created first, so every later `Shot` can write into it.
            Directory.CreateDirectory(folder);
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot(folder, "front-waking"); // at the title, before anything has settled
            var nextLog = 0f;
            // While the title settles, a line is logged once a second with the chunk counts and
            // frame rate.
            while (_sceneAt < 0f)
            {
                if (Time.unscaledTime >= nextLog)
                {
                    nextLog = Time.unscaledTime + 1f;
                    Debug.Log($"[Prinodex] Front end: {Time.unscaledTime - _shownAt:F0} s, chunks pending {ChunkFocus.PendingChunks}, near {ChunkFocus.PendingNear}, {1f / Mathf.Max(0.001f, Time.unscaledDeltaTime):F0} fps.");
                }
                yield return null;
            }
            Debug.Log($"[Prinodex] Front end: the scene was ready {_sceneAt - _shownAt:F1} s after start.");
            yield return new WaitForSecondsRealtime(4f);
            yield return Shot(folder, "front-title");
            yield return new WaitForSecondsRealtime(6f);
            yield return Shot(folder, "front-title-later");
            // Screens are set directly here, without their buttons, so each page is shot without
            // input.
            _screen = Screen.Settings;
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot(folder, "front-settings");
            SettingsPanel.LookReviewTab(1); yield return new WaitForSecondsRealtime(0.5f); yield return Shot(folder, "front-settings-keys");
            SettingsPanel.LookReviewTab(2); yield return new WaitForSecondsRealtime(0.5f); yield return Shot(folder, "front-settings-display");
            SettingsPanel.LookReviewTab(0);
            OpenServers();
            yield return new WaitForSecondsRealtime(2.5f);
            yield return Shot(folder, "front-servers");
            _screen = Screen.Title;
            yield return new WaitForSecondsRealtime(MenuSettle);
            yield return HostAndEnter(folder, "front");
            // Entering the world is waited on for up to 60 s, then timed from the last `Play` or
            // `PlayCharacter`.
            var stop = Time.unscaledTime + 60f;
            while (_screen != Screen.Hidden && Time.unscaledTime < stop) yield return null;
            Debug.Log($"[Prinodex] Front end: in the world {Time.unscaledTime - _loadingAt:F1} s after Play.");
            yield return new WaitForSecondsRealtime(MinLoading);
            yield return Shot(folder, "front-in-world");
            yield return new WaitForSecondsRealtime(MenuSettle);
            // The in-game menu and its settings page, then log out back to the title.
            FrontEnd.TestMenu?.Invoke(1);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Shot(folder, "menu-open");
            yield return new WaitForSecondsRealtime(0.3f);
            FrontEnd.TestMenu?.Invoke(2);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Shot(folder, "menu-settings");
            yield return new WaitForSecondsRealtime(0.3f);
            FrontEnd.TestMenu?.Invoke(0);
            // A save mark is placed before logging out, and `TestSaveCheck` later reports whether
            // it came back.
            FrontEnd.TestSaveMark?.Invoke();
            yield return new WaitForSecondsRealtime(2.5f);
            FrontEnd.TestLogOut?.Invoke();
            yield return new WaitForSecondsRealtime(MinLoading);
            yield return Shot(folder, "menu-logging-out");
            while (_screen != Screen.Title) yield return null;
            yield return new WaitForSecondsRealtime(MenuSettle);
            yield return Shot(folder, "front-back-waking");
            // After logging out, the run waits until the title has settled again, up to
            // `SceneTimeout`, then enters a second time.
            stop = Time.unscaledTime + SceneTimeout;
            while ((_screen != Screen.Title || _sceneAt < 0f) && Time.unscaledTime < stop) yield return null;
            Debug.Log($"[Prinodex] Front end: back at the title ({_screen}).");
            yield return new WaitForSecondsRealtime(3f);
            yield return Shot(folder, "front-back-to-title");
            yield return HostAndEnter(folder, "front-again");
            stop = Time.unscaledTime + 60f;
            while (_screen != Screen.Hidden && Time.unscaledTime < stop) yield return null;
            Debug.Log($"[Prinodex] Front end: in the world again ({_screen}).");
            yield return new WaitForSecondsRealtime(2f);
            // Whether the save came back as it was left.
            Debug.Log("[Prinodex] Save test: came back " + (FrontEnd.TestSaveCheck?.Invoke() ?? "(no check)") + ".");
            yield return Shot(folder, "front-in-world-again");
            yield return new WaitForSecondsRealtime(1f);
            // The run ends by quitting the application.
            Application.Quit();
        }
    }
}
