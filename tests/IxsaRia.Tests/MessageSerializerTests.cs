/*
 * Checks MessageSerializer in two ways. Compressed serialization of an UpdateData must be raw
 * deflate of its plain JSON and must read back whole. ReadFullMessage must complete a
 * length-prefixed frame from InStream and stop at its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using IxlaRo;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using SoldeVo;
using Xunit;

namespace IxsaRia.Tests
{
    public class MessageSerializerTests
    {
        [Fact]
        public void CompressedUpdateDataIsRawDeflateOfItsJsonAndComesBackWhole()
        {
            // The 2000-character page makes the JSON highly repetitive, so compression cuts it
            // below a quarter of its size.
            var ud = new UpdateData
            {
                UIId = 9, BootPageId = 3, Pages = new Dictionary<int, string> { [3] = new string('x', 2000) },
                TimeoutTimers = new List<int> { 1000, 2000 }, LockoutTimers = new List<int> { 4 },
                System = new DesignStudioSystem { Id = 7, Name = "sys" },
            };
            var plain = MessageSerializer.SerializeObject(ud);
            var packed = MessageSerializer.SerializeObject(ud, true);

            Assert.True(packed.Length < plain.Length / 4);
            var inflated = new MemoryStream();
            // Inflating the packed bytes with a plain DeflateStream must give the uncompressed
            // bytes exactly.
            new DeflateStream(new MemoryStream(packed), CompressionMode.Decompress).CopyTo(inflated);
            Assert.Equal(plain, inflated.ToArray());

            var back = MessageSerializer.DeserializeObject<UpdateData>(packed, true);
            Assert.Equal((9, 3, 7, "sys"), (back.UIId, back.BootPageId, back.System.Id, back.System.Name));
            Assert.Equal(ud.Pages, back.Pages);
            Assert.Equal(ud.TimeoutTimers, back.TimeoutTimers);
            Assert.Equal(ud.LockoutTimers, back.LockoutTimers);
        }

        [Fact]
        public void AFrameWhoseFirstReadHoldsPartOfThePayloadIsReadWholeAndLeavesTheNextFrame()
        {
            var serializer = new MessageSerializer();
            var one = serializer.AddLengthHeader(MessageSerializer.SerializeObject(new Message(MessagingEnums.MessageTypes.HomePageChanged, 41), false));
            var two = serializer.AddLengthHeader(MessageSerializer.SerializeObject(new Message(MessagingEnums.MessageTypes.HomePageChanged, 42), false));
            // The stream starts 10 bytes into frame one, after its 4-byte header and 6 payload
            // bytes, with frame two right behind.
            serializer.InStream = new MemoryStream(one.Skip(10).Concat(two).ToArray());

            // Given those first 10 bytes, ReadFullMessage has to read the rest of the payload from
            // InStream.
            Assert.Equal(41, MessageSerializer.DeserializeObject<int>(serializer.ReadFullMessage(one.Take(10).ToArray()).Data));
            var header = new byte[4];
            // Reading the next 4 bytes as frame two's header works only if the first read took
            // nothing past frame one.
            serializer.InStream.Read(header, 0, 4);
            Assert.Equal(42, MessageSerializer.DeserializeObject<int>(serializer.ReadFullMessage(header).Data));
        }
    }
}
