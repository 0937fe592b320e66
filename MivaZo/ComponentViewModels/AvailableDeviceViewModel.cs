/*
 * Wraps one discovered device as a selectable list entry, with Name reading and writing straight
 * through to the Device. Selecting it either reports an existing connection to the parent page or
 * starts a new one. Before a new connection starts, any web-server link is removed and any
 * Bluetooth link is switched away.
 */
using SolreDor;
using SolreDor.DeviceInformation;
using System;

namespace MivaZo.ComponentViewModels
{
    /// <summary>
    /// A SelectableListItemViewModel for an available device
    /// </summary>
    public class AvailableDeviceViewModel : SelectableListItemViewModel
    {
        #region Properties
        public override string Name {
            get {
                return Device.Name;
            }
            set
            {
                Device.Name = value;
            }
        }

        /// <summary>
        /// The AvailableDevice managed by this class.
        /// </summary>
        /// <value>The device.</value>
        public AvailableDevice Device { get; set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// An Action to call when this device is selected.
        /// </summary>
		public override void Selected()
		{
            // The reconnect flag is cleared first, so the selection is treated as a fresh choice
            // whichever branch runs.
            CommunicationCenter.GetInstance().IsReconnectingToCoach = false;
            // Compares this device's address with the device cached in the parent's settings. A
            // match means the link already exists, so only the parent's connection handler runs.
            if (CommunicationCenter.DeviceCurrentlyConnected(Device.Address, Parent.SettingsAccessor.GetCachedDevice())) {
				Parent.OnConnection();
            } else {
                MakeConnection();
            }
		}
        #endregion

        #region Private Methods

        private void MakeConnection() {
            CommunicationCenter comm = CommunicationCenter.GetInstance();
            if (comm.IsInternetConnected) {
                comm.RemoveWebServer();
            }
            // An open Bluetooth link is switched away and the global processing flag is cleared
            // before the new connection is requested.
            if (comm.IsBluetoothConnected) {
                comm.SwitchCoaches();
                BaseViewModel.IsProcessing = false;
            }
            // IsBusy is set before Connect, so a repeated selection while the parent is busy
            // starts no second connection attempt from here.
            if (!Parent.IsBusy) {
                Parent.IsBusy = true;
                Device.Connector.Connect(Device, false);
            }
        }
        #endregion
    }
}
