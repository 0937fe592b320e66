/*
 * Wraps a SignalR hub client as a messaging-stack Connection. The constructor builds the
 * HubConnection with a bearer Authorization header and registers handlers for the hub's close,
 * new-message and ping calls, but nothing goes over the wire until StartConnection is called.
 * Incoming JSON is deserialized into a Message and handed up through PassUp. Outgoing messages are
 * serialized to JSON and sent through the hub's send method. Server pings surface as the
 * PingedByServer event, and either a server close call or a ping check whose Invoke throws
 * disposes the connection.
 */
using System;
using IxlaRo.MessagingStack;
using Microsoft.AspNet.SignalR.Client;
using Logging;
using IxlaRo;
using IxsaTec.Settings;
using Connection = IxlaRo.MessagingStack.Connection;

namespace BaseWebServer
{
	public class BaseWebConnection : Connection
	{
		public HubConnection Connection { get; set; }

		public IHubProxy ConnectionProxy { get; set; }

		protected bool RequestLog { get; set; }

		public string AuthorizationToken { get; set; }

		public event EventHandler<System.EventArgs> PingedByServer;

		public BaseWebConnection(string authorizationToken)
		{
			this.AuthorizationToken = authorizationToken;

			this.init();
		}

		/// <summary>
		/// Stop is given two seconds, and any exception it throws is logged and swallowed, so
		/// base.Dispose still runs.
		/// </summary>
		public override void Dispose()
		{
			try
			{ 
				this.Connection.Stop(TimeSpan.FromSeconds(2));
			}
			catch (Exception ex)
			{
				Logger.Log("Caught an exception trying to stop a connection: " + ex.ToString());
			}
            
            base.Dispose();
		}


		public virtual void ReadData(string data)
		{
			var message = MessageSerializer.DeserializeObject<Message>(data);
			Logger.Log(Logger.LogLevels.Messaging_Debug, string.Format("Web connection just received a {0} message.", message.MessageType));
			this.PassUp(message);

		}

		/// <summary>
		/// DeviceId is set before the server call, so it already names the peer when the call is
		/// made; CloseAllConnections compares against this value when deciding what to keep.
		/// </summary>
		public void EstablishConnection(string connectionId, string otherConnectedDeviceId)
		{
			base.DeviceId = otherConnectedDeviceId;

			this.ConnectionProxy.Invoke(BaseWebServer.ConfigurationItems.DataConnectionServerConfiguration.EstablishConnectionFunctionName, connectionId);
		}

        public void StartConnection()
        {
            this.Connection.Start();
        }

        /// <summary>
        /// If Invoke throws here, the connection disposes itself instead of passing the error on to
        /// the caller.
        /// </summary>
        public void CheckConnection()
        {
            try
            {
                this.ConnectionProxy.Invoke(BaseWebServer.ConfigurationItems.DataConnectionServerConfiguration.PingFunctionName);
            }
            catch(Exception)
            {
                this.Dispose();
            }
        }

        /// <summary>
        /// The payload is ignored because only the arrival of the ping matters; WebConnectionServer
        /// uses the event to reset its control socket timers.
        /// </summary>
        public void Pinged(object data)
        {
            this.PingedByServer?.Invoke(this, EventArgs.Empty);
        }

		public void InitiateConnection(string coachId, string mobileId, string hashKey)
		{
			// A string[] converts to object[], so Invoke receives these as three separate hub
			// arguments in this order: coachId, mobileId, hashKey.
			var args = new string[] { coachId, mobileId, hashKey };
			this.ConnectionProxy.Invoke(BaseWebServer.ConfigurationItems.DataConnectionServerConfiguration.InitiateConnectionFunctionName, args);
		}

		protected override void SendMessage(Message message)
		{
            // Failures are only logged, so the caller of SendMessage never receives an exception.
            try
            {
                var data = MessageSerializer.SerializeObjectToJson(message);
                Logger.Log(Logger.LogLevels.Messaging_Debug, string.Format("Web connection is sending a {0} message.", message.MessageType));

                // The second hub argument is the bool's text, "True" or "False".
                var args = new string[] { data, this.RequestLog.ToString() };
                this.ConnectionProxy.Invoke(BaseWebServer.ConfigurationItems.DataConnectionServerConfiguration.SendMessageFunctionName, args);
            }
            catch(Exception ex)
            {
                Logger.Log(ex);
            }
		}

		public void onWebConnectionDispose(string responseText)
		{
			Logger.Log(Logger.LogLevels.Messaging_Debug, "Web connection closed with details: " + responseText);

			this.Dispose();
		}


		private void init()
		{
            var uri = GlobalConfig.WebRoot;

			// Handlers are registered here, before StartConnection, because the SignalR client
			// needs its hub proxies and handlers set up before the connection starts.
			this.Connection = new HubConnection(uri);
            this.Connection.Headers.Add("Authorization", "Bearer " + AuthorizationToken);
			this.ConnectionProxy = this.Connection.CreateHubProxy(BaseWebServer.ConfigurationItems.DataConnectionServerConfiguration.HubName);
			this.ConnectionProxy.On<string>(ConfigurationItems.DataConnectionServerConfiguration.CloseConnectionFunctionName, (data) => this.onWebConnectionDispose(data));
			this.ConnectionProxy.On<string>(ConfigurationItems.DataConnectionServerConfiguration.NewMessageFunctionName, (data) => this.ReadData(data));
            this.ConnectionProxy.On<string>(ConfigurationItems.DataConnectionServerConfiguration.PingFunctionName, (data) => this.Pinged(data));
		}
	}
}
