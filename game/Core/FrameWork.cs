using System.Diagnostics;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace Prinodex.Core
{
    /// <summary>How long each frame's work took — the average and the worst, since a momentary stall is the one that drops a frame and an average won't show it.</summary>
    public static partial class FrameWork
    {
        /// <summary>
        /// A value of 0 means no frame has begun yet, and OnEnd ignores calls until OnBegin has
        /// run.
        /// </summary>
        private static long _start;
        private static double _sum, _max;
        private static int _frames;

        /// <summary>Installed at subsystem registration, before any scene loads, so every frame after start-up is measured.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Install()
        {
            var loop = PlayerLoop.GetCurrentPlayerLoop();
            for (int i = 0; i < loop.subSystemList.Length; i++)
            {
                // A phase can have a null subsystem list, so this starts from an empty one
                // instead.
                var systems = new System.Collections.Generic.List<PlayerLoopSystem>(loop.subSystemList[i].subSystemList ?? new PlayerLoopSystem[0]);
                // Begin runs first in Initialization and End runs last in PostLateUpdate, so the
                // measurement spans the whole player loop.
                if (loop.subSystemList[i].type == typeof(Initialization)) { systems.Insert(0, new PlayerLoopSystem { type = typeof(Begin), updateDelegate = OnBegin }); }
                else if (loop.subSystemList[i].type == typeof(PostLateUpdate)) { systems.Add(new PlayerLoopSystem { type = typeof(End), updateDelegate = OnEnd }); }
                else continue;
                loop.subSystemList[i].subSystemList = systems.ToArray();
            }
            // GetCurrentPlayerLoop returns a copy, so the edits only take effect once it is set
            // back.
            PlayerLoop.SetPlayerLoop(loop);
        }

        private static void OnBegin() => _start = Stopwatch.GetTimestamp();
        private static void OnEnd()
        {
            if (_start == 0) return;
            // This converts ticks to milliseconds. For example, 166,667 ticks at a frequency of
            // 10,000,000 gives about 16.67 ms.
            double ms = (Stopwatch.GetTimestamp() - _start) * 1000.0 / Stopwatch.Frequency;
            _sum += ms; if (ms > _max) _max = ms; _frames++;
        }

        /// <summary>What the overlay reports, as (average, worst) milliseconds a frame — then starts counting over.</summary>
        public static (float avg, float max) Take()
        {
            // When no frames were measured, this reports zeros instead of dividing by zero.
            var r = _frames > 0 ? ((float)(_sum / _frames), (float)_max) : (0f, 0f);
            // Resetting means each Take covers only the frames since the previous Take.
            _sum = 0; _max = 0; _frames = 0;
            return r;
        }
    }
}
