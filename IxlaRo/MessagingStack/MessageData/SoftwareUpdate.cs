/*
 * Bundles a software update archive's bytes with the information describing it.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    using SoldeVo;

    public class SoftwareUpdate
    {
        public byte[] SoftwareUpdateZip { get; set; }

        public SoftwareInformation SoftwareInfo { get; set; }
    }
}
