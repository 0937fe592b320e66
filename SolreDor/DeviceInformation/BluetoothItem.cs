/*
 * Adds the platform device object and a paired flag to the basic device details.
 */
namespace SolreDor.DeviceInformation
{
    public class BluetoothItem : AvailableDevice
    {
        public object PlatformInstance { get; set; }
        public bool Paired { get; set; }
    }
}
