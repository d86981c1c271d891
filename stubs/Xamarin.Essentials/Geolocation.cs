// Stand-in for Xamarin.Essentials.Geolocation: answers with the last GPS fix the host fed.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum GeolocationAccuracy
    {
        Default,
        Lowest,
        Low,
        Medium,
        High,
        Best,
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            DesiredAccuracy = accuracy;
            Timeout = timeout;
        }

        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class Location
    {
        public Location()
        {
        }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Timestamp = DateTimeOffset.UtcNow;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Altitude { get; set; }
        public double? Accuracy { get; set; }
        public double? Speed { get; set; }
        public double? Course { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public static class Geolocation
    {
        private static Location _location;

        // Host feed: the phone's current GPS fix.
        public static void SetLocation(Location location)
        {
            _location = location;
        }

        // Null until the host has fed a fix, as when the phone has none.
        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            return Task.FromResult(_location);
        }
    }
}
