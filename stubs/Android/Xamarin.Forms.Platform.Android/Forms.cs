// Stand-in for Xamarin.Forms.Platform.Android (Xamarin.Forms on Android), headless: Forms.Init
// installs platform services that run on the Android stand-in's main looper, with a phone-sized
// screen; FormsAppCompatActivity loads the app; the image renderer base for custom renderers.
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static global::Android.Content.Context Context { get; private set; }

        public static void Init(global::Android.Content.Context activity, Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new PlatformServices();
            Device.Info = new PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            Launcher.ListenForDialogs();
        }

        class SystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// An empty dictionary, so keys such as those of Device.Styles resolve to nothing;
            /// Xamarin.Forms on Android fills them with its text styles.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        /// <summary>A 1080x1920 phone at 420 dpi (2.625 pixels a unit).</summary>
        class PhoneInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 1920);
            /// <summary>
            /// Fixed here; on a device Xamarin.Forms takes the density from the display metrics.
            /// </summary>
            public override double ScalingFactor => 2.625;
            public override Size ScaledScreenSize => new Size(PixelScreenSize.Width / ScalingFactor, PixelScreenSize.Height / ScalingFactor);
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>The main thread is the main looper's; there are no native views, so a view measures by its text.</summary>
    class PlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;
        /// <summary>
        /// Always Light; Xamarin.Forms on Android reads the system's night mode and can give Dark.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => new Handler(Looper.MainLooper).Post(action);

        public Ticker CreateTicker() => new LooperTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
            NamedSize.Body => 16, NamedSize.Header => 96, NamedSize.Title => 24, NamedSize.Subtitle => 16,
            NamedSize.Caption => 12, _ => 14
        };

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => new Store();

        public void OpenUriAction(Uri uri) => Launcher.OnOpenUri(uri);

        /// <summary>Calls back on the main thread after each interval while it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback) =>
            Task.Delay(interval).ContinueWith(_ => BeginInvokeOnMainThread(() => { if (callback()) StartTimer(interval, callback); }));

        public void QuitApplication() => (Forms.Context as global::Android.App.Activity)?.Finish();

        /// <summary>One 40-unit line, about 8 units a character of its text (at least 40), within the width given.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var text = view.GetType().GetProperty("Text")?.GetValue(view) as string ?? "";
            return new SizeRequest(new Size(Math.Min(widthConstraint, Math.Max(40, text.Length * 8)), Math.Min(heightConstraint, 40)));
        }

        /// <summary>Animation frames every 16 ms on the main thread.</summary>
        class LooperTicker : Ticker
        {
            Timer timer;
            /// <summary>
            /// Frames come from a 16 ms thread-pool timer posted to the main looper, not from the
            /// display's frame callbacks as in Xamarin.Forms on Android.
            /// </summary>
            protected override void EnableTimer() =>
                timer = new Timer(_ => new Handler(Looper.MainLooper).Post(() => SendSignals(-1)), null, 16, 16);
            protected override void DisableTimer() => timer?.Dispose();
        }

        /// <summary>The app's store: a folder in its data folder.</summary>
        class Store : IIsolatedStorageFile
        {
            static string Full(string path) => Path.Combine(global::Android.Content.Context.DataDir, "isolated", path);

            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(File.Open(Full(path), mode, access));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(File.Open(Full(path), mode, access, share));
        }
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        /// <summary>
        /// Makes the app current and starts it. Its elements count as shown (platform-enabled),
        /// now and as they are added, so that page dialogs are sent at once.
        /// </summary>
        protected void LoadApplication(Application application)
        {
            Application.Current = application;
            application.DescendantAdded += (sender, e) => Show(e.Element);
            application.ModalPushed += (sender, e) => Show(e.Modal);
            application.PropertyChanged += (sender, e) => { if (e.PropertyName == nameof(Application.MainPage)) Show(application.MainPage); };
            Show(application);
            application.SendStart();
        }

        static void Show(Element element)
        {
            if (element is VisualElement visual)
                visual.IsPlatformEnabled = true;
            foreach (var child in ((IElementController)element).LogicalChildren)
                Show(child);
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public abstract class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup where TElement : VisualElement
    {
        public TElement Element { get; private set; }

        public void SetElement(VisualElement element)
        {
            var old = Element;
            Element = (TElement)element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }

        protected override void OnLayout(bool changed, int l, int t, int r, int b) { }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : global::Android.Views.View
    {
        public TNativeView Control { get; private set; }

        protected void SetNativeControl(TNativeView control) => Control = control;
    }

    public class ImageRenderer : ViewRenderer<Image, global::Android.Widget.ImageView>
    {
        public ImageRenderer() { }

        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged(e);
            // Only an empty ImageView is made; Xamarin.Forms also loads Element.Source into its
            // native view and follows later source and aspect changes.
            if (e.NewElement != null && Control == null)
                SetNativeControl(new global::Android.Widget.ImageView());
        }
    }
}
