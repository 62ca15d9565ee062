// Stand-in for Unity's engine (UnityEngine): GUIUtility (control ids, hot/keyboard control, state objects, the copy buffer, a pivot on GUI.matrix).
using System;

namespace UnityEngine
{
    public static partial class GUIUtility
    {
        public static int hotControl;
        public static int keyboardControl { get => StandIn.Gui.KeyboardControl; set => StandIn.Gui.KeyboardControl = value; }
        public static string systemCopyBuffer = "";

        public static int GetControlID(FocusType focus) => StandIn.Gui.NextId();

        public static object GetStateObject(Type t, int controlID) => StandIn.Gui.StateObject(t, controlID);

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) =>
            GUI.matrix = Matrix4x4.TRS(new Vector3(pivotPoint.x, pivotPoint.y, 0f), Quaternion.Euler(0f, 0f, angle), Vector3.one)
                         * Matrix4x4.TRS(new Vector3(-pivotPoint.x, -pivotPoint.y, 0f), Quaternion.identity, Vector3.one) * GUI.matrix;
    }
}
