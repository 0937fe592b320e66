/*
 * Converts strings, GUIDs and boolean lists to and from byte layouts: fixed-width zero-padded
 * fields, length-prefixed strings and bit-packed flags, with flags packed least significant bit
 * first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Logging;

namespace IxlaRo.helpers
{
    public static class BinaryParserHelper
    {

        /// <summary>
        /// Returns exactly maxLength bytes: longer values are cut and shorter ones are zero-padded,
        /// so "AB" with maxLength 4 gives 41 42 00 00.
        /// </summary>
        public static byte[] GetStringAsBytesWithSize(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new byte[maxLength];
            }
            var extractedBytes = new byte[maxLength];
            Encoding.ASCII.GetBytes(value, 0, value.Length > maxLength ? maxLength : value.Length, extractedBytes, 0);
            return extractedBytes;
        }

        /// <summary>
        /// Writes a length byte followed by the ASCII characters, or a single zero byte for null or
        /// empty input. The byte cast keeps only the low eight bits, so 300 characters give length
        /// 44 and only 44 characters are written.
        /// </summary>
        public static byte[] GetVariableLengthEncodedString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new byte[1];
            }
            byte strLen = (byte)value.Length;
            var output = new byte[strLen + 1];
            output[0] = strLen;
            Encoding.ASCII.GetBytes(value, 0, strLen, output, 1);
            return output;
        }

        /// <summary>
        /// Decodes the declared number of bytes after the length byte as UTF-8, so 02 48 69 at
        /// start 0 gives "Hi". A declared length that runs past the array end yields an empty
        /// string.
        /// </summary>
        public static string GetVariableLengthDecodedString(byte[] bytes, int start)
        {
            byte strLen = bytes[start];
            if (strLen <= 0) //0-length
            {
                return string.Empty;
            }
            //strLen + 1 is for length byte itself
            if (bytes.Length >= start + strLen + 1)
            {
                var output = Encoding.UTF8.GetString(bytes, start + 1, strLen);
                return output;
            }
            // return empty string if we get an error
            return string.Empty;
        }

        /// <summary>
        /// Copies maxLen bytes, which throws if fewer remain, then decodes each byte on its own
        /// until the first zero. Only a field with no zero byte is logged.
        /// </summary>
        public static string GetStringFromArray(byte[] bytes, int start, int maxLen)
        {
            var tempBytes = new byte[maxLen];
            var returnString = "";
            Array.Copy(bytes, start, tempBytes, 0, maxLen);
            foreach (var b in tempBytes)
            {
                if (b == 0)
                {
                    // We know we found 0 length guid.  stop looking;
                    return returnString;
                }
                var converted = new[] { b };
                returnString += Encoding.UTF8.GetString(converted);
            }
            Logger.Log("getStringFromArray - returning '" + returnString + "'");
            return returnString;
        }

        /// <summary>
        /// Returns null when fewer than 16 bytes follow index. Guid reads its first three fields
        /// little-endian, so the text order differs from the byte order.
        /// </summary>
        public static string GetGuidFromArrayAsString(byte[] byteArray, int index)
        {
            var newArray = new byte[16];
            if (byteArray.Length < index + 16)
            {
                return null;
            }
            Array.Copy(byteArray, index, newArray, 0, 16);
            var newGuid = new Guid(newArray);
            return newGuid.ToString();
        }

        /// <summary>
        /// Yields eight flags per byte, least significant bit first, so 0x05 starts true, false,
        /// true.
        /// </summary>
        public static List<bool> GetVisibilityListFromArray(byte[] enableBytes)
        {
            var boolList = new List<bool>();
            foreach (var enableByte in enableBytes)
            {
                for (var b = 0; b < 8; b++)
                {
                    bool thisBool = (enableByte & (1 << b)) != 0;
                    boolList.Add(thisBool);
                }
            }
            return boolList;
        }

        public static byte[] GetArrayFromVisibilityList(List<bool> visibilityFlags, int length)
        {
            byte[] returnArray = new byte[length];
            int currentByte = 0;
            int currentBit = 0;
            byte tempByte = 0;
            foreach(var flag in visibilityFlags)
            {
                var numberFlag = (byte)(flag ? 1 : 0);
                tempByte |= (byte)(numberFlag << currentBit);
                ++currentBit;
                if (currentBit == 8)
                {
                    returnArray[currentByte] = tempByte;
                    currentBit = 0;
                    tempByte = 0;
                    ++currentByte;
                }
                if(currentByte == length)
                {
                    break;
                }
            }
            // Stores a final partial byte, so ten flags fill byte 0 and bits 0 and 1 of byte 1.
            // Flags beyond length bytes are dropped.
            if (currentBit > 0 && currentByte < length)
            {
                returnArray[currentByte] = tempByte;
            }
            return returnArray;
        }
    }
}
