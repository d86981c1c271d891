/*
 * Code-behind for a map side panel whose tap handlers drive the bound MapViewModel: the follow
 * button cycles location auto-pan modes and updates its own active state and label, and the track
 * button flips tracking. Every access casts BindingContext to MapViewModel, so a MapViewModel must
 * be bound before taps arrive.
 */
using System;

using Xamarin.Forms;
using Esri.ArcGISRuntime.UI;

using static Beldalor.Utils.Metrics;

using OpTracker2.ViewModel;

namespace OpTracker2.Controls
{
    public partial class MapLeftButtonsView : ContentView
    {
        public MapLeftButtonsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each tap advances one step: Off to Recenter, Recenter to CompassNavigation,
        /// CompassNavigation back to Off. Any other mode is reset to Off without touching the
        /// button's state or text.
        /// </summary>
        void OnFollowTapped(object sender, EventArgs args)
        {
            TrackEvent("On Follow Tapped");
            if ((BindingContext as MapViewModel).LocationDisplayAutoPanMode == LocationDisplayAutoPanMode.Off)
            {
                (BindingContext as MapViewModel).LocationDisplayAutoPanMode = LocationDisplayAutoPanMode.Recenter;

                Follow.Active = true;
                Follow.Text = Internationalization.Resources.AppResources.Following;
            }
            else if ((BindingContext as MapViewModel).LocationDisplayAutoPanMode == LocationDisplayAutoPanMode.Recenter)
            {
                (BindingContext as MapViewModel).LocationDisplayAutoPanMode = LocationDisplayAutoPanMode.CompassNavigation;

                Follow.Active = true;
                Follow.Text = Internationalization.Resources.AppResources.Navigating;
            }
            else if ((BindingContext as MapViewModel).LocationDisplayAutoPanMode == LocationDisplayAutoPanMode.CompassNavigation)
            {
                (BindingContext as MapViewModel).LocationDisplayAutoPanMode = LocationDisplayAutoPanMode.Off;

                Follow.Active = false;
                Follow.Text = Internationalization.Resources.AppResources.Follow;
            }
            else
            {
                (BindingContext as MapViewModel).LocationDisplayAutoPanMode = LocationDisplayAutoPanMode.Off;
            }
        }

        void OnTrackTapped(object sender, EventArgs args)
        {
            // The manual toggle applies only while TrackingAuto is false; otherwise the tap does
            // nothing and no event is logged.
            if (!(BindingContext as MapViewModel).TrackingAuto)
            {
                TrackEvent("On Track Tapped");
                (BindingContext as MapViewModel).Tracking = !(BindingContext as MapViewModel).Tracking;
            }
        }
    }
}
