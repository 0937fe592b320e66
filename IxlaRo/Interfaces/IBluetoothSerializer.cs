using IxlaRo.MessagingStack;

namespace IxlaRo.Interfaces
{
    /// <summary>
    /// Converts Message objects to and from Bluetooth byte arrays.
    /// </summary>
    public interface IBluetoothSerializer
    {
        byte[] WriteMessage(Message message);

        /// <summary>
        /// Must accept what WriteMessage produces.
        /// </summary>
        Message ReadMessage(byte[] serializedMessage);

        /* This method returns the Major wire protocol version
       */
        int GetMajorMPV();

        /* This method returns the Minor wire protocol version
       */
        int GetMinorMPV();
    }
}
