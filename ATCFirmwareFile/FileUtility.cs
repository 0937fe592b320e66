/*
 * Reads the fields of a firmware file name and turns Intel HEX text into a flat byte image for
 * checksumming. GetFileProperties matches the bare file name against one regex, checks the ranges
 * of its numbers and throws on any mismatch; FwFile treats that exception as an unparsed name.
 * GetHexBytes copies data records into a fixed 0xFF-filled buffer and returns it up to the highest
 * address written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ATCFirmwareFile
{
    // Acts a host for utilities such as reading fw file names and hex data
    public static class FileUtility
    {
        /// <summary>
        /// Groups are 1 prefix, 2 number, 3 optional C, 4 name, 5 configuration, 6 splitter, 7
        /// version, 8 size part, 9 width, 10 height and 11 extension; for example
        /// FC12-Panel_3v7s320x240.fc gives FC, 12, Panel, 3, v, 7, 320, 240 and .fc.
        /// </summary>
        private static readonly string FileNamePattern = @"^(UI|FC|[P|i|c|E|T])?(\d+)(C)?-(.+)_(\d+)(v|ver|mem)(\d+)(s(\d+)x(\d+))?(\..+)";
        private static readonly int FileNamePatternGroupCount = 12;
        /// <summary>
        /// This is 147456 bytes; a hex record that reaches past it makes Array.Copy throw.
        /// </summary>
        private static readonly int HexFileMaxSize = (1024 * 144);

        public static FileProperties GetFileProperties(string fullPath)
        {
            if (string.IsNullOrEmpty( fullPath ))
                throw new NullReferenceException("No file selected.");

            string filename = Path.GetFileName( fullPath );
            Match match = Regex.Match( filename, FileNamePattern );
            if ((false == match.Success) || (match.Groups.Count < FileNamePatternGroupCount) )
            {
                throw new Exception( string.Format("Filename {0} is not valid", filename));
            }
            FileInfo fileInfo = new FileInfo(fullPath);

            FileProperties properties = new FileProperties
            {
                Number = match.Groups[2].Value,
                Name = match.Groups[4].Value,
                NumberPrefix = match.Groups[1].Value,
                NumberSuffix = match.Groups[3].Value,
                VersionSplitter = match.Groups[6].Value,
                Extension = match.Groups[11].Value,
                file = fileInfo,
            };

            // Both numbers must fit in an int and lie in 0..255, so _3v300 is rejected, and so is
            // a digit run too long for int.
            if (int.TryParse(match.Groups[5].Value, out int conf) &&
                int.TryParse(match.Groups[7].Value, out int version) )
            {
                if (!( version >= 0 && version <= 255 ) || (conf<0) || (conf>255) )
                {
                    throw new Exception( string.Format("Filename {0} does not contain valid configuration or version in name.", filename) );
                }
                properties.Configuration = conf;
                properties.Version = version;
            }
            else
            {
                throw new Exception( string.Format("Filename {0} does not contain valid configuration or version in name.", filename) );
            }


            // assume this is valid if we matched the pattern
            if (!string.IsNullOrEmpty( match.Groups[8].Value ))
            {
                // Group 8 matches only with both digit runs present, so parsing fails here only on
                // int overflow.
                if (int.TryParse(match.Groups[9].Value, out int width) &&
                    int.TryParse(match.Groups[10].Value, out int height) )
                {
                    properties.Width = width;
                    properties.Height = height;
                }
                else
                {
                    throw new Exception( string.Format("Filename {0} Sizing information is not valid.", filename) );
                }
            }

            return properties;
        }

        private static byte[] GetNewCrcDataArray()
        {
            byte[] data = new byte[HexFileMaxSize];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = 0xff;
            }
            return ( data );
        }

        /// <summary>
        /// hex file data is laid into an image padded with 0xff,
        /// which the crc computation skips.
        /// </summary>
        static public byte[] GetHexBytes(byte[] fileBytes)
        {
            byte[] data = GetNewCrcDataArray();
            uint lowOrderAddr = 0;
            uint index = 0;
            uint maxIndex = 0;

            using (MemoryStream m = new MemoryStream(fileBytes))
            {
                using (StreamReader reader = new StreamReader(m, Encoding.UTF8))
                {
                    string line = reader.ReadLine();
                    // Reading ends at end of text or at any line shorter than the nine-character
                    // header, and an empty array comes back because no end record was seen.
                    while ((null != line) && (line.Length >= 9) )
                    {
                        // The byte count sits at offset 1, the address at 3 and the type at 7, all
                        // in hex, with data pairs from 9; the first character is not checked.
                        int byte_cnt = Convert.ToByte(line.Substring(1, 2), 16);
                        UInt16 addr = Convert.ToUInt16(line.Substring(3, 4), 16);
                        byte record_type = Convert.ToByte(line.Substring(7, 2), 16);
                        var byte_list = new List<byte>();
                        int c = 9;
                        for (int i = 0; i < byte_cnt; i++)
                        {
                            byte_list.Add(Convert.ToByte(line.Substring(c, 2), 16));
                            c += 2;
                        }

                        byte[] data_bytes = byte_list.ToArray();

                        switch (record_type)
                        {
                            case 0: // data
                                // For example :0400100001020304 with lowOrderAddr 0 writes bytes
                                // 16..19 and raises maxIndex to 20.
                                index = lowOrderAddr + addr;
                                Array.Copy(data_bytes, 0, data, index, data_bytes.Length);
                                index += (uint)data_bytes.Length;
                                if (maxIndex < index) { maxIndex = index; }
                                break;
                            case 1: // end
                                // In that example the result has 20 bytes, the first 16 still
                                // 0xFF, and any lines after this record are ignored.
                                byte[] rdata = new byte[maxIndex];
                                Array.Copy(data, 0, rdata, 0, maxIndex);
                                return rdata;
                            case 2: // low order address
                                // The two bytes are shifted as one segment value, so 00 80 gives
                                // 0x800; a result above 0x8000, such as 0x10000 from 10 00, is
                                // replaced by the end of the last data record, so later data
                                // follows on from there.
                                lowOrderAddr = (uint)(byte_list[0] << 12 | byte_list[1] << 4);
                                if (lowOrderAddr > 0x8000) { lowOrderAddr = index; }
                                break;
                            default:
                                // Any other record type, such as extended linear address (4),
                                // yields an empty array.
                                return new byte[0];
                        }

                        line = reader.ReadLine();
                    }
                }
            }

            return ( new byte[0] );
        }
    }
}
