/*
 * Drives the map's measuring panel: tap handlers switch between line and area measuring, pick
 * colours and ask the bound MapViewModel to delete measurements. Every handler casts
 * BindingContext to MapViewModel and writes its MeasuringType, MeasuringMode, colour or switch
 * properties, so the view holds no measuring state itself. The only local state is which panel is
 * visible and which colour marker is highlighted. Opening a panel resets the view model's type and
 * mode, and the colour markers are re-synced from the view model whenever the binding context
 * changes.
 */
using OpTracker2.Enums;
using OpTracker2.ViewModel;
using System;
using Xamarin.Forms;

namespace OpTracker2.Controls
{
    public partial class MapMeasureView : ContentView
    {
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // When the context is cleared there is no view model to read a colour from, so the
            // markers keep their current highlight.
            if (BindingContext != null)
            {
                UpdateSelectedLineColorMarker((BindingContext as MapViewModel).MeasuringLineColor);
            }
        }

        public MapMeasureView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Tapping the line tool repeatedly toggles the mode: FromMe becomes AddPoint, and a second
        /// tap brings it back to FromMe. Any other mode is left as it was, though the type is still
        /// forced to Line.
        /// </summary>
        private void OnMeasureLineTapped(object sender, EventArgs e)
        {
            (BindingContext as MapViewModel).MeasuringType = MeasureType.Line;
            if ((BindingContext as MapViewModel).MeasuringMode == MeasureMode.FromMe)
            {
                (BindingContext as MapViewModel).MeasuringMode = MeasureMode.AddPoint;
            }
            else if ((BindingContext as MapViewModel).MeasuringMode == MeasureMode.AddPoint)
            {
                (BindingContext as MapViewModel).MeasuringMode = MeasureMode.FromMe;
            }
        }

        private void OnMeasureAreaTapped(object sender, EventArgs e)
        {
            (BindingContext as MapViewModel).MeasuringType = MeasureType.Area;
        }

        /// <summary>
        /// Opening the line panel hides the area panel and swaps the two tab backgrounds. It also
        /// resets the mode to FromMe, so the line tool always starts in FromMe whatever mode was
        /// left from before.
        /// </summary>
        private void OnOpenLineMeasurePanelTapped(object sender, EventArgs e)
        {
            LineMeasurementPanel.IsVisible = true;
            AreaMeasurementPanel.IsVisible = false;
            _drawLinePanel.BackgroundColor = Color.FromHex("#FF00B7EB");
            _drawPolygonPanel.BackgroundColor = Color.FromHex("#FF555555");
            (BindingContext as MapViewModel).MeasuringType = MeasureType.Line;
            (BindingContext as MapViewModel).MeasuringMode = MeasureMode.FromMe;
        }

        /// <summary>
        /// Mirrors the line panel opener, but area measuring always starts in AddPoint mode.
        /// </summary>
        private void OnOpenAreaMeasurePanelTapped(object sender, EventArgs e)
        {
            LineMeasurementPanel.IsVisible = false;
            AreaMeasurementPanel.IsVisible = true;
            _drawLinePanel.BackgroundColor = Color.FromHex("#FF555555");
            _drawPolygonPanel.BackgroundColor = Color.FromHex("#FF00B7EB");
            (BindingContext as MapViewModel).MeasuringType = MeasureType.Area;
            (BindingContext as MapViewModel).MeasuringMode = MeasureMode.AddPoint;
        }


        /// <summary>
        /// Passes true like OnDeleteAllAreaTapped, so both handlers make the same call.
        /// </summary>
        private void OnClearPolygonTapped(object sender, EventArgs e)
        {
            (BindingContext as MapViewModel).DeleteAreaMeasure(true);
        }

        /// <summary>
        /// Turns measuring off and deletes the length measure (without the flag) before hiding the
        /// view. Area measures are not deleted here.
        /// </summary>
        private void OnCloseTapped(object sender, EventArgs e)
        {
            (BindingContext as MapViewModel).MeasuringSwitch = false;
            (BindingContext as MapViewModel).DeleteLengthMeasure();
            IsVisible = false;
        }

        /// <summary>
        /// Calls DeleteLengthMeasure without the flag; OnDeleteAllLineTapped passes true instead.
        /// </summary>
        private void OnDeleteLineTapped(object sender, EventArgs e)
        {
            (BindingContext as MapViewModel).DeleteLengthMeasure();
        }

        private void OnDeleteAllLineTapped(object sender, EventArgs e)
        {
            (BindingContext as MapViewModel).DeleteLengthMeasure(true);
        }

        private void OnDeleteAllAreaTapped(object sender, EventArgs e)
        {
            (BindingContext as MapViewModel).DeleteAreaMeasure(true);
        }

        private void OnDeleteAreaTapped(object sender, EventArgs e)
        {
            (BindingContext as MapViewModel).DeleteAreaMeasure();
        }

        /// <summary>
        /// At most one of the four line markers gets activeColor: the one whose colour equals the
        /// selected colour. Any other colour leaves all four at midgroundColor. Dynamic resources
        /// are used so the highlight follows the resource dictionary if it changes.
        /// </summary>
        private void UpdateSelectedLineColorMarker(Color selectedColor)
        {
            if (selectedColor == Color.Black)
            {
                _BlackMarker.SetDynamicResource(StackLayout.BackgroundColorProperty, "activeColor");
            }
            else
            {
                _BlackMarker.SetDynamicResource(StackLayout.BackgroundColorProperty, "midgroundColor");
            }
            if (selectedColor == Color.White)
            {
                _WhiteMarker.SetDynamicResource(StackLayout.BackgroundColorProperty, "activeColor");
            }
            else
            {
                _WhiteMarker.SetDynamicResource(StackLayout.BackgroundColorProperty, "midgroundColor");
            }
            if (selectedColor == Color.Yellow)
            {
                _YellowMarker.SetDynamicResource(StackLayout.BackgroundColorProperty, "activeColor");
            }
            else
            {
                _YellowMarker.SetDynamicResource(StackLayout.BackgroundColorProperty, "midgroundColor");
            }
            if (selectedColor == Color.Red)
            {
                _RedMarker.SetDynamicResource(StackLayout.BackgroundColorProperty, "activeColor");
            }
            else
            {
                _RedMarker.SetDynamicResource(StackLayout.BackgroundColorProperty, "midgroundColor");
            }
        }

        /// <summary>
        /// Works like UpdateSelectedLineColorMarker, but keyed by the ClassId strings "0" to "3"
        /// instead of a colour. Any other id highlights none of the polygon markers.
        /// </summary>
        private void UpdatePolygonButtonColor(string id)
        {
            if (id == "0")
            {
                _BlackMarkerPoly.SetDynamicResource(StackLayout.BackgroundColorProperty, "activeColor");
            }
            else
            {
                _BlackMarkerPoly.SetDynamicResource(StackLayout.BackgroundColorProperty, "midgroundColor");
            }
            if (id == "1")
            {
                _WhiteMarkerPoly.SetDynamicResource(StackLayout.BackgroundColorProperty, "activeColor");
            }
            else
            {
                _WhiteMarkerPoly.SetDynamicResource(StackLayout.BackgroundColorProperty, "midgroundColor");
            }
            if (id == "2")
            {
                _YellowMarkerPoly.SetDynamicResource(StackLayout.BackgroundColorProperty, "activeColor");
            }
            else
            {
                _YellowMarkerPoly.SetDynamicResource(StackLayout.BackgroundColorProperty, "midgroundColor");
            }
            if (id == "3")
            {
                _RedMarkerPoly.SetDynamicResource(StackLayout.BackgroundColorProperty, "activeColor");
            }
            else
            {
                _RedMarkerPoly.SetDynamicResource(StackLayout.BackgroundColorProperty, "midgroundColor");
            }
        }

        private void OnMarkerTapped(object sender, EventArgs e)
        {
            // The sender's IronIcon colour both drives the highlight and becomes the view model's
            // line colour, so each marker's icon colour is the colour it selects.
            UpdateSelectedLineColorMarker((sender as IronIcon).Color);
            (BindingContext as MapViewModel).MeasuringLineColor = (sender as IronIcon).Color;
        }

        private void OnUpdatePolygonColorTapped(object sender, EventArgs e)
        {
            // ClassId is used twice: as the string key for highlighting and, converted to an int,
            // to choose the area colour. For example, ClassId "2" highlights the yellow polygon
            // marker and sets MeasuringAreaColor to Yellow. Numbers outside 0 to 3 match no case,
            // so the area colour stays unchanged.
            UpdatePolygonButtonColor((sender as StackLayout).ClassId);
            switch (Convert.ToInt32((sender as StackLayout).ClassId))
            {
                case 0:
                    (BindingContext as MapViewModel).MeasuringAreaColor = Color.Black;
                    break;
                case 1:
                    (BindingContext as MapViewModel).MeasuringAreaColor = Color.White;
                    break;
                case 2:
                    (BindingContext as MapViewModel).MeasuringAreaColor = Color.Yellow;
                    break;
                case 3:
                    (BindingContext as MapViewModel).MeasuringAreaColor = Color.Red;
                    break;
            }
        }
    }
}
