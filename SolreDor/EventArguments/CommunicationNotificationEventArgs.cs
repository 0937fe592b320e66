/*
 * Base class for Bluetooth event data that carries an optional messaging-stack Notification.
 */
using IxlaRo.MessagingStack.MessageData;

namespace SolreDor.EventArguments
{
    public class CommunicationNotificationEventArgs
    {
        public Notification Notification { get; set; }
    }
}
