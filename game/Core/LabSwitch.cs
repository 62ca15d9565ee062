using UnityEngine;
using UnityEngine.SceneManagement;

namespace Prinodex.Core
{
    /// Switches between the lab scenes when a lab flag was used with the wrong one.
    [DefaultExecutionOrder(-32000)]
    public sealed class LabSwitch : MonoBehaviour
    {
        public const string LabScene = "PlayerLab";
        public const string IslandLabScene = "IslandLab";
        public const string ShipLabScene = "ShipLab";
        public const string GliderLabScene = "GliderLab";
        public const string VarietyLabScene = "VarietyLab";
        public const string WorldLabScene = "WorldLab";

        /// <summary>
        /// The early execution order lets this run before other scripts in the scene.
        /// </summary>
        private void Awake()
        {
            LaunchArgs args = LaunchArgs.Current;
            // If several lab flags are set, the first in this order wins, so WorldLab beats all
            // others.
            string wanted = args.WorldLab ? WorldLabScene
                : args.VarietyLab ? VarietyLabScene
                : args.IslandLab ? IslandLabScene
                : args.PlayerLab ? LabScene
                : args.ShipLab ? ShipLabScene
                : args.GliderLab ? GliderLabScene
                : null;
            if (wanted == null || gameObject.scene.name == wanted) return;
            // Everything else in the wrong scene is switched off before the wanted one loads.
            foreach (GameObject root in gameObject.scene.GetRootGameObjects())
                if (root != gameObject) root.SetActive(false);
            // This object stays active while the rest of the scene is off.
            SceneManager.LoadScene(wanted);
        }
    }
}
