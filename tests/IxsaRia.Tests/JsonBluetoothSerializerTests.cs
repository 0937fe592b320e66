/*
 * Sends each listed payload through JsonBluetoothSerializer and inflates the bytes to check that
 * the message type is written as the given number. It then reads the bytes back to compare type
 * and Data. PiMessages supplies the theory's rows.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using IxlaRo;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using IxlaRo.Serializers;
using SoldeVo;
using Xunit;
using T = IxlaRo.MessagingStack.MessagingEnums.MessageTypes;

namespace IxsaRia.Tests
{
    // Pi coaches: raw-deflated JSON of the Message whose Data is itself deflated.
    public class JsonBluetoothSerializerTests
    {
        /// <summary>
        /// Each row holds the message type, the number expected for it in the JSON, and the
        /// payload.
        /// </summary>
        public static IEnumerable<object[]> PiMessages() => new[]
        {
            new object[] { T.MobileDeviceDetails, 14, new MobileDeviceInformation { MobileDeviceId = "m1", UserInfo = new UserProfile { UserId = "u1", UserName = "ann" }, MajorMPV = 1, MinorMPV = 3 } },
            new object[] { T.CoachDeviceDetails, 11, new CoachDeviceInformation { CoachId = "c1", CoachName = "23-COACH-1", CoachBuild = "1.2.3", MajorMPV = 1, MinorMPV = 3 } },
            new object[] { T.UpdateData, 7, new UpdateData { UIId = 12, Pages = new Dictionary<int, string> { [1] = "{}" } } },
            new object[] { T.AvailableNetworks, 13, new List<NetworkInfo> { new NetworkInfo { Name = "home", Strength = 3 } } },
            new object[] { T.ConnectionResult, 12, new NetworkInfo { Name = "home", Connected = true } },
            new object[] { T.CoachName, 24, "23-COACH-2" },
        };

        [Theory]
        [MemberData(nameof(PiMessages))]
        public void PiMessageRoundTripsUnderItsWireNumber(T type, int wireNumber, object data)
        {
            var sent = new Message(type, data);
            var bytes = new JsonBluetoothSerializer().WriteMessage(sent);

            // DeflateStream reads raw deflate with no zlib header, so inflating the bytes directly
            // yields the JSON text; the trailing comma in the check keeps, say, 1 from matching
            // the start of 14.
            using (var inflate = new DeflateStream(new MemoryStream(bytes), CompressionMode.Decompress))
            using (var reader = new StreamReader(inflate, Encoding.UTF8))
                Assert.Contains($"\"MessageType\":{wireNumber},", reader.ReadToEnd());

            var back = new JsonBluetoothSerializer().ReadMessage(bytes);
            Assert.Equal(type, back.MessageType);
            // Data is compared as sent and as read, so the test needs no payload type to
            // deserialize it.
            Assert.Equal(sent.Data, back.Data);
        }
    }
}
