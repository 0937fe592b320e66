/*
 * Carries one Message to OnReceivedExternalMessage handlers, filled in by
 * CommunicationServer.PassUp.
 */
namespace IxlaRo.MessagingStack
{
    using System;

    public class MessageEventArgs : EventArgs
    {
        public Message Message { get; set; }
    }
}
