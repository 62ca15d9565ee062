// Stand-in for Unity's engine (UnityEngine): LayerMask, a bit mask of physics layers with the layer names the game looks up (Unity's Ignore Raycast 2, the project's Player 8).
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct LayerMask
    {
        private static readonly string[] Names = BuildNames();

        private static string[] BuildNames()
        {
            var n = new string[32];
            n[2] = "Ignore Raycast";
            n[8] = "Player";
            return n;
        }

        private int m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (Names[i] != null && Names[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
