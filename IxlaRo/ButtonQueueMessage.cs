namespace IxlaRo
{
    using System;

    /// <summary>
    /// A message that can  be sent when adding to the ButtonQueue to interleave heartbeat messages
    /// </summary>
    public class ButtonQueueMessage : EventArgs
    {
        /// <summary>
        /// This is independent of RemoveHeartbeat; nothing here stops both being set.
        /// </summary>
        public bool AddHeartbeat { get; set; }

        public bool RemoveHeartbeat { get; set; }

        public MessagingStack.Message MessageToSend { get; set; }
    }
}
