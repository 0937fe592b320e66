/*
 * Sums a byte array into a 16-bit running checksum and skips every 0xFF byte, so padding in a hex
 * image adds nothing.
 */
namespace ATCFirmwareFile
{
    public static class CrcHelper
    {
        public static ushort Crc2(byte[] data)
        {
            ushort CRC = 0;
            int i = 0;
            while (i < data.Length)
            {
                if (data[i] == 255)
                {
                }
                else
                {
                    // The old bit 15 is added back in at bit 0 after the shift, like a rotate plus
                    // the new byte.
                    var carry = (CRC & 0x8000) == 0 ? 0 : 1;
                    CRC = (ushort)((CRC << 1) + data[i] + carry);
                }
                i++;
            }

            return CRC;
        }
    }
}
