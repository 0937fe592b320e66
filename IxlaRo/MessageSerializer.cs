/*
 * Turns objects into UTF-8 JSON bytes with Newtonsoft.Json and back, with optional Deflate
 * compression. It also frames messages with a 4-byte length header. The static helpers work on
 * byte arrays alone. ReadFullMessage and ReadLongMessage read the rest of a framed Message from
 * InStream, so InStream must be set before either is called. Compression and decompression
 * failures are logged and fall back to the bytes as given, so a call that fails this way still
 * returns data.
 */
using Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

using System.Text;
using Newtonsoft.Json;

namespace IxlaRo
{
    using IxlaRo.MessagingStack;

    public class MessageSerializer
    {
        public const int MaxBufferLength = 1024;
        public const int HeaderSize = 4;
        public Stream OutStream { get; set; }
        public Stream InStream { get; set; }
        public static string CannotRead = "Unable to read current message";

        /// <summary>
        /// Serialize an object into a byte array.
        /// </summary>
        /// <param name="message">Object to serialize.</param>
        /// <param name="compress">An indicator of whether or not to compress the data.  Defaults to false.</param>
        /// <returns>A byte array containing the serialized object.</returns>
        /// <example>
        ///     SerializeObject(someObject, true);
        /// </example>
        public static byte[] SerializeObject(object message, bool compress = false)
        {
            // Ignoring reference loops makes the serializer leave out a property that points back
            // to an object already being written, instead of throwing.
            var settings = new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            };
            var serializedString = JsonConvert.SerializeObject(message, settings);
            byte[] messageBytes = SerializeString(serializedString);
            if(compress)
            {
                // The whole UTF-8 JSON is deflated, so readers must pass decompress as true to
                // DeserializeObject.
                messageBytes = compressData(messageBytes);
            }
            
            return messageBytes;
        }

        public static string SerializeObjectToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static byte[] ReserializeMessageWithCompression(Message message)
        {
            byte[] forwardMessageBytes = null;
            if (message != null)
            {
                // Working on a copy lets the caller's Message keep its uncompressed Data. Data is
                // deflated on its own and then the whole JSON is deflated again;
                // DeserializeMessageWithCompression undoes both layers in reverse order.
                var forwardMessage = message.DeepCopy();
                forwardMessage.Data = compressData(forwardMessage.Data);
                forwardMessageBytes = SerializeObject(forwardMessage, true);
            }

            return forwardMessageBytes;
        }

        public static T DeserializeObject<T>(byte[] messageAsBytes, bool decompress = false)
        {
            var deserializedString = string.Empty;
            if(!decompress)
            {
                deserializedString = DeserializeString(messageAsBytes);
            }
            else
            {
                // If the bytes are not valid Deflate data, decompressData logs the error and
                // returns them unchanged, so they are then parsed as plain UTF-8 JSON.
                deserializedString = DeserializeString(decompressData(messageAsBytes));
            }
            var outputObject = JsonConvert.DeserializeObject<T>(deserializedString);
            return outputObject;
        }

        public static T DeserializeObject<T>(string messageAsJson)
        {
            var outputObject = JsonConvert.DeserializeObject<T>(messageAsJson);
            return outputObject;
        }

        public static Message DeserializeMessageWithCompression(byte[] messageAsBytes)
        {
            var inputObject = DeserializeObject<Message>(messageAsBytes, true);
            if(inputObject != null)
            {
                inputObject.Data = decompressData(inputObject.Data);
            }

            return inputObject;
        }

        public byte[] AddLengthHeader(byte[] buffer)
        {
            int buffLen = buffer.Length;
            // The length is written in machine byte order; on a little-endian machine a 300-byte
            // buffer gets 2C 01 00 00 in front, which ReadFullMessage reads back with the same
            // converter.
            byte[] buffLenBytes = BitConverter.GetBytes(buffLen);
            buffLenBytes = buffLenBytes.Concat(buffer).ToArray();
            return buffLenBytes;
        }

        public Message ReadFullMessage(byte[] buffer)
        {
            List<byte> byteMessage = new List<byte>(buffer);
            // GetRange throws if the buffer holds fewer than the 4 header bytes.
            byte[] bLength = byteMessage.GetRange(0, HeaderSize).ToArray();
            byteMessage.RemoveRange(0, HeaderSize);
            int length = BitConverter.ToInt32(bLength, 0);

            // Payload bytes already in the buffer are not read again.
            ReadLongMessage(byteMessage, Math.Max(0, length - byteMessage.Count));

            // For a 1024-byte buffer whose header says 3000, 1020 payload bytes are on hand, 1980
            // more come from InStream and nothing is trimmed. If the header says 100, nothing is
            // read and the 920 bytes after the payload are dropped.
            byteMessage.RemoveRange(length, byteMessage.Count() - length);

            return DeserializeObject<Message>(byteMessage.ToArray());
        }

        /// <summary>
        /// Reads the stream until the buffer is full or the stream ends, and returns the count.
        /// </summary>
        public static int ReadAll(Stream stream, byte[] buffer)
        {
            int read = 0, count;
            // The loop stops when Read returns 0, so the count falls short of buffer.Length only
            // if the stream ended first.
            while (read < buffer.Length && (count = stream.Read(buffer, read, buffer.Length - read)) > 0)
                read += count;
            return read;
        }

        public void ReadLongMessage(List<byte> byteMessage, int length)
        {
            if (length < 0)
            {
                throw new IOException(CannotRead);
            }

            int index = 0;

            byte[] tempBuff = new byte[length];

            int count = 0;
            // Read may return fewer bytes than asked for, so the loop repeats. A stream that has
            // ended keeps returning 0, and after 65000 calls an IOException is thrown and the
            // bytes read so far are discarded.
            int sanityCount = 65000;
            while (index < length && count < sanityCount)
            {
                index += InStream.Read(tempBuff, index, length - index);
                count += 1;
            }
            if (count >= sanityCount)
            {
                throw new IOException(CannotRead);
            }
            byteMessage.AddRange(tempBuff);
        }

        public static byte[] SerializeString(string data)
        {
            return Encoding.UTF8.GetBytes(data);
        }

        public static string DeserializeString(byte[] data)
        {
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }

        private static byte[] compressData(byte[] uncompressedData)
        {
            var toReturn = uncompressedData;
            byte[] compressed = null;
            if (uncompressedData != null)
            {
                try
                {
                    using (var decompMem = new MemoryStream(uncompressedData))
                    {
                        using (var outStream = new MemoryStream())
                        {
                            // The DeflateStream is disposed before ToArray because the final
                            // compressed block reaches outStream only when that stream closes.
                            using (var compStream = new DeflateStream(outStream, CompressionMode.Compress))
                            {
                                decompMem.CopyTo(compStream);
                            }
                            compressed = outStream.ToArray();
                        }
                    }

                    // Any exception skips this assignment, so the caller gets the input back
                    // uncompressed and cannot tell from the result whether compression happened.
                    toReturn = compressed;
                }
                catch (Exception ex)
                {
                    Logger.Log("Caught an exception trying to compress an object.  Object will not be compressed.  Exception details: " + ex.ToString());
                }
            }

            return toReturn;
        }

        private static byte[] decompressData(byte[] compressedData)
        {
            var toReturn = compressedData;
            if(compressedData != null)
            {
                try
                {
                    using (var compMem = new MemoryStream(compressedData))
                    {
                        using (var outStream = new MemoryStream())
                        {
                            using (var decompStream = new DeflateStream(compMem, CompressionMode.Decompress))
                            {
                                decompStream.CopyTo(outStream);
                            }
                            toReturn = outStream.ToArray();
                        }
                    }
                }
                catch(Exception ex)
                {
                    Logger.Log("Caught an exception trying to decompress an object.  Object will not be decompressed.  Exception details: " + ex.ToString());
                }
            }

            return toReturn;
        }

        public static byte[] DecodeIpAddress(byte[] data, int index)
        {
            byte[] IPAddress = new byte[4];
            Array.Copy(data, index, IPAddress, 0, 4);

            var isNull = true;
            foreach(var octet in IPAddress)
            {
                if(octet != 0)
                {
                    isNull = false;
                    break;
                }
            }
            // Four zero octets are reported as null rather than as an address; Array.Copy throws
            // if fewer than four bytes follow index.
            return isNull ? null : IPAddress; 
        }

    }

}
