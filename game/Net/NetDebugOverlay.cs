/*
 * Counts received transport bytes and tracks frame times, then shows them in an on-screen box and
 * logs a summary every ten seconds while online. Start subscribes to the transport's receive
 * events, and these feed two byte buckets: one rolls over each second for the box, the other
 * covers the log window. Update also handles the F3 and F5 hotkeys, smooths the FPS and
 * accumulates frame times. The log line differs for a dedicated server and for a client or host.
 */
using System.Text;
using FishNet.Managing;
using FishNet.Managing.Timing;
using FishNet.Transporting;
using Prinodex.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Prinodex.Net
{
    /// <summary>Small always-on readout for playtesting, toggled with F3 and remembered between runs.</summary>
    [RequireComponent(typeof(NetworkManager))]
    public sealed class NetDebugOverlay : MonoBehaviour
    {
        /// <summary>
        /// Seconds between summary log lines.
        /// </summary>
        const float LogInterval = 10f;

        NetworkManager _manager;
        Transport _transport;
        /// <summary>
        /// Mirrors GameSettings.ShowNetStats, copied again on every Update.
        /// </summary>
        bool _visible = true;
        float _fps;
        /// <summary>
        /// The running total for the current second, which moves to _bytesLastSecond when the
        /// second ends.
        /// </summary>
        long _bytesThisSecond;
        long _bytesLastSecond;
        /// <summary>
        /// The bytes since the last summary log, cleared only when a summary is written.
        /// </summary>
        long _bytesThisWindow;
        float _secondStart;
        float _windowStart;
        float _frameTimeSum;
        float _frameTimeMax;
        int _frames;

        void Awake()
        {
            _manager = GetComponent<NetworkManager>();
        }

        void Start()
        {
            // OnDestroy unsubscribes only when this has run, so the two must stay paired.
            _transport = _manager.TransportManager.Transport;
            _transport.OnClientReceivedData += OnClientData;
            _transport.OnServerReceivedData += OnServerData;

            _secondStart = _windowStart = Time.unscaledTime;
        }

        void OnDestroy()
        {
            // If the object is destroyed before Start, nothing was subscribed and _transport is
            // still null.
            if (_transport == null) return;

            _transport.OnClientReceivedData -= OnClientData;
            _transport.OnServerReceivedData -= OnServerData;
        }

        // Only received bytes are counted.
        void OnClientData(ClientReceivedDataArgs args) => Count(args.Data.Count);
        /// <summary>
        /// Data.Count is the received segment's length in bytes.
        /// </summary>
        void OnServerData(ServerReceivedDataArgs args) => Count(args.Data.Count);

        void Count(int bytes)
        {
            _bytesThisSecond += bytes;
            _bytesThisWindow += bytes;
        }

        void Update()
        {
            // With no keyboard present, the null check counts this as not pressed.
            if (Keyboard.current?.f5Key.wasPressedThisFrame ?? false)
            {
                ScreenshotHotkey.TakeShot();
            }

            if (Keyboard.current?.f3Key.wasPressedThisFrame ?? false)
            {
                // The setting is saved immediately, which is how the toggle survives to the next
                // run.
                GameSettings.ShowNetStats = !GameSettings.ShowNetStats;
                GameSettings.Save();
            }
            _visible = GameSettings.ShowNetStats;

            float dt = Time.unscaledDeltaTime;
            // Moves 5% toward this frame's rate each frame. For example, at 60 fps a 20 ms frame
            // gives an instant 50, so 60 + 0.05 × (50 − 60) = 59.5. The 1e-4 floor caps the
            // instant rate at 10000 and avoids dividing by zero.
            _fps = Mathf.Lerp(_fps, 1f / Mathf.Max(dt, 1e-4f), 0.05f);
            _frameTimeSum += dt;
            _frameTimeMax = Mathf.Max(_frameTimeMax, dt);
            _frames++;

            float now = Time.unscaledTime;
            // Restarting at now rather than adding one second means a late frame doesn't carry its
            // delay into the next second.
            if (now - _secondStart >= 1f)
            {
                _bytesLastSecond = _bytesThisSecond;
                _bytesThisSecond = 0;
                _secondStart = now;
            }

            // While offline nothing is logged and the window keeps growing, so the first summary
            // can cover more than ten seconds; the real elapsed time is passed in.
            if (now - _windowStart >= LogInterval && !_manager.IsOffline)
            {
                LogWindow(now - _windowStart);
                _windowStart = now;
                _bytesThisWindow = 0;
                _frameTimeSum = _frameTimeMax = 0;
                _frames = 0;
            }
        }

        void LogWindow(float seconds)
        {
            // For example, 51200 bytes over 10 s gives 51200 / 1024 / 10 = 5 KB/s.
            float kbPerSecond = _bytesThisWindow / 1024f / seconds;
            float frameAvgMs = _frames > 0 ? _frameTimeSum / _frames * 1000f : 0f;

            // Only a dedicated server takes this branch; a host has a started client and logs as a
            // client.
            if (_manager.IsServerStarted && !_manager.IsClientStarted)
            {
                int players = _manager.ServerManager.Clients.Count;
                // With no players there is no per-player share, so it reports 0 instead of
                // dividing by zero.
                float kbPerPlayer = players > 0 ? kbPerSecond / players : 0f;
                (float avgMs, float maxMs) = FrameWork.Take();

                Debug.Log($"[Prinodex] Server last {seconds:F0} s: {players} players, " +
                          $"up from clients {kbPerSecond:F1} KB/s ({kbPerPlayer:F1} per player), " +
                          $"frame avg {frameAvgMs:F1} ms max {_frameTimeMax * 1000f:F1} ms, " +
                          $"work avg {avgMs:F2} ms max {maxMs:F1} ms, tick {_manager.TimeManager.TickRate} Hz.");
                // This return keeps the server from also writing the client line.
                return;
            }

            // The debug readout lines are appended to the client's log.
            var log = new StringBuilder($"[Prinodex] Client last {seconds:F0} s: down {kbPerSecond:F1} KB/s, " +
                                        $"ping {_manager.TimeManager.RoundTripTime} ms, " +
                                        $"frame avg {frameAvgMs:F1} ms max {_frameTimeMax * 1000f:F1} ms");
            // Each readout line is joined with " | " so the summary stays on one log line.
            foreach (string line in DebugReadout.Lines) log.Append(" | ").Append(line);
            Debug.Log(log.ToString());
        }

        void OnGUI()
        {
            // Nothing is drawn when the overlay is toggled off, when offline, or in screenshot
            // mode.
            if (!_visible || _manager.IsOffline) return;
            if (ScreenshotMode.Active) return;

            TimeManager tm = _manager.TimeManager;
            // Both roles started means host; otherwise the server flag decides.
            string who = _manager.IsServerStarted && _manager.IsClientStarted ? "host" :
                         _manager.IsServerStarted ? "server" : "client";

            var text = new StringBuilder();
            text.Append($"{who}  tick {tm.Tick} @ {tm.TickRate} Hz  fps {_fps:F0}  down {_bytesLastSecond / 1024f:F1} KB/s");

            if (_manager.IsClientStarted)
            {
                // Only a started client has a round-trip time and a client id to show.
                text.Append($"\nping {tm.RoundTripTime} ms  id {_manager.ClientManager.Connection.ClientId}");
            }

            if (_manager.IsServerStarted)
            {
                text.Append($"\nplayers {_manager.ServerManager.Clients.Count}");
            }

            var simulation = _manager.TransportManager.LatencySimulator;
            // The simulated latency is shown only when the simulator is enabled.
            if (simulation.GetEnabled())
            {
                text.Append($"\nsimulated +{simulation.GetLatency()} ms");
            }

            foreach (string line in DebugReadout.Lines) text.Append('\n').Append(line);

            string s = text.ToString();
            // The text is measured first, so the box grows with the number of lines.
            Vector2 size = GUI.skin.label.CalcSize(new GUIContent(s));

            // The box is 12 and 8 pixels larger than the text and starts 6 pixels left of and 4
            // above the label, which frames it evenly.
            GUI.Box(new Rect(6f, 6f, size.x + 12f, size.y + 8f), GUIContent.none);
            GUI.Label(new Rect(12f, 10f, size.x + 4f, size.y + 4f), s);
        }
    }
}
