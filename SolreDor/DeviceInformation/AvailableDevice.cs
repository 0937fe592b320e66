/*
 * Describes a device that can be connected to: its display name, its address and the factory used
 * to connect.
 */
using IxlaRo.Interfaces;


namespace SolreDor.DeviceInformation
{
    public class AvailableDevice
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public IConnectionFactory Connector { get; set; }
    }
}
