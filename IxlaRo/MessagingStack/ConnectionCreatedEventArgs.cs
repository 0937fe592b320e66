/*
 * Carries a newly created Connection to handlers such as
 * CommunicationServer.HandleConnectionCreated.
 */
namespace IxlaRo.MessagingStack
{
    using System;

    public class ConnectionCreatedEventArgs : EventArgs
    {

        public Connection Connection { get; set; }
    }
}
