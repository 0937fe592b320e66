using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ATCFirmwareFile
{
    //////////////////////////////////
    // conventions:
    //  All build files are 8 bit encrypted with same key 
    //

    public static class FwHelper
    {
        //-----------------------------------------------------------------------------
        //
        //  Description : Decrypts a firmware set and splits it into its files
        //
        //  Parameters  : data - encrypted firmware set
        //
        //  Returns 	: The list of contained files.
        //
        //-----------------------------------------------------------------------------
        public static List<FwFile> Decode(byte[] data)
        {
            int i;
            byte[] DecryptedData = new byte[data.Length];

            // Working on a copy leaves the caller's encrypted array unchanged.
            Array.Copy(data, DecryptedData, data.Length);

            List<FwFile> files = new List<FwFile>();
            //  Decrypt the select range of the file
            Seed8 seed8 = new Seed8();

            // Must start from the same seed and walk the bytes in the same order as Encode, or
            // names and lengths come out wrong.
            seed8.SetSeed(Seed8.INITIAL_SEED_VALUE);

            // then byte encode for increased obsifucation
            for (i = 0; i < DecryptedData.Length; i++)
            {
                DecryptedData[i] = seed8.DecryptByte(DecryptedData[i]);
            }
            // read the first file entry, if not nill

            i = 0;
            // A 0 byte where a name would start is the terminator written by Encode. The 0x1A
            // padding after it is never read.
            while ((i + 4) < DecryptedData.Length)
            {
                // cannot decrypt exactly, rely on name being null seperated
                if (DecryptedData[i] == 0)
                {
                    // breack on nill fiven end of file sequence found
                    break;
                }

                // Each entry is an ASCII name, a 0 byte, a 4-byte big-endian length, then that
                // many data bytes.
                List<byte> fileName = new List<byte>();
                List<byte> fileBytes = new List<byte>();

                // fill byte array expect for 4 bytes ending to be a lenght
                while (DecryptedData[i] != 0)
                {
                    fileName.Add(DecryptedData[i]);
                    i++;
                }

                var name = Encoding.ASCII.GetString(fileName.ToArray());
                // Skip the name's terminating 0. The length follows most significant byte first,
                // e.g. 00 00 01 2C is 300.
                i++;
                // next, get the firmware length
                uint fileLength = DecryptedData[i++];
                fileLength *= 256;
                fileLength += DecryptedData[i++];
                fileLength *= 256;
                fileLength += DecryptedData[i++];
                fileLength *= 256;
                fileLength += DecryptedData[i++];

                // On truncated input these reads throw IndexOutOfRangeException instead of
                // returning a partial list.
                for (int j = 0; j < fileLength; j++)
                {
                    fileBytes.Add(DecryptedData[i++]);
                }

                // Parses the name and computes the CRC here. An unparseable name still yields an
                // entry.
                var file = new FwFile( fileBytes.ToArray(), name );

                files.Add( file );
            }
            // Encode stores the files in reverse order.
            files.Reverse();
            return files;
        }

        //-----------------------------------------------------------------------------
        //
        //  Description : Joins files into one firmware set and encrypts it
        //
        //  Parameters  : files - files to pack
        //
        //  Returns 	: The encrypted firmware set.
        //
        //-----------------------------------------------------------------------------
        public static byte[] Encode(List<FwFile> files)
        {
            List<byte> buffer = new List<byte>();

            // for sanity/self-consistancy, reverse order is easier to decode since the next
            // size is always know. The caller's list is left as it is, and Decode restores the
            // order.
            files = new List<FwFile>(files);
            files.Reverse();

            foreach (var file in files)
            {
                // A filename must be non-empty and hold no 0 byte, or Decode stops or splits
                // there. Non-ASCII characters become '?'.
                buffer.AddRange( Encoding.ASCII.GetBytes( file.Filename ) );
                buffer.Add(0);
                var fileSize = BitConverter.GetBytes(file.FileData.Length);
                // BitConverter gives host order. Reversing on little-endian hosts makes the length
                // big-endian, as Decode reads it.
                if (BitConverter.IsLittleEndian)
                    Array.Reverse( fileSize );
                buffer.AddRange( fileSize );
                buffer.AddRange( file.FileData );
            }

            // add nil termination if not 0 zero
            buffer.Add(0);

            // pad to 128 with ascii eof 0x1a
            while (0 != ( buffer.Count % 128 ))
            {
                // E.g. 200 bytes get 56 padding bytes to reach 256. A length already a multiple of
                // 128 gets none.
                buffer.Add(0x1a);
            }

            var dataToEncrypt = buffer.ToArray();

            //  Encrypt the select range of the file
            Seed8 seed = new Seed8();
            // Same starting seed as Decode.
            seed.SetSeed(Seed8.INITIAL_SEED_VALUE);

            // then byte encode for increased obsifucation
            for (int i = 0; i < dataToEncrypt.Length; i++)
            {
                dataToEncrypt[i] = seed.EncryptByte(dataToEncrypt[i]);
            }

            return dataToEncrypt;
        }
    }
}
