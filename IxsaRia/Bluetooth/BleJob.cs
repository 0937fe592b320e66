/*
 * Pairs a queued Bluetooth access kind with the payload it carries.
 */
namespace IxsaRia.Bluetooth
{
    public class BleJob
    {
        public BleAccessType JobType { get; set; }
        public object Job { get; set; }
    }
}
