/*
 * Sets up a control socket over the SignalR client and manages its lifecycle through state-change
 * events. When the socket reaches Connected, the server starts validation and asks the hub to
 * initiate a connection with the stored ids and hash key. When the hub then calls
 * ConnectionCreated, the control connection is added to Connections and announced on the UI
 * thread. Two timers dispose the socket if connecting or initiating takes too long. Any disposal
 * ends in RaiseFactoryDisposed.
 */
using BaseWebServer;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.EventArgClasses;
using static IxsaTec.Util.ThreadRunnerAccess;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Linq;

namespace MobileWebServer
{
    public class WebServer : WebConnectionServer
    {
        static string connectionCreatedFunctionName = "ConnectionCreated";

        private string mobileId;
        private string coachId;
        private string hashKey;

        /// <summary>
        /// With the default of 5000 ms, a socket stuck in Connecting for five seconds is disposed,
        /// which in turn raises the factory-disposed event.
        /// </summary>
        private int connectionTimeoutMilliseconds = 5000;
        private int initiateConnectionTimeoutMilliseconds = 5000;

        private IxsaTec.Helpers.CustomTimer disconnectTimer;
        private IxsaTec.Helpers.CustomTimer initiateConnectionTimeout;

        public WebServer(string mobileId, string coachId, string hashKey, string authToken) : base(authToken)
        {
            disconnectTimer = new IxsaTec.Helpers.CustomTimer(connectionTimeoutMilliseconds,
                () =>
                {
                    ControlSocketConnection.Dispose();
                });
            initiateConnectionTimeout = new IxsaTec.Helpers.CustomTimer(initiateConnectionTimeoutMilliseconds,
                () =>
                {
                    ControlSocketConnection.Dispose();
                });

            this.mobileId = mobileId;
            this.coachId = coachId;
            this.hashKey = hashKey;

            // The ids and key are stored before the connection starts, so the Connected handler
            // can pass them to InitiateConnection.
            ControlSocketConnection.StartConnection();
        }

        public void InitiateConnection(string mobileId, string coachId, string hashKey)
        {
            // The coach id is passed before the mobile id, the reverse of this method's parameter
            // order.
            ControlSocketConnection.InitiateConnection(coachId, mobileId, hashKey);
            initiateConnectionTimeout.Start();
        }

        public void ConnectionEstablished()
        {
            initiateConnectionTimeout.Cancel();
            Connections.Add(ControlSocketConnection);
            UiThreadRunner.RunOnUiThread(RaiseConnectionOnUI, ControlSocketConnection);
        }

        public void RaiseConnectionOnUI(object controlSocketConnection)
        {
            RaiseOnConnectionCreated((BaseWebConnection)controlSocketConnection);
        }

        protected override void HandleControlSocketStateChange(Microsoft.AspNet.SignalR.Client.StateChange state)
        {
            if(state.NewState == ConnectionState.Disconnected)
            {
                ControlSocketConnection.Dispose();
            }
            else if(state.NewState == ConnectionState.Connected)
            {
                // Validation is started before the initiate request and its timeout, and only on
                // the Connected state.
                StartControlSocketValidationProcess();
                InitiateConnection(mobileId, coachId, hashKey);
            }

            // The disconnect timer runs only while the state is Connecting. Any other state,
            // whether Connected, Disconnected or another, cancels it.
            if (state.NewState == ConnectionState.Connecting)
            {
                disconnectTimer.Start();
            }
            else
            {
                disconnectTimer.Cancel();
            }
        }

        protected override void CreateControlConnection()
        {
            // Device refers to the control connection that existed before the replacement created
            // below.
            ConnectionEventArgs connectionEventArgs = new ConnectionEventArgs() { Status = ConnectionEventArgs.ConnectionStatus.Connecting, Type = ConnectionEventArgs.ConnectionType.Control, Device = ControlSocketConnection };
            RaiseOnConnecting(connectionEventArgs);
            ControlSocketConnection = new WebConnection(AuthorizationToken);
            ControlSocketConnection.Connection.StateChanged += HandleControlSocketStateChange;
            // The hub invokes ConnectionCreated with a connection id, which completes the
            // handshake begun by InitiateConnection.
            ControlSocketConnection.ConnectionProxy.On<string>(connectionCreatedFunctionName, (connectionId) => ConnectionCreated(connectionId));
            ControlSocketConnection.OnDispose += ConnectionClosed;
        }

        public override void CloseConnection(string deviceId)
        {
            // If no connection has a matching DeviceId, nothing is removed or disposed.
            var connection = Connections.FirstOrDefault(c => deviceId.Equals(c.DeviceId));
            if (connection != null)
            {
                Connections.Remove(connection);
                connection.Dispose();
            }
        }

        private void ConnectionCreated(string connectionId)
        {
            // Cancels the initiate timeout and registers the connection before EstablishConnection
            // uses the id.
            ConnectionEstablished();
            ControlSocketConnection.EstablishConnection(connectionId, coachId);
        }

        private void ConnectionClosed(object sender, EventArgs e)
        {
            // Unsubscribes first, so each disposed control connection raises the factory-disposed
            // event only once.
            ControlSocketConnection.OnDispose -= ConnectionClosed;
            RaiseFactoryDisposed();
        }
    }
}
