/*
 * Holds the hub name and hub method names shared by the web connection classes. SignalR matches
 * these by name, so each one must equal the server's hub or method name exactly.
 */
namespace BaseWebServer.ConfigurationItems
{
	public static class DataConnectionServerConfiguration
	{
        public static string SendMessageFunctionName { get { return "SendMessage"; } }

		public static string HubName { get { return "DataConnection"; } }

		public static string NewMessageFunctionName { get { return "NewMessage"; } }

		public static string CloseConnectionFunctionName { get { return "CloseConnection"; } }

        /// <summary>
        /// Used both to call the server's ping method and to receive the server's ping call, so the
        /// two sides share one name.
        /// </summary>
        public static string PingFunctionName { get { return "PingConnection"; } }

		public static string EstablishConnectionFunctionName { get { return "EstablishConnection"; } }

		public static string InitiateConnectionFunctionName { get { return "InitiateConnection"; } }

		public static string RemoveConnectionPairFunctionName { get { return "RemoveConnectionPair"; } }
	}
}
