using System;
using System.Runtime.CompilerServices;
using Android.Bluetooth;
using Android.Content;
using Java.Lang;
using Java.Util;
using DrataTra;
using SolreDor.EventArguments;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using Xamarin.Forms;
using Application = Android.App.Application;
using Message = IxlaRo.MessagingStack.Message;
using UUID = Java.Util.UUID;
using IxlaRo;

namespace IxsaRia.Droid.Bluetooth
{
    /// <summary>
    /// Bluetooth service provides the functionality to start, connect, and manage a bluetooth connection on the provided device.
    /// </summary>
    public class BluetoothService : Connection
    {
        /// <summary>
        /// UUID used to uniquely identify the BT server
        /// </summary>
        private static UUID bluetoothUUID = UUID.FromString("00001101-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// Connection status of the bluetooth device
        /// </summary>
        private ConnectionStatus status;

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="BluetoothService"/> is canceling.
        /// </summary>
        /// <value><c>true</c> if canceling; otherwise, <c>false</c>.</value>
        public bool Canceling { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BluetoothService"/> class.
        /// </summary>
        public BluetoothService(Bluetooth bluetooth)
        {
            Bluetooth = bluetooth;
            Status = ConnectionStatus.None;
            // DefaultAdapter is null on hardware without Bluetooth.
            Adapter = BluetoothAdapter.DefaultAdapter;
            // The constructor leaves the service in Listen.
            Start();
        }

        /// <summary>
        /// Gets the bluetooth UUID
        /// </summary>
        /// <value>The bluetooth UUID.</value>
        public static UUID BluetoothUUID
        {
            get
            {
                // This is the standard Serial Port Profile UUID, so it matches devices that expose
                // a serial port service.
                return bluetoothUUID;
            }
        }

		/// <summary>
		/// Gets the status.
		/// </summary>
		/// <value>The status.</value>
		public ConnectionStatus Status
        {
            get
            {
                return status;
            }

            private set
            {
                // The setter only stores the value. No change notification is raised.
                if (status != value)
                {
                    status = value;
                }
            }
        }

        /// <summary>
        /// Check to see if we've paired this device already. Used to determine if we create an insecureRFComm or a server socket
        /// </summary>
        /// <value><c>true</c> if paired; otherwise, <c>false</c>.</value>
        public bool Paired { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="IxsaRia.Droid.Bluetooth"/> instance.
        /// </summary>
        /// <value>The bluetooth.</value>
        public Bluetooth Bluetooth { get; set; }

        /// <summary>
        /// Gets or sets the connect thread.
        /// </summary>
        /// <value>The connect thread.</value>
        internal ConnectThread ConnectThread { get; set; }

        /// <summary>
        /// Gets or sets the connected thread.
        /// </summary>
        /// <value>The connected thread.</value>
		internal ConnectedThread ConnectedThread { get; set; }

        /// <summary>
        /// Gets or sets the accept thread.
        /// </summary>
        /// <value>The accept thread.</value>
		internal AcceptThread AcceptThread { get; set; }

        /// <summary>
        /// Gets or sets the bluetooth adapter.
        /// </summary>
        /// <value>The adapter.</value>
        internal BluetoothAdapter Adapter { get; set; }

        /// <summary>
        /// Gets or sets the device.
        /// </summary>
        /// <value>The device.</value>
        internal BluetoothDevice Device { get; set; }

        /// <summary>
        /// Starts service with accept and connect threads.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Start()
        {
            // MethodImplOptions.Synchronized locks on this instance. That is the same monitor
            // SendMessage takes with lock(this), so these methods and the send check never
            // overlap.
            Canceling = false;
            if (ConnectThread != null)
            {
                ConnectThread.Cancel();
                ConnectThread = null;
            }

            if (ConnectedThread != null)
            {
                ConnectedThread.Cancel();
                ConnectedThread = null;
            }

            // Start cancels only the outgoing and the connected threads. AcceptThread is left as
            // it is.
            Status = ConnectionStatus.Listen;
        }

        /// <summary>
        /// Connects to a device with a ConnectThread.
        /// </summary>
        /// <param name="device">The device.</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Connect(BluetoothDevice device, bool paired = false)
        {
            Paired = paired;
            // A stopped service is first reset to Listen, which also cancels any leftover
            // threads.
            if (Status == ConnectionStatus.None)
            {
                Start();
            }

            if (Status == ConnectionStatus.Connecting)
            {
                if (ConnectThread != null)
                {
                    ConnectThread.Cancel();
                    ConnectThread = null;
                }
            }

            if (ConnectedThread != null)
            {
                ConnectedThread.Cancel();
                // Closing the socket ends the old read loop, which reports no loss for a Cancel.
                // This 500 ms pause runs before ConnectThread is replaced, and the service lock
                // is held during the pause.
                Thread.Sleep(500);
                ConnectedThread = null;
            }

            Device = device;
            // Address is kept separately because ConnectionLost reports the address rather than
            // the device.
            Address = device.Address;

            // Start the thread to connect to the given device
            ConnectThread = new ConnectThread(device, this);
            ConnectThread.Start();
            // The new thread cannot complete through Connected until this method returns, because
            // both are synchronized on the service. So this Connecting value cannot overwrite a
            // later Connected.
            Status = ConnectionStatus.Connecting;
        }

        /// <summary>
        /// Adjusts a connection to a connected session.
        /// </summary>
        /// <param name="socket">The bluetooth socket to connect with.</param>
        /// <param name="device">The device the socket is bound to.</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Connected(BluetoothSocket socket, BluetoothDevice device)
        {
            // Cancel the thread that completed the connection
            CleanUpThreads();

            // Start the thread to manage the connection and perform transmissions
            ConnectedThread = new ConnectedThread(socket, this);
            // CleanUpThreads has already run, so this is the only thread left referenced.
            // ConnectThread clears its own reference first, which keeps this socket from being
            // closed.
            ConnectedThread.Start();

            // SendMessage drops messages until this point, and the AcceptThread loop stops once it
            // sees Connected.
            Status = ConnectionStatus.Connected;

            Name = device.Name;

            //Notify connection manager and UI of connection
            var activity = (Android.App.Activity)Forms.Context;
            // OnConnected is marshalled to the UI thread. Forms.Context must be an Activity for
            // this cast.
            activity.RunOnUiThread(() => Bluetooth.OnConnected());
        }

        /// <summary>
        /// Stops all threads.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Stop()
        {
            CleanUpThreads();
            Status = ConnectionStatus.None;
        }

        /// <summary>
        /// Gets whether or not the adapter is enabled.
        /// </summary>
        /// <value><c>true</c> if this instance is enabled; otherwise, <c>false</c>.</value>
        public bool IsEnabled
        {
            get
            {
                return Adapter.IsEnabled;
            }
        }

        /// <summary>
        /// Writes the message out to the outputstream of the connectedthread
        /// </summary>
        /// <param name="message">Message being sent out.</param>
        protected override void SendMessage(Message message)
        {
            ConnectedThread r;

            // Synchronize a copy of the ConnectedThread
            lock (this)
            {
                if (Status != ConnectionStatus.Connected)
                {
                    // Messages sent while not connected are dropped without any error.
                    return;
                }

                // Only the reference is taken under the lock, so a slow write does not block
                // Connect or Stop. If the thread is canceled meanwhile, the write fails on the
                // closed socket and that is reported as an error.
                r = ConnectedThread;
            }

            // Perform the write unsynchronized
            byte[] messageToWrite = MessageSerializer.SerializeObject(message, false);
            // Serialization passes false as its second argument. Framing is added later by
            // ConnectedThread.Write.
            r.Write(messageToWrite);
        }

        /// <summary>
        /// Displays an error when the connection fails.
        /// </summary>
        public void ConnectionFailed()
        {
            // Threads are not cleaned up here. ConnectThread closes its own socket and calls Start
            // after this.
            Status = ConnectionStatus.Listen;
            var errorMsg = Notification.ConnectionErrorMsg;
			var args = new BluetoothEventArgs { Message = errorMsg, Notification = null, EventType = (int)BluetoothEventArgs.EventTypes.ConnectionFailed, Device = Device };
            DisplayError(args);
        }

        /// <summary>
        /// Displays an error when the connection is lost.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ConnectionLost(bool displayError)
        {
            // Under the service lock, like Connect and Connected, so a loss never clears the
            // threads or status of a connection being made.
            Status = ConnectionStatus.Listen;
            CleanUpThreads();
            // ConnectedThread reports no loss after its own Cancel, so deliberate disconnects
            // show no dialog.
            if (displayError)
            {
				var errorMsg = Notification.ConnectionErrorMsg;
				var args = new BluetoothEventArgs { Message = errorMsg, Notification = null, EventType = (int)BluetoothEventArgs.EventTypes.ConnectionLost, Device = Address };
                DisplayError(args);
            }
        }

        /// <summary>
        /// Pass the message down the stack
        /// </summary>
        /// <param name="message">Message being passed down</param>
        public override void PassDown(Message message)
        {
            if (ConnectedThread != null)
            {
                base.PassDown(message);
                // Connect overwrites Paired from its argument, so this value lasts only until the
                // next Connect.
                Paired = true;
            }
        }

        /// <summary>
        /// Pass the message up the stack
        /// </summary>
        /// <param name="message">Message being passed up</param>
        public override void PassUp(Message message)
        {
            base.PassUp(message);
        }

        /// <summary>
        /// Display an error to the error dialog if it is not already displayed
        /// </summary>
        public void DisplayError(BluetoothEventArgs args)
        {
            var activity = (Android.App.Activity)Forms.Context;
            // The dialog is raised on the UI thread because errors are reported from background
            // threads.
            activity.RunOnUiThread(() => Bluetooth.OnBluetoothError(args));
        }

        /// <summary>
        /// Closes out the threads if they are not null.
        /// </summary>
        private void CleanUpThreads()
        {
            if (ConnectThread != null)
            {
                ConnectThread.Cancel();
                ConnectThread = null;
            }

            if (ConnectedThread != null)
            {
                ConnectedThread.Cancel();
                ConnectedThread = null;
            }

            if (AcceptThread != null)
            {
                AcceptThread.Cancel();
                AcceptThread = null;
            }
        }

        /// <summary>
        /// Unpairs the device from the system.
        /// </summary>
        public void Unpair()
        {
            try
            {
                if (Device != null)
                {
                    // First remove device from connection list
                    Java.Lang.Reflect.Method method = Device.Class.GetMethod("removeBond", null);
                    if (method != null)
                    {
                        method.Invoke(Device, null);
                    }
                }
            }
            catch (Java.Lang.Exception e)
            {
                System.Console.WriteLine("Exception caught trying to unpair: " + e.Message);
            }
        }

        /// <summary>
        /// Releases all resources used by this <see cref="BluetoothService"/> object.
        /// </summary>
        public override void Dispose()
        {
            // The service is detached from the messaging stack after its threads stop.
            CleanUpThreads();
            Parent = null;
            Children.Clear();
        }
    }
}
