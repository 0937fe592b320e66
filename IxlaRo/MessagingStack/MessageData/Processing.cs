/*
 * Payload built and serialized by CommunicationServer.CreateProcessingMessageData.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    public class Processing
    {
        public string Message { get; set; }

        public bool IsDone { get; set; }

        public Notification Notification { get; set; }
    }
}
