/*
 * Reports the current screen rotation as a DeviceOrientations value through one shared instance,
 * reading the default display's rotation from the Android window manager on every access and
 * mapping each of the four rotations to its own value.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using OpTracker2.Enums;

namespace OpTracker2.Services
{
    class DeviceOrientationService
    {
        /// <summary>
        /// The constructor is private, so the static field below holds the only instance and
        /// callers reach it through Instance.
        /// </summary>
        private DeviceOrientationService()
        {
        }

        private static readonly DeviceOrientationService _instance = new DeviceOrientationService();

        public static DeviceOrientationService Instance
        {
            get
            {
                return _instance;
            }
        }

        public DeviceOrientations CurrentOrientation
        {
            get
            {
                // The window manager is looked up on every read and nothing is cached, so each
                // access reflects the rotation at that moment.
                IWindowManager winManager = Application.Context.GetSystemService(Context.WindowService).JavaCast<IWindowManager>();
                SurfaceOrientation orientation = winManager.DefaultDisplay.Rotation;
                DeviceOrientations result;
                // Each quarter turn maps to a distinct value; for example, Rotation90 gives
                // Landscape and Rotation270 gives LandscapeFlipped.
                switch (orientation)
                {
                    case SurfaceOrientation.Rotation0:
                        result = DeviceOrientations.Portrait;
                        break;
                    case SurfaceOrientation.Rotation90:
                        result = DeviceOrientations.Landscape;
                        break;
                    case SurfaceOrientation.Rotation180:
                        result = DeviceOrientations.PortraitFlipped;
                        break;
                    case SurfaceOrientation.Rotation270:
                        result = DeviceOrientations.LandscapeFlipped;
                        break;
                    // Any rotation outside the four named cases yields Undefined instead of
                    // throwing.
                    default:
                        result = DeviceOrientations.Undefined;
                        break;
                }

                return result;
            }
        }
    }
}
