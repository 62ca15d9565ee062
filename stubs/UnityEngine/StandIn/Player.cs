// Stand-in for Unity's engine: the player — what a Unity build does around the game's scripts. Boot reads the
// command line (the stand-in's own -batchmode, -input, -quit-after; the game reads the rest through
// System.Environment.GetCommandLineArgs, which Boot points at the given args) and runs the
// RuntimeInitializeOnLoadMethods; Frame/Step run one frame of the player loop; RunUntilQuit runs on the real clock.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.LowLevel;
using Loop = UnityEngine.PlayerLoop;

namespace UnityEngine.StandIn
{
    public static partial class Player
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        static bool s_stepped, s_quitDone;
        static double s_stepRealtime, s_lastFrameAt;
        static string s_persistentDataPath, s_dataPath;

        public static string[] CommandLine { get; private set; } = new string[0];
        internal static int MainThread = Environment.CurrentManagedThreadId;
        public static bool BatchMode { get; set; }
        public static float? QuitAfter { get; set; }
        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }


        /// Raised by Reset, for the other stand-ins to clear their own statics.
        public static event Action Resetting;

        public static string PersistentDataPath
        {
            get
            {
                if (s_persistentDataPath == null)
                {
                    string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                    if (string.IsNullOrEmpty(config))
                        config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                    s_persistentDataPath = Path.Combine(config, "unity3d", Application.companyName, Application.productName);
                }
                Directory.CreateDirectory(s_persistentDataPath);
                return s_persistentDataPath;
            }
            set { s_persistentDataPath = value; PlayerPrefs.Forget(); }
        }

        public static string DataPath
        {
            get => s_dataPath ??= Path.Combine(AppContext.BaseDirectory, Application.productName + "_Data");
            // Settable here, unlike Unity's Application.dataPath, which is read-only.
            set => s_dataPath = value;
        }

        // ---------- boot ----------

        /// Reads the command line and runs the RuntimeInitializeOnLoadMethods up to BeforeSceneLoad.
        /// Build the scene next, then call SceneLoaded().
        public static void Boot(string[] args)
        {
            args ??= new string[0];
            MainThread = Environment.CurrentManagedThreadId;
            CommandLine = args;
            SetProcessCommandLine(args);
            BatchMode = false;
            QuitAfter = null;
            QuitRequested = false;
            ExitCode = 0;
            s_quitDone = false;
            for (int i = 0; i < args.Length; i++)
            {
                string option = args[i].ToLowerInvariant();
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (option == "-batchmode") BatchMode = true;
                else if (option == "-quit-after" && value != null
                    && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)) { QuitAfter = seconds; i++; }
                else if (option == "-input" && value != null)
                {
                    Input.Load(value == "-" ? Console.In : new StreamReader(value));
                    i++;
                }
            }
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
        }

        /// After the scene is built: runs the AfterSceneLoad methods.
        public static void SceneLoaded() => RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);

        static void SetProcessCommandLine(string[] args)
        {
            var field = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic);
            string program = Environment.GetCommandLineArgs().FirstOrDefault() ?? "Prinodex";
            if (field != null) field.SetValue(null, new[] { program }.Concat(args).ToArray());
            else Debug.LogWarning("The stand-in player could not set the process command line; the game sees the real one.");
        }

        static List<(RuntimeInitializeLoadType type, MethodInfo method)> s_initializers;

        public static void RunInitializers(RuntimeInitializeLoadType loadType)
        {
            s_initializers ??= FindInitializers();
            foreach (var (type, method) in s_initializers)
            {
                if (type != loadType) continue;
                try { method.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        static bool IsGameAssembly(AssemblyName name)
        {
            string n = name.Name ?? "";
            return !(n.StartsWith("System") || n.StartsWith("Microsoft") || n == "netstandard" || n == "mscorlib"
                || n.StartsWith("Newtonsoft") || n.StartsWith("xunit") || n.StartsWith("testhost") || n.StartsWith("Mono.")
                || n.StartsWith("NuGet") || n.StartsWith("Castle"));
        }

        static List<(RuntimeInitializeLoadType, MethodInfo)> FindInitializers()
        {
            var seen = new Dictionary<string, Assembly>();
            // Unlike a Unity build, initializers are found by reflection at first use: only
            // loaded, entry and referenced assemblies whose names miss the prefixes in
            // IsGameAssembly are searched, and a referenced assembly that fails to load is
            // skipped.
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && IsGameAssembly(a.GetName())));
            if (Assembly.GetEntryAssembly() is { } entry) queue.Enqueue(entry);
            while (queue.Count > 0)
            {
                var a = queue.Dequeue();
                if (!IsGameAssembly(a.GetName()) || !seen.TryAdd(a.FullName, a)) continue;
                foreach (var r in a.GetReferencedAssemblies())
                {
                    if (!IsGameAssembly(r) || seen.ContainsKey(r.FullName)) continue;
                    try { queue.Enqueue(Assembly.Load(r)); } catch (IOException) { } catch (BadImageFormatException) { }
                }
            }
            var found = new List<(RuntimeInitializeLoadType, MethodInfo)>();
            // Methods of one load type run in ordinal assembly-name order here, while Unity
            // promises no order among methods of the same load type.
            foreach (var a in seen.Values.OrderBy(a => a.GetName().Name, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t.ContainsGenericParameters) continue;
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } attr && m.GetParameters().Length == 0)
                            found.Add((attr.loadType, m));
                }
            }
            return found;
        }

        // ---------- prefabs ----------

        /// Marks a template as a prefab: it is switched off (its components don't wake), Find*ByType and the scene
        /// don't see it, and Instantiate makes active clones of it.
        public static void MarkPrefab(GameObject go)
        {
            go.SetActive(false);
            go._isPrefab = true;
        }

        /// A new, empty prefab template (see MarkPrefab).
        public static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            MarkPrefab(go);
            return go;
        }


        // ---------- frames ----------

        internal static double RealtimeNow() => s_stepped ? s_stepRealtime : s_clock.Elapsed.TotalSeconds;

        /// One frame on the real clock.
        public static void Frame()
        {
            s_stepped = false;
            double now = s_clock.Elapsed.TotalSeconds;
            float dt = s_lastFrameAt > 0 ? (float)(now - s_lastFrameAt) : 0.02f;
            s_lastFrameAt = now;
            RunFrame(dt);
        }

        /// One frame of dt seconds on the stepped clock (tests): Time and realtime advance by exactly dt.
        public static void Step(float dt)
        {
            if (!s_stepped) { s_stepRealtime = s_clock.Elapsed.TotalSeconds; s_stepped = true; }
            s_stepRealtime += dt;
            RunFrame(dt);
        }

        /// Steps frames of dt until seconds have passed on the stepped clock (or a quit is asked for).
        public static void Run(float seconds, float dt = 0.02f)
        {
            for (float t = 0f; t < seconds - 1e-4f && !QuitRequested; t += dt) Step(dt);
        }

        /// Runs frames on the real clock until Application.Quit (or quitAfter seconds of real time); returns ExitCode.
        public static int RunUntilQuit(float? quitAfter = null)
        {
            quitAfter ??= QuitAfter;
            double start = s_clock.Elapsed.TotalSeconds;
            while (!QuitRequested)
            {
                double frameStart = s_clock.Elapsed.TotalSeconds;
                Frame();
                if (!QuitRequested && quitAfter.HasValue && s_clock.Elapsed.TotalSeconds - start >= quitAfter.Value)
                {
                    RequestQuit(0);
                    FinishQuit();
                }
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double wait = 1.0 / fps - (s_clock.Elapsed.TotalSeconds - frameStart);
                if (!QuitRequested && wait > 0.001) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            return ExitCode;
        }

        static void RunFrame(float dt)
        {
            if (dt < 0f) dt = 0f;
            Time.frameCount++;
            Time.s_unscaledDeltaTime = dt;
            Time.s_unscaledTime += dt;
            float scaled = Math.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_deltaTime = scaled;
            Time.s_time += scaled;
            var loop = LowLevel.PlayerLoop.GetCurrentPlayerLoop();
            if (loop.subSystemList != null)
                foreach (var system in loop.subSystemList)
                {
                    if (system.type == typeof(Loop.FixedUpdate)) RunFixedSteps(system);
                    else RunSystem(system);
                }
            if (QuitRequested) FinishQuit();
        }

        static void RunFixedSteps(PlayerLoopSystem system)
        {
            float step = Time.fixedDeltaTime;
            if (step <= 0f) return;
            while (Time.s_fixedTime + step <= Time.s_time + 1e-6)
            {
                Time.s_fixedTime += step;
                Time.s_inFixedStep = true;
                try { RunSystem(system); }
                finally { Time.s_inFixedStep = false; }
            }
        }

        static void RunSystem(PlayerLoopSystem system)
        {
            if (system.updateDelegate != null)
            {
                try { system.updateDelegate(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (system.subSystemList != null) foreach (var sub in system.subSystemList) RunSystem(sub);
        }

        internal static PlayerLoopSystem DefaultLoop()
        {
            static PlayerLoopSystem S(Type type, PlayerLoopSystem.UpdateFunction run = null) => new PlayerLoopSystem { type = type, updateDelegate = run };
            static PlayerLoopSystem Group(Type type, params PlayerLoopSystem[] systems) => new PlayerLoopSystem { type = type, subSystemList = systems };
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Group(typeof(Loop.TimeUpdate)),
                    Group(typeof(Loop.Initialization), S(typeof(Loop.Initialization.PlayerUpdateTime))),
                    Group(typeof(Loop.EarlyUpdate), S(typeof(Loop.EarlyUpdate.UpdateInputManager), Hooks.BeginFrame)),
                    Group(typeof(Loop.FixedUpdate), S(typeof(Loop.FixedUpdate.ScriptRunBehaviourFixedUpdate), Runtime.RunFixedUpdate)),
                    Group(typeof(Loop.PreUpdate)),
                    Group(typeof(Loop.Update),
                        S(typeof(Loop.Update.ScriptRunBehaviourUpdate), Runtime.RunUpdate),
                        S(typeof(Loop.Update.ScriptRunDelayedDynamicFrameRate), Runtime.RunDelayed)),
                    Group(typeof(Loop.PreLateUpdate), S(typeof(Loop.PreLateUpdate.ScriptRunBehaviourLateUpdate), Runtime.RunLateUpdate)),
                    Group(typeof(Loop.PostLateUpdate),
                        S(typeof(Loop.PostLateUpdate.FinishFrameRendering), FinishFrameRendering),
                        S(typeof(Loop.PostLateUpdate.PlayerSendFrameComplete), FrameComplete)),
                },
            };
        }

        static void FinishFrameRendering()
        {
            Hooks.BeginGui();
            Runtime.RunOnGUI();
            Hooks.EndGui();
            Runtime.RunEndOfFrame();
        }

        static void FrameComplete()
        {
            Runtime.ProcessDestroys();
            Hooks.EndFrame();
        }

        // ---------- quit and reset ----------

        internal static void RequestQuit(int exitCode)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            ExitCode = exitCode;
        }

        // Unity's order at quit: OnApplicationQuit, Application.quitting, then the scene goes (OnDisable, OnDestroy).
        static void FinishQuit()
        {
            if (s_quitDone) return;
            s_quitDone = true;
            Runtime.RunApplicationQuit();
            try { Application.RaiseQuitting(); }
            catch (Exception e) { Debug.LogException(e); }
            PlayerPrefs.Save();
            foreach (var root in Runtime.Roots(true).ToArray()) Runtime.DestroyNow(root);
        }

        /// Tests: destroys every object and clears the stand-in's statics (time, loop, quit state, log events).
        public static void Reset()
        {
            Runtime.DestroyEverything();
            Application.ClearEvents();
            LowLevel.PlayerLoop.ResetLoop();
            PlayerPrefs.Forget();
            Time.s_time = Time.s_unscaledTime = Time.s_fixedTime = 0;
            Time.s_deltaTime = Time.s_unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            Application.targetFrameRate = -1;
            QuitRequested = false;
            ExitCode = 0;
            s_quitDone = false;
            s_stepped = false;
            s_lastFrameAt = 0;
            Input.Reset();
            Resetting?.Invoke();
        }
    }
}
