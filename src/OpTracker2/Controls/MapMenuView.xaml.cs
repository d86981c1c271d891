/*
 * Turns taps on the map menu's buttons into public events on one reusable view: each private
 * handler records a named metrics event, then raises its matching public event so the host page
 * decides what the tap does.
 */
namespace OpTracker2.Controls
{

	using System.Timers;
	using Xamarin.Forms;
	using global::Beldalor.Utils;

	public partial class MapMenuView : ContentView
	{
		/// <summary>
		/// Each tap event has exactly one private handler below that raises it; a subscriber
		/// receives this view as sender, not the tapped element.
		/// </summary>
		public event System.EventHandler HideMenuTapped;
		public event System.EventHandler ExitTapped;
		public event System.EventHandler InfoTapped;
		public event System.EventHandler LayerTapped;
		public event System.EventHandler GeoNotesTapped;
		/// <summary>
		/// The Operator button is shown only while the inherited binding context's TorteVoEnabled is
		/// true.
		/// </summary>
		public event System.EventHandler OperatorTapped;
		public event System.EventHandler MeasureTapped;
		public event System.EventHandler LegendTapped;
		public event System.EventHandler AlarmsTapped;
		public event System.EventHandler ZoomToBlockTapped;


		public MapMenuView()
		{
			// Builds the XAML-defined content; it must run before any element declared there is
			// used.
			InitializeComponent();
		}

		private void OnHideMenuTapped(object sender, System.EventArgs args)
		{
			// The metric is recorded before the event is raised, so it is logged even if a
			// subscriber throws.
			Metrics.TrackEvent("On Hide Menu Tapped");
			// With no subscriber the null-conditional skips the call, so the tap is only logged;
			// the original args pass through unchanged.
			this.HideMenuTapped?.Invoke(this, args);
		}

		private void OnExitTapped(object sender, System.EventArgs args)
		{
			Metrics.TrackEvent("On Exit Tapped");
			this.ExitTapped?.Invoke(this, args);
		}

		private void OnInfoTapped(object sender, System.EventArgs args)
		{
			Metrics.TrackEvent("On Info Tapped");
			this.InfoTapped?.Invoke(this, args);
		}
		private void OnLayerTapped(object sender, System.EventArgs args)
		{
			Metrics.TrackEvent("On Layer Tapped");
			this.LayerTapped?.Invoke(this, args);
		}
		private void OnGeoNotesTapped(object sender, System.EventArgs args)
		{
			Metrics.TrackEvent("On Geo Notes Tapped");
			this.GeoNotesTapped?.Invoke(this, args);
		}
		private void OnOperatorTapped(object sender, System.EventArgs args)
		{
			Metrics.TrackEvent("On Operator Tapped");
			this.OperatorTapped?.Invoke(this, args);
		}
		private void OnMeasureTapped(object sender, System.EventArgs args)
		{
			Metrics.TrackEvent("On Measure Tapped");
			this.MeasureTapped?.Invoke(this, args);
		}
		private void OnLegendTapped(object sender, System.EventArgs args)
		{
			Metrics.TrackEvent("On Legend Tapped");
			this.LegendTapped?.Invoke(this, args);
		}
		private void OnAlarmsTapped(object sender, System.EventArgs args)
		{
			Metrics.TrackEvent("On Alarms Tapped");
			this.AlarmsTapped?.Invoke(this, args);
		}
		private void OnZoomToBlockTapped(object sender, System.EventArgs args)
		{
			Metrics.TrackEvent("On Zoom To Block Tapped");
			// Follows the same log-then-raise order as every other handler here.
			this.ZoomToBlockTapped?.Invoke(this, args);
		}


	}
}
