// Stand-in for the Plugin.BLE package (not served here): CrossBluetoothLE.Current is a radio whose
// devices are the coach stand-ins named in the setting BLE_PERIPHERALS, reached over TCP (Wire.cs
// describes the wire). A device once connected counts as paired for the rest of the run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Wire;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        private static readonly Lazy<IBluetoothLE> current = new Lazy<IBluetoothLE>(() => new BluetoothLE());

        public static IBluetoothLE Current => current.Value;
    }

    internal class BluetoothLE : IBluetoothLE
    {
        public IAdapter Adapter { get; } = new Adapter();

        // The stand-in radio is always on, so StateChanged is never raised.
        public BluetoothState State => BluetoothState.On;

        public event EventHandler<BluetoothStateChangedArgs> StateChanged;
    }

    internal class Adapter : IAdapter
    {
        private readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        private readonly List<Device> paired = new List<Device>();

        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;

        /// <summary>
        /// Stored but never read, so it has no effect here; Plugin.BLE passes the mode to the
        /// Android scanner.
        /// </summary>
        public ScanMode ScanMode { get; set; }

        public IReadOnlyList<IDevice> ConnectedDevices
        {
            get { lock (devices) return devices.Values.Where(d => d.Link != null).ToList(); }
        }

        private static IEnumerable<string> Peripherals()
        {
            return (Environment.GetEnvironmentVariable("BLE_PERIPHERALS") ?? "").Split(',').Select(a => a.Trim()).Where(a => a.Length > 0);
        }

        /// <summary>One device object per address, so the same device is always the same reference.</summary>
        private Device DeviceAt(string address)
        {
            lock (devices)
            {
                if (!devices.TryGetValue(address, out var device))
                {
                    devices[address] = device = new Device(this, address);
                }
                return device;
            }
        }

        /// <summary>
        /// Asks every peripheral its name about once a second until the token fires (once, for a
        /// token that cannot fire) and raises DeviceDiscovered for each that answers, again only when
        /// its name changed. The filters are not applied: the app passes none.
        /// </summary>
        public async Task StartScanningForDevicesAsync(Guid[] serviceUuids, Func<IDevice, bool> deviceFilter, bool allowDuplicatesKey, CancellationToken cancellationToken)
        {
            var reported = new HashSet<string>();
            while (!cancellationToken.IsCancellationRequested)
            {
                foreach (var address in Peripherals())
                {
                    var name = await AskNameAsync(address);
                    if (name != null && !cancellationToken.IsCancellationRequested && reported.Add(address + "\n" + name))
                    {
                        var device = DeviceAt(address);
                        device.Name = name;
                        DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
                    }
                }

                // With a token that cannot fire, Plugin.BLE would scan until its ScanTimeout ran
                // out; here one pass over the peripherals ends the scan.
                if (!cancellationToken.CanBeCanceled)
                {
                    return;
                }
                try
                {
                    await Task.Delay(1000, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        private static async Task<string> AskNameAsync(string address)
        {
            try
            {
                using (var link = await Device.OpenWireAsync(address))
                {
                    link.Send(new WireFrame { Op = WireOps.Name });
                    var answer = link.ReceiveAsync();
                    if (await Task.WhenAny(answer, Task.Delay(1000)) != answer)
                    {
                        return null;
                    }
                    return answer.Result?.Name;
                }
            }
            catch (Exception)
            {
                // A peripheral that is down or does not answer is out of range.
                return null;
            }
        }

        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters)
        {
            return ((Device)device).ConnectAsync(CancellationToken.None);
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters, CancellationToken cancellationToken)
        {
            var address = Peripherals().FirstOrDefault(a => Device.IdOf(a) == deviceGuid);
            if (address == null)
            {
                throw new DeviceConnectionException(string.Format("Device {0} is not in range.", deviceGuid));
            }

            var device = DeviceAt(address);
            await device.ConnectAsync(cancellationToken);
            return device;
        }

        public async Task DisconnectDeviceAsync(IDevice device)
        {
            var link = ((Device)device).Link;
            if (link != null)
            {
                link.Close();
                await link.Closed;
            }
        }

        /// <summary>Devices connected during this run that declared one of the services.</summary>
        public IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices(Guid[] services)
        {
            lock (devices)
            {
                return paired.Where(d => services == null || services.Length == 0 || d.ServiceIds.Any(services.Contains)).ToList();
            }
        }

        internal void OnConnected(Device device)
        {
            lock (devices)
            {
                if (!paired.Contains(device))
                {
                    paired.Add(device);
                }
            }
        }

        internal void OnLinkClosed(Device device, bool lost)
        {
            if (lost)
            {
                DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = device });
            }
            else
            {
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            }
        }
    }

    internal class Device : IDevice
    {
        private readonly Adapter adapter;
        private readonly string address;

        public Device(Adapter adapter, string address)
        {
            this.adapter = adapter;
            this.address = address;
            Id = IdOf(address);
        }

        public Guid Id { get; }
        public string Name { get; set; }
        /// <summary>
        /// Only a CompleteLocalName record built from the name received over TCP is given, and none
        /// before a name is known; Plugin.BLE reports the records the device actually advertised.
        /// </summary>
        public IReadOnlyList<AdvertisementRecord> AdvertisementRecords =>
            Name == null ? new AdvertisementRecord[0] : new[] { new AdvertisementRecord(AdvertisementRecordType.CompleteLocalName, Encoding.UTF8.GetBytes(Name)) };

        internal GattLink Link { get; private set; }
        internal List<Guid> ServiceIds { get; private set; } = new List<Guid>();

        /// <summary>A device's id stays the same for its address from run to run.</summary>
        internal static Guid IdOf(string address)
        {
            using (var md5 = MD5.Create())
            {
                // The address's MD5 hash fills the Guid's 16 bytes, so equal address strings give
                // equal ids; Plugin.BLE takes the id from the platform instead.
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(address)));
            }
        }

        internal static async Task<WireLink> OpenWireAsync(string address)
        {
            var colon = address.LastIndexOf(':');
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(address.Substring(0, colon), int.Parse(address.Substring(colon + 1))).ConfigureAwait(false);
            }
            catch
            {
                client.Dispose();
                throw;
            }
            return new WireLink(client);
        }

        internal async Task ConnectAsync(CancellationToken cancellationToken)
        {
            // A link the app has closed may still be ending; a connect waits for that and opens a new one.
            var current = Link;
            if (current != null)
            {
                if (!current.ClosedHere)
                {
                    return;
                }
                await current.Closed;
            }

            var cancelled = Task.Delay(Timeout.Infinite, cancellationToken);
            var opening = OpenLinkAsync();
            if (await Task.WhenAny(opening, cancelled) != opening)
            {
                _ = opening.ContinueWith(t => t.Result.Close(), TaskContinuationOptions.OnlyOnRanToCompletion);
                throw new TaskCanceledException();
            }

            GattLink link;
            try
            {
                link = await opening;
            }
            catch (Exception exception)
            {
                throw new DeviceConnectionException(string.Format("Could not connect to {0}: {1}", Name ?? address, exception.Message));
            }

            Link = link;
            ServiceIds = link.Services.Select(s => s.Id).ToList();
            adapter.OnConnected(this);
        }

        private async Task<GattLink> OpenLinkAsync()
        {
            var link = new GattLink(this, await OpenWireAsync(address).ConfigureAwait(false));
            try
            {
                Name = (await link.RequestAsync(new WireFrame { Op = WireOps.Name }).ConfigureAwait(false)).Name;
                var declared = await link.RequestAsync(new WireFrame { Op = WireOps.Services }).ConfigureAwait(false);
                link.Services = (declared.Services ?? new List<WireService>()).Select(s => new Service(link, s)).ToList();
                return link;
            }
            catch
            {
                link.Close();
                throw;
            }
        }

        /// <summary>Called once the link's reader has stopped; only the device's current link is reported.</summary>
        internal void OnLinkClosed(GattLink link, bool lost)
        {
            if (Link != link)
            {
                return;
            }
            Link = null;
            adapter.OnLinkClosed(this, lost);
        }

        public Task<IService> GetServiceAsync(Guid id)
        {
            return Task.FromResult<IService>(Link?.Services.FirstOrDefault(s => s.Id == id));
        }

        public async Task<int> RequestMtuAsync(int requestValue)
        {
            var answer = await Link.RequestAsync(new WireFrame { Op = WireOps.Mtu, Mtu = requestValue });
            return answer.Mtu.Value;
        }
    }

    /// <summary>
    /// A connected device's link: one request at a time, answers matched in order, notifications
    /// raised one after another off the reading thread.
    /// </summary>
    internal class GattLink
    {
        private readonly Device device;
        private readonly WireLink wire;
        private readonly SemaphoreSlim turn = new SemaphoreSlim(1, 1);
        private TaskCompletionSource<WireFrame> pending;
        private string pendingOp;
        private bool open = true;
        private bool closedHere;
        private bool ended;

        public GattLink(Device device, WireLink wire)
        {
            this.device = device;
            this.wire = wire;
            Closed = Task.Run(ReadAsync);
        }

        public List<Service> Services { get; set; } = new List<Service>();

        /// <summary>Completes once the link has closed and the device's close event was raised.</summary>
        public Task Closed { get; }

        public bool ClosedHere
        {
            get { lock (this) return closedHere; }
        }

        public void Close()
        {
            lock (this)
            {
                closedHere = true;
            }
            wire.Dispose();
        }

        private Exception Dropped(string op)
        {
            var doing = op == WireOps.Write ? "writing" : op == WireOps.Read ? "reading" : "asking " + op;
            return new Exception(string.Format("Device {0} disconnected while {1}.", device.Name, doing));
        }

        public async Task<WireFrame> RequestAsync(WireFrame request)
        {
            await turn.WaitAsync().ConfigureAwait(false);
            try
            {
                var answer = new TaskCompletionSource<WireFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (this)
                {
                    if (!open)
                    {
                        throw Dropped(request.Op);
                    }
                    pending = answer;
                    pendingOp = request.Op;
                }

                try
                {
                    wire.Send(request);
                }
                catch (Exception)
                {
                    throw Dropped(request.Op);
                }

                var frame = await answer.Task.ConfigureAwait(false);
                if (frame.Op == WireOps.Error)
                {
                    throw new Exception(frame.Message);
                }
                return frame;
            }
            finally
            {
                turn.Release();
            }
        }

        private async Task ReadAsync()
        {
            var raised = Task.CompletedTask;
            WireFrame frame;
            while ((frame = await wire.ReceiveAsync().ConfigureAwait(false)) != null)
            {
                if (frame.Op == WireOps.Notify)
                {
                    var characteristic = Services.FirstOrDefault(s => s.Id == frame.Service)?.Characteristics.FirstOrDefault(c => c.Id == frame.Characteristic);
                    var data = frame.Data ?? new byte[0];
                    if (characteristic != null)
                    {
                        raised = raised.ContinueWith(_ => characteristic.OnValueUpdated(data), TaskScheduler.Default);
                    }
                }
                else if (frame.Op == WireOps.Disconnect)
                {
                    ended = true;
                }
                else
                {
                    TaskCompletionSource<WireFrame> answer;
                    lock (this)
                    {
                        answer = pending;
                        pending = null;
                    }
                    answer?.TrySetResult(frame);
                }
            }

            wire.Dispose();
            TaskCompletionSource<WireFrame> unanswered;
            string op;
            bool lost;
            lock (this)
            {
                open = false;
                unanswered = pending;
                op = pendingOp;
                pending = null;
                lost = !closedHere && !ended;
            }
            unanswered?.TrySetException(Dropped(op));
            await raised.ContinueWith(_ => device.OnLinkClosed(this, lost), TaskScheduler.Default).ConfigureAwait(false);
        }
    }

    internal class Service : IService
    {
        public Service(GattLink link, WireService declared)
        {
            Id = declared.Service;
            Characteristics = declared.Characteristics.Select(c => new Characteristic(link, Id, c)).ToList();
        }

        public Guid Id { get; }
        public List<Characteristic> Characteristics { get; }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            return Task.FromResult<ICharacteristic>(Characteristics.FirstOrDefault(c => c.Id == id));
        }
    }

    internal class Characteristic : ICharacteristic
    {
        private readonly GattLink link;
        private readonly Guid serviceId;
        private readonly List<string> properties;

        public Characteristic(GattLink link, Guid serviceId, WireCharacteristic declared)
        {
            this.link = link;
            this.serviceId = serviceId;
            Id = declared.Characteristic;
            properties = declared.Properties;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Guid Id { get; }
        public byte[] Value { get; private set; }
        public bool CanRead => properties.Contains("read");

        private WireFrame Frame(string op, byte[] data = null)
        {
            return new WireFrame { Op = op, Service = serviceId, Characteristic = Id, Data = data };
        }

        /// <summary>
        /// No CanRead check is made, so a read of a characteristic without the read property still
        /// goes to the peripheral, where Plugin.BLE throws InvalidOperationException; the result
        /// code here is fixed at 0 and a failure arrives as an exception from RequestAsync.
        /// </summary>
        public async Task<(byte[] data, int resultCode)> ReadAsync()
        {
            var answer = await link.RequestAsync(Frame(WireOps.Read));
            Value = answer.Data ?? new byte[0];
            return (Value, 0);
        }

        /// <summary>
        /// No write-property check is made and the result is fixed at 0; Plugin.BLE throws
        /// InvalidOperationException when CanWrite is false, a property this interface lacks.
        /// </summary>
        public async Task<int> WriteAsync(byte[] data)
        {
            await link.RequestAsync(Frame(WireOps.Write, data));
            return 0;
        }

        /// <summary>
        /// Sent without checking that the characteristic supports notifications; Plugin.BLE throws
        /// InvalidOperationException when CanUpdate is false.
        /// </summary>
        public Task StartUpdatesAsync()
        {
            return link.RequestAsync(Frame(WireOps.Subscribe));
        }

        public Task StopUpdatesAsync()
        {
            return link.RequestAsync(Frame(WireOps.Unsubscribe));
        }

        internal void OnValueUpdated(byte[] data)
        {
            Value = data;
            ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs { Characteristic = this });
        }
    }
}
