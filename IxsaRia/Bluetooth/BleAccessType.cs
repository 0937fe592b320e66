/*
 * Lists the BLE access kinds, setting plain reads and writes apart from file and DFU transfers.
 */
namespace IxsaRia.Bluetooth
{
    public enum BleAccessType
    {
        Write,
        Read,
        FileTransfer,
        DfuTransfer
    }
}
