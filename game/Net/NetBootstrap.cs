using System;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using FishNet.Transporting;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Net
{
    /// <summary>
    /// Starts FishNet as server, host or client, as the launch arguments ask. A solo client
    /// retries a server that doesn't answer and reports when it gives up.
    /// </summary>
    [RequireComponent(typeof(NetworkManager))]
    public sealed class NetBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Only a dedicated server caps its frame rate; a host keeps whatever the client uses.
        /// </summary>
        const int ServerFrameRate = 60;

        public event Action ConnectFailed;

        NetworkManager _manager;
        LaunchArgs _args;
        LaunchMode _mode;
        string _address;
        ushort _port;

        // A solo client retries this many times and then surfaces the failure itself.
        const int MaxConnectAttempts = 20;
        const float RetrySeconds = 2f;
        /// <summary>
        /// Zero means no solo attempt is running. Launch sets it to 1, and CancelConnect zeroes it,
        /// so the Stopped that follows a cancel raises ConnectFailed instead of scheduling another
        /// try.
        /// </summary>
        int _connectAttempts;
        /// <summary>
        /// Negative means no retry is pending.
        /// </summary>
        float _retryAt = -1f;
        /// <summary>
        /// After the first Started, a Stopped is a disconnect rather than a failed connect, so it
        /// is never retried and never raises ConnectFailed.
        /// </summary>
        bool _everConnected;

        void Awake()
        {
            _manager = GetComponent<NetworkManager>();
            _args = LaunchArgs.Current;

            // We decide what this instance is, from the command line, rather than leaving
            // NetworkManager to guess.
            _manager.ServerManager.SetStartOnHeadless(false);
        }

        void OnEnable()
        {
            _manager.ServerManager.OnServerConnectionState += OnServerState;
            _manager.ServerManager.OnRemoteConnectionState += OnRemoteState;
            _manager.ClientManager.OnClientConnectionState += OnClientState;
        }

        void OnDisable()
        {
            // OnDisable can run on a component whose Awake never ran.
            if (_manager == null) return;

            _manager.ServerManager.OnServerConnectionState -= OnServerState;
            _manager.ServerManager.OnRemoteConnectionState -= OnRemoteState;
            _manager.ClientManager.OnClientConnectionState -= OnClientState;
        }

        void Start()
        {
            // Must come before Launch, for the reason given on ApplyNetworkSimulation.
            ApplyNetworkSimulation();
            Launch(_args.Mode, _args.Address, _args.Port);
        }

        // The latency simulator belongs to the transport, so it has to hear about a simulated bad
        // connection before the client connects.
        void ApplyNetworkSimulation()
        {
            LatencySimulator simulation = _manager.TransportManager.LatencySimulator;

            bool simulate = _args.LatencyMs > 0 || _args.PacketLossPercent > 0f;
            simulation.SetEnabled(simulate);
            if (!simulate) return;

            simulation.SetLatency(_args.LatencyMs);
            // The launch argument is a percentage and the simulator takes a fraction: 5 becomes
            // 0.05.
            simulation.SetPacketLoss(_args.PacketLossPercent / 100f);

            // Jitter is approximated by packets arriving out of order.
            simulation.SetOutOfOrder(_args.JitterMs > 0 ? 0.02 : 0d);

            Debug.Log($"[Prinodex] Simulating {_args.LatencyMs} ms latency, {_args.PacketLossPercent}% loss" +
                      (_args.JitterMs > 0 ? ", 2% out-of-order in place of jitter." : "."));
        }

        /// <summary>Start as the given mode.</summary>
        public void Launch(LaunchMode mode, string address, ushort port)
        {
            _mode = mode;
            _address = address;
            _port = port;
            // Reset so a relaunch after an earlier session is treated as a fresh connect.
            _everConnected = false;

            switch (mode)
            {
                case LaunchMode.Server:
                    Application.targetFrameRate = ServerFrameRate;
                    _manager.ServerManager.StartConnection(port);

                    // Server browsers ask for the status over UDP.
                    gameObject.AddComponent<ServerStatusResponder>().Begin(_manager, port);
                    break;

                case LaunchMode.Host:
                    _manager.ServerManager.StartConnection(port);
                    // The host's own client joins its server on the same port.
                    _manager.ClientManager.StartConnection("localhost", port);
                    break;

                case LaunchMode.Client:
                    // The first try counts as attempt 1. With 20 attempts, the Stopped after
                    // attempts 1 to 19 schedules a retry and the Stopped after attempt 20 raises
                    // ConnectFailed. That is 19 waits of 2 s, plus each attempt's own timeout.
                    _connectAttempts = 1;
                    _manager.ClientManager.StartConnection(address, port);
                    break;
            }
        }

        void OnServerState(ServerConnectionStateArgs args)
        {
            Debug.Log($"[Prinodex] Server {args.ConnectionState}.");
        }

        void OnRemoteState(NetworkConnection connection, RemoteConnectionStateArgs args)
        {
            Debug.Log($"[Prinodex] Client {args.ConnectionId} {args.ConnectionState} " +
                      $"({_manager.ServerManager.Clients.Count} connected).");
        }

        void OnClientState(ClientConnectionStateArgs args)
        {
            Debug.Log($"[Prinodex] Client connection {args.ConnectionState}.");

            if (args.ConnectionState == LocalConnectionState.Started)
            {
                _everConnected = true;
                return;
            }

            // A server that isn't answering gets retried a few times before we say so.
            if (args.ConnectionState == LocalConnectionState.Stopped &&
                !_everConnected && _mode == LaunchMode.Client &&
                _connectAttempts > 0 && _connectAttempts < MaxConnectAttempts)
            {
                // Unscaled time, so a paused timeScale doesn't stall the retries. Update starts
                // the next attempt.
                _retryAt = Time.unscaledTime + RetrySeconds;
                return;
            }

            if (args.ConnectionState == LocalConnectionState.Stopped &&
                !_everConnected && _mode == LaunchMode.Client)
            {
                // Zeroing stops any further retries until Launch is called again.
                _connectAttempts = 0;
                ConnectFailed?.Invoke();
            }
        }

        void Update()
        {
            if (_retryAt < 0f || Time.unscaledTime < _retryAt) return;

            _retryAt = -1f;
            _connectAttempts++;
            Debug.Log($"[Prinodex] Server not answering yet; connection attempt " +
                      $"{_connectAttempts} of {MaxConnectAttempts}.");
            _manager.ClientManager.StartConnection(_address, _port);
        }

        /// <summary>Give up waiting for the server and go back to the menu.</summary>
        public void CancelConnect()
        {
            // Cleared before stopping, so a pending retry can't reconnect after the cancel.
            _retryAt = -1f;
            _connectAttempts = 0;
            _manager.ClientManager.StopConnection();
        }
    }
}
