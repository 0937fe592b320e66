namespace IxlaRo.MessagingStack.MessageData
{
    /// <summary>
    /// Sent when a coach replies to an AccessRequest
    /// </summary>
    public class AccessStatus
    {
        public bool HasAccess { get; set; }
    }
}
