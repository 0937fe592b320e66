/*
 * Transforms bytes with a 16-bit linear congruential keystream, where each byte first advances the
 * seed. EncryptByte adds the low and high seed bytes, and DecryptByte subtracts them. Output only
 * round-trips when both sides start from the same seed and go through the bytes in the same order.
 * The file methods reset to INITIAL_SEED_VALUE and build the FwHelper container of name, zero,
 * four-byte length, data, a closing zero, and 0x1A padding to a multiple of 128.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ATCFirmwareFile
{
    internal class Seed8
    {
        public const byte INITIAL_SEED_VALUE = 0x25;

        /// <summary>
        /// Every byte call advances this value, so interleaved calls on one instance shift the
        /// stream.
        /// </summary>
        private ushort seed;

        public void SetSeed(ushort x)
        {
            seed = x;
        }

        public ushort GetSeed()
        {
            return seed;
        }

        public byte EncryptByte(byte b)
        {
            // The int product can wrap, but only the low 16 bits are kept; from seed 0x25 the next
            // seed is 0xB174, so the first byte gets 0x74 plus 0xB1, which is 0x25 mod 256.
            seed = (ushort)((51449 * seed) + 42359);
            byte c = (byte)(b + seed + (seed >> 8));
            return (c);
        }

        public byte DecryptByte(byte b)
        {
            seed = (ushort)((51449 * seed) + 42359);
            byte c = (byte)(b - seed - (seed >> 8));
            return (c);
        }

        // entire file
        public bool DecryptFwFile(string inPath, string outPath)
        {
            var rBytes = File.ReadAllBytes(inPath);
            // Padding and terminator bytes are decrypted and written along with the data.
            this.SetSeed(INITIAL_SEED_VALUE);

            for (int i = 0; i < rBytes.Length; i++)
            {
                rBytes[i] = this.DecryptByte(rBytes[i]);
            }
            File.WriteAllBytes(outPath, rBytes);

            return true;
        }

        public byte[] EncryptBlock(byte[] inBytes)
        {
            var outBytes = new byte[inBytes.Length];

            for (int i = 0; i < inBytes.Length; i++)
            {
                outBytes[i] = this.EncryptByte(inBytes[i]);
            }

            return outBytes;
        }

        public bool EncryptFile(string inPath, string outPath)
        {
            List<byte> fileData = new List<byte>();

            var rBytes = File.ReadAllBytes(inPath);
            var name = Path.GetFileName(inPath);

            var filenameBytes = Encoding.ASCII.GetBytes(name);
            fileData.AddRange(filenameBytes);
            fileData.Add(0);

            var flenBytes = BitConverter.GetBytes((uint)rBytes.Length);
            //reverse the array to store the length most significant byte first
            Array.Reverse(flenBytes);
            fileData.AddRange(flenBytes);

            fileData.AddRange(rBytes);

            fileData.Add(0);

            // add padding
            while ((fileData.Count % 128) != 0)
            {
                fileData.Add(0x1a);
            }

            this.SetSeed(INITIAL_SEED_VALUE);

            // encrypt
            var eBytes = this.EncryptBlock(fileData.ToArray());

            File.WriteAllBytes(outPath, eBytes);

            return true;
        }

        public bool EncryptFileSet(string[] inPath, string outPath)
        {
            List<byte> fileData = new List<byte>();

            // Entries are written in array order, and FwHelper.Decode reverses what it reads, so
            // it returns them last entry first.
            foreach (var path in inPath)
            {
                var rBytes = File.ReadAllBytes(path);
                var name = Path.GetFileName(path);

                var filenameBytes = Encoding.ASCII.GetBytes(name);
                fileData.AddRange(filenameBytes);
                fileData.Add(0);

                var flenBytes = BitConverter.GetBytes((uint)rBytes.Length);
                //reverse the array to store the length most significant byte first
                Array.Reverse(flenBytes);
                fileData.AddRange(flenBytes);

                fileData.AddRange(rBytes);
            }

            fileData.Add(0);

            // add padding
            while ((fileData.Count % 128) != 0)
            {
                fileData.Add(0x1a);
            }

            this.SetSeed(INITIAL_SEED_VALUE);

            // encrypt
            var eBytes = this.EncryptBlock(fileData.ToArray());

            File.WriteAllBytes(outPath, eBytes);

            return true;
        }
    }
}
