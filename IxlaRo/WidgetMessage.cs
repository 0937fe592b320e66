namespace IxlaRo
{
    /// <summary>
    /// Class used to represent daqMessages
    /// </summary>
    public class WidgetMessage
    {
        /// <summary>
        /// Varied marks indicating exactly how to handle a given message
        /// </summary>
        public enum CommandType
        {
            /// <summary>
            /// Codes 0-3 match ActionCommand.Action, but 4 and 5 differ: there they are
            /// HoldSwitchHeartBeat and ToggleEnable.
            /// </summary>
            PressOrRelease = 0,
            SetValue = 1,
            RequestStatus = 2,
            Error = 3,
            UpdateDatabase = 4,
            ImageUpdate = 5
        }

        public CommandType MobileCommand { get; set; }

        public int SwitchIdVBus { get; set; }

        public int IdMapIndex { get; set; }

        public bool IsPressed { get; set; }

        public bool IsSliding { get; set; }

        public int SlideValue { get; set; }
    }
}
