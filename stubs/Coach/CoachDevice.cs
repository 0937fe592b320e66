// Stands in for a coach device (plain stand-in): its Bluetooth LE GATT server as the Plugin.BLE
// stand-in reaches it over loopback TCP (wire in stubs/Plugin.BLE/Wire.cs), its LAN port for the
// access check, and what a coach does on its own. Answers.cs holds its state and its answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IxlaRo;
using IxlaRo.Interfaces;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using IxlaRo.Serializers;
using Plugin.BLE.Wire;
using SoldeVo;
using MessageTypes = IxlaRo.MessagingStack.MessagingEnums.MessageTypes;

namespace Coach
{
    public class CoachOptions
    {
        /// <summary>1 Pi (JSON messages), 2 Btom, 3 BtomPlus (binary messages).</summary>
        public int Type { get; set; } = 1;
        public string Name { get; set; } = "23-COACH-1";
        /// <summary>False for a new coach, still to be named, put on Wi-Fi and given an owner.</summary>
        public bool Configured { get; set; } = true;
        /// <summary>The system (UI) the coach runs; the app fetches its pages from the cloud.</summary>
        public int SystemId { get; set; } = 1;
        /// <summary>0 takes a free port; BlePort/LanPort on the coach tell which.</summary>
        public int BlePort { get; set; }
        public int LanPort { get; set; }
        /// <summary>Optional folder of &lt;systemId&gt;.json system UIs (as the cloud stand-in serves them),
        /// from which the coach knows its pages' widgets.</summary>
        public string UiFolder { get; set; }
        /// <summary>The system passcode the keypad's Enter widgets compare with.</summary>
        public int Passcode { get; set; } = 123;
    }

    public partial class CoachDevice
    {
        private static readonly Guid[] MainServices =
        {
            new Guid("78b90647-dda3-484f-b6e6-b93d9e991314"),
            new Guid("78b90647-dda3-484f-b6e6-b93d9e99131b"),
            new Guid("78b90647-dda3-484f-b6e6-b93d9e99131c"),
        };
        private static readonly Guid WriteCharacteristic = new Guid("13333333-3333-3333-3333-333333330003");
        private static readonly Guid ReadCharacteristic = new Guid("13333333-3333-3333-3333-333333330004");
        private static readonly Guid DfuService = new Guid("0000fe59-0000-1000-8000-00805f9b34fb");
        private static readonly Guid ButtonlessCharacteristic = new Guid("8ec90003-f315-4f60-9fb8-838830daea50");
        private const int DefaultMtu = 23;
        private const int MaxMtu = 517;

        private readonly object sync = new object();
        private readonly Guid mainService;
        private TcpListener bleListener;
        private TcpListener lanListener;
        private Timer heartbeatTimer;
        private Link current;
        private bool outOfRange;

        /// <summary>One central's connection (a scan's or the phone's link).</summary>
        private class Link
        {
            public WireLink Wire;
            public IBluetoothSerializer Serializer;
            public int Mtu = DefaultMtu;
            public bool Subscribed;
            public readonly Queue<byte[]> Outgoing = new Queue<byte[]>();
            public int Offset;
            public UserProfile User;
        }

        public int BlePort => ((IPEndPoint)bleListener.LocalEndpoint).Port;
        public int LanPort => ((IPEndPoint)lanListener.LocalEndpoint).Port;

        public void Start()
        {
            bleListener = new TcpListener(IPAddress.Loopback, options.BlePort);
            lanListener = new TcpListener(IPAddress.Loopback, options.LanPort);
            bleListener.Start();
            lanListener.Start();
            _ = AcceptAsync(bleListener, ServeGattAsync);
            _ = AcceptAsync(lanListener, ServeAccessCheckAsync);
            heartbeatTimer = new Timer(_ => ReleaseWidgetsWithoutHeartbeat(), null, 1000, 1000);
            JoinRelay();
        }

        public void Stop()
        {
            bleListener?.Stop();
            lanListener?.Stop();
            heartbeatTimer?.Dispose();
            LeaveRelay();
            lock (sync)
            {
                current?.Wire.Dispose();
                current = null;
            }
        }

        private static async Task AcceptAsync(TcpListener listener, Func<TcpClient, Task> serve)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => serve(client));
            }
        }

        private async Task ServeGattAsync(TcpClient client)
        {
            var link = new Link
            {
                Wire = new WireLink(client),
                Serializer = options.Type == 1 ? (IBluetoothSerializer)new JsonBluetoothSerializer() : new BinaryBluetoothSerializer()
            };
            lock (sync)
            {
                if (outOfRange)
                {
                    link.Wire.Dispose();
                    return;
                }
            }

            WireFrame frame;
            while ((frame = await link.Wire.ReceiveAsync().ConfigureAwait(false)) != null)
            {
                try
                {
                    if (frame.Op == WireOps.Write && frame.Service == mainService && frame.Characteristic == WriteCharacteristic)
                    {
                        link.Wire.Send(new WireFrame { Op = WireOps.Write });
                        try
                        {
                            if (!TakeFilePacket(link, frame.Data ?? new byte[0]))
                            {
                                Handle(link, frame.Data ?? new byte[0]);
                            }
                        }
                        catch (Exception exception) when (!(exception is IOException || exception is ObjectDisposedException))
                        {
                            Console.WriteLine("Could not answer a message: " + exception.Message);
                        }
                    }
                    else if (!AnswerUpdate(link, frame))
                    {
                        link.Wire.Send(Answer(link, frame));
                    }
                }
                catch (IOException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }

            lock (sync)
            {
                if (current == link)
                {
                    current = null;
                }
            }
            link.Wire.Dispose();
        }

        private WireFrame Answer(Link link, WireFrame frame)
        {
            bool main = frame.Service == mainService;
            bool dfu = frame.Service == DfuService && options.Type != 1 && frame.Characteristic == ButtonlessCharacteristic;
            switch (frame.Op)
            {
                case WireOps.Name:
                    lock (sync)
                    {
                        return new WireFrame { Op = WireOps.Name, Name = name };
                    }
                case WireOps.Services:
                    lock (sync)
                    {
                        current = link;
                    }
                    return new WireFrame { Op = WireOps.Services, Services = Layout() };
                case WireOps.Mtu:
                    link.Mtu = Math.Max(DefaultMtu, Math.Min(frame.Mtu ?? DefaultMtu, MaxMtu));
                    return new WireFrame { Op = WireOps.Mtu, Mtu = link.Mtu };
                case WireOps.Subscribe:
                case WireOps.Unsubscribe:
                    if (main && frame.Characteristic == WriteCharacteristic)
                    {
                        link.Subscribed = frame.Op == WireOps.Subscribe;
                    }
                    else if (!dfu)
                    {
                        break;
                    }
                    return new WireFrame { Op = frame.Op };
                case WireOps.Read:
                    if (main && frame.Characteristic == ReadCharacteristic)
                    {
                        return new WireFrame { Op = WireOps.Read, Data = NextChunk(link) };
                    }
                    break;
                case WireOps.Write:
                    // The buttonless DFU characteristic's enter-bootloader request is taken by
                    // AnswerUpdate (Updates.cs); other writes to it are only accepted.
                    if (dfu)
                    {
                        return new WireFrame { Op = WireOps.Write };
                    }
                    break;
            }
            return new WireFrame { Op = WireOps.Error, Message = string.Format("{0} is not supported on {1}/{2}.", frame.Op, frame.Service, frame.Characteristic) };
        }

        private List<WireService> Layout()
        {
            var services = new List<WireService>
            {
                new WireService
                {
                    Service = mainService,
                    Characteristics =
                    {
                        new WireCharacteristic { Characteristic = WriteCharacteristic, Properties = { "write", "notify" } },
                        new WireCharacteristic { Characteristic = ReadCharacteristic, Properties = { "read" } },
                    }
                }
            };
            if (options.Type != 1)
            {
                services.Add(new WireService
                {
                    Service = DfuService,
                    Characteristics = { new WireCharacteristic { Characteristic = ButtonlessCharacteristic, Properties = { "write", "notify" } } }
                });
            }
            return services;
        }

        /// <summary>
        /// The read characteristic serves each sent message as [length][payload], at most MTU - 3
        /// bytes a read; a read never runs into the next message. Nothing pending reads as empty.
        /// </summary>
        private static byte[] NextChunk(Link link)
        {
            lock (link)
            {
                if (link.Outgoing.Count == 0)
                {
                    return new byte[0];
                }
                var frame = link.Outgoing.Peek();
                var chunk = frame.Skip(link.Offset).Take(link.Mtu - 3).ToArray();
                link.Offset += chunk.Length;
                if (link.Offset == frame.Length)
                {
                    link.Outgoing.Dequeue();
                    link.Offset = 0;
                }
                return chunk;
            }
        }

        /// <summary>Queues the message for reading and notifies its 4-byte length on the write characteristic.</summary>
        private void Send(Link link, Message message)
        {
            if (link == null)
            {
                return;
            }
            Console.WriteLine("-> " + message.MessageType);
            if (link is RelayLink relayed)
            {
                SendToRelay(relayed, message);
                return;
            }
            var payload = link.Serializer.WriteMessage(message);
            if (payload != null)
            {
                SendRaw(link, payload);
            }
        }

        /// <summary>The LAN access check: [length][AccessRequest] in, [length][AccessStatus] out, binary.</summary>
        private async Task ServeAccessCheckAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var header = new byte[4];
                    await stream.ReadExactlyAsync(header).ConfigureAwait(false);
                    var length = BitConverter.ToInt32(header, 0);
                    if (length <= 0 || length > 4096)
                    {
                        return;
                    }
                    var body = new byte[length];
                    await stream.ReadExactlyAsync(body).ConfigureAwait(false);

                    var serializer = new BinaryBluetoothSerializer();
                    var request = serializer.ReadMessage(body);
                    if (request == null || request.MessageType != MessageTypes.AccessRequest)
                    {
                        return;
                    }
                    var access = MessageSerializer.DeserializeObject<AccessRequest>(request.Data);
                    bool known;
                    lock (sync)
                    {
                        known = FindUser(access.UserId) != null;
                    }
                    var reply = serializer.WriteMessage(new Message(MessageTypes.AccessStatus, new AccessStatus { HasAccess = known }));
                    var bytes = BitConverter.GetBytes(reply.Length).Concat(reply).ToArray();
                    await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // A short or broken request gets no answer, as the phone's timeout expects.
                }
            }
        }

        // What the coach does on its own (its console). Each returns false when no phone is connected.

        /// <summary>Asks the connected phone's user whether they own the coach.</summary>
        public bool PromptClaimOwner()
        {
            lock (sync)
            {
                Send(current, new Message(MessageTypes.CoachChangeUserRole, null));
                return current != null;
            }
        }

        /// <summary>Removes the connected phone's user from the coach's users and tells the phone.</summary>
        public bool RemovePhoneAccess()
        {
            lock (sync)
            {
                var user = current?.User;
                if (user == null)
                {
                    return false;
                }
                users.Remove(user);
                current.User = null;
                Send(current, new Message(MessageTypes.SystemRemoveUser, new UserProfile { UserId = user.UserId }));
                return true;
            }
        }

        public bool EndServiceMode()
        {
            lock (sync)
            {
                serviceUntil = null;
                Send(current, new Message(MessageTypes.ServiceMode, new ServiceModeData { State = ServiceModeState.Exit }));
                return current != null;
            }
        }

        public bool ChangeHomePage(int pageId)
        {
            lock (sync)
            {
                homePageId = pageId;
                Send(current, new Message(MessageTypes.HomePageChanged, pageId));
                return current != null;
            }
        }

        /// <summary>Switches the coach to another system (UI); the phone is told to fetch it.</summary>
        public bool ChangeUi(int systemId)
        {
            lock (sync)
            {
                this.systemId = systemId;
                LoadUi();
                Send(current, new Message(MessageTypes.UpdateData, VersionCheck()));
                return current != null;
            }
        }

        /// <summary>Drops the phone's link as a radio out of range would, and answers no central until back in range.</summary>
        public void GoOutOfRange()
        {
            lock (sync)
            {
                outOfRange = true;
                current?.Wire.Dispose();
                current = null;
            }
        }

        public void ComeBackInRange()
        {
            lock (sync)
            {
                outOfRange = false;
            }
        }
    }
}
