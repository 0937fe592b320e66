/*
 * Holds a coach's cloud and Internet connection flags, IP address bytes, port and Wi-Fi name.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    public class InternetInformation
    {
        public bool AzureConnected { get; set; }
        public bool InterentConnected { get; set; }
        public byte[] IpAddress { get; set; }
        public int Port { get; set; }
        public string WifiName { get; set; }
    }
}
