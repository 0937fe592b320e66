using System;
using Android.Bluetooth;
using Java.IO;
using Java.Lang;
using DrataTra;
using SolreDor.EventArguments;
using Exception = System.Exception;

namespace IxsaRia.Droid.Bluetooth
{
    /// <summary>
    /// Accept thread attempts to create incomming bluetooth connections from external bluetooth devices
    /// </summary>
    public class AcceptThread : Thread
    {
        /// <summary>
        /// Error thrown when an exeption occurs while attempting to close the connection
        /// </summary>
        public static string CloseError = "An error occured while starting the bluetooth server. " +
                                              "Could not close the connection due to bluetooth not being ready or already connected.";

        /// <summary>
        /// Error thrown when exeption occurs while attempting to accept the connection
        /// </summary>
        public static string ConnectionCreationError = "An error occurred while trying to accept an incoming connection";

        /// <summary>
        /// Error thrown when an exeption occurs while attempting to listen for an incoming connection
        /// </summary>
        public static string ListenError = "An error occurred while trying to listen to the bluetooth socket";

        /// <summary>
        /// Initializes a new instance of the <see cref="AcceptThread"/> class.
        /// </summary>
        /// <param name="service">Service which use the current thread.</param>
        public AcceptThread(BluetoothService service)
        {
            // Service must be assigned before the try block because the catch reports through
            // Service.DisplayError.
            Service = service;
            BluetoothServerSocket tempServerSocket = null;

            try
            {
                // The record is registered under the same UUID that ConnectThread connects with,
                // so incoming and outgoing links target the same service.
                tempServerSocket = Service.Adapter.ListenUsingRfcommWithServiceRecord("Name", BluetoothService.BluetoothUUID);
            }
            catch (IOException e)
            {
                Service.DisplayError(new BluetoothEventArgs
                {
                    Exception = new Exception(e.ToString()),
                    Message = ListenError,
                });
            }

            // This is null when listening threw; that error has already been reported.
            ServerSocket = tempServerSocket;
        }

        /// <summary>
        /// Gets or sets the server socket.
        /// </summary>
        /// <value>The server socket.</value>
        private BluetoothServerSocket ServerSocket { get; set; }

        /// <summary>
        /// Gets or sets the service.
        /// </summary>
        /// <value>The service.</value>
        private BluetoothService Service { get; set; }

        /// <summary>
        /// Runs the accept thread.
        /// </summary>
        public override void Run()
        {
            Name = "AcceptThread";
            BluetoothSocket socket = null;

            // Keep listening until canceled or successful connection; a failed listen (already
            // reported) has no server socket to accept on.
            while (ServerSocket != null && Service.Status != ConnectionStatus.Connected)
            {
                // Accept blocks until a device connects or the server socket is closed. Cancel
                // closes the server socket, so a cancel also ends up in the catch below and is
                // reported as ConnectionCreationError.
                try
                {
                    // Waiting for connection, blocking call!
                    socket = ServerSocket.Accept();
                }
                catch (IOException e)
                {
                    Service.DisplayError(new BluetoothEventArgs
                    {
                        Exception = new Exception(e.ToString()),
                        Message = ConnectionCreationError,
                    });

                    // Any accept failure ends the thread for good. Nothing in this class restarts
                    // listening.
                    break;
                }

                // If there is a connection accepted
                if (socket != null)
                {
                    // This lock is on the thread object, not on the service. Ordering against
                    // other service calls comes from Connected being synchronized on the service.
                    lock (this)
                    {
                        // Status is read again here because it can change while Accept is blocked.
                        switch (Service.Status)
                        {
                            case ConnectionStatus.Listen:
                            case ConnectionStatus.Connecting:
                                // Accepting services are ready or connecting, start
                                Service.Connected(socket, socket.RemoteDevice);
                                break;
                            // A link that arrives while the service is stopped, or already has a
                            // session, is refused by closing the accepted socket.
                            case ConnectionStatus.None:
                            case ConnectionStatus.Connected:
                                // When service is not ready or already connected, close new socket.
                                try
                                {
                                    socket.Close();
                                }
                                catch (IOException e)
                                {
                                    Service.DisplayError(new BluetoothEventArgs
                                    {
                                        Exception = new Exception(e.ToString()),
                                        Message = CloseError,
                                    });
                                }

                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cancel the accept thread.
        /// </summary>
        public void Cancel()
        {
            // Closing the server socket is what releases a blocked Accept in Run.
            try
            {
                ServerSocket?.Close();
            }
            catch (IOException e)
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
