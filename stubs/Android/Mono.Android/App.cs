// Stand-in for Android.App and Android.Content of Mono.Android: the application context, the
// activity and its lifecycle (run on the main looper), intents and package info of the app.
using System;
using System.IO;
using System.Reflection;
using Android.Content.PM;
using Android.Locations;
using Android.Media;
using Android.OS;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
    }

    public class Application : Content.Context
    {
        public static Content.Context Context { get; } = new Application();

        /// <summary>The launched app's assembly (set by the launcher); the entry assembly before that.</summary>
        internal static Assembly AppAssembly { get; set; } = Assembly.GetEntryAssembly();
    }

    /// <summary>
    /// An activity; the launcher drives its lifecycle on the main looper: create/start/resume,
    /// pause/stop, restart/start/resume, and destroy.
    /// </summary>
    public class Activity : Content.Context
    {
        bool resumed, stopped, destroyed;

        public virtual Window Window { get; } = new Window();

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnStart() { }
        protected internal virtual void OnRestart() { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
        protected internal virtual void OnStop() { }
        protected internal virtual void OnDestroy() { }

        internal void Launch() { OnCreate(null); OnStart(); OnResume(); resumed = true; }

        internal void Sleep()
        {
            if (resumed) { resumed = false; OnPause(); }
            if (!stopped && !destroyed) { stopped = true; OnStop(); }
        }

        internal void Wake()
        {
            if (!stopped || destroyed) return;
            stopped = false;
            OnRestart(); OnStart(); OnResume(); resumed = true;
        }

        internal void Destroy()
        {
            if (destroyed) return;
            Sleep();
            destroyed = true;
            OnDestroy();
        }

        /// <summary>Ends the activity: it is paused, stopped and destroyed on the main looper, which then ends.</summary>
        public virtual void Finish() => Looper.MainLooper.Post(() => { Destroy(); Looper.MainLooper.Quit(); });

        /// <summary>Runs the action now on the UI thread, or queues it there from another thread.</summary>
        public void RunOnUiThread(Action action)
        {
            if (Looper.MainLooper.IsCurrentThread)
                action();
            else
                Looper.MainLooper.Post(action);
        }
    }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string AudioService = "audio";
        public const string VibratorService = "vibrator";
        public const string LocationService = "location";

        static readonly AudioManager audio = new AudioManager();
        static readonly Vibrator vibrator = new Vibrator();
        static readonly LocationManager location = new LocationManager();

        public virtual Java.Lang.Object GetSystemService(string name) =>
            name == AudioService ? audio : name == VibratorService ? vibrator : name == LocationService ? (Java.Lang.Object)location : null;

        public virtual PackageManager PackageManager { get; } = new PackageManager();

        public virtual string PackageName => App.Application.AppAssembly.GetName().Name;

        /// <summary>The app's data folder: ANDROID_DATA_DIR if set, else one named after the package under the user's local data.</summary>
        internal static string DataDir => Environment.GetEnvironmentVariable("ANDROID_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), App.Application.Context.PackageName);

        /// <summary>The system screens (settings, enable Bluetooth) are not on the host, so the request is not
        /// shown; on the location settings screen the user turns location on.</summary>
        public virtual void StartActivity(Intent intent)
        {
            if (intent.Action == Provider.Settings.ActionLocationSourceSettings)
            {
                Environment.SetEnvironmentVariable("ANDROID_LOCATION", "on");
            }
        }
    }

    [Flags]
    public enum ActivityFlags { MultipleTask = 0x08000000, NewTask = 0x10000000 }

    public class Intent : Java.Lang.Object
    {
        public Intent(string action) { Action = action; }

        public string Action { get; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum PackageInfoFlags { }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>The package is the launched app's assembly; its version name is the assembly's (informational) version.</summary>
        public virtual PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            var assembly = App.Application.AppAssembly;
            return new PackageInfo
            {
                VersionName = (assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    ?? assembly.GetName().Version?.ToString())?.Split('+')[0]
            };
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; set; }
    }
}
