// Stand-in for Unity's engine (UnityEngine.LowLevel, UnityEngine.PlayerLoop): the player loop as a tree of systems.
// StandIn.Player runs the current loop each frame: its own work sits in the default systems below, and systems the
// game inserts (their updateDelegate) run at the place it put them.
using System;

namespace UnityEngine.LowLevel
{
    public partial struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;

        public override string ToString() => type?.Name ?? "";
    }

    public static partial class PlayerLoop
    {
        static PlayerLoopSystem? s_current;

        public static PlayerLoopSystem GetDefaultPlayerLoop() => StandIn.Player.DefaultLoop();
        /// <summary>
        /// Shares the stored loop's arrays; Unity returns a fresh copy each call.
        /// </summary>
        public static PlayerLoopSystem GetCurrentPlayerLoop() => s_current ??= GetDefaultPlayerLoop();
        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_current = loop;

        internal static void ResetLoop() => s_current = null;
    }
}

namespace UnityEngine.PlayerLoop
{
    public partial struct TimeUpdate { }
    public partial struct Initialization { public partial struct PlayerUpdateTime { } }
    public partial struct EarlyUpdate { public partial struct UpdateInputManager { } }
    public partial struct FixedUpdate { public partial struct ScriptRunBehaviourFixedUpdate { } }
    public partial struct PreUpdate { }
    public partial struct Update { public partial struct ScriptRunBehaviourUpdate { } public partial struct ScriptRunDelayedDynamicFrameRate { } }
    public partial struct PreLateUpdate { public partial struct ScriptRunBehaviourLateUpdate { } }
    public partial struct PostLateUpdate { public partial struct FinishFrameRendering { } public partial struct PlayerSendFrameComplete { } }
}
