/*
 * Converts a list of camera entries to and from a binary frame: a type byte and a one-byte camera
 * count, then one variable-length record per camera. Each record starts with its own ushort size,
 * followed by the id, an action code, the port and the configuration id, then five length-prefixed
 * strings for name, IP, stream name, URL and protocol. The action string is mapped to a number
 * when encoding and back when decoding. Only the converter name, numbered ACAM actions and the
 * default action come back as written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SoldeVo;
using IxlaRo.helpers;
using IxlaRo.MessagingStack.MessageData;

namespace IxlaRo.Serializers.MobileBinaryMessages
{
    public static class CameraConfiguration
    {
        /// <summary>
        /// Group 1 captures the camera number, so "ACAM 12" gives 12.
        /// </summary>
        private static string ACAM_PATTERN = "^ACAM (\\d+)$";

        public static CameraConfigurationData DecodeBinary(byte[] bytes)
        {
            CameraConfigurationData result = new CameraConfigurationData();
            List<CameraInformation> cameras = new List<CameraInformation>();

            int decodeStartIndex = (int)Enums.CameraConfigByteOrder.CameraInformationStart;
            // The declared count bounds the loop. Decoding also stops early at the first record
            // whose size runs past the array, and the cameras read so far are kept.
            int totalInfosExpected = bytes[(int)Enums.CameraConfigByteOrder.TotalInformationsByte];

            while (cameras.Count < totalInfosExpected)
            {
                var decoded = DecodeCamera(bytes, decodeStartIndex);
                if (decoded.Item1 != null)
                {
                    cameras.Add(decoded.Item1);
                    // The next record begins at this record's start plus its declared size, not
                    // where string reading ended, so any trailing bytes in a record are skipped.
                    decodeStartIndex = decoded.Item2;
                }
                else
                {
                    break;
                }
            }

            result.Cameras = cameras;
            return result;
        }

        public static byte[] EncodeBinary(CameraConfigurationData cameraConfig)
        {
            List<CameraInformation> cameras = cameraConfig.Cameras;
            // The size starts with the header bytes that come before the first record, then grows
            // by each encoded camera.
            int messageSize = (int)Enums.CameraConfigByteOrder.CameraInformationStart;

            List<byte[]> cameraBytes = new List<byte[]>();
            foreach (CameraInformation camera in cameras)
            {
                byte[] camBytes = EncodeCamera(camera);
                cameraBytes.Add(camBytes);

                messageSize += camBytes.Length;
            }

            byte[] payload = new byte[messageSize];
            payload[(int)Enums.CameraConfigByteOrder.Type] = (byte)MessagingStack.MessagingEnums.MessageTypes.CameraConfiguration;
            // The camera count is held in a single byte.
            payload[(int)Enums.CameraConfigByteOrder.TotalInformationsByte] = (byte)cameraBytes.Count;

            int index = (int)Enums.CameraConfigByteOrder.CameraInformationStart;
            foreach (byte[] camBytes in cameraBytes)
            {
                camBytes.CopyTo(payload, index);
                index += camBytes.Length;
            }

            return payload;
        }

        static Tuple<CameraInformation, int> DecodeCamera(byte[] data, int start)
        {
            CameraInformation camera = new CameraInformation();
            int decodeCurrentIndex = start;

            //Get size
            ushort size = System.BitConverter.ToUInt16(data, start);
            decodeCurrentIndex += sizeof(ushort);

            //Get End index;
            int decodeEndIndex = start + size;
            // The declared size counts its own two bytes. A record at offset 50 with size 63 ends
            // at 113; if that passes the array length, a null camera is returned and DecodeBinary
            // stops.
            if (decodeEndIndex > data.Length)
            {
                return new Tuple<CameraInformation, int>(null, decodeEndIndex);
            }

            camera.Id = System.BitConverter.ToInt32(data, decodeCurrentIndex);
            decodeCurrentIndex += sizeof(int);

            camera.Action = GetDecodedAction(System.BitConverter.ToUInt16(data, decodeCurrentIndex));
            decodeCurrentIndex += sizeof(ushort);

            camera.Port = System.BitConverter.ToInt32(data, decodeCurrentIndex);
            decodeCurrentIndex += sizeof(int);

            camera.ConfigurationId = System.BitConverter.ToInt32(data, decodeCurrentIndex);
            decodeCurrentIndex += sizeof(int);

            // Each string is read from a one-byte length prefix, and the cursor moves by that
            // prefix byte plus the decoded string's character count.
            camera.Name = BinaryParserHelper.GetVariableLengthDecodedString(data, decodeCurrentIndex);
            decodeCurrentIndex += 1 + camera.Name.Length;

            camera.Ip = BinaryParserHelper.GetVariableLengthDecodedString(data, decodeCurrentIndex);
            decodeCurrentIndex += 1 + camera.Ip.Length;

            camera.StreamName = BinaryParserHelper.GetVariableLengthDecodedString(data, decodeCurrentIndex);
            decodeCurrentIndex += 1 + camera.StreamName.Length;

            camera.URL = BinaryParserHelper.GetVariableLengthDecodedString(data, decodeCurrentIndex);
            decodeCurrentIndex += 1 + camera.URL.Length;

            camera.Protocol = BinaryParserHelper.GetVariableLengthDecodedString(data, decodeCurrentIndex);
            decodeCurrentIndex += 1 + camera.Protocol.Length;

            return new Tuple<CameraInformation, int>(camera, decodeEndIndex);
        }

        private static byte[] EncodeCamera(CameraInformation camera)
        {
            byte[] name = BinaryParserHelper.GetVariableLengthEncodedString(camera.Name);
            ushort action = GetEncodedAction(camera.Action);

            byte[] ip = BinaryParserHelper.GetVariableLengthEncodedString(camera.Ip);
            byte[] streamName = BinaryParserHelper.GetVariableLengthEncodedString(camera.StreamName);
            byte[] url = BinaryParserHelper.GetVariableLengthEncodedString(camera.URL);
            byte[] protocol = BinaryParserHelper.GetVariableLengthEncodedString(camera.Protocol);
            // The fixed fields take 16 bytes: three ints (id, port, configuration id) and two
            // ushorts (size and action). With encoded strings of 4, 12, 6, 20 and 5 bytes, the
            // record is 47 + 16 = 63 bytes. That total, which includes the size field itself, is
            // what the decoder adds to the record's start.
            ushort totalSize = (ushort)(name.Length + ip.Length + streamName.Length + url.Length + protocol.Length + (sizeof(int) * 3) + (sizeof(ushort) * 2));

            byte[] encodedCameraInfo = new byte[totalSize];
            int encodeIndex = 0;

            //size;
            System.BitConverter.GetBytes(totalSize).CopyTo(encodedCameraInfo, encodeIndex);
            encodeIndex += sizeof(ushort);

            //id;
            System.BitConverter.GetBytes(camera.Id).CopyTo(encodedCameraInfo, encodeIndex);
            encodeIndex += sizeof(int);

            //Action
            System.BitConverter.GetBytes(action).CopyTo(encodedCameraInfo, encodeIndex);
            encodeIndex += sizeof(ushort);

            //Port
            System.BitConverter.GetBytes(camera.Port).CopyTo(encodedCameraInfo, encodeIndex);
            encodeIndex += sizeof(int);

            //ConfigurationId
            System.BitConverter.GetBytes(camera.ConfigurationId).CopyTo(encodedCameraInfo, encodeIndex);
            encodeIndex += sizeof(int);

            //Name
            name.CopyTo(encodedCameraInfo, encodeIndex);
            encodeIndex += name.Length;

            //Ip
            ip.CopyTo(encodedCameraInfo, encodeIndex);
            encodeIndex += ip.Length;

            //StreamName
            streamName.CopyTo(encodedCameraInfo, encodeIndex);
            encodeIndex += streamName.Length;

            //URL
            url.CopyTo(encodedCameraInfo, encodeIndex);
            encodeIndex += url.Length;

            //Protocol
            protocol.CopyTo(encodedCameraInfo, encodeIndex);
            encodeIndex += protocol.Length;

            return encodedCameraInfo;
        }

        /// <summary>
        /// Maps the converter name to 0 and "ACAM n" to n. Anything else becomes UInt16.MaxValue,
        /// including a number too large for a ushort, whose parse exception is swallowed.
        /// </summary>
        static ushort GetEncodedAction(string action)
        {
            if (action == CameraInformation.CONVERTER_NAME)
                return 0;

            Match match = Regex.Match(action, ACAM_PATTERN);
            if (match.Success)
            {
                try
                {
                    return ushort.Parse(match.Groups[1].Value);
                }
                catch (Exception)
                { }
            }

            return UInt16.MaxValue;
        }

        /// <summary>
        /// Reverses GetEncodedAction. 0 is the converter, 1 through MAX_ACAMS become the ACAM
        /// prefix followed by the number, so 3 gives the prefix plus "3", and values above
        /// MAX_ACAMS fall back to the default camera action.
        /// </summary>
        static string GetDecodedAction(ushort encoded)
        {
            if (encoded == 0)
                return CameraInformation.CONVERTER_NAME;

            if (encoded <= CameraInformation.MAX_ACAMS)
                return CameraInformation.ACAM_PREFIX + encoded;

            return CameraInformation.DEFAULT_CAMERA_ACTION;
        }
    }
}
