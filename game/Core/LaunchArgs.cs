/*
 * Turns the process command line into one LaunchArgs object holding the mode, network, data and
 * test options, cached in Current on first read. Parse walks the arguments once and lowercases
 * each option. It takes the next argument as the option's value only when that argument does not
 * start with a dash; an option that consumes its value moves the index past it. In shipping mode,
 * any option outside ShippedOptions is skipped before the switch, so the test and lab fields keep
 * their defaults. LogOnStartup clears the cache before the first scene and, outside the editor,
 * logs the parsed result.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace Prinodex.Core
{
    /// How a process was launched. Command-line arguments carry the latency
    /// setup (-latency, -jitter, -loss) and the mode (-server, -host, -client address).
    public sealed class LaunchArgs
    {
        /// <summary>
        /// Used when -port is absent or its value does not parse as 0 to 65535.
        /// </summary>
        public const ushort DefaultPort = 7770;
        public const bool Shipping = true;

        /// <summary>
        /// Keeps the enum's default value when none of -server, -host or -client is given; when
        /// several appear, the last one wins.
        /// </summary>
        public LaunchMode Mode { get; private set; }
        public string Address { get; private set; } = "127.0.0.1";
        public ushort Port { get; private set; } = DefaultPort;
        public string ServerName { get; private set; } = "Prinodex server";
        public int MaxPlayers { get; private set; } = 50;

        public string DataDir { get; private set; }

        public string PlayerKey { get; private set; }
        public string CharacterName { get; private set; }

        /// <summary>
        /// Null unless -look is followed by an integer.
        /// </summary>
        public int? LookSeed { get; private set; }

        public int LatencyMs { get; private set; }
        public int JitterMs { get; private set; }
        public float PacketLossPercent { get; private set; }

        public bool Bot { get; private set; }

        public bool ShipTest { get; private set; }

        public bool LagProbe { get; private set; }

        public bool HelmTest { get; private set; }

        public bool EditTest { get; private set; }

        public bool StartSlipway { get; private set; }

        /// <summary>
        /// True when any test mode is on, a wall-test throttle is set or a screenshot folder is
        /// given. The shipping parse cannot set any of these, so it reads false on Current.
        /// </summary>
        public bool ShipForTests =>
            Bot || ShipTest || HelmTest || EditTest ||
            CombatTest || CreatureTest || WallTestThrottle > 0f || WorldTest ||
            !string.IsNullOrEmpty(ScreenshotFolder);

        public string TuningPath { get; private set; }

        public float WallTestThrottle { get; private set; }

        public bool CombatTest { get; private set; }

        public bool CreatureTest { get; private set; }

        public bool BigIsland { get; private set; }
        public bool PlayerLab { get; private set; }
        public bool LabTest { get; private set; }
        public bool IslandLab { get; private set; }
        public bool VarietyLab { get; private set; }
        public bool WorldLab { get; private set; }
        public bool WorldTest { get; private set; }

        public string WorldOnly { get; private set; }

        public int SpreadTest { get; private set; }

        public string InterestTest { get; private set; }

        public string RestartTest { get; private set; }

        public string QualityTest { get; private set; }

        public string SkyTest { get; private set; }

        public bool SkyWalls { get; private set; }
        /// <summary>
        /// Fixed at false; no option sets it.
        /// </summary>
        public bool IsTest => false;
        public bool IslandTest { get; private set; }
        public string IslandOnly { get; private set; }

        public string ShipOnly { get; private set; }

        /// Loads the ship lab scene (and "-shiplabtest" the walkthrough).
        public bool ShipLab { get; private set; }
        public bool ShipLabTest { get; private set; }

        public bool GliderLab { get; private set; }
        public bool GliderLabTest { get; private set; }

        public string ScreenshotFolder { get; private set; }
        public string ScreenshotViews { get; private set; }
        public string MenuShotFolder { get; private set; }

        /// <summary>
        /// Parsed lazily from the real command line with the shipping rules. The first element, the
        /// executable path, matches no option and is skipped.
        /// </summary>
        public static LaunchArgs Current => _current ??= Parse(Environment.GetCommandLineArgs());

        /// The options a shipped build reads; everything else is for tooling.
        public static readonly string[] ShippedOptions = new string[] {
            "-server", "-host", "-client", "-port", "-servername", "-datadir", "-maxplayers",
        };

        /// Parses as a shipped build does: only the options listed above.
        public static LaunchArgs Parse(string[] args) => Parse(args, true);

        /// <summary>
        /// Passing false reads every option, as tooling does. Unknown options and stray values fall
        /// through the switch unchanged. For example, "-port 7000 -maxplayers 0 -server" sets Port
        /// to 7000 and leaves MaxPlayers at 50 because 0 fails its check. The unconsumed "0" is
        /// then read as an option and ignored before -server sets the mode.
        /// </summary>
        public static LaunchArgs Parse(string[] args, bool shipping)
        {
            var launch = new LaunchArgs();
            for (int i = 0; i < args.Length; i++)
            {
                string option = args[i].ToLowerInvariant();
                if (shipping && Array.IndexOf(ShippedOptions, option) < 0) continue;
                // Because a value cannot start with a dash, "-latency -20" is read as two options
                // and the latency stays 0.
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal);
                string value = hasValue ? args[i + 1] : null;
                switch (option)
                {
                    case "-server": launch.Mode = LaunchMode.Server; break;
                    case "-host": launch.Mode = LaunchMode.Host; break;
                    case "-client":
                        launch.Mode = LaunchMode.Client;
                        // Without an address, the default loopback address stays.
                        if (hasValue) { launch.Address = value; i++; }
                        break;
                    case "-bot": launch.Bot = true; break;
                    case "-screenshot": if (hasValue) { launch.ScreenshotFolder = value; i++; } break;
                    case "-views": if (hasValue) { launch.ScreenshotViews = value; i++; } break;
                    case "-menushot": if (hasValue) { launch.MenuShotFolder = value; i++; } break;
                    case "-bigisland": launch.BigIsland = true; break;
                    case "-playerlab": launch.PlayerLab = true; break;
                    // Each lab test flag also turns on its lab, so LabSwitch loads that scene.
                    case "-labtest": launch.PlayerLab = launch.LabTest = true; break;
                    case "-islandlab": launch.IslandLab = true; break;
                    case "-varietylab": launch.VarietyLab = true; break;
                    case "-worldlab": launch.WorldLab = true; break;
                    case "-qualitytest": if (hasValue) { launch.QualityTest = value; i++; } break;
                    case "-skytest": if (hasValue) { launch.SkyTest = value; i++; } break;
                    case "-restarttest": if (hasValue) { launch.RestartTest = value; i++; } break;
                    case "-interesttest": if (hasValue) { launch.InterestTest = value; i++; } break;
                    case "-worldtest": launch.WorldTest = true; break;
                    case "-worldonly": if (hasValue) { launch.WorldOnly = value; i++; } break;
                    // A non-integer value is not consumed and is read next as an option.
                    case "-spreadtest": if (hasValue && int.TryParse(value, out int spread)) { launch.SpreadTest = spread; i++; } break;
                    case "-islandtest": launch.IslandLab = launch.IslandTest = true; break;
                    case "-islandonly": if (hasValue) { launch.IslandOnly = value; i++; } break;
                    case "-shiponly": if (hasValue) { launch.ShipOnly = value; i++; } break;
                    case "-shiplab": launch.ShipLab = true; break;
                    case "-shiplabtest": launch.ShipLab = launch.ShipLabTest = true; break;
                    case "-gliderlab": launch.GliderLab = true; break;
                    case "-gliderlabtest": launch.GliderLab = launch.GliderLabTest = true; break;
                    case "-creaturetest": launch.CreatureTest = true; break;
                    case "-combattest": launch.CombatTest = true; break;
                    case "-walltest":
                        // A bare -walltest means full throttle. A given value is clamped, so 0.01
                        // becomes 0.05 and 3 becomes 1.
                        launch.WallTestThrottle = 1f;
                        // The invariant culture keeps "0.5" meaning one half on machines whose
                        // locale uses a decimal comma.
                        if (hasValue && float.TryParse(value, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out float wall))
                        {
                            launch.WallTestThrottle = Mathf.Clamp(wall, 0.05f, 1f);
                            i++;
                        }
                        break;
                    case "-tuning": if (hasValue) { launch.TuningPath = value; i++; } break;
                    case "-edittest": launch.EditTest = true; break;
                    case "-startslipway": launch.StartSlipway = true; break;
                    case "-lagprobe": launch.LagProbe = true; break;
                    case "-skywalls": launch.SkyWalls = true; break;
                    case "-shiptest": launch.ShipTest = true; break;
                    case "-servername": if (hasValue) { launch.ServerName = value; i++; } break;
                    case "-datadir": if (hasValue) { launch.DataDir = value; i++; } break;
                    case "-playerkey": if (hasValue) { launch.PlayerKey = value; i++; } break;
                    case "-name": if (hasValue) { launch.CharacterName = value; i++; } break;
                    case "-look":
                        if (hasValue && int.TryParse(value, out int look)) { launch.LookSeed = look; i++; }
                        break;
                    case "-maxplayers":
                        // Zero or negative counts are refused, and the default of 50 is kept.
                        if (hasValue && int.TryParse(value, out int players) && players > 0)
                        { launch.MaxPlayers = players; i++; }
                        break;
                    case "-helmtest": launch.HelmTest = true; break;
                    case "-port":
                        // ushort.TryParse refuses anything below 0 or above 65535, keeping the
                        // default port.
                        if (hasValue && ushort.TryParse(value, out ushort port))
                        { launch.Port = port; i++; }
                        break;
                    case "-latency":
                        if (hasValue && int.TryParse(value, out int lat))
                        { launch.LatencyMs = Math.Max(0, lat); i++; }
                        break;
                    case "-jitter":
                        if (hasValue && int.TryParse(value, out int jit))
                        { launch.JitterMs = Math.Max(0, jit); i++; }
                        break;
                    case "-loss":
                        if (hasValue && float.TryParse(value, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out float loss))
                        { launch.PacketLossPercent = Mathf.Clamp(loss, 0f, 100f); i++; }
                        break;
                }
            }
            return launch;
        }

        static LaunchArgs _current;

        /// Logs the launch at startup, outside the editor.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void LogOnStartup()
        {
            // Clearing the cache makes the next read of Current parse again, so no earlier parse
            // held in the static field is reused.
            _current = null;
            // The read of Current inside the message both parses and caches the arguments.
            if (!Application.isEditor)
                UnityEngine.Debug.Log("[Prinodex] " + Application.productName + " " +
                    BuildStamp.Version + " launch: " + Current);
        }

        /// <summary>
        /// Only the mode, the network and simulated-lag fields and three test flags are logged; the
        /// other fields do not appear.
        /// </summary>
        public override string ToString() => $"mode={Mode} address={Address} port={Port} " +
            $"latency={LatencyMs}ms jitter={JitterMs}ms loss={PacketLossPercent}% " +
            $"bot={Bot} shiptest={ShipTest} edittest={EditTest}";
    }
}
