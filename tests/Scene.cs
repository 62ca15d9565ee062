using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Prinodex.Core;
using Prinodex.Player;
using UnityEngine;
using Xunit;

namespace Prinodex.Tests
{
    using Player = UnityEngine.StandIn.Player;

    /// <summary>
    /// The game as host/ starts it, for the tests: boots the stand-in player with launch options,
    /// builds PrinodexScene, steps its frames and resets it after. Tests that use it go in the
    /// "Scene" collection (one scene at a time) and call Reset in a finally.
    /// </summary>
    public static class Scene
    {
        static readonly List<string> s_log = new List<string>();
        static readonly List<string> s_errors = new List<string>();
        static readonly List<string> s_folders = new List<string>();

        /// <summary>Everything logged since Start, one message a line.</summary>
        public static IReadOnlyList<string> Log => s_log;

        /// <summary>The exceptions and errors logged since Start, caught ones included.</summary>
        public static IReadOnlyList<string> Errors => s_errors;

        /// <summary>A fresh, empty folder under the temp folder (for -datadir), deleted by Reset.</summary>
        public static string Folder()
        {
            // Each call gets its own GUID-named folder, so tests never share data.
            var path = Path.Combine(Path.GetTempPath(), "prinodex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            s_folders.Add(path);
            return path;
        }

        /// <summary>Boots the player with these launch options and loads the scene, as host/ does.</summary>
        public static PrinodexScene Start(params string[] args) => Launch(Folder(), args);

        /// <summary>
        /// Starts a host as host/ does (in batch mode unless batchmode is false) with its data folder in data, and waits for
        /// its player to stand. The island's ground is made on worker threads, so the frames keep to the real clock until it's
        /// there; with floor the player stands at once on a floor laid at the spawn. beforeTheFirstFrame runs before the
        /// first frame; captureMouse clicks to capture the mouse.
        /// </summary>
        public static Transform Host(out string data, bool floor = false, bool captureMouse = false, bool batchmode = true,
            Action beforeTheFirstFrame = null)
        {
            data = Folder();
            // The server's stow store is made once a process, in the data folder of its first host.
            typeof(Prinodex.Ship.StowStore).GetField("_server", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Start(batchmode ? new[] { "-batchmode", "-host", "-datadir", data } : new[] { "-host", "-datadir", data });
            beforeTheFirstFrame?.Invoke();
            if (floor)
            {
                var box = new GameObject("Floor").AddComponent<BoxCollider>();
                box.size = new Vector3(80f, 1f, 80f);
                // The box is 1 tall and centred 1.7 below the spawn, so its top is 1.2 below it.
                box.transform.position = GameObject.Find("Spawn").transform.position - new Vector3(0f, 1.7f, 0f);
            }
            bool Standing() => LocalPlayer.Transform != null && LocalPlayer.Transform.GetComponent<PlayerMover>().SimGrounded && !FrontEnd.Showing;
            // With a floor the player lands in game time. Otherwise the ground comes from worker
            // threads, so frames must keep to the real clock.
            Assert.True(floor ? RunUntil(Standing, 20f) : WaitUntil(Standing, 90f), "no player standing on the island");
            if (captureMouse)
            {
                UnityEngine.StandIn.Input.MouseButton(0, 0.05f);
                Frames(0.2f);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            }
            return LocalPlayer.Transform;
        }

        static PrinodexScene Launch(string prefs, string[] args)
        {
            // This is set before Boot, so the game sees it from the start.
            Environment.SetEnvironmentVariable("PRINODEX_OFFICIAL_HOST", "127.0.0.1");
            // Log and Errors cover only this start.
            s_log.Clear();
            s_errors.Clear();
            // PlayerPrefs live here, and Restart passes the same path back in.
            Player.PersistentDataPath = prefs;
            Player.Boot(args);
            Application.logMessageReceived += Record;
            var scene = new GameObject("PrinodexScene").AddComponent<PrinodexScene>();
            Player.SceneLoaded();
            return scene;
        }

        /// <summary>Steps frames of dt until done says so or seconds of game time have passed; whether it was done.</summary>
        public static bool RunUntil(Func<bool> done, float seconds, float dt = 0.05f)
        {
            // done is checked before each step, and a quit ends the loop early.
            for (float t = 0f; t < seconds && !Player.QuitRequested; t += dt)
            {
                if (done()) return true;
                Player.Step(dt);
            }
            return done();
        }

        /// <summary>
        /// Steps frames of 20 ms, each taking at least 20 ms of real time, until done says so or seconds
        /// have passed: for what the game makes on worker threads in real time, like an island's ground.
        /// </summary>
        public static bool WaitUntil(Func<bool> done, float seconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int frame = 1; clock.Elapsed.TotalSeconds < seconds && !Player.QuitRequested; frame++)
            {
                if (done()) return true;
                Player.Step(0.02f);
                // Frame n should finish no sooner than n × 20 ms. At 45 ms after frame 3 it sleeps
                // 15 ms; when behind it doesn't sleep.
                var ahead = frame * 20 - (int)clock.ElapsedMilliseconds;
                if (ahead > 0) System.Threading.Thread.Sleep(ahead);
            }
            return done();
        }

        /// <summary>Steps frames of game time.</summary>
        public static void Frames(float seconds = 0.15f) => RunUntil(() => false, seconds);

        /// <summary>Whether what OnGUI drew last frame holds this text.</summary>
        public static bool Shows(string text) => UnityEngine.StandIn.Gui.ScreenText().Contains(text);

        /// <summary>Clicks the GUI button with this text, then steps a few frames.</summary>
        public static void Click(string text)
        {
            Assert.True(UnityEngine.StandIn.Input.Click(text), $"no \"{text}\" on screen:\n{UnityEngine.StandIn.Gui.ScreenText()}");
            Frames();
        }

        /// <summary>
        /// The game in another process, as host/ runs it with these options, its data folder and XDG_CONFIG_HOME the folder
        /// data (a fresh one if null); what it prints is kept. Killed on Dispose.
        /// </summary>
        public sealed class Process : IDisposable
        {
            readonly System.Diagnostics.Process _process;
            readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();

            public string Data { get; }

            public Process(string data, params string[] args)
            {
                Data = data ?? Folder();
                // The host build is found by swapping tests/bin for host/bin in this assembly's
                // path, keeping the same configuration folders below it.
                var bin = Path.GetDirectoryName(typeof(Process).Assembly.Location).Replace(Path.Combine("tests", "bin"), Path.Combine("host", "bin"));
                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
                // ArgumentList passes each option as one argument, so a path with spaces isn't
                // split.
                foreach (var arg in new[] { Path.Combine(bin, "Prinodex.Host.dll"), "-datadir", Data }.Concat(args)) start.ArgumentList.Add(arg);
                // The host's config goes into the test folder, not the user's.
                start.Environment["XDG_CONFIG_HOME"] = Data;
                start.Environment["PRINODEX_OFFICIAL_HOST"] = "127.0.0.1";
                _process = System.Diagnostics.Process.Start(start);
                // Lines arrive on another thread, hence the concurrent queue. A null Data marks
                // the end of output.
                _process.OutputDataReceived += (_, line) => { if (line.Data != null) _lines.Enqueue(line.Data); };
                _process.BeginOutputReadLine();
            }

            /// <summary>Whether it printed a line holding this text.</summary>
            public bool Said(string text) => _lines.Any(line => line.Contains(text));

            public override string ToString() => string.Join("\n", _lines);

            public void Dispose()
            {
                // Kill(true) takes the whole process tree. WaitForExit makes sure it's gone before
                // its folder can be deleted.
                if (!_process.HasExited) _process.Kill(true);
                _process.WaitForExit();
            }
        }

        /// <summary>Whether a logged line holds this text.</summary>
        public static bool Logged(string text) => s_log.Exists(line => line.Contains(text));

        /// <summary>Destroys the scene, clears the stand-ins' state and deletes the folders made.</summary>
        public static void Reset()
        {
            Player.Reset();
            FreshStatics();
            foreach (var folder in s_folders)
                try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            s_folders.Clear();
        }

        static void Record(string message, string stackTrace, LogType type)
        {
            s_log.Add(message);
            // Errors keep their stack trace, and Log keeps the message alone.
            if (type is LogType.Exception or LogType.Error or LogType.Assert) s_errors.Add(message + "\n" + stackTrace);
        }

        /// <summary>
        /// Quits and starts again with these options, as the same user on the same machine would: the scene and the stand-ins
        /// are reset, persistentDataPath (PlayerPrefs) is kept, and the game's statics a new process starts without are cleared.
        /// </summary>
        public static PrinodexScene Restart(params string[] args)
        {
            // The path is read before Reset so the new launch reuses it.
            var prefs = Player.PersistentDataPath;
            Player.Reset();
            FreshStatics();
            return Launch(prefs, args);
        }

        /// <summary>
        /// Clears the game's statics that outlive a scene here but not a process: the front end's showing flag and stage
        /// (a -client scene leaves them set, and the Esc menu and chat stay shut while Showing), and the settings and key
        /// bindings read once from PlayerPrefs (read again on next use).
        /// </summary>
        public static void FreshStatics()
        {
            Prinodex.Core.FrontEnd.Showing = false;
            Prinodex.Core.FrontEnd.StageLook = null;
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            typeof(Prinodex.Core.GameSettings).GetField("_loaded", flags).SetValue(null, false);
            typeof(Prinodex.Core.Controls).GetField("_bound", flags).SetValue(null, null);
            // The chart looks for the world again at a time on the clock, which starts again at 0; a panel left open locks input.
            typeof(Prinodex.Player.PlayerChart).GetField("_nextFind", flags).SetValue(null, 0f);
            Prinodex.Core.LocalPlayer.InputLocked = false;
            Prinodex.Core.Controls.Typing = false;
        }
    }
}
