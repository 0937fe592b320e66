/*
 * Holds a service mode state with an optional end time; a null Until gives ServiceModeSerializer's
 * shorter encoding.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    using System;

    public class ServiceModeData
    {
        public ServiceModeState State { get; set; }
        public DateTime? Until { get; set; } = null;
    }
}
