/*
 * Platform Bluetooth contract that is also a connection factory. CommunicationCenter gets it
 * through DependencyService, subscribes to BluetoothError and OnConnecting, and adds it to its
 * factories. It lists paired devices, starts discovery, connects through the factory, and
 * disconnects on removal. After a Bluetooth connection it reads the MPV values from it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolreDor.DeviceInformation;
using SolreDor.EventArguments;
using IxlaRo.Interfaces;

namespace SolreDor
{
    public interface IBluetooth : IConnectionFactory
    {
        List<AvailableDevice> DiscoveredDevices { get; set; }

        event EventHandler<BluetoothEventArgs> BluetoothError;
        event EventHandler<BTPairedEventArgs> PairingComplete;
        event EventHandler<BluetoothEventArgs> BluetoothMessage;
        event EventHandler DiscoveryComplete;

        void OnBluetoothError(BluetoothEventArgs args);
        void OnBluetoothMessage(BluetoothEventArgs args);
        void OnConnected();
        void OnDiscoveryComplete();

        IEnumerable<AvailableDevice> PairedDevices();
        void DiscoverDevices();
        /// <summary>
        /// Close passes its unpair flag through to this call.
        /// </summary>
        void Disconnect(bool unpair = false);
        Task<bool> IsEnabled();
        bool IsLocationEnabled();
        Task<bool> CheckPermissions();
        void OpenSystemLocationSetting();
        
        string MacAddress();

        void CompleteSoftwareUpdate(bool retry);
        /// <summary>
        /// Read by UpdateMPV right after a Bluetooth connection is created.
        /// </summary>
        int GetMajorMPV();
        int GetMinorMPV();
    }
}
