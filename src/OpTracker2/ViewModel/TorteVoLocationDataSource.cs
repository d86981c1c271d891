using System;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using OpTracker2.Models;
using VALNENO.TorteVo.Core.Business.Navigation;
using VALNENO.TorteVo.DataManager.Business.TCP;
using VALNENO.Lib.GIS;
using OpTracker2.Services;
using Serilog.Events;
using Location = Esri.ArcGISRuntime.Location.Location;
using Xamarin.Forms;
using Xamarin.Essentials;
using Beldalor.Utils;

namespace OpTracker2.ViewModel
{
    /// <summary>
    /// Bridges GPS messages from TorteVoService into the ArcGIS location display; each message
    /// becomes one Location passed to UpdateLocation.
    /// </summary>
    internal class TorteVoLocationDataSource : LocationDataSource
    {
        #region Event Handlers

        /// <summary>
        /// async void because MessagingCenter handlers must return void; an exception after the
        /// await is not observed by the sender.
        /// </summary>
        private async void PositionChanged(object sender, SocketMessage message)
        {

            if (!AppModel.Instance.Sleeping)
            {
                var gpsState = (GpsPositionStateInfo)message.MessageData;
                var currentGpsPosition = gpsState.CurrentUnfilteredGpsPoint;
                var cs = currentGpsPosition.State;
                var gpsDate = new DateTimeOffset(currentGpsPosition.TimeTag);
                Metrics.LogEvent($"GPS Position Received: {currentGpsPosition}", null, "PositionChanged", eventLevel: LogEventLevel.Information);

                // Create object to tell map the GPS position
                var esriPoint = new MapPoint(currentGpsPosition.X, currentGpsPosition.Y, currentGpsPosition.Z,
                    SpatialReferences.Wgs84);

                // Position comes from the vehicle message, but heading and speed come from the
                // device's own location service; this can wait up to 10 seconds per message.
                Xamarin.Essentials.Location loc = null;
                try
                {
                    loc = await Xamarin.Essentials.Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10)));
                }
                catch (Exception)
                {
                    // Location permission denied or the location service off: the position is
                    // still shown, without heading and speed.
                }
                // A null result from Geolocation gives heading and speed of 0.
                var heading = loc?.Course ?? 0;
                var speed = loc?.Speed ?? 0;

                // The same precision radius is used for horizontal and vertical accuracy; false
                // marks the fix as not last-known.
                var location = new Location(gpsDate, esriPoint, cs.PrecisionRadius,
                    cs.PrecisionRadius, speed, heading, false);

                UpdateHeading(heading);
                // Tell the map (through the AGS API) the updated GPS position information
                UpdateLocation(location);
            }

        }

        #endregion


        #region Overrides

        protected override async Task OnStartAsync()
        {
            // Subscription lasts until OnStopAsync unsubscribes with the same sender type, message
            // key and subscriber.
            MessagingCenter.Subscribe<TorteVoService, SocketMessage>(this, OpTracker2.Services.TorteVoService.GPS_POSITION_UPDATE, PositionChanged);
        }

        protected override async Task OnStopAsync()
        {
            MessagingCenter.Unsubscribe<TorteVoService, SocketMessage>(this, OpTracker2.Services.TorteVoService.GPS_POSITION_UPDATE);
        }

        #endregion
    }
}
