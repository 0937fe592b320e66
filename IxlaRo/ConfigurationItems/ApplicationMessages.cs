/*
 * Holds the user-facing text for coach interface loading, coach updates and their failures, bridge
 * board errors, lost connectivity and missing permissions, all as static strings in one class. The
 * fields without readonly are plain static strings, so any code can reassign them at runtime. The
 * readonly fields are fixed once the class is initialized.
 */
using System;

namespace IxlaRo.ConfigurationItems
{
    public static class ApplicationMessages
    {
        //Json PagesObtained messages
        public static string UploadingCoachMessage = $"We're building the interface for your coach!{Environment.NewLine}This will take just a few moments...";
        public static string UpdatingCoachMessage = $"We are updating your coach.{Environment.NewLine}This may take a few moments.";

        //Json pages pieces gotten messages
        public static string MissingBootPage = "The requested mobile UI does not contain a boot page.";
        public static string NoUI = "Sorry, this coach does not have a mobile UI loaded.";

        //VBus update failure and cancel messages
        public static string VbusUpdateFailureMessage = "Sorry, an error occurred. Please try again.";
        public static string VbusUpdateFailureTitle = "Update failed";
        public static string VbusUpdateCanceled = "Update has been canceled.";

        //Bridge board update and agent messages
        public static string FailedBoardConnection = "A connection to the bridge board could not be made.";
        public static string MissingFirmwareFile = "A firmware file could not be found to perform an update.";
        public static string IdMapIndexUpdateFailure = "Error handling Id Map Index status update from bridge board. See log file.";
        public static string BridgeBoardConsoleError = "Error encountered when reading from bridge board.";

        public static string ProcessingMessage = "Update in progress.";

        /// <summary>
        /// From here on some fields are static readonly, so unlike the plain static strings above
        /// they cannot be reassigned after the class is initialized.
        /// </summary>
        public static readonly string NoInternetTitle = "No Internet";
        public static readonly string NoInternetMessage = "The coach is connected to a wifi network but cannot access the server.  Please verify that the network has internet connectivity.";
        public static readonly string ServerConnectedTitle = "Server Connection Established";

        public static readonly string GeneralUpdateErrorMessage = "An error occurred during the update.";

        /// <summary>
        /// ConnectionLostTitle and LostConnectionMessage stay plain static, so unlike their
        /// readonly neighbours they can still be replaced at runtime.
        /// </summary>
        public static string ConnectionLostTitle = "Connection Lost";
        public static string LostConnectionMessage = "The connection to your coach has been lost.";
        public static readonly string ReenablePairingMessage = "The connection to your coach is not working as it should.  Please enable pairing mode on the coach and try again.";

        /// <summary>
        /// These two texts differ only in the permission they name and can be shown separately when
        /// just one permission is missing.
        /// </summary>
        public static readonly string NeedBluetoothMessage = "The application does not currently have the Bluetooth permission that it needs.  Please go to the Settings app and enable Bluetooth for the app and then try again.";
        public static readonly string NeedLocationMessage = "The application does not currently have the Location permission that it needs.  Please go to the Settings app and enable Location for the app and then try again.";
    }
}
