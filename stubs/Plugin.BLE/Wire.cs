// Stand-in for Plugin.BLE: the TCP wire between this radio (the phone, GATT central) and a coach
// stand-in (the device, GATT peripheral). Both sides use WireLink and WireFrame from this file.
//
// The peripherals are the entries of the setting BLE_PERIPHERALS: "host:port,host:port" on loopback.
// A peripheral listens on its port and accepts any number of connections. Each line on a connection
// is one JSON object (UTF-8, ending in '\n'), a WireFrame; absent fields are left out:
//   {"op":..., "service":uuid, "characteristic":uuid, "data":base64, "name":..., "mtu":n,
//    "services":[...], "message":...}
// Requests, central -> peripheral. The central sends one at a time and waits for the answer; the
// peripheral answers each with one frame of the same op, or {"op":"error","message":...} (the call
// then throws with that message):
//   name                                  -> {"op":"name","name":"23-COACH-1"}   (advertised name)
//   services                              -> {"op":"services","services":[{"service":uuid,
//                                             "characteristics":[{"characteristic":uuid,
//                                             "properties":["read","write","notify"]}]}]}
//   write service characteristic data     -> {"op":"write"}
//   read service characteristic           -> {"op":"read","data":base64}
//   subscribe / unsubscribe service characteristic -> {"op":"subscribe"} / {"op":"unsubscribe"}
//   mtu mtu (asked)                       -> {"op":"mtu","mtu":n}  (the agreed size, <= asked)
// Sent by the peripheral at any time, between answers, never as an answer:
//   notify service characteristic data    a changed value (ValueUpdated on the phone)
//   disconnect                            the peripheral ends the link on purpose, then closes it
// A scan connects to each peripheral, asks "name" and closes. A connect keeps its connection as
// the link and asks "name" then "services". The link closing without "disconnect" is a radio link
// lost (out of range). The radio carries bytes only; message framing (the 4-byte length notify,
// then reads of [len][payload]) is the app's and the coach's business.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Plugin.BLE.Wire
{
    public static class WireOps
    {
        public const string Name = "name";
        public const string Services = "services";
        public const string Write = "write";
        public const string Read = "read";
        public const string Subscribe = "subscribe";
        public const string Unsubscribe = "unsubscribe";
        public const string Mtu = "mtu";
        public const string Notify = "notify";
        public const string Disconnect = "disconnect";
        public const string Error = "error";
    }

    public class WireFrame
    {
        [JsonProperty("op")] public string Op { get; set; }
        [JsonProperty("service")] public Guid? Service { get; set; }
        [JsonProperty("characteristic")] public Guid? Characteristic { get; set; }
        [JsonProperty("data")] public byte[] Data { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("mtu")] public int? Mtu { get; set; }
        [JsonProperty("services")] public List<WireService> Services { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    public class WireService
    {
        [JsonProperty("service")] public Guid Service { get; set; }
        [JsonProperty("characteristics")] public List<WireCharacteristic> Characteristics { get; set; } = new List<WireCharacteristic>();
    }

    public class WireCharacteristic
    {
        [JsonProperty("characteristic")] public Guid Characteristic { get; set; }
        // Any of "read", "write", "notify".
        [JsonProperty("properties")] public List<string> Properties { get; set; } = new List<string>();
    }

    /// <summary>One connection carrying WireFrames, one per line. Send may be called from any thread.</summary>
    public sealed class WireLink : IDisposable
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        private readonly TcpClient client;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;

        public WireLink(TcpClient client)
        {
            this.client = client;
            var stream = client.GetStream();
            reader = new StreamReader(stream, new UTF8Encoding(false));
            writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n" };
        }

        public void Send(WireFrame frame)
        {
            var line = JsonConvert.SerializeObject(frame, settings);
            lock (writer)
            {
                writer.WriteLine(line);
                writer.Flush();
            }
        }

        /// <summary>The next frame, or null once the connection has closed.</summary>
        public async Task<WireFrame> ReceiveAsync()
        {
            string line;
            try
            {
                line = await reader.ReadLineAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
            {
                return null;
            }
            return line == null ? null : JsonConvert.DeserializeObject<WireFrame>(line, settings);
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
