using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using IxsaRia.Droid;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace IxsaRia.Tests
{
    /// <summary>
    /// Tests that run the app share one process-wide cloud stand-in (started before any test, so
    /// GlobalConfig's web root is WEB_ROOT) and run one at a time in this collection.
    /// </summary>
    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection { }

    public static class AppHarness
    {
        public static string CloudUrl { get; private set; }
        public static WebApplication Cloud { get; private set; }

        /// <summary>Each alert the app shows ("title: message"), answered with AlertAnswer.</summary>
        public static readonly List<string> Alerts = new List<string>();
        public static bool AlertAnswer = true;
        public static string PromptAnswer;

        [ModuleInitializer]
        internal static void StartCloud()
        {
            Cloud = CloudServer.Program.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "CloudServerData"));
            CloudUrl = Cloud.Urls.First();
            Environment.SetEnvironmentVariable("WEB_ROOT", CloudUrl);
            Launcher.Alert += args => { lock (Alerts) Alerts.Add(args.Title + ": " + args.Message); args.SetResult(AlertAnswer); };
            Launcher.Prompt += args => args.SetResult(PromptAnswer);
        }

        /// <summary>Starts the app as a phone with its own, new data folder, or again on the last one.</summary>
        public static void Launch(bool newPhone = true)
        {
            CloseLeftoverHub();
            if (newPhone)
            {
                Environment.SetEnvironmentVariable("ANDROID_DATA_DIR", Path.Combine(Path.GetTempPath(), "ixsaria-phone-" + Guid.NewGuid()));
            }
            IxsaTec.Settings.GlobalConfig.WebRoot = CloudUrl;
            lock (Alerts) Alerts.Clear();
            Launcher.Launch(typeof(MainActivity).Assembly);
        }

        /// <summary>Closes the app (and the coach): a reconnect still pending would reach the next test's coach.</summary>
        public static void End(Coach.CoachDevice coach = null)
        {
            AlertAnswer = true;
            PromptAnswer = null;
            SolreDor.CommunicationCenter.GetInstance().StopReconnectBluetoothTimer();
            Launcher.Quit();
            coach?.Stop();
            Thread.Sleep(500);
            CloseLeftoverHub();
        }

        /// <summary>
        /// The link hub is one per process and survives the app: late callbacks of a closed app make
        /// a new one holding that app's Bluetooth and UI thread, so a new phone starts without it.
        /// </summary>
        static void CloseLeftoverHub()
        {
            if (Forms.Context != null && DependencyService.Get<SolreDor.IBluetooth>() != null)
            {
                SolreDor.CommunicationCenter.GetInstance().Close();
            }
        }

        /// <summary>The page the user sees: inside the menu and the navigation stack.</summary>
        public static Page Shown()
        {
            Page page = null;
            Launcher.Run(() =>
            {
                page = Application.Current.MainPage;
                while (page is MasterDetailPage || page is NavigationPage)
                {
                    page = page is MasterDetailPage menu ? menu.Detail : ((NavigationPage)page).CurrentPage;
                }
            });
            return page;
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000) => SpinWait.SpinUntil(condition, milliseconds);

        /// <summary>Waits for a page bound to T and returns its view model.</summary>
        public static T ViewModel<T>(int milliseconds = 10000) where T : class
        {
            Assert.True(WaitFor(() => Shown()?.BindingContext is T, milliseconds), $"{typeof(T).Name} not shown; shown: {Shown()?.GetType().Name}");
            return (T)Shown().BindingContext;
        }

        /// <summary>ViewModel&lt;T&gt;, then the pages on the screen appear (menu, detail, top page), as the renderer makes them.</summary>
        public static T Open<T>(int milliseconds = 10000) where T : class
        {
            var viewModel = ViewModel<T>(milliseconds);
            Launcher.Run(() =>
            {
                for (Page page = Application.Current.MainPage; page != null; page = page is MasterDetailPage menu ? menu.Detail : (page as NavigationPage)?.CurrentPage)
                {
                    page.SendAppearing();
                }
            });
            return viewModel;
        }

        /// <summary>Reads app state on the UI thread.</summary>
        public static T OnUi<T>(Func<T> read)
        {
            T value = default;
            Launcher.Run(() => value = read());
            return value;
        }

        /// <summary>Taps the menu's item of that title.</summary>
        public static void Menu(string title)
        {
            var menu = OnUi(() => (MivaZo.MenuPageViewModel)((MasterDetailPage)Application.Current.MainPage).Master.BindingContext);
            Tap(OnUi(() => menu.MenuItems.Items.SelectMany(group => group).First(item => item.Title == title).NavigationCommand));
        }

        /// <summary>Runs a view model's command on the UI thread, as a tap does.</summary>
        public static void Tap(System.Windows.Input.ICommand command, object parameter = null) => Launcher.Run(() => command.Execute(parameter));
    }
}
