/*
 * Plain holder for a device's name, address, PIN and its pairing and authentication flags.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    public class AuthenticationInformation
    {
        public string Name { get; set; }

        public string Address { get; set; }

        public string PIN { get; set; }

        public bool Authenticated { get; set; }

        public bool IsPaired { get; set; }

        public bool PairingRequest { get; set; }
    }
}
