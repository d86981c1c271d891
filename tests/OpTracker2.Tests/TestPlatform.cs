using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace OpTracker2.Tests
{
    /// <summary>
    /// The little of the phone platform that view models and controls need outside the host: the
    /// Xamarin.Forms platform services (everything runs on the calling thread) and an application
    /// with the resources the app's code reads directly.
    /// </summary>
    internal class TestPlatform : IPlatformServices, ISystemResourcesProvider
    {
        private static readonly Lazy<Application> _application = new Lazy<Application>(() =>
        {
            Device.PlatformServices = new TestPlatform();
            DependencyService.Register<ISystemResourcesProvider, TestPlatform>();
            Application application = new Application();
            application.Resources["activeColor"] = Color.FromHex("#FF00B7EB");
            return application;
        });

        public static void Start()
        {
            Application.Current = _application.Value;
        }

        public bool IsInvokeRequired => false;

        public string RuntimePlatform => "Test";

        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

        public void BeginInvokeOnMainThread(Action action) => action();

        public Ticker CreateTicker() => null;

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => input.GetHashCode().ToString("x8");

        public string GetMD5Hash(string input) => GetHash(input);

        public Color GetNamedColor(string name) => Color.Default;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IIsolatedStorageFile GetUserStoreForApplication() => null;

        public void OpenUriAction(Uri uri)
        {
        }

        public void QuitApplication()
        {
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
        }

        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
