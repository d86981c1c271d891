// Stands in for the ArcGIS Runtime 100.x location API (Esri.ArcGISRuntime.Location): the data-source base the app
// derives from, the Location value, and the default source, which takes the phone's GPS fixes that the host feeds.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;

namespace Esri.ArcGISRuntime.Location
{
    public class Location
    {
        public Location(DateTimeOffset? timestamp, MapPoint position, double horizontalAccuracy, double verticalAccuracy, double velocity, double course, bool isLastKnown)
        {
            Timestamp = timestamp;
            Position = position;
            HorizontalAccuracy = horizontalAccuracy;
            VerticalAccuracy = verticalAccuracy;
            Velocity = velocity;
            Course = course;
            IsLastKnown = isLastKnown;
        }

        public DateTimeOffset? Timestamp { get; }

        public MapPoint Position { get; }

        public double HorizontalAccuracy { get; }

        public double VerticalAccuracy { get; }

        public double Velocity { get; }

        public double Course { get; }

        public bool IsLastKnown { get; }
    }

    public abstract class LocationDataSource
    {
        public event EventHandler<Location> LocationChanged;

        public event EventHandler<double> HeadingChanged;

        public bool IsStarted { get; private set; }

        public async Task StartAsync()
        {
            if (!IsStarted)
            {
                await OnStartAsync();
                IsStarted = true;
            }
        }

        public async Task StopAsync()
        {
            if (IsStarted)
            {
                await OnStopAsync();
                IsStarted = false;
            }
        }

        protected abstract Task OnStartAsync();

        protected abstract Task OnStopAsync();

        protected void UpdateLocation(Location location)
        {
            LocationChanged?.Invoke(this, location);
        }

        protected void UpdateHeading(double heading)
        {
            HeadingChanged?.Invoke(this, heading);
        }
    }

    /// <summary>
    /// The phone's own GPS: every started source raises the fixes the host feeds.
    /// </summary>
    public class SystemLocationDataSource : LocationDataSource
    {
        private static readonly List<SystemLocationDataSource> _started = new List<SystemLocationDataSource>();

        // Host feed: a GPS fix in WGS84 degrees, speed in m/s, course in degrees and horizontal accuracy in metres,
        // raised on every started source.
        public static void HostLocation(double longitude, double latitude, double speed, double course, double accuracy)
        {
            SystemLocationDataSource[] sources;
            lock (_started)
            {
                sources = _started.ToArray();
            }
            Location location = new Location(DateTimeOffset.Now, new MapPoint(longitude, latitude, SpatialReferences.Wgs84), accuracy, 0, speed, course, false);
            foreach (SystemLocationDataSource source in sources)
            {
                source.UpdateLocation(location);
                source.UpdateHeading(course);
            }
        }

        protected override Task OnStartAsync()
        {
            lock (_started)
            {
                _started.Add(this);
            }
            return Task.CompletedTask;
        }

        protected override Task OnStopAsync()
        {
            lock (_started)
            {
                _started.Remove(this);
            }
            return Task.CompletedTask;
        }
    }
}
