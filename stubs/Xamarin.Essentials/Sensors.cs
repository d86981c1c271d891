// Stand-in for Xamarin.Essentials' motion sensors: while started, each raises the readings the
// host feeds.
using System;
using System.Numerics;

namespace Xamarin.Essentials
{
    public enum SensorSpeed
    {
        Default,
        UI,
        Game,
        Fastest,
    }

    public static class SensorFeed
    {
        // Host feed: one reading of a sensor ("accelerometer", "gyroscope", "magnetometer" or
        // "compass", whose heading is x).
        public static void Raise(string kind, double x, double y, double z)
        {
            switch (kind.ToLowerInvariant())
            {
                case "accelerometer":
                    Accelerometer.Raise(new AccelerometerChangedEventArgs(new AccelerometerData(x, y, z)));
                    break;
                case "gyroscope":
                    Gyroscope.Raise(new GyroscopeChangedEventArgs(new GyroscopeData(x, y, z)));
                    break;
                case "magnetometer":
                    Magnetometer.Raise(new MagnetometerChangedEventArgs(new MagnetometerData(x, y, z)));
                    break;
                case "compass":
                    Compass.Raise(new CompassChangedEventArgs(new CompassData(x)));
                    break;
                default:
                    throw new ArgumentException($"Unknown sensor '{kind}'", nameof(kind));
            }
        }
    }

    public static class Accelerometer
    {
        public static event EventHandler<AccelerometerChangedEventArgs> ReadingChanged;

        public static bool IsMonitoring { get; private set; }

        /// <summary>
        /// The speed is ignored and a second Start is accepted. The real Start sets the reading
        /// rate from the speed and throws InvalidOperationException when the sensor is already
        /// monitoring.
        /// </summary>
        public static void Start(SensorSpeed sensorSpeed) => IsMonitoring = true;

        public static void Stop() => IsMonitoring = false;

        internal static void Raise(AccelerometerChangedEventArgs e)
        {
            if (IsMonitoring)
            {
                ReadingChanged?.Invoke(null, e);
            }
        }
    }

    public static class Gyroscope
    {
        public static event EventHandler<GyroscopeChangedEventArgs> ReadingChanged;

        public static bool IsMonitoring { get; private set; }

        /// <summary>
        /// As with Accelerometer.Start, the speed is ignored and starting twice does not throw,
        /// unlike the real gyroscope.
        /// </summary>
        public static void Start(SensorSpeed sensorSpeed) => IsMonitoring = true;

        public static void Stop() => IsMonitoring = false;

        internal static void Raise(GyroscopeChangedEventArgs e)
        {
            if (IsMonitoring)
            {
                ReadingChanged?.Invoke(null, e);
            }
        }
    }

    public static class Magnetometer
    {
        public static event EventHandler<MagnetometerChangedEventArgs> ReadingChanged;

        public static bool IsMonitoring { get; private set; }

        /// <summary>
        /// As with Accelerometer.Start, the speed is ignored and starting twice does not throw,
        /// unlike the real magnetometer.
        /// </summary>
        public static void Start(SensorSpeed sensorSpeed) => IsMonitoring = true;

        public static void Stop() => IsMonitoring = false;

        internal static void Raise(MagnetometerChangedEventArgs e)
        {
            if (IsMonitoring)
            {
                ReadingChanged?.Invoke(null, e);
            }
        }
    }

    public static class Compass
    {
        public static event EventHandler<CompassChangedEventArgs> ReadingChanged;

        public static bool IsMonitoring { get; private set; }

        /// <summary>
        /// As with Accelerometer.Start, the speed is ignored and starting twice does not throw,
        /// unlike the real compass.
        /// </summary>
        public static void Start(SensorSpeed sensorSpeed) => IsMonitoring = true;

        public static void Stop() => IsMonitoring = false;

        internal static void Raise(CompassChangedEventArgs e)
        {
            if (IsMonitoring)
            {
                ReadingChanged?.Invoke(null, e);
            }
        }
    }

    public readonly struct AccelerometerData
    {
        public AccelerometerData(double x, double y, double z) => Acceleration = new Vector3((float)x, (float)y, (float)z);

        public Vector3 Acceleration { get; }
    }

    public readonly struct GyroscopeData
    {
        public GyroscopeData(double x, double y, double z) => AngularVelocity = new Vector3((float)x, (float)y, (float)z);

        public Vector3 AngularVelocity { get; }
    }

    public readonly struct MagnetometerData
    {
        public MagnetometerData(double x, double y, double z) => MagneticField = new Vector3((float)x, (float)y, (float)z);

        public Vector3 MagneticField { get; }
    }

    public readonly struct CompassData
    {
        public CompassData(double headingMagneticNorth) => HeadingMagneticNorth = headingMagneticNorth;

        public double HeadingMagneticNorth { get; }
    }

    public class AccelerometerChangedEventArgs : EventArgs
    {
        public AccelerometerChangedEventArgs(AccelerometerData reading) => Reading = reading;

        public AccelerometerData Reading { get; }
    }

    public class GyroscopeChangedEventArgs : EventArgs
    {
        public GyroscopeChangedEventArgs(GyroscopeData reading) => Reading = reading;

        public GyroscopeData Reading { get; }
    }

    public class MagnetometerChangedEventArgs : EventArgs
    {
        public MagnetometerChangedEventArgs(MagnetometerData reading) => Reading = reading;

        public MagnetometerData Reading { get; }
    }

    public class CompassChangedEventArgs : EventArgs
    {
        public CompassChangedEventArgs(CompassData reading) => Reading = reading;

        public CompassData Reading { get; }
    }
}
