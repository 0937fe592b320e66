/*
 * Adapts the compressed message serializer to the Bluetooth serializer interface. Received bytes
 * become a Message and an outgoing Message becomes bytes, and a null input returns null instead of
 * reaching the serializer. The two version getters report the JSON protocol's major and minor
 * numbers from MessageProtocolVersion.
 */
using IxlaRo.ConfigurationItems;
using IxlaRo.Interfaces;
using IxlaRo.MessagingStack;

namespace IxlaRo.Serializers
{
    public class JsonBluetoothSerializer : IBluetoothSerializer
    {
        public Message ReadMessage(byte[] serializedMessage)
        {
            Message msg = null;
            if (serializedMessage != null)
            { 
                msg = MessageSerializer.DeserializeMessageWithCompression(serializedMessage);
            }
            return msg;
        }

        public byte[] WriteMessage(Message message)
        {
            byte[] msgBytes = null;
            if (message != null)
            { 
                msgBytes = MessageSerializer.ReserializeMessageWithCompression(message);
            }
            return msgBytes;
        }

        public int GetMajorMPV()
        {
            return MessageProtocolVersion.JsonMajorVersion;
        }

        public int GetMinorMPV()
        {
            return MessageProtocolVersion.JsonMinorVersion;
        }
    }
}
