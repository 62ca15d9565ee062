using System.IO;
using UnityEngine;

namespace Prinodex.Core
{
    /// <summary>The stamp made where the code builds. A build id in a file beside the game's
    /// data ties a version to one build of the sources. Without that file the game counts as
    /// a development run, which can join any server and which any client can join.</summary>
    public static class BuildStamp
    {
        public const string Dev = "dev";

        /// <summary>Sits between the release number and the build, so a version can be
        /// recognised and cut apart.</summary>
        const string Marker = " build ";

        static string _id;

        /// <summary>The file is read once, on first use.</summary>
        public static string Id => _id ?? (_id = Read());

        /// <summary>
        /// A build without the file reports "&lt;release&gt; build dev", which IsDev accepts.
        /// </summary>
        public static string Version => Application.version + Marker + Id;

        static string Read()
        {
            try
            {
                var path = Path.Combine(Application.dataPath, "build-id.txt");
                if (File.Exists(path))
                {
                    // Trimmed so a trailing newline in the file doesn't end up in the version.
                    var text = File.ReadAllText(path).Trim();
                    if (text.Length > 0) return text;
                }
            }
            catch (IOException) { }
            return Dev;
        }

        /// <summary>
        /// "1.2 build 7" is a release build. "1.2 build dev", and a bare "1.2" with no marker,
        /// count as development. Null or empty is not development here.
        /// </summary>
        public static bool IsDev(string version) =>
            !string.IsNullOrEmpty(version)
            && (!version.Contains(Marker) || version.EndsWith(Marker + Dev));

        /// <summary>A server with no version or a development one takes anyone. Otherwise a
        /// client needs a version: a development client joins, anything else has to match
        /// the server exactly.</summary>
        public static bool Matches(string server, string client)
        {
            if (string.IsNullOrEmpty(server) || IsDev(server)) return true;
            if (string.IsNullOrEmpty(client)) return false;
            return IsDev(client) || server == client;
        }

        /// <summary>
        /// A client that sent no version is described as running an older one.
        /// </summary>
        public static string Refusal(string server, string client) =>
            "This server runs Prinodex " + server + "; you have "
            + (string.IsNullOrEmpty(client) ? "an older version" : client) + ". Update the game to join.";
    }
}
