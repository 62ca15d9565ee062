using System.Net;
using System.Net.Sockets;
using System.Threading;
using FishNet.Managing;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Net
{
    /// <summary>
    /// Answers the browser's UDP queries on the game's port + 1, from a background thread.
    /// The player count is refreshed on the main thread once a second.
    /// </summary>
    public sealed class ServerStatusResponder : MonoBehaviour
    {
        NetworkManager _manager;
        UdpClient _udp;
        Thread _thread;
        /// <summary>
        /// Written on the main thread and read on the listener thread.
        /// </summary>
        volatile int _players;

        /// <summary>
        /// Set in Begin before the thread starts and never changed afterwards. Thread.Start makes
        /// these values visible to the listener.
        /// </summary>
        string _name;
        string _version;
        string _world;
        int _maxPlayers;
        float _nextCount;

        public void Begin(NetworkManager manager, ushort gamePort)
        {
            _manager = manager;

            var args = LaunchArgs.Current;
            _name = args.ServerName;
            _maxPlayers = args.MaxPlayers;
            _version = BuildStamp.Version;
            _world = WorldFingerprint.Current;

            ushort port = ServerStatus.PortFor(gamePort);
            try
            {
                _udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            }
            catch (System.Exception e)
            {
                // Another instance on the machine may have it. That's not worth failing to start.
                Debug.LogWarning($"[Prinodex] Server status: can't listen on UDP {port} ({e.Message}); " +
                                 "the server browser won't see this server's status.");
                return;
            }

            // A background thread doesn't keep the process alive on exit.
            _thread = new Thread(Listen) { IsBackground = true, Name = "Prinodex status" };
            _thread.Start();

            Debug.Log($"[Prinodex] Server status: answering on UDP {port} as '{_name}' " +
                      $"({_maxPlayers} players, version {_version}).");
        }

        void Update()
        {
            // _manager stays null if Begin never ran. _nextCount starts at 0, so the first count
            // happens on the first Update.
            if (_manager == null || Time.unscaledTime < _nextCount) return;
            _nextCount = Time.unscaledTime + 1f;
            _players = _manager.ServerManager.Clients.Count;
        }

        void Listen()
        {
            // Receive overwrites this with the sender, which becomes the reply address.
            var anyone = new IPEndPoint(IPAddress.Any, 0);

            // OnDestroy nulls _udp and closes it. A Receive broken by the close throws, and either
            // catch path ends the loop.
            while (_udp != null)
            {
                try
                {
                    byte[] data = _udp.Receive(ref anyone);
                    // Anything other than the exact question gets no reply.
                    if (!ServerStatus.IsQuestion(data, data.Length)) continue;

                    byte[] reply = ServerStatus.Answer(_name, _players, _maxPlayers, _version,
                                                       locked: false, mode: "Vanilla", world: _world);
                    _udp.Send(reply, reply.Length, anyone);
                }
                catch (SocketException)
                {
                    // Connection resets and the like. Keep listening.
                }
                catch (System.ObjectDisposedException)
                {
                    // The socket was closed on us: the game is shutting down.
                    break;
                }
            }
        }

        void OnDestroy()
        {
            // Nulled before closing, so the listener sees null when the close breaks its Receive.
            UdpClient udp = _udp;
            _udp = null;
            udp?.Close();
        }
    }
}
