/*
 * Carries the exception from a failed characteristic write to WriteFailed subscribers.
 */
using System;

namespace IxsaRia.Bluetooth
{
    public class BluetoothWriteErrorEventArgs : EventArgs
    {
        public Exception ExceptionCaught { get; set; }
    }
}
