/*
 * Network list that arrives in parts; Merge accumulates parts into the first one.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    using System.Collections.Generic;

    public class AvailableNetworkListPacket
    {
        public int Key { get; set; }
        public short TotalItems { get; set; }
        public byte NetworkInfoSize { get; set; }
        public List<NetworkInfo> Networks { get; set; }

        /// <summary>
        /// Returns true only when the count equals TotalItems exactly, e.g. parts of 3 then 2 for a
        /// total of 5; both Networks lists must be non-null.
        /// </summary>
        public bool Merge(AvailableNetworkListPacket p)
        {
            Networks.AddRange(p.Networks);

            return Networks.Count == TotalItems;
        }
    }
}
