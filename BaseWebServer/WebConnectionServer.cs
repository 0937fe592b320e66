/*
 * Manages one SignalR control connection plus a collection of per-device web connections for the
 * messaging stack. A subclass builds the control connection and reacts to its state changes. This
 * base keeps the control connection alive by resetting a ping timer and a force-close timer each
 * time the server pings. On Restart it closes the device connections and schedules a delayed
 * reconnect. Dispose tears everything down in order and then raises OnFactoryDisposed.
 */
using System;
using System.Collections.ObjectModel;
using Logging;
using IxlaRo.Interfaces;
using IxlaRo.MessagingStack.EventArgClasses;
using Microsoft.AspNet.SignalR.Client;
using IxlaRo;
using IxlaRo.MessagingStack;
using IxsaTec.Helpers;
using Connection = IxlaRo.MessagingStack.Connection;

namespace BaseWebServer
{
	public abstract class WebConnectionServer : IConnectionFactory
	{
		public BaseWebConnection ControlSocketConnection { get; set; }

		public ObservableCollection<BaseWebConnection> Connections { get; set; }

        /// <summary>
        /// Both timers are recreated on each validation round. The ping check is set for 300,000
        /// ms, which is 60,000 ms before the force close at 360,000 ms, so the check comes due
        /// first.
        /// </summary>
        protected CustomTimer ForceCloseTimer;
        protected CustomTimer PingTimer;

        CustomTimer ControlSocketReconnectTimer;
        int ControlSocketReconnectTimeoutMilliseconds = 60_000;
        int PingControlSocketTimeoutMilliseconds = 300_000;
        int ForceCloseTimeoutMilliseconds = 360_000;

        public AuthorizationManager.UserCredentials UserInfo { get; set; }

		public event EventHandler<ConnectionEventArgs> OnConnecting;

		public event EventHandler<ConnectionEventArgs> ConnectionStatusChanged;

		public event EventHandler<ConnectionCreatedEventArgs> OnConnectionCreated;

		public event EventHandler<System.EventArgs> OnFactoryDisposed;

		public string AuthorizationToken{ get; set; }


		/// <summary>
		/// init calls the abstract CreateControlConnection before the subclass constructor body
		/// runs. The override can therefore rely only on state set by field initializers, and it
		/// must set ControlSocketConnection, because init subscribes to it right afterwards.
		/// </summary>
		public WebConnectionServer(string authorizationToken)
		{
            this.AuthorizationToken = authorizationToken;

			this.init();
		}

		public void Dispose()
		{
			// Detached first, so stopping the control socket below no longer reaches
			// HandleControlSocketStateChange.
			this.ControlSocketConnection.Connection.StateChanged -= this.HandleControlSocketStateChange;

			// Each pass takes the front item out of the collection before disposing it, and the
			// loop repeats until the collection is empty.
			while (this.Connections.Count > 0)
			{
				var toDispose = Connections[0];
				this.Connections.RemoveAt(0);
				toDispose.Dispose();
			}

            this.PingTimer?.Cancel();
            this.ForceCloseTimer?.Cancel();
            this.ControlSocketReconnectTimer?.Cancel();

			// The timers are cancelled before this point, so no pending ping or force-close
			// callback is left aimed at the disposed control socket.
			this.ControlSocketConnection.Dispose();

			this.RaiseFactoryDisposed();
		}

		public void RaiseFactoryDisposed()
		{
			this.OnFactoryDisposed?.Invoke(this, EventArgs.Empty);
		}

		protected void RaiseOnConnectionCreated(Connection connection)
		{
			if (this.OnConnectionCreated != null)
			{
                var args = new ConnectionCreatedEventArgs();
                args.Connection = connection;
                 
				this.OnConnectionCreated.Invoke(this, args);
			}
		}

		/// <summary>
		/// The force-close callback cancels the ping timer and stops the control HubConnection.
		/// PingHandler calls this method again on every server ping, so the timers only fire after
		/// a quiet period.
		/// </summary>
		protected void StartControlSocketValidationProcess()
        {
            this.ForceCloseTimer = new CustomTimer(this.ForceCloseTimeoutMilliseconds, () =>
            {
                this.PingTimer.Cancel();
                ControlSocketConnection.Connection.Stop();
            });
            this.ForceCloseTimer.Start();

            this.PingTimer = new CustomTimer(PingControlSocketTimeoutMilliseconds, () =>
            {
                ControlSocketConnection.CheckConnection();
            });
            this.PingTimer.Start();
        }

		protected abstract void HandleControlSocketStateChange(StateChange change);

        /// <summary>
        /// The old timers are cancelled before new ones are made, because
        /// StartControlSocketValidationProcess overwrites both fields and the old timers would
        /// otherwise be lost.
        /// </summary>
        protected void PingHandler(object sender, EventArgs args)
        {
            ForceCloseTimer?.Cancel();
            PingTimer?.Cancel();
            this.StartControlSocketValidationProcess();
        }

		protected abstract void CreateControlConnection();

        protected void RemoveFromConnections(object sender, EventArgs args)
        {
            // The sender must be a BaseWebConnection, or the cast throws InvalidCastException; a
            // sender that is not in the collection leaves it unchanged.
            this.Connections.Remove((BaseWebConnection)sender);
        }

		private void init()
		{
            this.Connections = new ObservableCollection<BaseWebConnection>();

            this.CreateControlConnection();

            this.ControlSocketConnection.PingedByServer += PingHandler;
		}

		protected void RaiseOnConnecting(ConnectionEventArgs args)
		{
			if (this.OnConnecting != null)
			{
				this.OnConnecting.Invoke(this, args);
			}
		}

		protected void RaiseConnectionStatusChanged(ConnectionEventArgs args)
		{
			if(this.ConnectionStatusChanged != null)
			{
				this.ConnectionStatusChanged.Invoke(this, args);
			}
		}

        public void CloseAllConnections(string retainConnectionId = null)
        {
            //close any connections if they currently exist
            int skip = 0;

            // Kept items stay at the front and raise skip, so the next item to look at is always
            // at index skip.
            while(this.Connections.Count > skip)
            {
                var dispose = this.Connections[skip];

                // A null retainConnectionId keeps nothing. Example: with devices A, B, C and B
                // retained, A is removed, B is kept and skip becomes 1, then C at index 1 is
                // removed, which leaves only B.
                if(retainConnectionId == null || !retainConnectionId.Equals(dispose.DeviceId))
                {
                    this.Connections.RemoveAt(skip);
                    dispose.Dispose();
                }
                else
                {
                    skip++;
                }
            }
        }

		public abstract void CloseConnection(string deviceId);

        /// <summary>
        /// The web server has one coach to reach, so the device is not read: the control
        /// connection is started, and the hub session follows once it connects.
        /// </summary>
        public void Connect(object device, bool delay = false)
        {
            this.ControlSocketConnection.StartConnection();
        }

        public void Restart()
        {
            //called when we lose our control socket connection that we need to restablish
            this.ForceCloseTimer?.Cancel();
            // Ping validation is stopped so no stale check or force close runs while the socket is
            // down; only the reconnect timer is started here.
            this.PingTimer?.Cancel();

            this.CloseAllConnections();

            this.StartControlSocketReconnectTimer();
        }

        private void StartControlSocketReconnectTimer()
        {
            // The callback makes a single StartConnection call once the 60,000 ms timeout set here
            // has passed.
            this.ControlSocketReconnectTimer = new CustomTimer(this.ControlSocketReconnectTimeoutMilliseconds, () =>
            {
                this.ControlSocketConnection.StartConnection();
            });

            this.ControlSocketReconnectTimer.Start();
        }
	}
}
