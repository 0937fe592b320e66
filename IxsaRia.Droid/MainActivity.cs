/*
 * Registers seven platform implementations with Xamarin.Forms' DependencyService before
 * LoadApplication, so the App built there can resolve them. Each lifecycle override calls its base
 * method first and then the App method that matches it.
 */
using Android.App;
using Android.OS;
using IxsaRia.Droid.SystemAccess;
using IxsaRia.Droid.Util;
using IxsaTec.Settings;
using IxsaTec.Util;
using MivaZo.DependencyInterfaces;
using SolreDor;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace IxsaRia.Droid
{
    /// <summary>
    /// Starts the app: the platform's implementations first (the UI thread runner before anything
    /// reads it), then the app; the activity's lifecycle drives the app's stop, restart, sleep,
    /// resume and destroy.
    /// </summary>
    [Activity(MainLauncher = true)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Valid only after LoadApplication in OnCreate has set Application.Current. The cast
        /// throws if the current application is not App.
        /// </summary>
        App App => (App)Xamarin.Forms.Application.Current;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Forms.Init has to run before DependencyService is used and before LoadApplication.
            Forms.Init(this, savedInstanceState);
            DependencyService.Register<IUiThreadRunner, UiThreadRunner>();
            DependencyService.Register<IAppSettingsAccess, AppSettingsAccess>();
            DependencyService.Register<IFileIO, FileIO>();
            DependencyService.Register<ISound, Sound>();
            DependencyService.Register<IDeviceController, DeviceController>();
            DependencyService.Register<IAppVersion, AppVersion>();
            DependencyService.Register<IBluetooth, IxsaRia.Droid.Bluetooth.Bluetooth>();
            // This runs last, so every registration above is in place when App's constructor runs.
            LoadApplication(new App());
        }

        protected override void OnPause() { base.OnPause(); App.TriggerSleep(); }
        protected override void OnResume() { base.OnResume(); App.TriggerResume(); }
        protected override void OnStop() { base.OnStop(); App.Stop(); }
        protected override void OnRestart() { base.OnRestart(); App.Restart(); }
        protected override void OnDestroy() { base.OnDestroy(); App.Destroy(); }
    }
}
