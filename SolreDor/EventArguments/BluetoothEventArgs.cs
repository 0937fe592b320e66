/*
 * Event data for Bluetooth errors and messages. EventType holds an EventTypes value as an int and
 * starts as Default, which HandleBluetoothError ignores.
 */
using System;
using SolreDor.DeviceInformation;

namespace SolreDor.EventArguments
{
    public class BluetoothEventArgs : CommunicationNotificationEventArgs
    {
        public enum EventTypes
        {
            Default = 0,
            ConnectionFailed = 1,
            ConnectionLost = 2,
            PairingCleared = 3
        }

        public Exception Exception { get; set; } = null;
        public String Message { get; set; }
        public int EventType { get; set; } = (int) EventTypes.Default;
        public Object Device { get; set; } = null;
        /// <summary>
        /// Copied into the Disconnected status that HandleBluetoothError raises.
        /// </summary>
        public bool ForceSwitch { get; set; } = false;
    }
}
