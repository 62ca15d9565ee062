using System;
using UnityEngine;

namespace Prinodex.Core
{
    /// <summary>
    /// Whether the front end is up, and what it shows.
    /// </summary>
    public static class FrontEnd
    {
        public static Action TestSaveMark;
        public static Func<string> TestSaveCheck;

        public static bool Showing { get; set; }

        /// <summary>The look shown on the front end's model stage, or null.</summary>
        public static CharacterLook? StageLook { get; set; }

        /// <summary>How far the model on the stage is turned.</summary>
        public static float StageTurn { get; set; }
        public static float StageZoom { get; set; }

        /// <summary>
        /// Raised when the game is to go back to the title.
        /// </summary>
        public static event Action TitleRequested;

        public static void ReturnToTitle()
        {
            // Showing is set before the event is raised, so handlers already see the front end as
            // up.
            Showing = true;
            // With no subscribers, only Showing changes.
            TitleRequested?.Invoke();
        }

        public static Action TestLogOut { get; set; }

        public static Action<int> TestMenu { get; set; }

        /// <summary>
        /// Whether this is where the front end is to be <i>shown</i>: a client launch that isn't taking
        /// screenshots and isn't running in batch mode.
        /// </summary>
        public static bool OpensHere => LaunchArgs.Current.Mode == LaunchMode.Client
                                        && string.IsNullOrEmpty(LaunchArgs.Current.ScreenshotFolder)
                                        && !Application.isBatchMode;
    }
}
