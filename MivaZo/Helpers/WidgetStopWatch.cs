using System.Diagnostics;

namespace MivaZo.Helpers
{
    /// <summary>
    /// A special stop watch that allows us to ignore messages to increase or decrease the frequency of the timer. (for example when a coach is unresponsive to a message to change states)
    /// We will wait a second and then send the message again. Changing the frequency of the timer back would be too soon.
    /// </summary>
    public class WidgetStopWatch : Stopwatch
    {
        #region Constructor

        public WidgetStopWatch()
        {
            
        }
        #endregion

        #region Properties
        /// <summary>
        /// Holds the state the widget had before the stopwatch started, so it can be restored after
        /// the ignore period.
        /// </summary>
        public bool OriginalState { get; set; }
        #endregion
    }
}
