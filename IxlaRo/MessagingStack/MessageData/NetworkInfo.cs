/*
 * Describes a Wi-Fi network and the action requested for it.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    public class NetworkInfo
    {
        public enum NetworkAction
        {
            Connect,
            Forget
        }

        /// <summary>
        /// Connect is also the enum's zero value, so this keeps the default explicit.
        /// </summary>
        public NetworkInfo()
        {
            this.Action = NetworkAction.Connect;
        }

        public string Name { get; set; }
        public bool Remembered { get; set; }
        public bool Available { get; set; }
        /// <summary>
        /// Strength is unsigned, so it cannot hold a negative reading.
        /// </summary>
        public uint Strength { get; set; }
        public string Password { get; set; }
        public bool Connected { get; set; }
        public NetworkAction Action { get; set; }
    }
}
