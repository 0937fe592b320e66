/*
 * Event data for a finished Bluetooth pairing: the platform device object, its name and its
 * address.
 */
using System;

namespace SolreDor.EventArguments
{
    public class BTPairedEventArgs : EventArgs
    {
        public Object Device { get; set; }
        public String Name { get; set; }
        public String Address { get; set; }
    }
}
