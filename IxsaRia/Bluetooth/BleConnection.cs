/*
 * Manages a Bluetooth LE link to a coach through Plugin.BLE. It scans for devices, connects either
 * to a discovered item or to a stored device id, and picks the coach kind from which of three main
 * services the device exposes. SetCharacteristics builds a BleSocket for messages (plus a
 * FirmwareSocket on Btom kinds) and chooses a JSON or binary serializer; SendMessage writes
 * through that socket, and incoming bytes go into readQueue for ProcessMessages. A firmware update
 * runs as a chain: SendMessage keeps the zip and pings the FirmwareSocket, a reply of 1 triggers
 * EnterDfuMode, which rescans for the DFU-named device and reconnects, and SetCharacteristics then
 * streams the file over a DfuSocket. Link loss, disconnect and adapter power-off all lead into
 * DestroyConnection, which tears down the sockets and raises BluetoothError.
 */
using IxlaRo.MessagingStack.EventArgClasses;
using IxlaRo.MessagingStack;
using SolreDor;
using SolreDor.DeviceInformation;
using SolreDor.EventArguments;
using IxlaRo.Serializers;
using IxlaRo.Interfaces;
using IxlaRo;
using Logging;
using MessagingEnums = IxlaRo.MessagingStack.MessagingEnums;
using MessagingStackClasses = IxlaRo.MessagingStack;
using MessageData = IxlaRo.MessagingStack.MessageData;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Abstractions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System;
using Xamarin.Forms;
using CommunicationCenter = SolreDor.CommunicationCenter;
using static IxsaTec.Util.ThreadRunnerAccess;
using static SoldeVo.Enums.Coach;
using IxsaTec.CustomExceptions;

namespace IxsaRia.Bluetooth
{
	/// <summary>
	/// Acts both as the connection and as the factory that creates it; the constructor adds itself
	/// to Children, so CloseAllConnections and CloseConnection act on this one link.
	/// </summary>
	public class BleConnection : Connection, IBluetooth, IConnectionFactory
	{
		#region Fields

		/// <summary>
		/// Chosen in SetupMainSocket and replaced by BinaryBluetoothSerializer in PassUp or
		/// SendMessage; SendMessage uses it without a null check, so a connect must have found a
		/// main service first, while GetMajorMPV and GetMinorMPV fall back to defaults when it is
		/// null.
		/// </summary>
		protected IBluetoothSerializer serializer;

		/// <summary>
		/// SetupMainSocket probes these three service ids in the order Pi, Btom, BtomPlus, and the
		/// first one found decides CoachType; PairedDevices asks the system only for the first two.
		/// </summary>
		protected Guid coachServiceGuid = new Guid("78b90647-dda3-484f-b6e6-b93d9e991314");
		protected Guid btomServiceGuid = new Guid("78b90647-dda3-484f-b6e6-b93d9e99131b");
		protected Guid btomPlusServiceGuid = new Guid("78b90647-dda3-484f-b6e6-b93d9e99131c");
		/// <summary>
		/// Hosts both the FirmwareSocket (prepare characteristic) on a running Btom coach and the
		/// DfuSocket (control and data characteristics) once the coach advertises a DFU name.
		/// </summary>
		protected Guid dfuServiceGuid = new Guid("0000fe59-0000-1000-8000-00805f9b34fb");
		/// <summary>
		/// Every main-service kind uses this same write and read characteristic pair.
		/// </summary>
		protected Guid writeCharacteristicGuid = new Guid("13333333-3333-3333-3333-333333330003");
		protected Guid readCharacteristicGuid = new Guid("13333333-3333-3333-3333-333333330004");
		protected Guid dfuPrepareCharacteristicGuid = new Guid("8ec90003-f315-4f60-9fb8-838830daea50");
		protected Guid firmwareControlCharacteristicGuid = new Guid("8ec90001-f315-4f60-9fb8-838830daea50");
		protected Guid firmwareDataCharacteristicGuid = new Guid("8ec90002-f315-4f60-9fb8-838830daea50");

		/// <summary>
		/// Advertised-name prefix that UpdateDiscovered and PairedDevices treat as hidden; the
		/// shown name then comes from the advertisement or from settings.
		/// </summary>
		private readonly string HIDDEN_COACH_NAME = "ignore";
		private readonly string DEFAULT_COACH_NAME = "23-COACH-123";
		/// <summary>
		/// Names a coach advertises after rebooting for an update; EnterDfuMode and
		/// SetCharacteristics match them exactly.
		/// </summary>
		private readonly string BTOM_DFU_NAME = "DfuTarg";
		private readonly string ATCBTOM_DFU_NAME = "ATCBTOM";

		/// <summary>
		/// BleSocket carries normal traffic, FirmwareSocket only asks the coach to enter DFU mode,
		/// and DfuSocket streams the firmware file after the reconnect.
		/// </summary>
		private BleSocket BleSocket;
		private FirmwareSocket FirmwareSocket;
		private DfuSocket DfuSocket;

		/// <summary>
		/// Set by UpdateDiscovered when a hidden-name coach has no usable real name, which makes
		/// RunDiscovery scan once more; reset after each scan.
		/// </summary>
		private bool foundHiddenDuringDiscovery = false;
		/// <summary>
		/// Null means unknown: IsEnabled waits while it is null, and Connect fails unless it is
		/// true.
		/// </summary>
		protected bool? isBluetoothEnabled = null;

		/// <summary>
		/// Set only after a successful Connect; DestroyConnection uses it to tell a live link being
		/// lost (teardown and Dispose) from a mere attempt.
		/// </summary>
		protected object connectedDevice = null;
		/// <summary>
		/// Counts rescans in RunDiscovery so the hidden-device retry happens at most once per
		/// discovery.
		/// </summary>
		private int scanRetry = 0;

		/// <summary>
		/// Filled by MainSocketMessageReceived and drained by ProcessMessages; DestroyConnection
		/// replaces it with a fresh queue so bytes from a dropped link are not processed later.
		/// </summary>
		protected ConcurrentQueue<byte[]> readQueue = null;

		/// <summary>
		/// Set in SendMessage when firmware is sent and cleared by CompleteSoftwareUpdate(false) or
		/// the final DfuSocket message; while it is set, Disconnect and OnConnected do nothing, and
		/// SetCharacteristics routes a DFU-named device to the DfuSocket.
		/// </summary>
		private bool PerformingSoftwareUpdate = false;
		private bool SoftwareUpdateFailed = false;
		/// <summary>
		/// Kept so a failed DFU transfer can be resent by CompleteSoftwareUpdate(true).
		/// </summary>
		private byte[] SoftwareUpdateFile;
		/// <summary>
		/// Undefined whenever no main socket is working; SendMessage reads it to choose
		/// FileTransfer access for Btom kinds.
		/// </summary>
		private CoachType CoachType = CoachType.Undefined;

		#endregion Fields

		#region Events

		public event EventHandler<BluetoothEventArgs> BluetoothError;
		public event EventHandler<BTPairedEventArgs> PairingComplete;
		public event EventHandler<BluetoothEventArgs> BluetoothMessage;
		public event EventHandler DiscoveryComplete;
		public event EventHandler<ConnectionCreatedEventArgs> OnConnectionCreated;
		public event EventHandler<ConnectionEventArgs> OnConnecting;
		public event EventHandler<ConnectionEventArgs> ConnectionStatusChanged;
		public event EventHandler<EventArgs> OnFactoryDisposed;

		#endregion Events

		#region Properties

		public List<AvailableDevice> DiscoveredDevices { get; set; } = new List<AvailableDevice>();
		public IDevice Device { get; set; }
		public bool Paired { get; set; }

		/// <summary>
		/// Device this object dropped itself; HandleDisconnect ignores the adapter's disconnect
		/// event for it so the drop is not reported as coach-initiated. Cleared on reconnecting to
		/// that device or in OnConnected.
		/// </summary>
		private IDevice LastDisconnectedDevice { get; set; }

		#endregion Properties

		#region Public Methods

		/// <summary>
		/// Subscribes to adapter-wide events on the shared CrossBluetoothLE instance, so this
		/// object hears disconnects of any device; HandleDisconnect filters them only by
		/// LastDisconnectedDevice.
		/// </summary>
		public BleConnection()
		{
			this.Children.Add(this);
			CrossBluetoothLE.Current.Adapter.DeviceConnectionLost += HandleConnectionLost;
			CrossBluetoothLE.Current.Adapter.DeviceDisconnected += HandleDisconnect;
			CrossBluetoothLE.Current.StateChanged += BluetoothStateChanged;
			readQueue = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
		}

		/// <summary>
		/// Raises OnConnecting with Connecting, then ends with either Fail or, on success,
		/// OnConnectionCreated through OnConnected. A string is taken as a known device id and
		/// anything else as a BluetoothItem. With delay, it polls up to five times one second apart
		/// for Bluetooth to be enabled; if it becomes enabled at 2.5 s, the fourth check sees it at
		/// about 3 s.
		/// </summary>
		public async void Connect(object device, bool delay = false)
		{
			var connected = false;

			if (delay)
			{
				for (var i = 0; i < 5; i++)
				{
					if (isBluetoothEnabled == true)
					{
						break;
					}
					await Task.Delay(1000);
				}
			}

			// Without delay, an unknown (null) state also fails at once.
			if (isBluetoothEnabled != true)
			{
				MakeAndRaiseConnectingStatus(ConnectionEventArgs.ConnectionStatus.Fail, device);
				return;
			}

			MakeAndRaiseConnectingStatus(ConnectionEventArgs.ConnectionStatus.Connecting, device);

			try
			{
				if (device is string)
				{
					connected = await ConnectToKnownDevice(device as string);
				}
				else
				{
					connected = await ConnectToFoundDevice(device as BluetoothItem);
				}

				if (connected)
				{
					connectedDevice = device;
					OnConnected();
				}
				else
				{
					// A failed attempt clears the coach kind and tears down any sockets
					// SetCharacteristics built before failing.
					CoachType = CoachType.Undefined;
					BleSocket?.Teardown();
					FirmwareSocket?.Teardown();
					MakeAndRaiseConnectingStatus(ConnectionEventArgs.ConnectionStatus.Fail, device);
				}
			}
			catch (DeviceConnectionException exception)
			{
				// A device connection failure on a stored id drops the name saved for that id and
				// is reported as PairingCleared with ForceSwitch.
				if (device is string)
				{
					CommunicationCenter.GetInstance().SettingsAccessor.ClearCoachName(device as string);
				}

				var notification = new MessageData.Notification();
				notification.Message = exception.Message;
				notification.NotificationType = MessageData.Notification.NotificationTypes.Ok;

				OnBluetoothError(new BluetoothEventArgs { EventType = (int)BluetoothEventArgs.EventTypes.PairingCleared, Exception = exception, Message = exception.Message, Notification = notification, Device = device, ForceSwitch = true });
			}
			catch (TaskCanceledException exception)
			{
				// Cancellation also clears the stored name for an id but is reported as
				// ConnectionFailed.
				if (device is string)
				{
					CommunicationCenter.GetInstance().SettingsAccessor.ClearCoachName(device as string);
				}

				var notification = new MessageData.Notification();
				notification.Message = exception.Message;
				notification.NotificationType = MessageData.Notification.NotificationTypes.Ok;

				OnBluetoothError(new BluetoothEventArgs { EventType = (int)BluetoothEventArgs.EventTypes.ConnectionFailed, Exception = exception, Message = exception.Message, Notification = notification, Device = device, ForceSwitch = true });
			}
			catch (Exception exception)
			{
				// Any other exception leaves the saved settings alone and is reported without
				// ForceSwitch.
				Logger.Log(String.Format("Connect caught an exception: {0}", exception));

				var notification = new MessageData.Notification();
				notification.Message = exception.Message;
				notification.NotificationType = MessageData.Notification.NotificationTypes.Ok;

				OnBluetoothError(new BluetoothEventArgs { EventType = (int)BluetoothEventArgs.EventTypes.ConnectionFailed, Exception = exception, Message = exception.Message, Notification = notification, Device = device });
			}
		}

		private void MakeAndRaiseConnectingStatus(ConnectionEventArgs.ConnectionStatus status, object device)
		{
			var cea = new ConnectionEventArgs { Status = status, Type = ConnectionEventArgs.ConnectionType.Bluetooth, Device = device };
			RaiseOnConnecting(cea);
		}

		private void RaiseOnConnecting(ConnectionEventArgs args)
		{
			if (this.OnConnecting != null)
			{
				this.OnConnecting(this, args);
			}
		}

		/// <summary>
		/// An item with no platform device, such as the iOS entries PairedDevices builds from
		/// settings, falls back to connecting by its Address as a known id. Returns false without
		/// connecting if the adapter already lists the device as connected. If setup fails it calls
		/// Disconnect, which, unless an update is running, records the device so the resulting
		/// disconnect event is ignored.
		/// </summary>
		private async Task<bool> ConnectToFoundDevice(BluetoothItem device)
		{
			var selectedDevice = device?.PlatformInstance as IDevice;

			if (selectedDevice == null)
			{
				if (String.IsNullOrEmpty(device?.Address))
				{
					return false;
				}

				return await ConnectToKnownDevice(device.Address);
			}

			if (CrossBluetoothLE.Current.Adapter.ConnectedDevices.Contains(selectedDevice))
			{
				return false;
			}

			// Clearing the marker lets later disconnect events for this device be reported again.
			if (selectedDevice == LastDisconnectedDevice)
			{
				LastDisconnectedDevice = null;
			}

			// Uses autoConnect off and forces the BLE transport.
			ConnectParameters parameters = new ConnectParameters(false, true, ConnectionParameterSet.None);
			await CrossBluetoothLE.Current.Adapter.ConnectToDeviceAsync(selectedDevice, parameters);

			// Device is assigned before setup so that Disconnect on failure targets it.
			Device = selectedDevice;
			var setup = await SetCharacteristics(selectedDevice);

			if (setup)
			{
				// Address holds the device id string, which Restart and CloseConnection later
				// compare against and reconnect with.
				Address = selectedDevice.Id.ToString();
				Paired = true;
				Name = selectedDevice.Name;
			}
			else
			{
				Disconnect();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Parses the id as a Guid, so a non-Guid string throws and ends in Connect's general
		/// catch; the attempt is cancelled after 3000 ms.
		/// </summary>
		private async Task<bool> ConnectToKnownDevice(string guid)
		{
			var cancellationTokenSource = new CancellationTokenSource(3000);

			ConnectParameters parameters = new ConnectParameters(false, true, ConnectionParameterSet.None);
			var knownDevice = await CrossBluetoothLE.Current.Adapter.ConnectToKnownDeviceAsync(Guid.Parse(guid), parameters, cancellationTokenSource.Token);

			if (knownDevice == null)
			{
				return false;
			}

			Device = knownDevice;

			if (Device == LastDisconnectedDevice)
			{
				LastDisconnectedDevice = null;
			}

			var setup = await SetCharacteristics(knownDevice);

			if (setup)
			{
				Address = knownDevice.Id.ToString();
				Paired = true;
				Name = knownDevice.Name;
				return true;
			}

			Disconnect();
			return false;
		}

		/// <summary>
		/// Tries the Pi, Btom and BtomPlus services in that order and stops at the first one
		/// present. If that socket's Setup fails, the loop ends without trying the rest and
		/// Undefined is returned, while BleSocket still holds the failed socket, which Connect then
		/// tears down. Btom kinds get the binary serializer and Pi the JSON one.
		/// </summary>
		private async Task<CoachType> SetupMainSocket(IDevice device)
		{
			var coachType = CoachType.Undefined;
			var mainServices = new Dictionary<CoachType, Guid>
			{
				{ CoachType.Pi, coachServiceGuid },
				{ CoachType.Btom, btomServiceGuid },
				{ CoachType.BtomPlus, btomPlusServiceGuid }
			};

			foreach (var coachService in mainServices)
			{
				var mainService = await device.GetServiceAsync(coachService.Value);
				if (mainService != null)
				{
					BleSocket = new BleSocket(mainService, readCharacteristicGuid, writeCharacteristicGuid);
					if (!await BleSocket.Setup())
					{
						break;
					}

					switch (coachService.Key)
					{
						case CoachType.Btom:
						case CoachType.BtomPlus:
							serializer = new BinaryBluetoothSerializer();
							break;
						case CoachType.Pi:
						default:
							serializer = new JsonBluetoothSerializer();
							break;
					}

					coachType = coachService.Key;

					break;
				}
			}

			// Events are hooked only after a socket set up successfully, so a failed socket never
			// feeds readQueue.
			if (coachType != CoachType.Undefined)
			{
				BleSocket.MessageReceived += MainSocketMessageReceived;
				BleSocket.WriteFailed += MainSocketWriteFailed;
				BleSocket.FileTransferFailed += FileTransferFailed;
			}

			return coachType;
		}

		/// <summary>
		/// Built only for Btom kinds; a reply on this socket can start EnterDfuMode.
		/// </summary>
		private async Task<bool> SetupFirmwareSocket(IDevice device)
		{
			var setupOk = false;
			var dfuService = await device.GetServiceAsync(dfuServiceGuid);
			if (dfuService != null)
			{
				FirmwareSocket = new FirmwareSocket(dfuService, dfuPrepareCharacteristicGuid);
				setupOk = await FirmwareSocket.Setup();
				if (setupOk)
				{
					FirmwareSocket.MessageReceived += FirmwareSocketMessageReceived;
					FirmwareSocket.WriteFailed += FirmwareSocketWriteFailed;
				}
			}
			return setupOk;
		}

		/// <summary>
		/// Used only while an update is running and the device carries a DFU name; progress and
		/// failure come back through DfuSocketMessageReceived and DfuSocketWriteFailed.
		/// </summary>
		private async Task<bool> SetupDfuSocket(IDevice device)
		{
			var setupOk = false;
			var dfuService = await device.GetServiceAsync(dfuServiceGuid);
			if (dfuService != null)
			{
				DfuSocket = new DfuSocket(dfuService, firmwareControlCharacteristicGuid, firmwareDataCharacteristicGuid);
				setupOk = await DfuSocket.Setup(device);
				if (setupOk)
				{
					DfuSocket.MessageReceived += DfuSocketMessageReceived;
					DfuSocket.WriteFailed += DfuSocketWriteFailed;
				}
			}
			return setupOk;
		}

		/// <summary>
		/// Returns true only when the needed sockets are up. On a DFU reconnect that means the
		/// DfuSocket, which also starts sending the stored file; otherwise it means the main socket
		/// and, for Btom kinds, the firmware socket too, followed by a request for a 256-byte MTU.
		/// Any exception, for example from the MTU request, is logged and gives false even if
		/// sockets were built.
		/// </summary>
		private async Task<bool> SetCharacteristics(IDevice device)
		{
			var setup = false;

			try
			{
				// Checks to see if we are already doing a software update. If so, we need to connect to the DFU socket instead of the main socket.
				if (this.PerformingSoftwareUpdate && (device.Name.Equals(this.BTOM_DFU_NAME) || device.Name.Equals(this.ATCBTOM_DFU_NAME)))
				{
					var dfuReady = await this.SetupDfuSocket(device);

					// Send software update data.
					if (dfuReady)
					{
						setup = true;
						this.DfuSocket.SendMessage(this.SoftwareUpdateFile, BleAccessType.DfuTransfer);
					}
				}
				else
				{
					// Attempt to connect to main socket.
					this.CoachType = await this.SetupMainSocket(device);

					// If we found main push up through.
					if (this.CoachType != CoachType.Undefined)
					{
						setup = true;
						if ((this.CoachType == CoachType.Btom) || (this.CoachType == CoachType.BtomPlus))
						{
							setup = await this.SetupFirmwareSocket(device);
						}

						await device.RequestMtuAsync(256);
					}
				}
			}
			catch (Exception exception)
			{
				Logger.Log(exception.Message);
			}

			return setup;
		}

		/// <summary>
		/// Waits 2 s, starts a scan, then checks DiscoveredDevices every 2 s up to five times for a
		/// DFU name, so it gives up after about 12 s. A match goes to Connect, where
		/// SetCharacteristics sees PerformingSoftwareUpdate and the DFU name and sends the file. No
		/// match raises the same retry prompt as a firmware socket write failure.
		/// </summary>
		private async void EnterDfuMode()
		{
			// Wait for the coach to re-boot at the system level.
			await Task.Delay(2000);

			// Find and join the coach.
			this.DiscoverDevices();

			AvailableDevice selectedDevice = null;
			for (var i = 0; i < 5; i++)
			{
				await Task.Delay(2000);
				selectedDevice = this.DiscoveredDevices.Find(target => target.Name.Equals(this.BTOM_DFU_NAME) || target.Name.Equals(this.ATCBTOM_DFU_NAME));
				if (selectedDevice != null)
				{
					break;
				}
			}

			// If we found the coach then connect to it, otherwise fail back.
			if (selectedDevice != null)
			{
				this.Connect(selectedDevice);
			}
			else
			{
				this.FirmwareSocketWriteFailed(null, null);
			}
		}

		/// <summary>
		/// With retry, resends the stored file only if an update is running, the last DFU write
		/// failed and the DfuSocket exists. Without retry, it tears down the DFU socket,
		/// disconnects the device and clears both update flags, so Disconnect and OnConnected work
		/// normally again.
		/// </summary>
		public void CompleteSoftwareUpdate(bool retry)
		{
			if (retry)
			{
				if (this.PerformingSoftwareUpdate && this.SoftwareUpdateFailed && this.DfuSocket != null)
				{
					this.DfuSocket.SendMessage(this.SoftwareUpdateFile, BleAccessType.DfuTransfer);
				}
			}
			else
			{
				if (this.DfuSocket != null)
				{
					this.DfuSocket.Teardown();
					this.DfuSocket = null;
				}

				try
				{
					// The returned task is not awaited, so this catch only sees exceptions thrown
					// before the call returns.
					CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(this.Device);
				}
				catch (Exception exception)
				{
					Logger.Log(exception.Message);
				}

				PerformingSoftwareUpdate = false;
				SoftwareUpdateFailed = false;
			}
		}

		/// <summary>
		/// A write error whose message contains "disconnected while writing" is left to the
		/// disconnect events; any other failure, or one with no exception, reports ConnectionLost
		/// with ForceSwitch false.
		/// </summary>
		private void MainSocketWriteFailed(object sender, BluetoothWriteErrorEventArgs e)
		{
			var forceSwitch = true;

			if (e.ExceptionCaught != null && e.ExceptionCaught.Message.Contains("disconnected while writing"))
			{
				forceSwitch = false;
			}

			if (forceSwitch)
			{
				this.OnConnectionLost(false);
			}
		}

		/// <summary>
		/// Wraps the error as a finished Processing message with a YesNo notification that has only
		/// an Ok label, and passes it up on the UI thread.
		/// </summary>
		private void FileTransferFailed(object sender, CustomMessageException errorMessage)
		{
			Logger.Log("BleConnection.FileTransferFailed(): " + errorMessage.CustomMessage);
			var processing = new MessageData.Processing();
			var notification = new MessageData.Notification
			{
				NotificationType = MessageData.Notification.NotificationTypes.YesNo,
				Title = errorMessage.MessageTitle,
				Message = errorMessage.CustomMessage,
				OkText = "Ok"
			};

			processing.Notification = notification;
			processing.IsDone = true;
			processing.Message = errorMessage.CustomMessage;
			var message = new MessagingStackClasses.Message(MessagingEnums.MessageTypes.Processing, processing);

			UiThreadRunner.RunOnUiThread(PassUpWrapper, message);
		}

		/// <summary>
		/// Each raw packet is queued before ProcessMessages runs, so an override sees packets in
		/// the order this handler was called.
		/// </summary>
		private void MainSocketMessageReceived(object sender, RawMessageEventArgs e)
		{
			this.readQueue.Enqueue(e.Message);
			this.ProcessMessages();
		}

		/// <summary>
		/// Also reached from EnterDfuMode with null arguments when no DFU device turns up. It
		/// leaves SoftwareUpdateFailed unchanged, so CompleteSoftwareUpdate(true) resends only
		/// after a DfuSocket failure has set that flag.
		/// </summary>
		private void FirmwareSocketWriteFailed(object sender, EventArgs e)
		{
			var notification = new MessageData.Notification
			{
				NotificationType = MessageData.Notification.NotificationTypes.YesNo,
				Title = "Software Update Failure",
				Message = "The upgrading of the coach's software failed.  Would you like to try again?",
				OkText = "Yes",
				CancelText = "No"
			};

			var message = new MessagingStackClasses.Message(MessagingEnums.MessageTypes.RetryFirmwareUpgrade, notification);
			UiThreadRunner.RunOnUiThread(PassUpWrapper, message);
		}

		private void FirmwareSocketMessageReceived(object sender, RawMessageEventArgs e)
		{
			// Only a first byte of 1 starts DFU and other replies are ignored; an empty array
			// throws on index 0.
			if (e != null && e.Message != null && e.Message[0] == 1)
			{
				this.EnterDfuMode();
			}
		}

		private void DfuSocketWriteFailed(object sender, EventArgs e)
		{
			// Marks the failure so CompleteSoftwareUpdate(true) will resend the file.
			this.SoftwareUpdateFailed = true;

			var notification = new MessageData.Notification
			{
				NotificationType = MessageData.Notification.NotificationTypes.YesNo,
				Title = "Software Update Failure",
				Message = "The upgrading of the coach's software failed.  Would you like to try again?",
				OkText = "Yes",
				CancelText = "No"
			};

			var message = new MessagingStackClasses.Message(MessagingEnums.MessageTypes.RetryFirmwareUpgrade, notification);
			UiThreadRunner.RunOnUiThread(PassUpWrapper, message);
		}

		/// <summary>
		/// Null args mean the transfer finished: both flags clear and a Complete update with amount
		/// 5 is passed up. Otherwise the first eight bytes are read as a double progress amount, so
		/// a shorter array throws.
		/// </summary>
		private void DfuSocketMessageReceived(object sender, RawMessageEventArgs e)
		{
			var softwareUpdateProgress = new MessageData.ProgressStatusUpdate();
			if (e == null)
			{
				this.PerformingSoftwareUpdate = false;
				this.SoftwareUpdateFailed = false;
				softwareUpdateProgress.ProgressAmount = 5;
				softwareUpdateProgress.Complete = true;
			}
			else
			{
				softwareUpdateProgress.ProgressAmount = BitConverter.ToDouble(e.Message, 0);
				softwareUpdateProgress.Complete = false;
			}

			var message = new MessagingStackClasses.Message(MessagingEnums.MessageTypes.ProgressUpdate, softwareUpdateProgress);
			UiThreadRunner.RunOnUiThread(PassUpWrapper, message);
		}

		private void PassUpWrapper(object message)
		{
			// Casts back the object handed through RunOnUiThread; every caller in this class
			// passes a Message.
			CommunicationCenter.GetInstance().PassUp((MessagingStackClasses.Message)message);
		}

		/// <summary>
		/// ConnectionLost marks a lost connection. Connect uses PairingCleared for a device connection
		/// failure and ConnectionFailed for other failures.
		/// </summary>
		private void OnConnectionLost(bool forceSwitch = false)
		{
			// Device here carries the Address string, not the device object that Connect's events
			// carry.
			var error = MessageData.Notification.ConnectionErrorMsg;
			var args = new BluetoothEventArgs { Message = error, Notification = null, EventType = (int)BluetoothEventArgs.EventTypes.ConnectionLost, Device = this.Address, ForceSwitch = forceSwitch };

			OnBluetoothError(args);
		}

		/// <summary>
		/// While an update runs, only the optional unpair happens. Otherwise it first records the
		/// device as LastDisconnectedDevice so the adapter's later disconnect event is not taken as
		/// coach-initiated, then tears down the sockets, requests the disconnect and calls
		/// HandleConnectionLost directly, which reports a loss only if a connection had been
		/// established.
		/// </summary>
		public void Disconnect(bool unpair = false)
		{
			// Unpairing forgets the app's coach, so the next sign-in does not connect to it again.
			if (unpair)
			{
				CommunicationCenter.GetInstance().SettingsAccessor.SetCachedDevice(null);
			}
			if (!PerformingSoftwareUpdate)
			{
				LastDisconnectedDevice = Device;

				try
				{
					this.BleSocket?.Teardown();
					this.FirmwareSocket?.Teardown();
				}
				catch (Exception exception)
				{
					Logger.Log(exception.Message);
				}

				try
				{
					CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(Device);
				}
				catch (Exception exception)
				{
					Logger.Log(exception.Message);
				}
				HandleConnectionLost(null, null);
			}
		}

		/// <summary>
		/// This factory's one connection is the link itself, known by its device id in Address.
		/// </summary>
		public void CloseAllConnections(string retainDeviceId = null)
		{
			// Disconnects unless the caller asked to keep this very device id; a null id always
			// closes it.
			if (retainDeviceId == null || !retainDeviceId.Equals(Address))
			{
				Disconnect();
			}
		}

		public void CloseConnection(string deviceId)
		{
			// A null or different id leaves the link alone.
			if (deviceId != null && deviceId.Equals(Address))
			{
				Disconnect();
			}
		}

		/// <summary>
		/// Drops the link and connects again to the last coach by its id.
		/// </summary>
		public void Restart()
		{
			// Address is captured before Disconnect, and Connect with a string takes the
			// known-device path; Connect is async void, so Restart returns before the reconnect
			// finishes.
			var address = Address;
			Disconnect();
			if (address != null)
			{
				Connect(address);
			}
		}

		/// <summary>
		/// The base version always allows; it is virtual so a platform subclass can check real
		/// permissions.
		/// </summary>
		public virtual async Task<bool> CheckPermissions()
		{
			return true;
		}

		/// <summary>
		/// Empty here; MainSocketMessageReceived calls it after each enqueue.
		/// </summary>
		public virtual void ProcessMessages() {}

		public async void CheckAndDiscoverDevices(object caller)
		{
			// When permission is denied, DiscoveryComplete is still raised, so listeners still get
			// the completion event.
			if (await CheckPermissions())
			{
				RunDiscovery();
			}
			else
			{
				OnDiscoveryComplete();
			}
		}

		public async void DiscoverDevices()
		{
			// Clears old results before handing the permission check and scan to the UI thread;
			// the method returns before the scan starts.
			DiscoveredDevices.Clear();

			UiThreadRunner.RunOnUiThread(CheckAndDiscoverDevices, this);
		}

		/// <summary>
		/// Scans for all devices for 5 s; the handler is removed before being added so repeated
		/// scans do not hook UpdateDiscovered twice. If a hidden coach without a usable name was
		/// seen on the first scan, scanRetry becomes 1 and a fresh scan runs; when that scan also
		/// sees one, scanRetry is 1, so it takes the else branch, resets to 0 and raises
		/// DiscoveryComplete.
		/// </summary>
		public async void RunDiscovery()
		{
			var cancellationTokenSource = new CancellationTokenSource(5000);

			var adapter = CrossBluetoothLE.Current.Adapter;
			adapter.DeviceDiscovered -= UpdateDiscovered;
			adapter.DeviceDiscovered += UpdateDiscovered;
			adapter.ScanMode = ScanMode.Balanced;
			await adapter.StartScanningForDevicesAsync(null, null, false, cancellationTokenSource.Token);

			if (foundHiddenDuringDiscovery && scanRetry == 0)
			{
				scanRetry++;
				DiscoveredDevices.Clear();
				RunDiscovery();
			}
			else
			{
				scanRetry = 0;
				OnDiscoveryComplete();
			}

			foundHiddenDuringDiscovery = false;
		}

		public async Task<bool> IsEnabled()
		{
			// Polls every 10 ms until the state is known, with no timeout.
			while (isBluetoothEnabled == null)
			{
				await Task.Delay(10);
			}
			return (bool)isBluetoothEnabled;
		}

		public virtual bool IsLocationEnabled()
		{
			return true;
		}

		public virtual void OpenSystemLocationSetting() {}

		public string MacAddress()
		{
			// Always returns an empty string.
			return string.Empty;
		}

		#region CoreBluetoothInterface Classes

		public void OnBluetoothError(BluetoothEventArgs args)
		{
			this.BluetoothError?.Invoke(this, args);
		}

		public void OnBluetoothMessage(BluetoothEventArgs args)
		{
			this.BluetoothMessage?.Invoke(this, args);
		}

		public void OnConnected()
		{
			// Skipped during an update, so the DFU reconnect does not announce a new connection to
			// the factory's listeners.
			if (!PerformingSoftwareUpdate)
			{
				LastDisconnectedDevice = null;
				this.OnConnectionCreated?.Invoke(this, new ConnectionCreatedEventArgs { Connection = this });
			}
		}

		public void OnDiscoveryComplete()
		{
			this.DiscoveryComplete?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Asks the system for connected or paired devices offering the Pi or Btom service. A
		/// hidden or default name is replaced by the name stored in settings for that id when one
		/// exists and differs; for example, a device named "23-COACH-123" with the stored name
		/// "Coach A" is listed as "Coach A". On iOS, coaches saved in settings but not reported by
		/// the system are added with no platform instance, so ConnectToFoundDevice connects them by
		/// id.
		/// </summary>
		public IEnumerable<AvailableDevice> PairedDevices()
		{
			Guid[] services = new Guid[] { coachServiceGuid, btomServiceGuid };
			var bleDevices = CrossBluetoothLE.Current.Adapter.GetSystemConnectedOrPairedDevices(services);
			var paired = new List<BluetoothItem>();

			foreach (var device in bleDevices)
			{
				var deviceName = device.Name;
				if (deviceName.StartsWith(this.HIDDEN_COACH_NAME, StringComparison.InvariantCultureIgnoreCase) || deviceName.Equals(this.DEFAULT_COACH_NAME, StringComparison.InvariantCultureIgnoreCase))
				{
					var coachNameInSettings = string.Empty;
					try
					{
						coachNameInSettings = CommunicationCenter.GetInstance().SettingsAccessor.GetCoachName(device.Id.ToString());
					}
					catch (Exception) {}

					if (!string.IsNullOrEmpty(coachNameInSettings) && !deviceName.Equals(coachNameInSettings, StringComparison.InvariantCultureIgnoreCase))
					{
						deviceName = coachNameInSettings;
					}
				}

				paired.Add(new BluetoothItem
				{
					Name = deviceName,
					Address = device.Id.ToString(),
					PlatformInstance = device,
					Connector = this,
					Paired = true
				});
			}

			if (Xamarin.Forms.Device.RuntimePlatform.Equals("iOS"))
			{
				foreach (var previouslyConnectedCoach in CommunicationCenter.GetInstance().SettingsAccessor.GetCoaches())
				{
					var previouslyPaired = paired.Find(d => d.Address == previouslyConnectedCoach.Key);

					if (previouslyPaired == null)
					{
						paired.Add(new BluetoothItem
						{
							Name = previouslyConnectedCoach.Value,
							Address = previouslyConnectedCoach.Key,
							PlatformInstance = null,
							Connector = this,
							Paired = true
						});
					}
				}
			}

			return paired;
		}

		public virtual void OnPairingComplete(IDevice pairedDevice)
		{
			if (this.PairingComplete != null)
			{
				this.PairingComplete(this, new BTPairedEventArgs
				{
					Device = pairedDevice,
					Name = pairedDevice.Name,
					Address = pairedDevice.Id.ToString()
				});
			}
		}

		#endregion CoreBluetoothInterface Classes

		#region Connection Methods

		public override void PassDown(Message message)
		{
			// Any message sent down marks the link as paired.
			base.PassDown(message);
			Paired = true;
		}

		public override void PassUp(Message message)
		{
			// A CoachDeviceDetails message reporting a binary major version above 0 switches this
			// link to the binary serializer before the message goes further up, so later
			// SendMessage calls use binary.
			if (message.MessageType == MessagingEnums.MessageTypes.CoachDeviceDetails)
			{
				var coachDeviceInfo = MessageSerializer.DeserializeObject<MessageData.CoachDeviceInformation>(message.Data);
				if ((coachDeviceInfo != null) && (coachDeviceInfo.MajorMPVBinary > 0))
				{
					Logger.Log("The coach supports binary so switching to binary.");
					serializer = new BinaryBluetoothSerializer();
				}
			}

			base.PassUp(message);
		}

		/// <summary>
		/// A software update message is sent over the main socket without its zip, which is kept in
		/// SoftwareUpdateFile; the firmware socket is then pinged with no payload, and its reply of
		/// 1 leads to EnterDfuMode. FileTransfer messages get FileTransfer access only on Btom
		/// kinds. A MobileDeviceDetails message with Reconnect set switches to binary after it is
		/// sent, when the coach's binary major version is above 0.
		/// </summary>
		protected override void SendMessage(Message message)
		{
			var messageToSend = message;
			byte[] firmware = null;
			var accessType = BleAccessType.Write;

			if (message.MessageType == MessagingEnums.MessageTypes.CoachSoftwareUpdate)
			{
				var softwareUpdateMessage = MessageSerializer.DeserializeObject<MessageData.SoftwareUpdate>(message.Data);
				if (softwareUpdateMessage.SoftwareUpdateZip != null)
				{
					firmware = softwareUpdateMessage.SoftwareUpdateZip;
					softwareUpdateMessage.SoftwareUpdateZip = null;
					messageToSend = new Message
					{
						Data = MessageSerializer.SerializeObject(softwareUpdateMessage),
						MessageType = MessagingEnums.MessageTypes.CoachSoftwareUpdate
					};
				}
			}

			// Serialization uses the serializer in place before any switch below, so the message
			// that causes a switch still goes out in the old format.
			var bytes = serializer.WriteMessage(messageToSend);

			if (message.MessageType == MessagingEnums.MessageTypes.FileTransfer)
			{
				if ((CoachType == CoachType.Btom) || (CoachType == CoachType.BtomPlus))
				{
					accessType = BleAccessType.FileTransfer;
				}
			}

			// A null result sends nothing on the main socket, but the firmware step below still
			// runs.
			if (bytes != null)
			{
				BleSocket.SendMessage(bytes, accessType);
			}

			if (firmware != null)
			{
				PerformingSoftwareUpdate = true;
				SoftwareUpdateFile = firmware;
				FirmwareSocket.SendMessage(null, BleAccessType.DfuTransfer);
			}

			if (message.MessageType == MessagingEnums.MessageTypes.MobileDeviceDetails)
			{
				var mobileDeviceInfoMessage = MessageSerializer.DeserializeObject<MessageData.MobileDeviceInformation>(message.Data);

				// Check if the coach supports binary, and we want to use binary to talk to it.
				if ((mobileDeviceInfoMessage != null) && mobileDeviceInfoMessage.Reconnect && (CommunicationCenter.GetInstance().CoachMajorMPVBinary > 0))
				{
					Logger.Log("The coach supports binary so switching to binary.");
					serializer = new BinaryBluetoothSerializer();
				}
			}
		}

		public int GetMajorMPV()
		{
			// Uses the serializer's version once one is chosen, and the CommunicationCenter
			// default before that.
			var majorMPV = CommunicationCenter.GetInstance().DefaultMajorMPV;

			if (serializer != null)
			{
				majorMPV = serializer.GetMajorMPV();
			}

			return majorMPV;
		}

		public int GetMinorMPV()
		{
			var minorMPV = CommunicationCenter.GetInstance().DefaultMinorMPV;

			if (serializer != null)
			{
				minorMPV = serializer.GetMinorMPV();
			}

			return minorMPV;
		}

		#endregion Connection Methods

		#endregion Public Methods

		#region Private Methods

		/// <summary>
		/// Skips unnamed devices. A name starting with the hidden prefix is replaced by the
		/// CompleteLocalName advertisement text; if that record is missing, or is equal to the name
		/// or also starts with the prefix, the device is left out and foundHiddenDuringDiscovery
		/// asks RunDiscovery for a second scan. For example, "ignoreX" with a local-name record
		/// "Coach 7" is listed as "Coach 7".
		/// </summary>
		private void UpdateDiscovered(object s, DeviceEventArgs args)
		{
			if (string.IsNullOrEmpty(args.Device.Name))
			{
				return;
			}

			var name = args.Device.Name;

			if (name.StartsWith(this.HIDDEN_COACH_NAME, StringComparison.InvariantCultureIgnoreCase))
			{
				var advertisementRecord = args.Device.AdvertisementRecords?.FirstOrDefault(ar => ar.Type == AdvertisementRecordType.CompleteLocalName);
				if (advertisementRecord == null)
				{
					this.foundHiddenDuringDiscovery = true;
					return;
				}

				var hiddenNameActual = Encoding.UTF8.GetString(advertisementRecord.Data);
				if (string.Equals(name, hiddenNameActual, StringComparison.InvariantCultureIgnoreCase) || hiddenNameActual.StartsWith(HIDDEN_COACH_NAME, StringComparison.InvariantCultureIgnoreCase))
				{
					this.foundHiddenDuringDiscovery = true;
					return;
				}

				name = hiddenNameActual;
			}

			DiscoveredDevices.Add(new BluetoothItem
			{
				Name = name,
				Address = args.Device.Id.ToString(),
				PlatformInstance = args.Device,
				Connector = this,
				Paired = false
			});
		}

		private void HandleConnectionLost(object sender, DeviceErrorEventArgs e)
		{
			// Reports the loss without ForceSwitch; Disconnect and BluetoothStateChanged also call
			// it with null arguments.
			DestroyConnection(sender, false);
		}

		private void HandleDisconnect(object sender, DeviceEventArgs e)
		{
			// A disconnect of the device this object dropped itself is ignored; any other
			// disconnect counts as coach-initiated and sets ForceSwitch.
			if (LastDisconnectedDevice != e.Device)
			{
				DestroyConnection(sender, true);
			}
		}

		/// <summary>
		/// With an established connection, it clears that connection, tears down the sockets,
		/// reports ConnectionLost and disposes this object. With none, it reports only when an
		/// adapter event supplied a sender, so the null-sender calls from Disconnect and power-off
		/// stay silent then. In both cases the coach kind and read queue are reset.
		/// </summary>
		private void DestroyConnection(object sender, bool coachInitiated)
		{
			this.CoachType = CoachType.Undefined;

			if (connectedDevice != null)
			{
				connectedDevice = null;

				this.BleSocket?.Teardown();
				this.FirmwareSocket?.Teardown();

				OnConnectionLost(coachInitiated);

				// connectedDevice is already cleared here, so a second call for the same loss
				// takes the else branch and does not dispose again.
				this.Dispose();
			}
			else if (sender != null)
			{
				OnConnectionLost(coachInitiated);
			}
			readQueue = new ConcurrentQueue<byte[]>();
		}

		private void BluetoothStateChanged(object sender, BluetoothStateChangedArgs args)
		{
			// Turning Bluetooth off is handled as a lost connection; other states are ignored.
			if (args.NewState == BluetoothState.Off)
			{
				HandleConnectionLost(null, null);
			}
		}

		#endregion Private Methods
	}
}
