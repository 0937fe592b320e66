namespace IxlaRo.MessagingStack.MessageData
{
    /// <summary>
    /// Sent when a user is requesting access to a coach that has been archived.
    /// </summary>
    public class AccessRequest
    {
        /// <summary>
        /// Holds the identifiers the coach needs to decide whether to grant access.
        /// </summary>
        public string MobileId { get; set; }
        public string GroupId { get; set; }
        public string UserId { get; set; }
    }
}
