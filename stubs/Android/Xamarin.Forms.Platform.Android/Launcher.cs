// Stand-in for the Android OS starting an app (no such class in Xamarin.Forms.Platform.Android):
// it runs the UI thread (the main looper), launches the app's MainLauncher activity and drives its
// lifecycle, and hands the app's alerts, action sheets, prompts and opened links to the host.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public static class Launcher
    {
        static readonly object subscriber = new object();

        /// <summary>The app asks the user; the host answers with the arguments' SetResult.</summary>
        public static event Action<AlertArguments> Alert;
        public static event Action<ActionSheetArguments> ActionSheet;
        public static event Action<PromptArguments> Prompt;
        public static event Action<Uri> UriOpened;

        public static Activity Activity { get; private set; }

        /// <summary>
        /// Starts the UI thread, creates the app's [Activity(MainLauncher = true)] activity on it
        /// and runs create, start and resume; returns when they are done.
        /// </summary>
        public static Activity Launch(Assembly app)
        {
            var type = app.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            global::Android.App.Application.AppAssembly = app;
            // As on a phone, the app's home is its own files folder in its data folder, so its
            // LocalApplicationData (.local/share) and MyDocuments (Documents) resolve there.
            var data = global::Android.Content.Context.DataDir;
            Environment.SetEnvironmentVariable("ANDROID_DATA_DIR", data);
            var files = Path.Combine(data, "files");
            Directory.CreateDirectory(Path.Combine(files, ".local", "share"));
            Directory.CreateDirectory(Path.Combine(files, "Documents"));
            Environment.SetEnvironmentVariable("HOME", files);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            using (var ready = new ManualResetEventSlim())
            {
                new Thread(() => { Looper.PrepareMainLooper(); ready.Set(); Looper.Loop(); }) { Name = "main", IsBackground = true }.Start();
                ready.Wait();
            }
            Run(() => { Activity = (Activity)Activator.CreateInstance(type); Activity.Launch(); });
            return Activity;
        }

        /// <summary>The app goes to the background: pause, stop.</summary>
        public static void Sleep() => Run(() => Activity.Sleep());

        /// <summary>The app comes back: restart, start, resume.</summary>
        public static void Resume() => Run(() => Activity.Wake());

        /// <summary>The app is closed: pause, stop and destroy, then the UI thread ends.</summary>
        public static void Quit()
        {
            Run(() => Activity.Destroy());
            Looper.MainLooper.Quit();
        }

        /// <summary>Runs the action on the UI thread and waits for it; what it throws is thrown here.</summary>
        public static void Run(Action action)
        {
            if (Looper.MainLooper.IsCurrentThread) { action(); return; }
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            new Handler(Looper.MainLooper).Post(() =>
            {
                try { action(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
            });
            done.Task.GetAwaiter().GetResult();
        }

        internal static void OnOpenUri(Uri uri) => UriOpened?.Invoke(uri);

        internal static void ListenForDialogs()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, args) => Alert?.Invoke(args));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, args) => ActionSheet?.Invoke(args));
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, args) => Prompt?.Invoke(args));
        }
    }
}
