/*
 * Describes a connection event by its transport type, its status, the device object and a
 * ForceSwitch flag.
 */
using System;

namespace IxlaRo.MessagingStack.EventArgClasses
{
    public class ConnectionEventArgs : EventArgs
	{

        public ConnectionType Type { get; set; }
        public ConnectionStatus Status { get; set; }
        public object Device { get; set; }
        public bool ForceSwitch { get; set; }

        public enum ConnectionType
        {
            Web,
            Bluetooth,
            Socket,
            /// <summary>
            /// Control shares Web's underlying value, so the two compare equal and cannot both be
            /// case labels in one switch.
            /// </summary>
            Control = Web
        }

        public enum ConnectionStatus
        {
            Connecting,
            Connected,
            Fail,
            Disconnected,
            LostCommunication
        }
    }
}
