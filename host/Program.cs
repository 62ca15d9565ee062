// The start: does what the Unity player does around the game's scripts and nothing more. It boots the stand-in
// player (command line, RuntimeInitializeOnLoadMethods up to BeforeSceneLoad), loads the scene — the game's own
// PrinodexScene on a new GameObject, which builds everything in code — runs the AfterSceneLoad methods, then
// runs frames until Application.Quit and ends the process with its exit code.
using UnityEngine;

namespace Prinodex.Host
{
    using Player = UnityEngine.StandIn.Player;   // (Prinodex.Player is the game's own namespace)

    public static class Program
    {
        public static int Main(string[] args)
        {
            Player.Boot(args);
            new GameObject("PrinodexScene").AddComponent<PrinodexScene>();
            Player.SceneLoaded();
            int code = Player.RunUntilQuit();
            System.Environment.Exit(code);   // as the player does, whatever threads are still running
            return code;
        }
    }
}
