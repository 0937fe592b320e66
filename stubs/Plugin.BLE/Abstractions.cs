// Stand-in for the Plugin.BLE package (not served here): the contracts, enums, event args and
// exception the app calls, in the namespaces it imports. The radio behind them is in Radio.cs.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.Contracts
{
    /// <summary>
    /// Only Off and On exist here; Plugin.BLE's BluetoothState also has states such as Unknown,
    /// Unavailable, TurningOn and TurningOff.
    /// </summary>
    public enum BluetoothState { Off, On }

    /// <summary>
    /// Plugin.BLE's ScanMode also offers Passive, LowPower and LowLatency; only Balanced exists
    /// here.
    /// </summary>
    public enum ScanMode { Balanced }

    public interface IBluetoothLE
    {
        IAdapter Adapter { get; }
        BluetoothState State { get; }
        event EventHandler<BluetoothStateChangedArgs> StateChanged;
    }

    public interface IAdapter
    {
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        ScanMode ScanMode { get; set; }
        IReadOnlyList<IDevice> ConnectedDevices { get; }
        Task StartScanningForDevicesAsync(Guid[] serviceUuids, Func<IDevice, bool> deviceFilter, bool allowDuplicatesKey, CancellationToken cancellationToken);
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters, CancellationToken cancellationToken);
        Task DisconnectDeviceAsync(IDevice device);
        IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices(Guid[] services);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get; }
        Task<IService> GetServiceAsync(Guid id);
        Task<int> RequestMtuAsync(int requestValue);
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        byte[] Value { get; }
        bool CanRead { get; }
        Task<(byte[] data, int resultCode)> ReadAsync();
        Task<int> WriteAsync(byte[] data);
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
    }
}

namespace Plugin.BLE.Abstractions
{
    public enum ConnectionParameterSet { None }

    public struct ConnectParameters
    {
        // Nothing to tune on the stand-in's TCP link, so the settings are not kept.
        public ConnectParameters(bool autoConnect, bool forceBleTransport, ConnectionParameterSet connectionParameterSet)
        {
        }
    }

    public enum AdvertisementRecordType { CompleteLocalName }

    public class AdvertisementRecord
    {
        public AdvertisementRecord(AdvertisementRecordType type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        public AdvertisementRecordType Type { get; }
        public byte[] Data { get; }
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    /// <summary>
    /// Unlike Plugin.BLE's class, this one carries no ErrorMessage.
    /// </summary>
    public class DeviceErrorEventArgs : DeviceEventArgs
    {
    }

    /// <summary>
    /// Plugin.BLE's args also carry OldState; only NewState exists here.
    /// </summary>
    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public BluetoothState NewState { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public ICharacteristic Characteristic { get; set; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(string message) : base(message)
        {
        }
    }
}
