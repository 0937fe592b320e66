using System;
using Android.Bluetooth;
using Java.IO;
using Java.Lang;
using SolreDor.EventArguments;
using Exception = System.Exception;

namespace IxsaRia.Droid.Bluetooth
{
	/// <summary>
	/// Connect thread is used to send outgoing connections to hardware bluetooth devices.
	/// </summary>
	public class ConnectThread : Thread
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ConnectThread"/> class.
		/// </summary>
		/// <param name="device">Bluetooth device to attempt to connec on</param>
		/// <param name="service">Bluetooth service which uses the thread.</param>
		public ConnectThread(BluetoothDevice device, BluetoothService service)
		{
			Device = device;
			Service = service;
			BluetoothSocket tempSocket = null;

			try
			{
				var uuid = BluetoothService.BluetoothUUID;
				// A paired device gets an authenticated, encrypted RFCOMM socket. Otherwise an
				// insecure socket is used, which does not require bonding.
				if (Service.Paired)
				{
					tempSocket = Device.CreateRfcommSocketToServiceRecord(uuid);
				}
				else
				{
					tempSocket = Device.CreateInsecureRfcommSocketToServiceRecord(uuid);
				}
			}
			catch (IOException e)
			{
				Service.DisplayError(new BluetoothEventArgs
				{
					Exception = new Exception(e.ToString()),
					Message = ConnectedThread.ConnectionSetupFail,
				});
			}

			// This is null if socket creation threw.
			Socket = tempSocket;
		}

		/// <summary>
		/// Gets or sets the socket.
		/// </summary>
		/// <value>The socket.</value>
		private BluetoothSocket Socket { get; set; }

		/// <summary>
		/// Gets or sets the device.
		/// </summary>
		/// <value>The device.</value>
		private BluetoothDevice Device { get; set; }

		/// <summary>
		/// Gets or sets the service.
		/// </summary>
		/// <value>The service.</value>
		private BluetoothService Service { get; set; }

		/// <summary>
		/// Runs the device thread.
		/// </summary>
		public override void Run()
		{
			// Cancel discovery because it will slow down long connection
			Service.Adapter.CancelDiscovery();

			// Connect blocks until the link is up, the attempt fails, or Cancel closes the socket.
			try
			{
				// Initiate a socket connection, blocking call! A socket that could not be created
				// fails the same way.
				if (Socket == null)
					throw new Java.IO.IOException(ConnectedThread.ConnectionSetupFail);
				Socket.Connect();
			}
			catch (Java.IO.IOException)
			{
				// A Cancel during Connect also ends up here, so it is reported as a connection
				// failure.
				Service.ConnectionFailed();
				try
				{
					// Close socket
					Socket?.Close();
				}
				catch (Java.IO.IOException e2)
				{
					Service.DisplayError(new BluetoothEventArgs
					{
						Exception = new Exception(e2.ToString()),
						Message = ConnectedThread.ConnectionSetupFail,
						Notification = null,
					});
				}

				// Start service over to restart listening mode
				Service.Start();
				// Start cancels Service.ConnectThread, which is still this thread, so the socket
				// is closed a second time.
				return;
			}

			// Reset thread
			lock (this)
			{
				// This must be cleared before Connected. Connected runs CleanUpThreads, which
				// would otherwise cancel this thread and close the socket just connected.
				Service.ConnectThread = null;
			}

			// Start connected thread
			Service.Connected(Socket, Device);
		}

		/// <summary>
		/// Cancel the connection.
		/// </summary>
		public void Cancel()
		{
			try
			{
				// Closing the socket releases a blocked Connect in Run.
				Socket?.Close();
			}
			catch (Java.IO.IOException e)
			{
				Service.DisplayError(new BluetoothEventArgs
				{
					Exception = new Exception(e.ToString()),
					Message = ConnectedThread.CleanUpError,
				});
			}
		}
	}
}
