// Stand-in for Mono.Android: Java base types, Context, broadcasts, assets, activity window and
// Xamarin.Forms' Android Forms.Context. Only what the app calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Java.Lang
{
    public class Object : Android.Runtime.IJavaObject
    {
    }
}

namespace Java.IO
{
    public sealed class FileDescriptor : Java.Lang.Object
    {
        internal FileDescriptor(string path)
        {
            Path = path;
        }

        internal string Path { get; }
    }
}

namespace Android.Runtime
{
    public interface IJavaObject
    {
    }

    public static class Extensions
    {
        public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject
        {
            return (TResult)instance;
        }
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string LocationService = "location";
        public const string WifiService = "wifi";
        public const string WindowService = "window";

        private static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> _receivers = new List<(BroadcastReceiver, IntentFilter)>();
        private static readonly Dictionary<string, Java.Lang.Object> _services = new Dictionary<string, Java.Lang.Object>
        {
            { ConnectivityService, new Android.Net.ConnectivityManager() },
            { LocationService, new Android.Locations.LocationManager() },
            { WifiService, new Android.Net.Wifi.WifiManager() },
            { WindowService, new Android.Views.WindowManager() },
        };
        private static Task _delivery = Task.CompletedTask;

        public Android.Content.Res.AssetManager Assets { get; } = new Android.Content.Res.AssetManager();

        public Java.Lang.Object GetSystemService(string name)
        {
            return _services.GetValueOrDefault(name);
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (_receivers)
            {
                _receivers.Add((receiver, filter));
            }
            // Always null here; Android returns the latest sticky broadcast that matches the
            // filter, if there is one.
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (_receivers)
            {
                // A receiver that is not registered is ignored here; Android throws
                // IllegalArgumentException for it.
                _receivers.RemoveAll(r => r.Receiver == receiver);
            }
        }

        // No other activities (such as the settings screens) exist on this platform.
        public void StartActivity(Intent intent)
        {
        }

        // Runs the action on the delivery thread once the broadcasts sent so far are delivered.
        internal static void AfterBroadcasts(System.Action action)
        {
            lock (_receivers)
            {
                _delivery = _delivery.ContinueWith(_ => action(), TaskScheduler.Default);
            }
        }

        // Delivered in order on a background thread to the receivers registered when it was sent
        // and still registered at delivery, as Android delivers broadcasts asynchronously.
        internal static void SendBroadcast(Intent intent)
        {
            lock (_receivers)
            {
                // Matching looks only at the filter's single action; Android also matches data and
                // categories.
                var targets = _receivers.Where(r => r.Filter.Action == intent.Action).Select(r => r.Receiver).ToList();
                _delivery = _delivery.ContinueWith(_ =>
                {
                    foreach (var receiver in targets)
                    {
                        bool registered;
                        lock (_receivers)
                        {
                            registered = _receivers.Any(r => r.Receiver == receiver);
                        }
                        if (registered)
                        {
                            receiver.OnReceive(Android.App.Application.Context, intent);
                        }
                    }
                }, TaskScheduler.Default);
            }
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class Intent : Java.Lang.Object
    {
        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action)
        {
            Action = action;
        }

        internal string Action { get; }
    }
}

namespace Android.Content.Res
{
    public class AssetManager : Java.Lang.Object
    {
        // Asset files lie in the Assets folder beside the app's assemblies.
        public AssetFileDescriptor OpenFd(string fileName)
        {
            var path = Path.Combine(System.AppContext.BaseDirectory, "Assets", fileName);
            // The offset is 0 because each asset is its own file. A missing asset throws
            // System.IO.FileNotFoundException from FileInfo.Length here, where Android throws
            // Java.IO.FileNotFoundException.
            return new AssetFileDescriptor(new Java.IO.FileDescriptor(path), 0, new FileInfo(path).Length);
        }
    }

    public class AssetFileDescriptor : Java.Lang.Object
    {
        internal AssetFileDescriptor(Java.IO.FileDescriptor fileDescriptor, long startOffset, long length)
        {
            FileDescriptor = fileDescriptor;
            StartOffset = startOffset;
            Length = length;
        }

        public Java.IO.FileDescriptor FileDescriptor { get; }
        public long StartOffset { get; }
        public long Length { get; }

        // Nothing is held open here: the descriptor is the asset file's path, read when a player prepares.
        public void Close()
        {
        }
    }
}

namespace Android.App
{
    public class Application : Android.Content.Context
    {
        public static Android.Content.Context Context { get; } = new Application();
    }

    public abstract class Service : Android.Content.Context
    {
    }

    public class Activity : Android.Content.Context
    {
        public Android.Views.Window Window { get; } = new Android.Views.Window();
    }
}

namespace Android.Views
{
    [System.Flags]
    public enum WindowManagerFlags
    {
        Fullscreen = 1024,
    }

    public enum SurfaceOrientation
    {
        Rotation0 = 0,
        Rotation90 = 1,
        Rotation180 = 2,
        Rotation270 = 3,
    }

    public class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }

        public void AddFlags(WindowManagerFlags flags)
        {
            Flags |= flags;
        }

        public void ClearFlags(WindowManagerFlags flags)
        {
            Flags &= ~flags;
        }
    }

    public interface IWindowManager : Android.Runtime.IJavaObject
    {
        Display DefaultDisplay { get; }
    }

    internal class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    public class Display : Java.Lang.Object
    {
        // The host's screen is not turned, so it stays in its natural orientation.
        public SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Xamarin.Forms
{
    // Xamarin.Forms' Android platform part: the activity the forms are shown in.
    public static class Forms
    {
        public static Android.Content.Context Context { get; } = new Android.App.Activity();
    }
}
