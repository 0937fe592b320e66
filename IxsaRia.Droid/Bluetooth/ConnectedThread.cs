using System;
using System.Diagnostics;
using System.IO;
using Android.Bluetooth;
using Java.IO;
using Java.Lang;
using IxsaRia.Bluetooth;
using IxsaRia.CustomRenderers;
using SolreDor.EventArguments;
using IxlaRo;
using IxlaRo.MessagingStack;
using Xamarin.Forms;
using Exception = System.Exception;

namespace IxsaRia.Droid.Bluetooth
{
	/// <summary>
	/// Connected thread manages the read / write incoming and outgoing packets from the outgoing socket
	/// </summary>
	public class ConnectedThread : Thread
	{
		
		/// <summary>
		/// Error thrown when we are setting up the socket.
		/// </summary>
		public static string ConnectionSetupFail = "An error occurred while setting up the bluetooth connection.";
		/// <summary>
		/// Error thrown when we receive a packet which cannot be read
		/// </summary>
		public static string PacketError = "Bluetooth packet error, full message {0}";
		/// <summary>
		/// Error thrown when the socket get destroyed in the middle of a connection.
		/// </summary>
		public static string CleanUpError = "An error occurred while sending a message to the device.";


		/// <summary>
		/// Whether the thread is being canceled.
		/// </summary>
		private bool canceling;

        /// <summary>
        /// The serializer.
        /// </summary>
        private MessageSerializer serializer = new MessageSerializer();
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ConnectedThread"/> class.
		/// </summary>
		/// <param name="socket">Socket for the connection.</param>
		/// <param name="service">Bluetooth service that the thread is used by.</param>
		public ConnectedThread(BluetoothSocket socket, BluetoothService service)
		{
			Socket = socket;
			Service = service;
			Stream tempIn = null;
			Stream tempOut = null;
			try
			{
				// If getting the streams throws, both stay null and the error is shown.
				tempIn = Socket.InputStream;
				tempOut = Socket.OutputStream;
			}
			catch (Java.IO.IOException e)
			{
				Service.DisplayError(new BluetoothEventArgs
				{
					Exception = new Exception(e.ToString()),
					Message = ConnectionSetupFail,
				});
			}

			InStream = tempIn;
			OutStream = tempOut;
			// The serializer reads and writes directly on the socket streams.
			serializer.OutStream = OutStream;
			serializer.InStream = InStream;
		}

		/// <summary>
		/// Gets or sets the socket.
		/// </summary>
		/// <value>The socket.</value>
		private BluetoothSocket Socket { get; set; }

		/// <summary>
		/// Gets or sets the input stream.
		/// </summary>
		/// <value>The input stream.</value>
		private Stream InStream { get; set; }

		/// <summary>
		/// Gets or sets the output stream.
		/// </summary>
		/// <value>The output stream.</value>
		private Stream OutStream { get; set; }

		/// <summary>
		/// Gets or sets the service.
		/// </summary>
		/// <value>The service.</value>
		private BluetoothService Service { get; set; }

		/// <summary>
		/// Runs the connected thread. Loops forever to pull message from the incoming stream and pass it up the stack.
		/// </summary>
		public override void Run()
        {
            //Store the 4 byte int containing the message length
            var buffer = new byte[MessageSerializer.HeaderSize];
            //Loop forever as we will need to read infinitely
            while (true)
            {
                // Each pass reads the 4-byte length header, over several reads if it arrives in
                // parts; the end of the stream ends the loop as a lost link. A null result is
                // reported with the header in hex, for example "00-00-00-10".
                try
                {
                    //Read packet from buffer
                    var bytesRead = MessageSerializer.ReadAll(InStream, buffer);

                    //Ensure a minimum read length of 4 for the 4 byte int containing the message length
                    if (bytesRead < MessageSerializer.HeaderSize)
                        throw new Java.IO.IOException(ConnectionSetupFail);

                    //Pass packet to be split as needed
                    var message = serializer.ReadFullMessage(buffer);

                    //Verify we have a correct length of data
                    if (message != null)
                    {
                        //Pass message up the stack on the main thread
                        var activity = (Android.App.Activity)Forms.Context;
                        // message is declared inside the loop, so each posted closure keeps its
                        // own message.
                        activity.RunOnUiThread(() => { Service.PassUp(message); });
                    }
                    else
                    {
                        Service.DisplayError(new BluetoothEventArgs {
                            Message = string.Format(PacketError, BitConverter.ToString(buffer)) });
                    }
                }
                catch (Exception e) when (e is Java.IO.IOException || e is System.IO.IOException)
                {
                    // Closing the socket, or losing the link, ends the loop here (the stream
                    // wrapper throws .NET's IOException). A Cancel comes from the service, which
                    // has cleaned up already, so only a lost link is reported.
                    if (!canceling)
                        Service.ConnectionLost(true);
                    // Errors other than IOException are ignored below, and reading continues.
                    break;
                }
                catch (Exception)
                {
                }
            }
        }

		/// <summary>
		/// Write the specified outgoing buffer.
		/// </summary>
		/// <param name="buffer">Outgoing buffer.</param>
		public void Write(byte[] buffer)
		{
			try
			{
                // AddLengthHeader frames the serialized bytes. Write runs on the caller's thread,
                // alongside the read loop in Run.
                var output = serializer.AddLengthHeader(buffer);
                OutStream.Write(output, 0, output.Length);
            }
			catch (Exception e) when (e is Java.IO.IOException || e is System.IO.IOException)
			{
				Service.DisplayError(new BluetoothEventArgs
				{
					Exception = new Exception(e.ToString()),
					Message = CleanUpError,
				});
            }
		}

		/// <summary>
		/// Cancel the connected thread.
		/// </summary>
		public void Cancel()
		{
			try
			{
				// canceling is set before Close so the read loop treats the resulting IOException
				// as a deliberate stop.
				canceling = true;
				Socket.Close();
			}
			catch (Java.IO.IOException e)
			{
				Service.DisplayError(new BluetoothEventArgs
				{
					Exception = new Exception(e.ToString()),
					Message = CleanUpError,
				});
			}
		}
	}
}
