using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Prinodex.Core;
using Prinodex.Net;
using Prinodex.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Prinodex.Tests
{
    using Player = UnityEngine.StandIn.Player;
    using Gui = UnityEngine.StandIn.Gui;
    using Input = UnityEngine.StandIn.Input;

    /// The front end as a player uses it: -client through PrinodexScene, clicks and typing, the screen read back.
    [Collection("Scene")]
    public class FrontEndTests
    {
        // ---- the title ----

        [Fact]
        public void TitleShowsItsVersionAndLeadsToSettingsAndServersAndBack()
        {
            try
            {
                // -client boots to the title. Shows steps frames for up to 3 s until the Settings
                // button is drawn, so nothing is clicked before the title exists.
                Scene.Start("-client");
                Assert.True(Shows("Button \"Settings\""), "no title");
                Assert.Contains("Label \"Development build\"", Screen());
                Assert.Contains("Button \"Host on this PC\"", Screen());

                Click("Settings");
                Assert.True(Shows("Label \"Mouse sensitivity\""));
                Click("Back");
                Assert.True(Shows("Button \"Quit\""));

                Click("Play");
                Assert.True(Shows("Label \"Prinodex Official 1\""));
                Input.Press(Key.Escape, 0.05f);     // Esc backs out of the browser, as Back does
                Assert.True(Shows("Button \"Quit\""));
                // Each test ends by requiring Scene.Errors to be empty, so an error logged
                // anywhere along the way fails it even when every screen looked right.
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        // ---- the server browser ----

        [Fact]
        public void BrowserShowsAServerThatAnswersAndKeepsItsListsAfterARestart()
        {
            // The answering one replies as FrontTest with 0 of 8 players. The silent one binds a
            // port but never reads it, so the browser's status question goes unanswered.
            using var answering = new StatusAnswerer("FrontTest", 8);
            using var silent = new StatusAnswerer(null, 0);
            try
            {
                Scene.Start("-client");
                OpenServers();
                answering.World = WorldFingerprint.Current;
                Assert.DoesNotContain("Button \"Remove\"", Screen());    // the official entry stays
                Click("Community");
                Assert.True(Shows("No community servers yet."));

                AddServer("Local", answering.GamePort);
                Assert.True(Scene.WaitUntil(() => Screen().Contains("Label \"FrontTest\""), 10f), "no answer shown:\n" + Screen());
                Assert.Contains("Label \"0 / 8\"", Screen());
                Assert.Contains("Version " + BuildStamp.Version, Screen());
                Assert.True(Button("Join"));

                // An empty name makes AddServer skip the Name field, so the entry falls back to
                // its address. With no answer it shows offline and Join stays disabled.
                AddServer("", silent.GamePort);
                Assert.True(Scene.WaitUntil(() => Screen().Contains("Label \"offline\""), 10f), "the silent one isn't offline:\n" + Screen());
                Assert.Contains("Label \"127.0.0.1\"", Screen());       // no name: named after its address
                Assert.False(Button("Join"));

                // Favourite the answering server, then select the silent one by its address row
                // and remove it. Refresh asks the remaining server again, which must answer again.
                Click("FrontTest");
                Click("Favorite");
                Assert.True(Shows("Button \"Unfavorite\""));
                Click("127.0.0.1");
                Click("Remove");
                Assert.DoesNotContain("Label \"127.0.0.1\"", Screen());
                Click("Refresh");
                Assert.True(Scene.WaitUntil(() => Screen().Contains("Label \"0 / 8\""), 10f));

                Click("Join");                                           // goes in Recent; the connect is cancelled
                Assert.True(Shows("Button \"Cancel\""));
                Click("Cancel");
                Assert.True(Shows("Button \"Quit\""));

                // Restart boots the client again. The lists must come back from what was saved:
                // the removed silent server stays gone, the favourite is marked ★ under Favorites,
                // and the joined server is under Recent.
                Scene.Restart("-client");
                OpenServers();
                Click("Community");
                Assert.True(Scene.WaitUntil(() => Screen().Contains("Label \"0 / 8\""), 10f), "community list lost:\n" + Screen());
                Assert.DoesNotContain("Label \"127.0.0.1\"", Screen());
                Click("Official");
                Click("Favorites");
                Assert.True(Shows("Label \"★\""), "favourites lost:\n" + Screen());
                Click("Official");
                Click("Recent");
                Assert.True(Shows("Label \"FrontTest\""), "recent lost:\n" + Screen());
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void AddServerRefusesNoAddressABadPortAndOneAlreadyListed()
        {
            try
            {
                Scene.Start("-client");
                OpenServers();
                Click("Community");
                Click("Add server");
                Assert.True(Shows("Button \"Save\""));

                // Save with no address is refused with a message and adds nothing to the list.
                Click("Save");
                Assert.True(Shows("Enter the server's address."));
                Assert.True(Shows("No community servers yet."));

                TypeInto("Address", "127.0.0.1");
                // 70000 is above a port's 65535 ceiling, 0 is refused, and "port" is not a number;
                // each gives the same message and leaves the list empty. Eight backspaces clear
                // what the field held before the new text is typed.
                foreach (var port in new[] { "70000", "0", "port" })
                {
                    // The port field already shows text, so it is clicked by that text rather than
                    // through the caption offset that TypeInto uses.
                    Click(Field("Port").Shown);
                    Input.Type(new string('\b', 8) + port);
                    Frames(3);
                    Click("Save");
                    Assert.True(Shows("The port is a number, 7770 unless the server says otherwise."), port);
                    Assert.True(Shows("No community servers yet."), port);
                }

                Click(Field("Port").Shown);
                Input.Type(new string('\b', 8) + "27999");
                Frames(3);
                Click("Save");
                Assert.True(Shows("Label \"127.0.0.1\""));

                Click("Add server");
                TypeInto("Address", "127.0.0.1");
                Click("Save");                                            // the port field kept 27999
                Assert.True(Shows("That server is already in the list."));
                Assert.Single(Screen().Split('\n'), line => line.StartsWith("Label \"COMMUNITY\""));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        // ---- joining a server that isn't in this process ----

        [Fact]
        public void JoiningAServerElsewhereRetriesThenSaysItCouldNotReachIt()
        {
            // Only the status port answers. Nothing in this test listens on GamePort, so the
            // browser sees the server as joinable but every connection attempt fails.
            using var answering = new StatusAnswerer("Elsewhere", 4);
            try
            {
                Scene.Start("-client");
                OpenServers();
                answering.World = WorldFingerprint.Current;
                Click("Community");
                AddServer("Elsewhere", answering.GamePort);
                Assert.True(Scene.WaitUntil(() => Button("Join"), 10f), "not joinable:\n" + Screen());

                // Cancel on the loading screen stops the attempt.
                Click("Join");
                Assert.True(Shows("Connecting to 127.0.0.1..."));
                // Steps frames until the log shows the second attempt, so Cancel lands while
                // retries are under way.
                Assert.True(Scene.RunUntil(() => Scene.Logged("connection attempt 2 of 20"), 5f));
                Click("Cancel");
                Assert.True(Shows("Button \"Quit\""));
                // Attempts are counted at the cancel, then 6 more seconds are run in 0.1 s frames.
                // An unchanged count shows that cancelling stopped further tries.
                int attempts = Scene.Log.Count(l => l.Contains("connection attempt"));
                Scene.RunUntil(() => false, 6f, 0.1f);
                Assert.Equal(attempts, Scene.Log.Count(l => l.Contains("connection attempt")));

                // Left to run, it tries 20 times and gives up.
                Click("Play");
                Assert.True(Scene.WaitUntil(() => Button("Join"), 10f));
                Click("Join");
                // Up to 60 s in 0.1 s frames are allowed for all 20 attempts to fail. The message
                // names the address and game port, and the title's Play button is back.
                Assert.True(Scene.RunUntil(() => Screen().Contains($"Couldn't reach 127.0.0.1:{answering.GamePort}."), 60f, 0.1f), Screen());
                Assert.True(Scene.Logged("connection attempt 20 of 20"));
                Assert.Contains("Button \"Play\"", Screen());
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        /// Through the browser into a -server process on this machine: the character is made there, the walk moves it
        /// there, what it says is in the server's chat.log, a ping is measured, and logging out saves it there and
        /// comes back to the title.
        [Fact]
        public void JoiningAServerInAnotherProcessPlaysThroughIt()
        {
            // A separate -server process on the fixed port 27870. SpinUntil waits up to 60000 ms
            // of real time for its status line before the client starts, so the browser finds it
            // answering.
            var server = new Scene.Process(null, "-batchmode", "-server", "-port", "27870", "-servername", "Yonder");
            try
            {
                Assert.True(System.Threading.SpinWait.SpinUntil(() => server.Said("Server status: answering"), 60000), server.ToString());
                Scene.Start("-client");
                OpenServers();
                Click("Community");
                AddServer("Yonder", 27870);
                Assert.True(Scene.WaitUntil(() => Button("Join"), 30f), "not joinable:\n" + Screen());
                Click("Join");
                Assert.True(Scene.WaitUntil(() => Screen().Contains("Label \"New character\""), 20f), "no creator:\n" + Screen());
                Input.Type("Wren");
                Click("Create");
                Click("Make and play");
                // In the world means the local player exists and the front end no longer shows.
                // The server's own output must record client 0 coming in as Wren.
                Assert.True(Scene.WaitUntil(() => LocalPlayer.Transform != null && !FrontEnd.Showing, 60f), "not in:\n" + Screen());
                Assert.True(server.Said("Characters: client 0 came in as 'Wren'"));

                var me = LocalPlayer.Transform;
                var from = me.position;
                // The mouse button is pressed and W is held for 1 s. The 1.5 s wait lets that hold
                // play out, and the player must then be more than 3 m from where it started.
                Input.MouseButton(0, 0.05f);
                Input.Press(Key.W, 1f);
                Scene.WaitUntil(() => false, 1.5f);
                var walked = me.position;
                Assert.True(Vector3.Distance(from, walked) > 3f, $"walked {Vector3.Distance(from, walked)} m");
                // A positive round-trip time shows a ping was measured over the connection to the
                // other process.
                Assert.True(FishNet.InstanceFinder.TimeManager.RoundTripTime > 0);
                // Enter, ten frames, the text, three frames, then Enter again. The line must reach
                // the server's chat.log within 3 s.
                Input.Press(Key.Enter, 0.05f);
                Frames(10);
                Input.Type("hello yonder");
                Frames(3);
                Input.Press(Key.Enter, 0.05f);
                // Gives an empty string until chat.log exists, so the wait can poll before the
                // server has written anything.
                string Chat() => File.Exists(Path.Combine(server.Data, "chat.log")) ? File.ReadAllText(Path.Combine(server.Data, "chat.log")) : "";
                Assert.True(Scene.WaitUntil(() => Chat().Contains(": hello yonder"), 3f), Screen());

                // Esc, then Log out. The client must return to the title without the
                // lost-connection message, and the server must log that it saved the character.
                Input.Press(Key.Escape, 0.05f);
                Frames(3);
                Click("Log out");
                Assert.True(Scene.WaitUntil(() => Button("Play"), 15f), Screen());
                Assert.DoesNotContain("Lost the connection", Screen());
                Assert.True(Scene.WaitUntil(() => server.Said("Saved character #1"), 5f));
                // The server's characters.json is read directly, filtered to the owner derived
                // from PlayerKey.Local(). Single fails unless that owner has exactly one
                // character, whose saved position must be within 0.5 m of where the walk ended.
                var saved = new CharacterStore(Path.Combine(server.Data, "characters.json")).For(CharacterStore.OwnerOf(PlayerKey.Local())).Single().State;
                Assert.True(Vector3.Distance(walked, saved.Position) < 0.5f, $"saved at {saved.Position}, walked to {walked}");
                Assert.Empty(Scene.Errors);
            }
            finally
            {
                // The server process is disposed before Scene.Reset even when an assertion failed,
                // so it does not outlive the test.
                server.Dispose();
                Scene.Reset();
            }
        }

        // ---- host on this PC, make a character, play ----

        [Fact]
        public void HostOnThisPcMakesACharacterAndPlaysIntoTheWorld()
        {
            try
            {
                // A fresh folder passed as -datadir. The character file written by hosting is read
                // back from it below.
                var data = Scene.Folder();
                Scene.Start("-client", "-datadir", data);
                Assert.True(Shows("Button \"Host on this PC\""));
                Click("Host on this PC");
                Assert.True(Shows("Label \"New character\"", 10f), "no creator:\n" + Screen());

                // Each creator tab shows its own options, and Randomize must change the encoded
                // look.
                Click("Hair");
                Assert.True(Shows("Button \"Long\""));
                Click("Outfit");
                Assert.True(Shows("Button \"Ranger\""));
                Click("Body");
                Assert.True(Shows("Button \"Female\""));
                var before = FrontEnd.StageLook.Value.Encode();
                Click("Randomize");
                Assert.NotEqual(before, FrontEnd.StageLook.Value.Encode());

                Input.Type("Wren");
                Assert.True(Shows("Button \"Create\""));
                Click("Create");
                Assert.True(Shows("Make Wren on Prinodex server?"));
                // The look on the stage before Make and play. Below, the file must hold it with
                // the name set, clamped and encoded.
                var look = FrontEnd.StageLook.Value;
                Click("Make and play");

                // The loading screen holds while the ground close to the player is still being made (on worker threads, in
                // real time), and fades once it is there.
                Assert.True(Scene.WaitUntil(() => LocalPlayer.Transform != null, 10f), "no player");
                // closeAtFade stays -1 until the log says the player is in the world, then records
                // how much close ground was still pending at that moment; it must be 0, so the
                // fade starts only after the ground beneath the player is made. Before that log
                // line the front end must stay up, showing the raising-ground message whenever
                // close chunks are pending.
                int closeAtFade = -1;
                bool Faded()
                {
                    if (!Scene.Logged("Startup: in the world"))
                    {
                        Assert.True(FrontEnd.Showing);
                        if (ChunkFocus.PendingClose > 0) Assert.Contains("Raising the ground beneath you...", Screen());
                        return false;
                    }
                    if (closeAtFade < 0) closeAtFade = ChunkFocus.PendingClose;
                    return !FrontEnd.Showing;
                }
                Assert.True(Scene.WaitUntil(Faded, 60f), "still loading:\n" + Screen());
                Assert.Equal(0, closeAtFade);
                Assert.True(LocalPlayer.Transform.GetComponent<PlayerMover>().SimGrounded);
                Assert.DoesNotContain("PRINODEX", Screen());

                var saved = File.ReadAllText(Path.Combine(data, "characters.json"));
                Assert.Contains("\"Wren\"", saved);
                look.Name = "Wren";
                Assert.Contains(look.Clamped().Encode(), saved);

                // Put out of the world (here its own server stops under it), the player is back at the title, told why.
                FishNet.InstanceFinder.ServerManager.StopConnection(true);
                Assert.True(Shows("Lost the connection to the server."), Screen());
                Assert.Contains("Button \"Play\"", Screen());
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void CharacterPagesRefuseBadNamesAFourthCharacterAMistypedDeleteAndDeletingTheOneInPlay()
        {
            try
            {
                var data = Scene.Folder();
                Scene.Start("-client", "-datadir", data);
                // Characters are written straight into the store before hosting. The three for the
                // local owner fill the list, and Rowan belongs to a different owner, so that name
                // is taken on this server without appearing in the local list.
                var store = new CharacterStore(Path.Combine(data, "characters.json"));
                var owner = CharacterStore.OwnerOf(PlayerKey.Local());
                foreach (var name in new[] { "Wren", "Ash", "Birch" }) Assert.NotNull(store.Create(owner, name, CharacterLook.Random(1), out _));
                Assert.NotNull(store.Create(CharacterStore.OwnerOf("someone else's key 0123456789"), "Rowan", CharacterLook.Random(2), out _));

                Click("Host on this PC");
                Assert.True(Shows("Button \"Birch\"", 10f), "no list:\n" + Screen());
                Assert.False(Button("Create"));                         // three is the most
                Assert.DoesNotContain("Empty slot", Screen());

                Click("Ash");
                Click("Delete");
                Assert.True(Shows("Delete Ash for good?"));
                // Asj does not match Ash, so Delete stays disabled. One backspace and an h make it
                // Ash, which enables it.
                Input.Type("Asj");
                Frames(3);
                Assert.False(Button("Delete"));
                Input.Type("\bh");
                Assert.True(Shows("Button \"Delete\""));
                Click("Delete");
                Assert.True(Shows("Button \"Empty slot\""));
                Assert.DoesNotContain("\"Ash\"", File.ReadAllText(Path.Combine(data, "characters.json")));

                Click("Create");
                Assert.True(Shows("Label \"New character\""));
                Assert.False(Button("Create"));                         // no name yet
                Input.Type("Admin Bob");
                Assert.True(Shows("That name isn't allowed."));
                Assert.False(Button("Create"));
                // Nine backspaces clear Admin Bob, which is 9 characters, leaving R2, which is too
                // short. Two more backspaces clear it before Rowan, which passes the name rules
                // but belongs to the other owner.
                Input.Type(new string('\b', 9) + "R2");
                Assert.True(Shows("A name needs at least 3 characters."));
                Assert.False(Button("Create"));
                Input.Type("\b\bRowan");                                 // fine by the rules, but taken on this server
                Click("Create");
                Click("Make and play");
                Assert.True(Shows("Someone on this server already has that name."), Screen());
                Assert.True(Button("Make and play"));                   // asked again, not stuck

                Click("Not yet");
                Click("Cancel");
                Click("Birch");
                Click("Play");
                Assert.True(Scene.WaitUntil(() => LocalPlayer.Transform != null, 10f), "no player");
                // With Birch in play, deleting it through CharacterService must be refused. After
                // ten frames the file still holds Birch and no deletion was logged.
                var birch = CharacterService.List.Value.Characters.First(c => c.Name == "Birch").Id;
                CharacterService.Delete(birch);
                Frames(10);
                Assert.Contains("\"Birch\"", File.ReadAllText(Path.Combine(data, "characters.json")));
                Assert.False(Scene.Logged("deleted 'Birch'"));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        // ---- settings ----

        [Fact]
        public void SettingsAreSavedAndAppliedAfterARestart()
        {
            try
            {
                Scene.FreshStatics();
                Scene.Start("-client");
                Click("Settings");
                Assert.True(Shows("Label \"1.00x\""));
                Slide("Mouse sensitivity", 0.6f);                        // 0.25 + 0.6 * 2.75
                Assert.True(Shows("Label \"1.90x\""), Screen());
                Click(">");                                             // invert: the only stepper on this page
                Assert.True(Shows("Label \"On\""));
                Slide("Field of view", 0.2f);                            // 55 + 0.2 * 35
                Assert.True(Shows("Label \"62°\""));

                Click("Keys");
                Click("W");
                Assert.True(Shows("press a key…"));
                // P replaces W for Forward. Reset keys brings W back, and the rebind is done once
                // more so P is what gets saved.
                Input.Press(Key.P, 0.05f);
                Assert.True(Shows("Button \"P\""));
                Click("Reset keys");
                Assert.True(Shows("Button \"W\""));
                Click("W");
                Input.Press(Key.P, 0.05f);
                Assert.True(Shows("Button \"P\""));

                Click("Display");
                // Goes down from any quality above 0 and up from 0, so the target index stays
                // inside Presets as long as there are at least two presets.
                var way = GameSettings.Quality > 0 ? -1 : 1;
                var quality = GameSettings.Quality + way;
                Step("Graphics quality", way);
                Assert.True(Shows($"Label \"{GraphicsQuality.Presets[quality].Name}\""), Screen());
                Click("Sound");
                Slide("Master volume", 0.5f);
                Assert.True(Shows("Label \"50%\""));
                Click("Back");

                // After a restart the saved values are read back. Sensitivity and volume are
                // rounded to 3 places because they come from slider positions, and the volume,
                // texture mip limit and Forward key must also be applied, not only stored.
                Scene.Restart("-client");
                Frames(2);
                Assert.Equal((1.9f, true, 62f, quality, 0.5f),
                    ((float)Math.Round(GameSettings.MouseSensitivity, 3), GameSettings.InvertY, GameSettings.FieldOfView, GameSettings.Quality,
                     (float)Math.Round(GameSettings.MasterVolume, 3)));
                Assert.Equal(0.5f, AudioListener.volume, 3);
                Assert.Equal(GraphicsQuality.Presets[quality].TextureDrop, QualitySettings.globalTextureMipmapLimit);
                Assert.Equal(Key.P, Controls.Get(Act.Forward).Key);
                Assert.True(Shows("Button \"Settings\""));
                Click("Settings");
                Click("Controls");
                Assert.True(Shows("Label \"1.90x\""));
                Assert.Contains("Label \"62°\"", Screen());
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        // ---- the net overlay and the screenshot key ----

        [Fact]
        public void F3TogglesTheNetOverlayAndItsLogAndF5SavesAScreenshot()
        {
            try
            {
                Scene.Start("-batchmode", "-host", "-datadir", Scene.Folder());
                // -host with the overlay on shows the host tick line within 5 s.
                Assert.True(Shows("host  tick", 5f), "no overlay:\n" + Screen());
                Input.Press(Key.F3, 0.05f);
                Assert.True(Scene.RunUntil(() => !Screen().Contains("host  tick"), 2f));
                Assert.False(GameSettings.ShowNetStats);
                // GetInt is given 1 as the fallback, so reading 0 proves the off state was written
                // to PlayerPrefs rather than left unset.
                Assert.Equal(0, PlayerPrefs.GetInt("prinodex.netStats", 1));
                Frames(5);                                               // F3 let go
                Input.Press(Key.F3, 0.05f);
                Assert.True(Shows("host  tick"));
                // Turned back on, the overlay's 10 s client summary must be logged within 12 s of
                // 0.1 s frames.
                Assert.True(Scene.RunUntil(() => Scene.Logged("Client last 10 s: down"), 12f, 0.1f));

                Input.Press(Key.F5, 0.05f);
                // The screenshot must be logged as saved under the Screenshots folder of
                // persistentDataPath within 2 s.
                Assert.True(Scene.RunUntil(() => Scene.Logged("Screenshot saved to " + Path.Combine(Application.persistentDataPath, "Screenshots")), 2f));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        // ---- what a player does ----

        static string Screen() => Gui.ScreenText();

        /// <summary>
        /// Steps 0.02 s frames for up to seconds (3 by default) and returns true as soon as the
        /// screen text contains text. A quoted form such as Button "X" also pins the item kind,
        /// while bare text matches anywhere.
        /// </summary>
        static bool Shows(string text, float seconds = 3f) => Scene.RunUntil(() => Screen().Contains(text), seconds, 0.02f);

        /// <summary>
        /// Reads the current record without stepping a frame. Only enabled buttons with exactly
        /// this text count, so a drawn but disabled button gives false.
        /// </summary>
        static bool Button(string text) => Gui.Items.Any(i => i.Kind == "Button" && i.Shown == text && i.Enabled);

        /// <summary>
        /// n frames of 0.02 s each on the stepped clock.
        /// </summary>
        static void Frames(int n) { for (int i = 0; i < n; i++) Player.Step(0.02f); }

        /// <summary>
        /// Waits for the text and fails with the screen dump if it never shows. It then clicks
        /// through Input and runs 3 frames, so the GUI has handled the click before the caller
        /// checks anything.
        /// </summary>
        static void Click(string text)
        {
            Assert.True(Shows(text), $"\"{text}\" isn't on screen:\n" + Screen());
            Assert.True(Input.Click(text));
            Frames(3);
        }

        /// <summary>
        /// From the title, Play opens the server browser, which counts as ready once Add server
        /// shows.
        /// </summary>
        static void OpenServers()
        {
            Assert.True(Shows("Button \"Play\""), "no title:\n" + Screen());
            Click("Play");
            Assert.True(Shows("Button \"Add server\""));
        }

        // The text field under a caption: an empty one can't be clicked by its text, so the mouse goes to the caption,
        // down onto the field, and presses there.
        static UnityEngine.StandIn.GuiItem Field(string caption)
        {
            // The last label with the caption is taken. The field must lie within 12 px of it
            // horizontally and from 0 to under 40 px below it, since rect y grows downward.
            var label = Gui.Items.Last(i => i.Kind == "Label" && i.Shown == caption);
            return Gui.Items.First(i => i.Kind == "TextField" && Mathf.Abs(i.Rect.x - label.Rect.x) < 12f
                && i.Rect.y >= label.Rect.y && i.Rect.y - label.Rect.y < 40f);
        }

        static void TypeInto(string caption, string text)
        {
            // The offset from the caption's centre to the field's centre, with y negated for Look.
            // For example, a caption centred at (100, 200) and a field at (150, 228) give Look(50,
            // -28). After the press, 8 frames pass before typing.
            var to = Field(caption).Centre - Gui.Items.Last(i => i.Kind == "Label" && i.Shown == caption).Centre;
            Click(caption);
            Input.Look(to.x, -to.y);
            Input.MouseButton(0, 0.02f);
            Frames(8);
            Input.Type(text);
            Frames(3);
        }

        static void AddServer(string name, ushort port)
        {
            Click("Add server");
            Assert.True(Shows("Button \"Save\""));
            if (name.Length > 0) TypeInto("Name", name);
            TypeInto("Address", "127.0.0.1");
            Click(Field("Port").Shown);
            Input.Type(new string('\b', 8) + port);
            Frames(3);
            Click("Save");
            Assert.True(Shows("Button \"Add server\""), Screen());
        }

        // A settings slider: the mouse goes from the row's caption onto the track, at this fraction along it, and presses.
        static void Slide(string caption, float along)
        {
            Assert.True(Shows(caption));
            var label = Gui.Items.Last(i => i.Kind == "Label" && i.Shown == caption);
            // s scales the panel's 1080-high layout to the actual screen height. At 1080 high (s =
            // 1) with along 0.6, x = label.x - 6 + 290 + 138, since the label sits 6 px right of
            // the row's left; the press lands 138 px into the 230 px track.
            var s = UnityEngine.Screen.height / 1080f;
            var x = label.Rect.x - 6 * s + 290 * s + along * 230 * s;   // SettingsPanel's track: 290 to 520 from the row's left
            Click(caption);
            // Only a horizontal move, because the track lies on the caption's row.
            Input.Look(x - label.Centre.x, 0f);
            Input.MouseButton(0, 0.02f);
            Frames(6);
        }

        // A settings stepper: the mouse goes from the row's caption onto its < or > and clicks.
        static void Step(string caption, int way)
        {
            var label = Gui.Items.Last(i => i.Kind == "Label" && i.Shown == caption);
            // The arrow on the caption's row: a < or > button whose top is within 1 px of the
            // label's top.
            var arrow = Gui.Items.First(i => i.Kind == "Button" && i.Shown == (way < 0 ? "<" : ">") && Mathf.Abs(i.Rect.y - label.Rect.y) < 1f);
            Click(caption);
            Input.Look(arrow.Centre.x - label.Centre.x, -(arrow.Centre.y - label.Centre.y));
            Input.MouseButton(0, 0.02f);
            Frames(6);
        }

        /// The other side of the browser: a server of this build answering its status on a free loopback port (game port + 1),
        /// or, with no name, a port that takes the question and never answers.
        sealed class StatusAnswerer : IDisposable
        {
            /// <summary>
            /// Bound to loopback with port 0, so the system picks a free port. This socket is the
            /// status port.
            /// </summary>
            readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

            // The world this build runs (read on the main thread, once the scene is up: WorldFingerprint looks at the scene).
            public volatile string World;

            /// <summary>
            /// The status port is the game port + 1, so the game port is one below: bound to 50001,
            /// GamePort is 50000.
            /// </summary>
            public ushort GamePort => (ushort)(((IPEndPoint)_udp.Client.LocalEndPoint).Port - 1);

            public StatusAnswerer(string name, int maxPlayers)
            {
                // With no name no receive loop starts. Questions reach the socket but are never
                // read, so the browser never gets an answer.
                if (name == null) return;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (true)
                        {
                            var asked = await _udp.ReceiveAsync();
                            // Datagrams that aren't status questions are skipped. Each question
                            // gets an answer with 0 players, this build's version and the current
                            // World, sent back to the asker's endpoint.
                            if (!ServerStatus.IsQuestion(asked.Buffer, asked.Buffer.Length)) continue;
                            var answer = ServerStatus.Answer(name, 0, maxPlayers, BuildStamp.Version, false, "Vanilla", World);
                            await _udp.SendAsync(answer, answer.Length, asked.RemoteEndPoint);
                        }
                    }
                    catch (ObjectDisposedException) { }
                    catch (SocketException) { }
                });
            }

            /// <summary>
            /// Disposing the socket makes the pending receive throw. The loop catches that as
            /// ObjectDisposedException or SocketException and ends quietly.
            /// </summary>
            public void Dispose() => _udp.Dispose();
        }
    }
}
