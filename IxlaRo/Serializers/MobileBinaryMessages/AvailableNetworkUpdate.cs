/*
 * Converts a list of Wi-Fi networks to and from a binary frame. The frame is an 8-byte header
 * holding the message type, a sequence key, an item count and the per-record size, followed by
 * records each made of a name field, a flags byte and a 4-byte signal strength. Decoding steps
 * through the records by the size read from the header, so the 37 bytes per record written by the
 * encoder is what the decoder advances by.
 */
using System.Collections.Generic;

using IxlaRo.helpers;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;

namespace IxlaRo.Serializers.MobileBinaryMessages
{
    public static class AvailableNetworkUpdate
    {
        private static readonly int NETWORK_INFO_HEADER_SIZE = 8 ;
        /// <summary>
        /// Per-record length that EncodeBinary writes into the header and uses to advance between
        /// records.
        /// </summary>
        private static readonly int NETWORK_INFO_PACKET_SIZE = 37;

        public static AvailableNetworkListPacket DecodeBinary(byte[] bytes)
        {
            AvailableNetworkListPacket result = new AvailableNetworkListPacket();
            // A frame of 8 bytes or fewer leaves the header fields at their initial values.
            if (bytes.Length > NETWORK_INFO_HEADER_SIZE)
            { 
                result.Key = System.BitConverter.ToInt32(bytes, (int)Enums.AvailableNetworkByteOrder.SequenceKey);
                result.TotalItems = System.BitConverter.ToInt16(bytes, (int)Enums.AvailableNetworkByteOrder.ItemsInDataSet);
                result.NetworkInfoSize = bytes[(int)Enums.AvailableNetworkByteOrder.NetworkInfoSize];
            }

            int networkInfoSize = result.NetworkInfoSize;
            int index = NETWORK_INFO_HEADER_SIZE;
            // A record must hold at least the name field, one flags byte and a uint strength, so a
            // smaller declared size decodes no records.
            int minimumNetworkInfoSize = (int)Enums.AvailableNetworkByteOrder.NetworkInfoNameSize + 1 + sizeof(uint);

            result.Networks = new List<NetworkInfo>();
            // Records are counted by the bytes present, not by TotalItems. With size 37, an
            // 82-byte frame yields two records (8 + 37 + 37 = 82), and a third would need 119
            // bytes. Any bytes a record has past its strength field are skipped, because the index
            // moves by the full networkInfoSize.
            while (networkInfoSize >= minimumNetworkInfoSize && bytes.Length >= (networkInfoSize + index))
            { 
                NetworkInfo networkInfo = new NetworkInfo();

                byte flags = bytes[index + (int)Enums.AvailableNetworkByteOrder.NetworkInfoNameSize];
                networkInfo.Remembered =  (flags & (int)Enums.AvailableNetworkByteOrder.RememberedFlag) == (int)Enums.AvailableNetworkByteOrder.RememberedFlag;
                networkInfo.Available =  (flags & (int)Enums.AvailableNetworkByteOrder.AvailableFlag) == (int)Enums.AvailableNetworkByteOrder.AvailableFlag;
                networkInfo.Connected =  (flags & (int)Enums.AvailableNetworkByteOrder.ConnectedFlag) == (int)Enums.AvailableNetworkByteOrder.ConnectedFlag;

                networkInfo.Name = BinaryParserHelper.GetStringFromArray(bytes, index, 
                                                                            (int)Enums.AvailableNetworkByteOrder.NetworkInfoNameSize); 
                networkInfo.Strength = System.BitConverter.ToUInt32(bytes, index + (int)Enums.AvailableNetworkByteOrder.NetworkInfoNameSize + 1);

                result.Networks.Add(networkInfo);
                index += networkInfoSize;
            }
            return result;
        }

        public static byte[] EncodeBinary(List<NetworkInfo> networks)
        {
            byte[] payload = null;

            // An empty list returns null rather than a header-only frame.
            if (networks.Count > 0)
            {
                // For example, three networks give 8 + 3 × 37 = 119 bytes.
                payload = new byte[NETWORK_INFO_HEADER_SIZE + (networks.Count * NETWORK_INFO_PACKET_SIZE)];

                payload[(int)Enums.AvailableNetworkByteOrder.Type] = (byte)MessagingStack.MessagingEnums.MessageTypes.AvailableNetworkUpdate;
                // The sequence key is always written as 1.
                int key = 1;
                 
                System.BitConverter.GetBytes(key).CopyTo(payload, (int)Enums.AvailableNetworkByteOrder.SequenceKey);
                System.BitConverter.GetBytes((short)networks.Count).CopyTo(payload, (int)Enums.AvailableNetworkByteOrder.ItemsInDataSet);
                // The record size is written as a two-byte short, while DecodeBinary reads a
                // single byte at this offset. On a little-endian machine that first byte is 37.
                System.BitConverter.GetBytes((short)NETWORK_INFO_PACKET_SIZE).CopyTo(payload, (int)Enums.AvailableNetworkByteOrder.NetworkInfoSize);

                int index = NETWORK_INFO_HEADER_SIZE;
                
                foreach (NetworkInfo networkInfo in networks)
                {   
                    BinaryParserHelper.GetStringAsBytesWithSize(networkInfo.Name, 
                                                                            (int)Enums.AvailableNetworkByteOrder.NetworkInfoNameSize).CopyTo(payload, index);

                    //Bitshift NetworkInfo Flags from bool values
                    byte remembered = (byte)(networkInfo.Remembered ? 1 : 0);
                    byte available = (byte)(networkInfo.Available ? 1 : 0);
                    byte connected = (byte)(networkInfo.Connected ? 1 : 0);
                    // Bit 0 is remembered, bit 1 is available and bit 2 is connected. For example,
                    // remembered and connected give 1 | 4 = 5.
                    byte flags = (byte)(remembered | (available << 1) | (connected << 2));

                    payload[index + (int)Enums.AvailableNetworkByteOrder.NetworkInfoNameSize] = flags;                
                    System.BitConverter.GetBytes(networkInfo.Strength).CopyTo(payload, index + (int)Enums.AvailableNetworkByteOrder.NetworkInfoNameSize + 1);

                    index += NETWORK_INFO_PACKET_SIZE;
                }
            }
            return payload;
        }
    }
}
