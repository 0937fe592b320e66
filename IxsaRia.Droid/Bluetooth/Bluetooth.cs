using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Locations;
using Android.OS;
using Acr.UserDialogs;
using Android;
using Android.Bluetooth;
using Java.Util;
using IxsaRia.Bluetooth;
using IxlaRo;
using IxlaRo.ConfigurationItems;
using IxlaRo.MessagingStack;
using System.Collections.Generic;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Essentials;
using Application = Android.App.Application;

namespace IxsaRia.Droid.Bluetooth
{
	/// <summary>
	/// Custom permission information class defines the permissions we need for bluetooth LE communication
	/// </summary>
	public class BLEPermission : Xamarin.Essentials.Permissions.BasePlatformPermission
	{
		/// <summary>
		/// Collection of android permission strings
		/// </summary>
		/// <value>The required permissions.</value>
		public override (string androidPermission, bool isRuntime)[] RequiredPermissions
		{
			get
			{
				var permissions = new List<(string androidPermission, bool isRuntime)>();
				// Both entries are flagged as runtime so that Xamarin.Essentials requests them
				// from the user instead of relying on the manifest alone.
				permissions.Add((Manifest.Permission.BluetoothScan, true));
				permissions.Add((Manifest.Permission.BluetoothConnect, true));
				return permissions.ToArray();
			}
		}
	}

    /// <summary>
    /// Platform specific class which handles the bluetooth connections for the Android platform
    /// </summary>
    public class Bluetooth : BleConnection
    {
		/// <summary>
		/// Main android thread handler on which we queue all ui / bluetooth communications.
		/// </summary>
		private readonly Handler communicationHandler;
		/// <summary>
		/// Is our next read operation enabled?
		/// Checked by the main loop to be sure messages coming in are handled in order
		/// </summary>
		private bool readyToRead = true;

		/// <summary>
		/// Initializes a new instance of the <see cref="Bluetooth"/> class.
		/// </summary>
		public Bluetooth()
		{
			// The adapter state is read once here. Later on/off changes do not update this field
			// from this class.
			isBluetoothEnabled = CrossBluetoothLE.Current.State == BluetoothState.On;

			// Because the handler is bound to the main looper, every posted read runs on the UI
			// thread, one at a time and in posting order.
			communicationHandler = new Handler(Looper.MainLooper);
		}

		public override void ProcessMessages()
		{
			// The read thread and the posted handler both call this: the check and the claim of
			// readyToRead are one step, taken before the post, so a message is posted only once.
			lock (communicationHandler)
			{
				if (readQueue.Count > 0 && readyToRead)
				{
					// The item is only peeked here. It stays in readQueue until its handler has run,
					// so Count still includes the message being processed.
					if (readQueue.TryPeek(out var serializedMessage))
					{
						readyToRead = false;
						communicationHandler.Post(() =>
						{
							// A message that fails to deserialize, or whose PassUp throws, is dropped.
							// The dequeue below still runs, so one bad entry cannot stall the queue.
							try
							{
								//Construct message from a serialized structure
								var message = serializer.ReadMessage(serializedMessage);
								//Pass read message up the stack
								if (message != null)
									PassUp(message);
							}
							catch (Exception)
							{
							}

							//Dequeue last processed item
							readQueue.TryDequeue(out _);
							// The next message is posted only after this one finishes, which keeps
							// delivery in order.
							lock (communicationHandler)
								readyToRead = true;

							//Continue reading until queue is empty
							if (readQueue.Count > 0)
								ProcessMessages();
						});
					}
				}
			}
		}

		public async override Task<bool> CheckPermissions()
		{
			bool permissionsOk = true;

			//Android 6+
			if ((int)Build.VERSION.SdkInt >= 23)
			{
				// The location permission is requested only when it is not already granted. Below
				// API 23 the check is skipped and the result is true.
				var status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
				if (status != PermissionStatus.Granted)
					status = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
				if (status != PermissionStatus.Granted)
					permissionsOk = false;
			}
			if (!permissionsOk)
			{
				//no location permission so no bluetooth le for us :(
				await UserDialogs.Instance.AlertAsync(ApplicationMessages.NeedLocationMessage, "Location Needed", "Ok");
			}

			return permissionsOk;
		}


        public override bool IsLocationEnabled()
        {
			LocationManager lm = (LocationManager)Application.Context.GetSystemService(Context.LocationService);
			// Only the GPS provider is checked, so a device with network-only location counts as
			// disabled.
			return lm.IsProviderEnabled(LocationManager.GpsProvider);
        }

        public override void OpenSystemLocationSetting()
        {
            LocationManager lm = (LocationManager)Application.Context.GetSystemService(Context.LocationService);
            bool gps_enabled = lm.IsProviderEnabled(LocationManager.GpsProvider);

            // When GPS is already on, this method does nothing.
            if (!gps_enabled)
            {
                var intent = new Android.Content.Intent(Android.Provider.Settings.ActionLocationSourceSettings);
                // NewTask is needed because the activity is started from the application context,
                // not from an activity.
                intent.AddFlags(ActivityFlags.NewTask);
                intent.AddFlags(ActivityFlags.MultipleTask);

                Application.Context.StartActivity(intent);
            }
        }
    }
}
