// Stand-in for Unity's engine (UnityEngine.SceneManagement): one scene, built in code by the game's PrinodexScene;
// its roots are the live root GameObjects. Other scenes are not in the build: LoadScene reports that, as Unity does.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct Scene
    {
        internal string _name;
        public string name => _name;
        public int handle => _name?.GetHashCode() ?? 0;
        public GameObject[] GetRootGameObjects() => StandIn.Runtime.Roots().ToArray();
        public static bool operator ==(Scene a, Scene b) => a._name == b._name;
        public static bool operator !=(Scene a, Scene b) => a._name != b._name;
        public override bool Equals(object other) => other is Scene s && s == this;
        public override int GetHashCode() => handle;
    }

    public static partial class SceneManager
    {
        internal static string s_activeName = "Prinodex";

        public static Scene GetActiveScene() => new Scene { _name = s_activeName };

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (sceneName != s_activeName)
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
        }
    }
}
