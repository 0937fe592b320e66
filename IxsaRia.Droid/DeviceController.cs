/*
 * Wraps Android activity and system services behind the shared device interface: screen-wake
 * flags, one reusable progress dialog, app shutdown, and system prompts for Bluetooth and Wi-Fi.
 * The dialog, its mode flag and a running fractional target are kept in fields. ShowLoadingOverlay
 * must run before UpdateProgress has any effect. HideLoadingOverlay clears the keep-screen-on flag
 * that a tracked overlay set.
 */
using Acr.UserDialogs;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Views;
using MivaZo.DependencyInterfaces;
using System;
using Xamarin.Forms;

namespace IxsaRia.Droid
{
	public class DeviceController : IDeviceController
	{
		public void SetKeepScreenOn(bool state)
		{
			var activity = Forms.Context as Activity;

			// With no current Forms activity there is no window to flag, so the call does nothing.
			if (activity == null)
				return;

			if (state)
			{
				activity.Window.AddFlags(WindowManagerFlags.KeepScreenOn);
			}
			else
			{
				activity.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
			}
		}

		private IProgressDialog Progress;
		private bool trackingProgress;
		private double totalProgressShouldBe;

		public void ShowLoadingOverlay(bool trackProgress = false)
		{
			// A new dialog is made when the mode changes, because determinate and indeterminate
			// progress need a different dialog setup; the old one is hidden first.
			if (Progress == null || trackProgress != trackingProgress)
			{
				Progress?.Hide();
				Progress = UserDialogs.Instance.Progress(new ProgressDialogConfig
				{
					Title = string.Empty,
					IsDeterministic = trackProgress
				});
			}

			trackingProgress = trackProgress;

			if (trackProgress)
			{
				totalProgressShouldBe = 0;
				Progress.PercentComplete = 0;
				Device.BeginInvokeOnMainThread(() => SetKeepScreenOn(true));
			}

			if (!Progress.IsShowing)
				Progress.Show();
		}

		public void HideLoadingOverlay()
		{
			Progress?.Hide();
			// Only a tracked overlay turned the screen-wake flag on, so only then is it cleared
			// here.
			if (trackingProgress)
				Device.BeginInvokeOnMainThread(() => SetKeepScreenOn(false));
		}

		public void UpdateProgress(double adjustment)
		{
			if (Progress != null)
			{
				// Should try to get progress as close to total as possible without overshooting
				var adjustmentInt = (int)adjustment;
				totalProgressShouldBe += adjustment;
				var currentProgress = Progress.PercentComplete + adjustmentInt;
				// The int cast drops fractions, and they are made up by one extra point whenever
				// the target runs more than one ahead. For example, two calls of 2.6 first add 2;
				// then the target is 5.2 against 4, so 3 is added, ending at 5.
				if (totalProgressShouldBe - currentProgress > 1)
				{
					adjustmentInt++;
				}
				Progress.PercentComplete += adjustmentInt;
			}
		}

		public void TerminateApplication()
		{
			Activity activity = (Activity)Forms.Context;
			activity.Finish();
			// Finish closes the activity, and the process exit then ends whatever is still
			// running.
			System.Environment.Exit(0);
		}

		public void PromptEnableBluetooth()
		{
			var context = Forms.Context as Activity;
			Intent intent = new Intent(BluetoothAdapter.ActionRequestEnable);
			context.StartActivity(intent);
		}

		public void OpenWifiSettings()
		{
			Intent intent = new Intent(Android.Provider.Settings.ActionWifiSettings);
			// Starting an activity from the application context rather than from an activity needs
			// the new-task flag.
			intent.SetFlags(ActivityFlags.NewTask);
			Android.App.Application.Context.StartActivity(intent);
		}
	}
}
