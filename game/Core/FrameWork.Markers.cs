namespace Prinodex.Core
{
    public static partial class FrameWork
    {
        /// <summary>Marks the system that starts the frame's clock, first in Initialization.</summary>
        private struct Begin { }

        /// <summary>Marks the system that stops it, last in PostLateUpdate.</summary>
        private struct End { }
    }
}
