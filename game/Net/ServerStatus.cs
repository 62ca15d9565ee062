/*
 * Builds and parses the status exchange between a server browser and a server over UDP on the game
 * port plus one. A client sends a fixed ASCII question. The server answers with a pipe-separated
 * UTF-8 line, and Read turns that line back into a ServerInfo along with the measured ping. Query
 * returns null on a timeout or on any exception, so callers have a single "no answer" case.
 */
using System;
using System.Text;
using System.Threading.Tasks;

namespace Prinodex.Net
{
    public readonly struct ServerInfo
    {
        public readonly string Name;
        public readonly string World;
        public readonly int Players;
        public readonly int MaxPlayers;
        public readonly string Version;
        public readonly bool Locked;
        public readonly string Mode;
        public readonly int PingMs;

        public ServerInfo(string name, int players, int maxPlayers, string version, bool locked,
                          string mode, int pingMs, string world = "")
        {
            // World is optional in both the constructor and the reply, so null and missing both
            // become an empty string.
            World = world ?? "";
            Name = name;
            Players = players;
            MaxPlayers = maxPlayers;
            Version = version;
            Locked = locked;
            Mode = mode;
            PingMs = pingMs;
        }
    }

    /// <summary>
    /// The server browser's view of a server: who it is and how many are on it, over UDP on its
    /// own port so it never competes with the game's connection. Plain .NET, no Unity.
    /// </summary>
    public static class ServerStatus
    {
        const string Ask = "SKYQ1";
        const string Reply = "SKYR";

        /// <summary>Bumped when the reply's shape changes.</summary>
        public const int Protocol = 1;

        /// <summary>
        /// For example, game port 7770 is answered on 7771.
        /// </summary>
        public static ushort PortFor(ushort gamePort) => (ushort)(gamePort + 1);

        /// <summary>
        /// Builds a new byte array on each access.
        /// </summary>
        public static byte[] Question => System.Text.Encoding.ASCII.GetBytes(Ask);

        public static bool IsQuestion(byte[] data, int length)
        {
            // The length check rejects anything of the wrong size before any decoding, and only
            // the first length bytes of the buffer are compared.
            return length == Ask.Length && System.Text.Encoding.ASCII.GetString(data, 0, length) == Ask;
        }

        public static byte[] Answer(string name, int players, int maxPlayers, string version,
                                    bool locked, string mode, string world)
        {
            // Fields go out at indices 0 to 8: tag, protocol, name, players, max, version, locked
            // as 1 or 0, mode, world. Read relies on exactly these positions.
            return System.Text.Encoding.UTF8.GetBytes(string.Join("|",
                Reply, Protocol, Clean(name), players, maxPlayers, Clean(version),
                locked ? 1 : 0, Clean(mode), Clean(world)));
        }

        /// <summary>
        /// Text fields lose their pipes and newlines, so free text can't add fields or break the
        /// line. Null becomes empty.
        /// </summary>
        static string Clean(string text) => (text ?? "").Replace("|", "/").Replace("\n", " ");

        public static ServerInfo? Read(byte[] data, int pingMs)
        {
            string[] parts = System.Text.Encoding.UTF8.GetString(data).Split('|');
            // Eight parts are the minimum because world is optional; a reply without it still
            // parses.
            if (parts.Length < 8 || parts[0] != Reply) return null;
            // Only the two counts are checked as numbers, and the other fields are kept as text.
            if (!int.TryParse(parts[3], out int players) || !int.TryParse(parts[4], out int max)) return null;

            string world = parts.Length > 8 ? parts[8] : "";
            // Locked is true only when the field is exactly "1".
            return new ServerInfo(parts[2], players, max, parts[5], parts[6] == "1", parts[7], pingMs, world);
        }

        /// <summary>Ask a game address for its status. Null if it doesn't answer in time.</summary>
        public static async Task<ServerInfo?> Query(string address, ushort gamePort, int timeoutMs = 1500)
        {
            try
            {
                using var udp = new System.Net.Sockets.UdpClient();
                udp.Connect(address, PortFor(gamePort));

                // The ping clock starts before the send, so it covers the full round trip.
                var started = DateTime.UtcNow;
                await udp.SendAsync(Question, Question.Length);

                var receive = udp.ReceiveAsync();
                // If the delay finishes first, the method returns null and the pending receive
                // goes with the socket when using disposes it.
                if (await Task.WhenAny(receive, Task.Delay(timeoutMs)) != receive) return null;

                int pingMs = (int)(DateTime.UtcNow - started).TotalMilliseconds;
                return Read((await receive).Buffer, pingMs);
            }
            catch (Exception)
            {
                // Socket and resolution errors are reported the same way as a timeout.
                return null;
            }
        }
    }
}
