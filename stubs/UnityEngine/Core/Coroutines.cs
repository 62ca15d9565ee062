// Stand-in for Unity's engine (UnityEngine): Coroutine and the yield instructions; StandIn.Runtime runs them
// on the frame clock (WaitForSeconds on scaled time, WaitForSecondsRealtime on real time).
using System.Collections;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal System.Collections.Generic.Stack<IEnumerator> _stack = new System.Collections.Generic.Stack<IEnumerator>();
        internal object _waiting;
        internal double _resumeAt;
        internal int _frame;
        internal bool _done;
        internal bool _endOfFrame, _fixed;
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double _until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                double now = Time.realtimeSinceStartupAsDouble;
                if (_until < 0) _until = now + waitTime;
                if (now < _until) return true;
                _until = -1;
                return false;
            }
        }

        public override void Reset() { _until = -1; }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Every operation is done from the start and reports no progress here; in Unity isDone
        /// turns true only when the work finishes.
        /// </summary>
        public bool isDone { get; internal set; } = true;
    }
}
