// Stand-in for Xamarin.Forms.Forms of Xamarin.Forms.Platform.Android: Init installs the platform services
// (main-thread loop, timers, named sizes, the app's file store) and the platform's dependencies, as on a phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>What the app asked of the platform (open a URI, mail, SMS, call, clipboard), one plain line each.</summary>
        public static List<string> PlatformRequests { get; } = new List<string>();

        public static bool IsInitialized { get; private set; }

        public static void Init(Android.Content.Context activity, Bundle bundle)
        {
            Device.PlatformServices = new AndroidPlatformServices();
            Device.SetIdiom(TargetIdiom.Phone);
            Device.Info = new PhoneDeviceInfo();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            DependencyService.Register<IDeserializer, Deserializer>();
            PhoneApps.Subscribe();
            IsInitialized = true;
        }

        // A phone screen of 360 x 640 device-independent units (ListView measures itself by it).
        class PhoneDeviceInfo : DeviceInfo
        {
            /// <summary>
            /// Fixed sizes; Android's DeviceInfo reads the real display and follows rotation.
            /// </summary>
            public override Size PixelScreenSize => new Size(1080, 1920);
            public override Size ScaledScreenSize => new Size(360, 640);
            public override double ScalingFactor => 3;
        }

        class AndroidPlatformServices : IPlatformServices
        {
            static readonly HttpClient http = new HttpClient();

            public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;

            /// <summary>
            /// Always Light here; Android reports the night mode the device is set to.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => Looper.MainLooper.Post(action);

            public void StartTimer(TimeSpan interval, Func<bool> callback) => Looper.MainLooper.StartTimer(interval, callback);

            public Ticker CreateTicker() => new LoopTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

            /// <summary>
            /// Every name gives Color.Default here; Xamarin.Forms on Android resolves Android's
            /// named system colours.
            /// </summary>
            public Color GetNamedColor(string name) => Color.Default;

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Medium: return 18;
                    case NamedSize.Large: return 22;
                    case NamedSize.Body: return 16;
                    case NamedSize.Caption: return 12;
                    case NamedSize.Subtitle: return 16;
                    case NamedSize.Title: return 24;
                    default: return 14;
                }
            }

            // Text is measured at about half an em a character, wrapped to the width it is given.
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                string text = view switch
                {
                    Label l => l.Text ?? l.FormattedText?.ToString() ?? "",
                    Button b => b.Text ?? "",
                    Entry e => string.IsNullOrEmpty(e.Text) ? e.Placeholder ?? "" : e.Text,
                    Picker p => p.SelectedItem?.ToString() ?? p.Title ?? "",
                    _ => null
                };
                if (text == null)
                {
                    // Any other view requests a fixed 40 by 40, whatever it holds, where Android
                    // measures the native view.
                    return new SizeRequest(new Size(40, 40));
                }
                double fontSize = (double)view.GetValue(Label.FontSizeProperty);
                // Text is estimated rather than measured: ten characters at font size 14 give 10 ×
                // 14 × 0.55 = 77 wide; under a width constraint of 40 that wraps to 2 lines, so
                // the request is 40 by 2 × 14 × 1.3 = 36.4.
                double width = text.Length * fontSize * 0.55;
                double lines = Math.Max(1, double.IsInfinity(widthConstraint) || widthConstraint <= 0 ? 1 : Math.Ceiling(width / widthConstraint));
                return new SizeRequest(new Size(Math.Min(width, widthConstraint), lines * fontSize * 1.3));
            }

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);

            public IIsolatedStorageFile GetUserStoreForApplication() => new FolderStore(Environment.GetEnvironmentVariable("ANDROID_FILES_DIR")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".parentconnection-device"));

            public void OpenUriAction(Uri uri)
            {
                lock (PlatformRequests)
                {
                    // Records the URI only; Android starts an activity for it.
                    PlatformRequests.Add("OpenUri " + uri.OriginalString);
                }
            }

            public void QuitApplication()
            {
            }
        }

        // Animations tick on the main loop about sixty times a second while enabled.
        class LoopTicker : Ticker
        {
            int generation;

            protected override void EnableTimer()
            {
                int mine = ++generation;
                Looper.MainLooper.StartTimer(TimeSpan.FromMilliseconds(16), () =>
                {
                    if (mine == generation)
                    {
                        SendSignals();
                    }
                    return mine == generation;
                });
            }

            protected override void DisableTimer() => generation++;
        }

        // The app's private files folder.
        class FolderStore : IIsolatedStorageFile
        {
            readonly string root;

            public FolderStore(string root)
            {
                this.root = root;
                Directory.CreateDirectory(root);
            }

            string Full(string path) => Path.Combine(root, path);

            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
                Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }

        // Application.Properties, kept in the store as the platform keeps them.
        class Deserializer : IDeserializer
        {
            const string FileName = "PropertyStore.forms";

            public async Task<IDictionary<string, object>> DeserializePropertiesAsync()
            {
                var store = Device.PlatformServices.GetUserStoreForApplication();
                if (!await store.GetFileExistsAsync(FileName))
                {
                    return null;
                }
                using (var stream = await store.OpenFileAsync(FileName, FileMode.Open, FileAccess.Read))
                {
                    // A damaged file throws here; Xamarin.Forms catches that and returns null, and
                    // it reads and writes binary XML, not the text XML used here.
                    return stream.Length == 0 ? null : (IDictionary<string, object>)new DataContractSerializer(typeof(Dictionary<string, object>)).ReadObject(stream);
                }
            }

            public async Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                var store = Device.PlatformServices.GetUserStoreForApplication();
                using (var stream = await store.OpenFileAsync(FileName, FileMode.Create, FileAccess.Write))
                {
                    new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(stream, new Dictionary<string, object>(properties));
                }
            }
        }

        class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                var resources = new ResourceDictionary();
                // Each style sets only FontSize from the named sizes; Android's provider builds
                // these styles from the theme's text appearances.
                foreach (var (key, size) in new[] { (Device.Styles.TitleStyleKey, NamedSize.Large), (Device.Styles.SubtitleStyleKey, NamedSize.Medium),
                    (Device.Styles.BodyStyleKey, NamedSize.Small), (Device.Styles.CaptionStyleKey, NamedSize.Caption),
                    (Device.Styles.ListItemTextStyleKey, NamedSize.Medium), (Device.Styles.ListItemDetailTextStyleKey, NamedSize.Small) })
                {
                    resources[key] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(size, typeof(Label)) } } };
                }
                return resources;
            }
        }
    }

    /// <summary>Stand-in for Xamarin.Forms.ExportRendererAttribute of the Android platform: names the renderer of an element type.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}
