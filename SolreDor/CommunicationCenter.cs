/*
 * Keeps one process-wide communication server that links the mobile app to a coach over Bluetooth
 * or a web relay, and answers permission questions from the settings accessor, the signed-in
 * user's role and the current connection state. The Bluetooth factory is registered when the
 * instance is built, and a web factory is added by CreateWebConnection. When a factory reports a
 * connection, HandleConnectionCreated builds the stack, records which transport is up and its MPV
 * values, and raises a status change on the UI thread. Held widget ids live in a static set behind
 * a lock, and a one-second timer sends them down as heartbeats while the set is non-empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SolreDor.DeviceInformation;
using SolreDor.EventArguments;
using IxlaRo;
using IxlaRo.ConfigurationItems;
using IxlaRo.Interfaces;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.EventArgClasses;
using IxlaRo.MessagingStack.MessageData;
using static IxlaRo.MessagingStack.MessagingEnums;
using IxlaRo.Serializers;
using IxsaTec;
using IxsaTec.Helpers;
using IxsaTec.Settings;
using IxsaTec.Util;
using static IxsaTec.Util.ThreadRunnerAccess;
using MobileWebServer;
using Xamarin.Forms;

namespace SolreDor
{
    public class CommunicationCenter : CommunicationServer
    {
        /// <summary>
        /// Default wait before the reconnect timer retries Bluetooth: 30000 ms, which is 30
        /// seconds.
        /// </summary>
        private const int CheckBluetoothConnectionMilliSeconds = 30000;
        public static readonly int MPV_MINOR_DIFF_ALLOWANCE = 4;

        /// <summary>
        /// Period of HeartbeatTimer, so one heartbeat message goes out per second while any widget
        /// is held.
        /// </summary>
        public static readonly double HeartbeatTimeIntervalMS = 1000;
        /// <summary>
        /// Ids of widgets currently held; the set is also the lock object for adding, removing and
        /// the timer tick.
        /// </summary>
        private static readonly HashSet<int> pressedWidgets = new HashSet<int>();

        /// <summary>
        /// Replaced on each RestartReconnectBluetoothTimer call; StopReconnectBluetoothTimer
        /// cancels it but keeps the reference, so HandleBluetoothConnecting checks Running as well
        /// as null.
        /// </summary>
        private CustomTimer restartBluetoothTimer;

        /// <summary>
        /// Makes a second CreateWebConnection call return at once while one is pending; it is
        /// cleared on web connect, on web error and in RemoveWebServer.
        /// </summary>
        private bool isConnectingToInternet = false;
        private static CommunicationCenter instance;

        /// <summary>
        /// Mobile MPV values used when the connection is a web one rather than Bluetooth.
        /// </summary>
        public readonly int DefaultMajorMPV = MessageProtocolVersion.JsonMajorVersion;
        public readonly int DefaultMinorMPV = MessageProtocolVersion.JsonMinorVersion;

        /// <summary>
        /// Only GetInstance calls this constructor, so each instance is reached through the static
        /// field.
        /// </summary>
        private CommunicationCenter()
        {

            SettingsAccessor = DependencyService.Get<IAppSettingsAccess>();

            // Internet connection attempts are turned on only for the Pi and BtomPlus coach types
            // stored in settings.
            AttemptInternetConnection = SettingsAccessor.ConnectedCoachType ==
                                        (int)SoldeVo.Enums.Coach.CoachType.Pi ||
                                        SettingsAccessor.ConnectedCoachType ==
                                        (int)SoldeVo.Enums.Coach.CoachType.BtomPlus;

            HasConnectedToCoach = false;

            // The Bluetooth factory and its two handlers are wired up before any caller can use
            // the instance.
            AddBluetoothServer();
        }

        public event EventHandler<EventArgs> PermissionsChanged;

        public IBluetooth BluetoothServer { get; protected set; }

        /// <summary>
        /// True for the Admin or Manufacturer role; with no signed-in user, Role is empty and this
        /// is false.
        /// </summary>
        public bool AdvancedAccess =>
            Role.Equals("Admin") || Role.Equals("Manufacturer");

        public int MobileMajorMPV { get; private set; }

        public int MobileMinorMPV { get; private set; }

        public int CoachMajorMPV { get; set; }

        public int CoachMinorMPV { get; set; }

        public int CoachMajorMPVBinary { get; set; }

        public int CoachMinorMPVBinary { get; set; }

        public string Role
        {
            get
            {
                // Returning an empty string when no user info exists keeps the Equals checks in
                // the permission methods from reading a missing object.
                if (HttpRestService.Instance.CredentialsManager == null ||
                    HttpRestService.Instance.CredentialsManager.UserInfo == null)
                {
                    return "";
                }

                return HttpRestService.Instance.CredentialsManager.UserInfo.Role;
            }
        }

        public IAppSettingsAccess SettingsAccessor { get; protected set; }

        private bool isInServiceMode = false;
        private bool noCoachOwner = false;

        public bool IsReconnectingToCoach { get; set; }

        public bool HasConnectedToCoach { get; set; }

        public bool IsBluetoothConnected { get; set; }

        public bool IsInternetConnected { get; set; }

        /// <summary>
        /// Holds the Bluetooth connection address; it is set to null whenever the Bluetooth server
        /// is removed or reports an error.
        /// </summary>
        public string CoachConnectionAddress { get; set; } = null;

        public bool AttemptInternetConnection { get; set; }

        public InternetInformation CoachInternetInformation { get; set; }

        public static System.Timers.Timer HeartbeatTimer { get; private set; }

        /// <summary>
        /// For example, a manufacturer on a coach with no owner may update even when not in service
        /// mode, through the last clause.
        /// </summary>
        public bool CanUpdateCoachSoftware()
        {
            return IsOwner() || HasServiceModeAccess() || IsAdministrator() ||
                   (NoCoachOwner && IsManufacturer());
        }

        public bool IsOwner()
        {
            // Ownership counts only while either transport is connected, so a stored owner flag
            // alone gives no rights.
            return SettingsAccessor.IsCoachOwner && (IsBluetoothConnected || IsInternetConnected);
        }

        public bool IsAdministrator()
        {
            return Role.Equals("Admin");
        }

        public bool IsManufacturer()
        {
            return Role.Equals("Manufacturer");
        }

        public bool IsInServiceMode
        {
            get => isInServiceMode;
            // The event fires only on a real change, with null event data, so listeners re-check
            // permissions through the methods.
            set
            {
                if (isInServiceMode != value)
                {
                    isInServiceMode = value;
                    PermissionsChanged?.Invoke(this, null);
                }
            }
        }

        public bool NoCoachOwner
        {
            get => noCoachOwner;
            set
            {
                if (noCoachOwner != value)
                {
                    noCoachOwner = value;
                    PermissionsChanged?.Invoke(this, null);
                }
            }
        }

        /// <summary>
        /// Service mode alone grants nothing: an admin outside service mode gets false, and an
        /// owner in service mode gets true.
        /// </summary>
        public bool HasServiceModeAccess()
        {
            var hasAccess = false;
            if (IsInServiceMode)
            {
                if (IsOwner() || IsAdministrator() ||
                    IsManufacturer())
                {
                    hasAccess = true;
                }
            }

            return hasAccess;
        }

        public bool SystemHasVideo => SettingsAccessor.CurrentSystemHasVideo;

        public bool HasVideoAccess()
        {
            return SettingsAccessor.HasVideoAccess && (IsBluetoothConnected || IsInternetConnected);
        }

        /// <summary>
        /// Creates the instance on the first call; after Close sets the field to null, the next
        /// call builds a new one.
        /// </summary>
        public static CommunicationCenter GetInstance()
        {
            if (instance == null)
            {
                instance = new CommunicationCenter();
            }

            return instance;
        }

        public static bool DeviceCurrentlyConnected(string selectedDeviceBluetoothAddress,
            string cachedDeviceBluetoothAddress)
        {
            // True only when the two addresses match and either transport is connected.
            return selectedDeviceBluetoothAddress.Equals(cachedDeviceBluetoothAddress) &&
                   (GetInstance().IsBluetoothConnected || GetInstance().IsInternetConnected);
        }

        public IEnumerable<AvailableDevice> GetAvailableDevices()
        {
            return BluetoothServer.PairedDevices();
        }

        public void DiscoverDevices()
        {
            BluetoothServer.DiscoverDevices();
        }

        /// <summary>
        /// Raises Connecting first; the Connected status comes later from HandleConnectionCreated
        /// once the web factory produces a connection.
        /// </summary>
        public async void CreateWebConnection(string mobileId, string coachId, string hashKey)
        {
            if (isConnectingToInternet)
            {
                return;
            }
            
            isConnectingToInternet = true;

            var connectingStatus = new ConnectionEventArgs()
            {
                Status = ConnectionEventArgs.ConnectionStatus.Connecting,
                Type = ConnectionEventArgs.ConnectionType.Web
            };

            RaiseOnConnectionStatusChange(connectingStatus);

            try
            {
                var accessToken = await HttpRestService.Instance.CredentialsManager.GetAccessToken();
                var webServer = new WebServer(mobileId, coachId, hashKey, accessToken);
                // A factory that disposes itself is routed through HandleInternetError, which
                // removes it and reports Disconnected.
                webServer.OnFactoryDisposed += HandleInternetError;
                ConnectionFactories.Add(webServer);
            }
            catch(Exception)
            {
                // A failed token fetch or server construction ends as a Disconnected web status
                // with the pending flag cleared.
                HandleInternetError(this, EventArgs.Empty);
            }
        }

        public void HandleBluetoothConnecting(object sender, ConnectionEventArgs args)
        {
            // A Disconnected status while the reconnect timer is running clears the reconnecting
            // flag; every status is then forwarded.
            if (restartBluetoothTimer != null)
            {
                if (args.Status == ConnectionEventArgs.ConnectionStatus.Disconnected && restartBluetoothTimer.Running)
                {
                    IsReconnectingToCoach = false;
                }
            }

            RaiseOnConnectionStatusChange(args);
        }

        /// <summary>
        /// Stops the timer if the list is empty
        /// lock is used since list should only be updated in the main thread
        /// </summary>
        public static void RemoveHeartbeat(int id)
        {
            lock (pressedWidgets)
            {
                // Remove is false for an id that is not held, so the timer stops only when a held
                // id leaves the set empty.
                if (pressedWidgets.Remove(id))
                {
                    if (pressedWidgets.Count == 0)
                    {
                        StopHeartbeatTimer();
                    }
                }
            }
        }

        private static void StopHeartbeatTimer()
        {
            if (HeartbeatTimer != null)
            {
                HeartbeatTimer.Stop();
                HeartbeatTimer.Dispose();
                // Clearing the property lets StartHeartbeatTimer create a fresh timer for the next
                // press.
                HeartbeatTimer = null;
            }
        }


        public override void PassDown(Message message)
        {
            // Heartbeat messages built in HeartbeatCallback leave the app through this call.
            base.PassDown(message);
        }

        /// <summary>
        /// Cancels any pending retry, then schedules one Connect for the device after the delay;
        /// the flag is set just before connecting.
        /// </summary>
        public void RestartReconnectBluetoothTimer(object device, int delay = CheckBluetoothConnectionMilliSeconds)
        {
            StopReconnectBluetoothTimer();

            restartBluetoothTimer = new CustomTimer(delay, () =>
            {
                if (BluetoothServer != null)
                {
                    IsReconnectingToCoach = true;
                    BluetoothServer.Connect(device, false);
                }
            });

            restartBluetoothTimer.Start();
        }

        public void StopReconnectBluetoothTimer()
        {
            if (restartBluetoothTimer != null)
            {
                restartBluetoothTimer.Cancel();
            }
        }

        public void DisconnectFromCoach()
        {
            RemoveBluetoothServer();
        }

        /// <summary>
        /// BluetoothServer is kept when removed, so re-adding re-registers the same factory and
        /// handlers.
        /// </summary>
        public void SwitchCoaches()
        {
            RemoveBluetoothServer();
            AddBluetoothServer();
        }

        public void ReconnectToCoach()
        {
            AddBluetoothServer();
            IsReconnectingToCoach = true;
            // Connects to the cached device from settings with no delay.
            StartAutoConnect(SettingsAccessor.GetCachedDevice());
        }

        public void AddHeartbeat(int id)
        {
            lock (pressedWidgets)
            {
                // Add is false for an id already held, and the timer starts only when the set goes
                // from empty to one id.
                if (pressedWidgets.Add(id) && pressedWidgets.Count == 1)
                {
                    StartHeartbeatTimer();
                }
            }
        }
        
        private void HeartbeatCallback(object sender, EventArgs args)
        {
            // Runs on a timer thread; the ids are copied under the lock that presses and releases
            // take. The empty check covers a tick that arrives just after the last widget is
            // released.
            HashSet<int> heldWidgets;
            lock (pressedWidgets)
            {
                if (pressedWidgets.Count <= 0)
                {
                    return;
                }
                heldWidgets = new HashSet<int>(pressedWidgets);
            }

            var message = new Message(MessageTypes.Heartbeat, heldWidgets);

            PassDown(message);
        }

        private void StartHeartbeatTimer()
        {
            // The null check stops a second timer from being made; AutoReset keeps it firing every
            // 1000 ms until StopHeartbeatTimer.
            if (HeartbeatTimer == null)
            {
                HeartbeatTimer = new System.Timers.Timer(HeartbeatTimeIntervalMS);
                HeartbeatTimer.Elapsed += (HeartbeatCallback);
                HeartbeatTimer.AutoReset = true;
                HeartbeatTimer.Enabled = true;
            }
        }

        public void Close(bool unpair = false)
        {
            // The web factory is removed first, then Bluetooth, and the singleton field is cleared
            // last.
            RemoveWebServer();
            RemoveBluetoothServer(unpair);
            instance = null;
        }

        public void StartAutoConnect(object device, bool delay = false)
        {
            BluetoothServer.Connect(device, delay);
        }

        public string GetMacAddress()
        {
            return BluetoothServer.MacAddress();
        }

        /// <summary>
        /// Opens a TCP link to the coach's local address, sends an AccessRequest with a length
        /// prefix, and reads back a length-prefixed reply; it returns HasAccess only for an
        /// AccessStatus reply. Any other outcome returns false: a connect slower than 5 s, a short
        /// read, a negative length or an exception.
        /// </summary>
        public async Task<bool> CheckLocalNetwork(InternetInformation info)
        {
            var status = false;
            var serializer = new BinaryBluetoothSerializer();
            
            try 
            {
                // Disposed on every way out of the try, the connection's socket with it.
                using var client = new TcpClient();
                client.ReceiveTimeout = 5000;
                client.SendTimeout = 5000;

                // Convert IP bytes into a valid IPAddress
                var ipAddress = new IPAddress(info.IpAddress);

                var connectTask = client.ConnectAsync(ipAddress.ToString(), info.Port);

                // If the 5000 ms delay finishes first, the method returns false and the client is
                // disposed with the connect still pending.
                if (await Task.WhenAny(connectTask, Task.Delay(5000)) != connectTask)
                {
                    return status;
                }

                var stream = client.GetStream();

                var settingsAccessor = GetInstance().SettingsAccessor;

                var request = new AccessRequest()
                {
                    UserId = settingsAccessor.GetMyUserId(),
                    GroupId = settingsAccessor.ConnectedGroupId,
                    MobileId = settingsAccessor.MobileId
                };

                var m = new Message(MessageTypes.AccessRequest, request);
                var data = serializer.WriteMessage(m);
                
                // BitConverter writes the int length as 4 bytes in the machine's byte order, ahead
                // of the message bytes.
                var lengthBuffer = BitConverter.GetBytes(data.Length);
                
                // Write length prefix
                stream.Write(lengthBuffer, 0, lengthBuffer.Length);
                // Write data
                stream.Write(data, 0, data.Length); 

                var header = new byte[MessageSerializer.HeaderSize]; 
                // A header that arrives in parts is read until all 4 bytes are in.
                var bytesRead = MessageSerializer.ReadAll(stream, header);

                if (bytesRead == MessageSerializer.HeaderSize)
                {
                    var messageLength = BitConverter.ToInt32(header, 0);

                    // A zero length skips the read loop and passes an empty array to ReadMessage.
                    if (messageLength < 0)
                    {
                        return status;
                    }

                    // Read in chunks so memory only grows with the bytes actually received
                    var received = new MemoryStream();
                    // Example: a 100-byte message with an 8192-byte receive buffer gets a 100-byte
                    // chunk; Max keeps the buffer at least 1 byte.
                    var chunk = new byte[Math.Min(messageLength, Math.Max(client.ReceiveBufferSize, 1))];
                    var totalRead = 0;

                    // The loop ends once the full length is read, or when Read returns 0 because
                    // the peer closed; in that case totalRead stays short and status stays false.
                    while (totalRead < messageLength &&
                           (bytesRead = stream.Read(chunk, 0, Math.Min(chunk.Length, messageLength - totalRead))) > 0)
                    {
                        received.Write(chunk, 0, bytesRead);
                        totalRead += bytesRead;
                    }

                    if (totalRead == messageLength) 
                    {
                        // Convert bytes to specific message format
                        var message = serializer.ReadMessage(received.ToArray());

                        if (message.MessageType == MessageTypes.AccessStatus)
                        {
                            var accessStatus = MessageSerializer.DeserializeObject<AccessStatus>(message.Data, false);
                            status = accessStatus.HasAccess;
                        }
                    }
                }
            }
            catch(Exception){}

            // Status changes only from an AccessStatus reply, so every failure above reaches here
            // as false.
            return status;
        }

        /// <summary>
        /// Clears both web flags and removes the first WebServer found under the collection's lock.
        /// </summary>
        public void RemoveWebServer()
        {
            isConnectingToInternet = false;
            IsInternetConnected = false;

            lock (ConnectionFactories)
            {
                foreach (var cf in ConnectionFactories)
                {
                    if (cf is WebServer)
                    {
                        // Detaching before Dispose stops the disposal from calling
                        // HandleInternetError back into this method.
                        cf.OnFactoryDisposed -= HandleInternetError;
                        ConnectionFactories.Remove(cf);
                        cf.Dispose();
                        // Leaves the foreach right after the collection was changed by Remove.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the Bluetooth state and detaches handlers before Disconnect, so events raised
        /// from then on do not reach this class; the server object is kept for reuse.
        /// </summary>
        private void RemoveBluetoothServer(bool unpair = false)
        {
            IsBluetoothConnected = false;
            CoachConnectionAddress = null;
            BluetoothServer.BluetoothError -= HandleBluetoothError;
            BluetoothServer.OnConnecting -= HandleBluetoothConnecting;
            ConnectionFactories.Remove(BluetoothServer);

            BluetoothServer.Disconnect(unpair);
        }

        private void AddBluetoothServer()
        {
            // The platform Bluetooth service is fetched only once; later calls re-add the same
            // object.
            if (BluetoothServer == null)
            {
                BluetoothServer = DependencyService.Get<IBluetooth>();
            }

            BluetoothServer.BluetoothError += HandleBluetoothError;
            BluetoothServer.OnConnecting += HandleBluetoothConnecting;
            ConnectionFactories.Add(BluetoothServer);
        }

        /// <summary>
        /// A connection with an address is treated as Bluetooth, and one without an address as web.
        /// The stack is built only for a connection not already among Children.
        /// </summary>
        protected override void HandleConnectionCreated(object sender, ConnectionCreatedEventArgs e)
        {
            HasConnectedToCoach = true;
            var args = new ConnectionEventArgs() {Status = ConnectionEventArgs.ConnectionStatus.Connected};

            if (!Children.Contains(e.Connection))
            {
                createStack(new List<Layer>() {e.Connection});
            }

            if (e.Connection.Address != null)
            {
                // Bluetooth connection
                CoachConnectionAddress = e.Connection.Address;
                IsBluetoothConnected = true;
                args.Type = ConnectionEventArgs.ConnectionType.Bluetooth;
                UpdateMPV(true);
                // A Bluetooth link replaces any web link and stops the pending reconnect retry.
                RemoveWebServer();
                GetInstance().StopReconnectBluetoothTimer();
            }
            else
            {
                // Internet connection
                IsInternetConnected = true;
                isConnectingToInternet = false;
                args.Type = ConnectionEventArgs.ConnectionType.Web;
                UpdateMPV(false);
            }

            RaiseOnConnectionStatusChange(args);
        }

        protected override void RaiseOnConnectionStatusChange(ConnectionEventArgs args)
        {
            // Every status event from this class, including those from timer or socket threads, is
            // delivered on the UI thread.
            UiThreadRunner.Run(base.RaiseOnConnectionStatusChange, args);
        }

        private void HandleBluetoothError(object sender, BluetoothEventArgs e)
        {
            // Default events are ignored; ConnectionFailed, ConnectionLost and PairingCleared all
            // report a Bluetooth disconnect with the device and ForceSwitch passed on.
            if (e.EventType == (int) BluetoothEventArgs.EventTypes.Default)
            {
                return;
            }

            IsBluetoothConnected = false;
            CoachConnectionAddress = null;

            var args = new ConnectionEventArgs()
            {
                Status = ConnectionEventArgs.ConnectionStatus.Disconnected,
                Type = ConnectionEventArgs.ConnectionType.Bluetooth,
                Device = e.Device,
                ForceSwitch = e.ForceSwitch
            };

            RaiseOnConnectionStatusChange(args);
        }

        private void HandleInternetError(object sender, EventArgs args)
        {
            isConnectingToInternet = false;
            IsInternetConnected = false;

            var e = new ConnectionEventArgs()
            {
                Status = ConnectionEventArgs.ConnectionStatus.Disconnected,
                Type = ConnectionEventArgs.ConnectionType.Web
            };

            // RemoveWebServer detaches this handler before disposing, so this runs once per
            // failure.
            RemoveWebServer();
            RaiseOnConnectionStatusChange(e);
        }

        private void UpdateMPV(bool bluetoothConnection)
        {
            // The Bluetooth MPV values come from the platform service; a web link, or a missing
            // server, uses the JSON protocol defaults.
            if (bluetoothConnection && BluetoothServer != null)
            {
                MobileMajorMPV = BluetoothServer.GetMajorMPV();
                MobileMinorMPV = BluetoothServer.GetMinorMPV();
            }
            else
            {
                MobileMajorMPV = DefaultMajorMPV;
                MobileMinorMPV = DefaultMinorMPV;
            }
        }
    }
}
