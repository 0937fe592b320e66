/*
 * Converts between Notification objects and a one-byte code used in binary mobile messages.
 * CreateNotification turns a code into a preset notification whose texts come from
 * ConfigurationItems.ApplicationMessages and Notification's static strings. MapNotification works
 * the other way, testing the notification's title, message text or type in a fixed order and
 * returning the first match. A notification that matches no test encodes as None, which decodes
 * back to null, so custom notifications do not survive a round trip.
 */
using IxlaRo.MessagingStack.MessageData;
using static IxlaRo.ConfigurationItems.ApplicationMessages;

namespace IxlaRo.Serializers.MobileBinaryMessages
{
    public static class NotificationMapper
    {
        /// <summary>
        /// Values run implicitly from None = 0 to SystemUpdateFailed = 10 and are the bytes on the
        /// wire, so reordering or inserting members changes the encoding.
        /// </summary>
        private enum NotificationMappings
        {
            None,
            ServerConnected,
            NoInternet,
            NoUI,
            MissingBootPage,
            NoCoachSystem,
            UpdateAttemptFailed,
            BridgeBoardError,
            NeedWifi,
            UpdateError,
            SystemUpdateFailed
        };

        /// <summary>
        /// For example, byte 7 yields a BridgeBoardError notification with its title and message,
        /// and byte 8 yields the Wi-Fi prompt.
        /// </summary>
        public static Notification CreateNotification(byte mapping)
        {
            // A new Notification has OkText "OK" and NotificationType ConnectionError (the enum's
            // zero value); cases that set neither keep them.
            var notification = new Notification();
            switch ((NotificationMappings)mapping)
            {
                case NotificationMappings.None:
                    {
                        // Byte 0 yields null, discarding the object just created.
                        notification = null;
                        break;
                    }
                case NotificationMappings.ServerConnected:
                    {
                        // "Ok" replaces the constructor's "OK" text.
                        notification.OkText = "Ok";
                        notification.Title = ServerConnectedTitle;
                        break;
                    }
                case NotificationMappings.NoInternet:
                    {
                        notification.OkText = "Ok";
                        notification.Title = NoInternetTitle;
                        notification.Message = NoInternetMessage;
                        break;
                    }
                case NotificationMappings.NoUI:
                    {
                        notification.NotificationType = Notification.NotificationTypes.NoUIError;
                        notification.Title = Notification.NoUIErrorTitle;
                        notification.Message = Notification.NoUIErrorMsg;
                        break;
                    }
                // MissingBootPage and NoCoachSystem share the same type, so MapNotification tells
                // them apart only by message text.
                case NotificationMappings.MissingBootPage:
                    {
                        notification.NotificationType = Notification.NotificationTypes.CoachComputerLoadUIFailure;
                        notification.Message = MissingBootPage;
                        break;
                    }
                case NotificationMappings.NoCoachSystem:
                    {
                        notification.NotificationType = Notification.NotificationTypes.CoachComputerLoadUIFailure;
                        notification.Message = Notification.CoachComputerLoadUIFailure;
                        break;
                    }
                case NotificationMappings.UpdateAttemptFailed:
                    {
                        notification.NotificationType = Notification.NotificationTypes.Notification;
                        notification.Message = Notification.UpdateAttemptFailed;
                        break;
                    }
                case NotificationMappings.BridgeBoardError:
                    {
                        notification.NotificationType = Notification.NotificationTypes.BridgeBoardError;
                        notification.Title = Notification.BridgeBoardErrorTitle;
                        notification.Message = Notification.BridgeBoardError;
                        break;
                    }
                // Sets both button texts, turning the notification into a yes/no prompt.
                case NotificationMappings.NeedWifi:
                    {
                        notification.OkText = "Yes";
                        notification.CancelText = "No thanks";
                        notification.Title = Notification.WifiRequiredTitle;
                        notification.Message = Notification.WifiRequiredMsg;
                        break;
                    }
                // Sets only the message, so the title stays null and the type stays
                // ConnectionError.
                case NotificationMappings.UpdateError:
                    {
                        notification.Message = GeneralUpdateErrorMessage;
                        break;
                    }
                case NotificationMappings.SystemUpdateFailed:
                    {
                        notification.NotificationType = Notification.NotificationTypes.Notification;
                        notification.Title = VbusUpdateFailureTitle;
                        notification.Message = VbusUpdateFailureMessage;
                        break;
                    }
                // Bytes 11 to 255 have no mapping and yield null.
                default:
                    {
                        notification = null;
                        break;
                    }
            }
            return notification;
        }

        /// <summary>
        /// Finds index of notification in MessageData
        /// </summary>
        /// <param name="notification">Notification to index.</param>
        /// <returns>Index of notification.</returns>
        public static byte MapNotification(Notification notification)
        {
            // A null notification and one that matches no test both encode as 0.
            byte code = (byte)NotificationMappings.None;

            if (notification != null)
            {
                // First match wins: a notification carrying ServerConnectedTitle encodes as 1
                // whatever its message. NoUI and BridgeBoardError are matched by type, the rest by
                // title or message text.
                if (notification.Title == ServerConnectedTitle)
                    code = (byte)NotificationMappings.ServerConnected;
                else if (notification.Message == NoInternetMessage)
                    code = (byte)NotificationMappings.NoInternet;
                else if (notification.NotificationType == Notification.NotificationTypes.NoUIError)
                    code = (byte)NotificationMappings.NoUI;
                else if (notification.Message == MissingBootPage)
                    code = (byte)NotificationMappings.MissingBootPage;
                else if (notification.Message == Notification.CoachComputerLoadUIFailure)
                    code = (byte)NotificationMappings.NoCoachSystem;
                else if (notification.Message == Notification.UpdateAttemptFailed)
                    code = (byte)NotificationMappings.UpdateAttemptFailed;
                else if (notification.NotificationType == Notification.NotificationTypes.BridgeBoardError)
                    code = (byte)NotificationMappings.BridgeBoardError;
                else if (notification.Message == Notification.WifiRequiredMsg)
                    code = (byte)NotificationMappings.NeedWifi;
                else if (notification.Message == GeneralUpdateErrorMessage)
                    code = (byte)NotificationMappings.UpdateError;
                else if (notification.Message == VbusUpdateFailureMessage)
                    code = (byte)NotificationMappings.SystemUpdateFailed;
            }

            return code;
        }
    }
}
