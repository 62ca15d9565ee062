// Stand-in for Unity's engine (UnityEngine): LayerMask, a bit mask of physics layers with the project's layer names (Unity's built-in ones plus Player 8, ShipBumper 9, Slipway 10).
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
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            n[8] = "Player";
            n[9] = "ShipBumper";
            n[10] = "Slipway";
            return n;
        }

        private int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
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
