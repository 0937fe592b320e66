/*
 * Event data holding an optional exception and message text.
 */
using System;

namespace MivaZo.EventArguments
{
    public class BluetoothEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
        public string Message { get; set; }
    }
}
