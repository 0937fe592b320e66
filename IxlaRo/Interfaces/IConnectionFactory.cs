/*
 * Declares a connection factory that connects to a device, closes one or all connections, restarts
 * and disposes. It raises events for connecting, for connection creation, for status changes and
 * for its own disposal.
 */
using System;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.EventArgClasses;

namespace IxlaRo.Interfaces
{
    public interface IConnectionFactory 
	{
        event EventHandler<ConnectionCreatedEventArgs> OnConnectionCreated;
        event EventHandler<ConnectionEventArgs> OnConnecting;
        event EventHandler<ConnectionEventArgs> ConnectionStatusChanged;
        
        void Connect(Object device, bool delay = false);

		void CloseAllConnections(string retainDeviceId = null);

		void CloseConnection(string deviceId);

        event EventHandler<EventArgs> OnFactoryDisposed;
        void Dispose();

        void Restart();
	}
}
