// Stand-in for the phone platform's part of Xamarin.Forms (what the Android platform project and its
// renderers do for the app): platform services, the main thread, timers, system resources and the
// device screen. Nothing is drawn.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace OpTracker2.Host
{
    /// <summary>
    /// The main (UI) thread: one thread running the posted actions in order, with itself as the
    /// synchronization context, so awaits in the app come back to it as on a phone.
    /// </summary>
    public class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        public UiThread()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            _thread.Start();
        }

        /// <summary>
        /// What the app threw on the main thread and did not catch; a phone would have stopped the app.
        /// </summary>
        public List<Exception> Errors { get; } = new List<Exception>();

        public bool IsCurrent => Thread.CurrentThread == _thread;

        public override void Post(SendOrPostCallback callback, object state)
        {
            _queue.Add(() => callback(state));
        }

        public override void Send(SendOrPostCallback callback, object state)
        {
            Invoke(() => callback(state));
        }

        public void Invoke(Action action)
        {
            Invoke(() =>
            {
                action();
                return 0;
            });
        }

        public T Invoke<T>(Func<T> function)
        {
            if (IsCurrent)
            {
                return function();
            }
            var done = new TaskCompletionSource<T>();
            _queue.Add(() =>
            {
                try
                {
                    done.SetResult(function());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (Action action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    lock (Errors)
                    {
                        Errors.Add(e);
                    }
                    Console.Error.WriteLine("Unhandled on the main thread: " + e);
                }
            }
        }
    }

    public class HostPlatform : IPlatformServices
    {
        private static readonly HttpClient _http = new HttpClient();

        private HostPlatform(UiThread ui)
        {
            Ui = ui;
        }

        public UiThread Ui { get; }

        /// <summary>
        /// URIs the app asked the platform to open (a browser, here only recorded).
        /// </summary>
        public List<Uri> OpenedUris { get; } = new List<Uri>();

        public static HostPlatform Current { get; private set; }

        /// <summary>
        /// Sets up Xamarin.Forms as a platform project does before the app is created.
        /// </summary>
        public static HostPlatform Init()
        {
            if (Current == null)
            {
                Current = new HostPlatform(new UiThread());
                Device.PlatformServices = Current;
                Device.Info = new HostDeviceInfo();
                DependencyService.Register<ISystemResourcesProvider, HostSystemResources>();
            }
            return Current;
        }

        public bool IsInvokeRequired => !Ui.IsCurrent;

        /// <summary>
        /// Always light here, where Xamarin.Forms on Android reads the theme from the system's UI
        /// mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action)
        {
            Ui.Post(_ => action(), null);
        }

        public Ticker CreateTicker()
        {
            return new HostTicker(Ui);
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies().Append(typeof(App).Assembly).Distinct().ToArray();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: case NamedSize.Subtitle: return 16;
                case NamedSize.Large: case NamedSize.Title: return 20;
                case NamedSize.Header: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            return _http.GetStreamAsync(uri, cancellationToken);
        }

        /// <summary>
        /// Throws here; on Android, Xamarin.Forms returns a store backed by .NET isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            throw new NotSupportedException("No isolated storage on this platform.");
        }

        /// <summary>
        /// Only records the URI, where Xamarin.Forms on Android starts an activity with a view
        /// intent for it.
        /// </summary>
        public void OpenUriAction(Uri uri)
        {
            OpenedUris.Add(uri);
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Ui.Post(__ =>
            {
                if (!callback())
                {
                    timer.Dispose();
                }
            }, null), null, interval, interval);
        }

        public void QuitApplication()
        {
        }

        /// <summary>
        /// A platform view's size as a renderer would measure it: text at 8 x 20 per character.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // The size comes from the text length alone, where an Android renderer measures its
            // native view: "Hello" gives 5 x 8 = 40 wide, a 100-character text gives 800 capped at
            // widthConstraint, and every view is 40 high.
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? "";
            return new SizeRequest(new Size(Math.Min(widthConstraint, Math.Max(40, text.Length * 8)), 40));
        }
    }

    internal class HostTicker : Ticker
    {
        private readonly UiThread _ui;
        private Timer _timer;

        public HostTicker(UiThread ui)
        {
            _ui = ui;
        }

        protected override void EnableTimer()
        {
            _timer = new Timer(_ => _ui.Post(__ => SendSignals(), null), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    internal class HostDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// A fixed 1280 by 800 screen at scale 1, where Xamarin.Forms on Android reads the
        /// display's metrics.
        /// </summary>
        public override Size PixelScreenSize => new Size(1280, 800);

        public override Size ScaledScreenSize => PixelScreenSize;

        public override double ScalingFactor => 1;
    }

    public class HostSystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            // An empty dictionary, where the Android provider fills in the Device.Styles entries
            // such as TitleStyle and BodyStyle.
            return new ResourceDictionary();
        }
    }
}
