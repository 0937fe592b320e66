namespace IxlaRo.MessagingStack.MessageData
{
    /// <summary>
    /// The static texts below are compared by value in NotificationMapper, so editing one changes
    /// which code a notification encodes to, and the app may no longer recognise it.
    /// </summary>
    public class Notification
    {
        /// <summary>
        /// NotificationType travels only through the mapper's fixed codes, not by its own value.
        /// </summary>
        public enum NotificationTypes
        {
            
            ConnectionError,             // Connection lost
            CoachComputerLoadUIFailure,  // Failed to process update to Coach
            BridgeBoardError,            // Connection to System Network Lost
            NoUIError,                   // The system on this Coach does not have a Mobile UI from Studio.
            Notification,                // General notification (used for update error).
            WifiRequired,                // button to request Wi-Fi connection.
            UiChangedNotification,       // Sent when the Mobile UI changes.
            Updating,
            Basic,
            ERROR,
            INFO,
            Standard = ConnectionError,
            Ok = ConnectionError,
            YesNo = Notification,
            Alert = Notification
        };

        /// <summary>
        /// These fields are mutable statics, apart from WifiRequiredTitle. Changing one at runtime
        /// affects both decoding and encoding.
        /// </summary>
        public static string ConnectionErrorMsg = "Sorry, we can't connect to your coach at the moment. Make sure you are in range and that the coach is on.";
        public static string CoachComputerLoadUIFailure = "Failed to proccess update to coach.";
        public static string NoUIErrorMsg = "The system on this coach does not have a Mobile UI.";
        public static string NoUIErrorTitle = "Coach UI unavailable";
        public static string BridgeBoardError = "Connection to system network lost.";
        public static string BridgeBoardErrorTitle = "Coach not available";
        public static string UpdateAttemptFailed = "The system is currently processing another update. Please try again later.";
        public static string WifiRequiredMsg = "Your coach must be connected to the Internet to perform this update. Would you like to search for available Wi-Fi networks now?";
        public static readonly string WifiRequiredTitle = "Wi-Fi required";

        public Notification()
        {
            // Default button text. NotificationMapper overrides it for some codes.
            this.OkText = "OK";
        }

        public NotificationTypes NotificationType { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; }
        public string CancelText { get; set; }
    }
}
