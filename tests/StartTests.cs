/*
 * Starts the game in each launch mode through Scene.Start or Scene.Host and checks what that mode
 * brings up. A server must answer a status query, and a host's character must stand on the island.
 * A client must show a title screen that can quit, and no mode at all must start nothing. Every
 * test resets the scene in finally, so a failed assertion leaves no server or window running for
 * the next test in the Scene collection.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FishNet;
using Prinodex.Core;
using Prinodex.Net;
using Prinodex.World.Isle;
using UnityEngine;
using Xunit;

namespace Prinodex.Tests
{
    using Player = UnityEngine.StandIn.Player;

    /// The launch modes, each through PrinodexScene as host/ starts it.
    [Collection("Scene")]
    public class StartTests
    {
        [Fact]
        public async Task ServerStartsAndAnswersItsStatus()
        {
            try
            {
                Scene.Start("-batchmode", "-server", "-port", "27790", "-servername", "Test", "-maxplayers", "8",
                    "-datadir", Scene.Folder());
                // One 0.02 s step lets the server finish starting before its log and port are
                // checked.
                Player.Step(0.02f);
                Assert.True(Scene.Logged("[Prinodex] Server Started."));
                // The query goes to the port given on the command line, and a null result would
                // mean no answer.
                var status = await ServerStatus.Query("127.0.0.1", 27790);
                Assert.NotNull(status);
                var info = status.Value;
                // Nobody has joined, so Players is 0, against the 8 given by -maxplayers.
                Assert.Equal(("Test", 0, 8, BuildStamp.Version), (info.Name, info.Players, info.MaxPlayers, info.Version));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void HostMakesACharacterAndStandsItOnTheIsland()
        {
            try
            {
                var player = Scene.Host(out var data);
                Assert.Contains("Traveller", File.ReadAllText(Path.Combine(data, "characters.json")));

                var isle = Object.FindFirstObjectByType<WorldWaker>().Entries.First(e => e.Isle != null).Isle;
                // The feet sit half the controller's height below its centre and must lie within
                // 0.3 m of the island's ground.
                float feet = player.position.y - player.GetComponent<CharacterController>().height * 0.5f;
                Assert.Equal(isle.GroundHeight(player.position), feet, 0.3f);
                Assert.True(Scene.RunUntil(() => Scene.Logged("Startup: in the world"), 3f));
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void ClientShowsTheTitleAndQuits()
        {
            try
            {
                Scene.Start("-client");
                Assert.True(Scene.RunUntil(() => UnityEngine.StandIn.Gui.ScreenText().Contains("Quit"), 5f), "no title screen");
                var screen = UnityEngine.StandIn.Gui.ScreenText();
                // Buttons appear in the screen text as Button followed by the quoted label.
                Assert.All(new[] { "\"Play\"", "\"Settings\"", "\"Quit\"" }, button => Assert.Contains("Button " + button, screen));

                Assert.True(UnityEngine.StandIn.Input.Click("Quit"));
                Assert.True(Scene.RunUntil(() => Player.QuitRequested, 2f));
                Assert.Equal(0, Player.ExitCode);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }

        [Fact]
        public void NoOptionStartsNothing()
        {
            try
            {
                Scene.Start("-batchmode");
                // One second of 0.05 s frames gives a mode time to start if one were going to.
                Player.Run(1f, 0.05f);
                Assert.False(InstanceFinder.NetworkManager.IsServerStarted || InstanceFinder.NetworkManager.IsClientStarted);
                Assert.True(LocalPlayer.Transform == null);
                Assert.False(Player.QuitRequested);
                Assert.Empty(Scene.Errors);
            }
            finally { Scene.Reset(); }
        }
    }
}
