/*
 * Lets the user edit a bindable double Value with a slider, minus and plus taps, and a text label
 * that shows the value with its unit. When UnitType is "LinearUnit", Value is stored in meters,
 * but steps and rounding happen in the display unit: the code converts out of meters, steps or
 * rounds to one decimal, and converts back. Any change to Value or Unit goes through
 * OnPropertyChanged. That method syncs the internal slider and the button colors, then posts the
 * label text to the main thread.
 */
using System;

using Xamarin.Forms;

namespace OpTracker2.Controls
{
    using Beldalor = global::Beldalor;
    public partial class UpDownSlider : Grid
    {

        public static readonly BindableProperty UnitTypeProperty = BindableProperty.Create(nameof(UnitType), typeof(string), typeof(UpDownSlider));
        public static readonly BindableProperty UnitProperty = BindableProperty.Create(nameof(Unit), typeof(string), typeof(UpDownSlider));
        /// <summary>
        /// Binds two-way by default, so values set by taps or the slider flow back to the bound
        /// source.
        /// </summary>
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(double), typeof(UpDownSlider), 0.0, BindingMode.TwoWay);
        /// <summary>
        /// The default range of ±999999 acts as effectively unbounded until a binding narrows it.
        /// </summary>
        public static readonly BindableProperty MaximumProperty = BindableProperty.Create(nameof(Maximum), typeof(double), typeof(UpDownSlider), 999999.0);
        public static readonly BindableProperty MinimumProperty = BindableProperty.Create(nameof(Minimum), typeof(double), typeof(UpDownSlider), -999999.0);
        /// <summary>
        /// With a linear unit, the step is counted in the display unit, not in meters.
        /// </summary>
        public static readonly BindableProperty StepValueProperty = BindableProperty.Create(nameof(StepValue), typeof(double), typeof(UpDownSlider), 1.0);

        public string UnitType
        {
            get => (string)GetValue(UnitTypeProperty);
            set => SetValue(UnitTypeProperty, value);
        }

        public string Unit
        {
            get => (string)GetValue(UnitProperty);
            set => SetValue(UnitProperty, value);
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double StepValue
        {
            get => (double)GetValue(StepValueProperty);
            set => SetValue(StepValueProperty, value);
        }

        public UpDownSlider()
        {
            InitializeComponent();
        }

        void TapGestureRecognizer_TappedMinus(object sender, EventArgs e)
        {
            // Only the current value is tested against Minimum, so the step itself is not clamped
            // here.
            if (Value > Minimum)
            {
                if (UnitType == "LinearUnit")
                {
                    var linearUnit = Beldalor.Utils.UnitUtility.GetLinearUnit(Unit);
                    // If the unit turns 3.048 m into 10.0, a step of 1 gives Math.Round(9.0, 1) =
                    // 9.0, which converts back to about 2.7432 m. Rounding keeps the displayed
                    // value on one decimal place.
                    Value = linearUnit.ToMeters(Math.Round(linearUnit.FromMeters(Value) - StepValue, 1));
                }
                else
                    Value = Value - StepValue;
            }
        }

        void TapGestureRecognizer_TappedPlus(object sender, EventArgs e)
        {
            // Mirrors the minus handler, guarded against Maximum instead of Minimum.
            if (Value < Maximum)
            {
                if (UnitType == "LinearUnit")
                {
                    var linearUnit = Beldalor.Utils.UnitUtility.GetLinearUnit(Unit);
                    Value = linearUnit.ToMeters(Math.Round(linearUnit.FromMeters(Value) + StepValue, 1));
                }
                else
                    Value = Value + StepValue;
            }
        }

		protected override void OnPropertyChanged(string propertyName)
		{
			base.OnPropertyChanged(propertyName);

			// Unit is included because a unit change alters the label text even when the meter
			// value stays the same.
			if (propertyName == ValueProperty.PropertyName || propertyName == UnitProperty.PropertyName)
			{
				UpdateButtonColors(Value);
				_internalSlider.Value = Value;
				Device.BeginInvokeOnMainThread(() =>
				{
					if (UnitType == "LinearUnit")
					{
						// The format "0.0##" always shows one decimal and up to three, so 9.12345
						// displays as 9.123.
						_internalValueLabel.Text = string.Format("{0:0.0##}", Beldalor.Utils.UnitUtility.GetLinearUnit(Unit).FromMeters(Value)) + " " + Beldalor.Utils.UnitUtility.GetUnitSymbol(Unit);
					}
					else
					{
						var unit = Unit;
						// Any unit string containing "seconds" is replaced by the localized
						// Seconds resource before display.
						if (unit != null && unit.Contains("seconds"))
						{
							unit = Internationalization.Resources.AppResources.Seconds;
						}
						// "F0" shows a whole number, so 2.6 is displayed as 3.
						_internalValueLabel.Text = string.Format("{0:F0}", Value) + " " + unit;
					}
				});
			}
			else if (propertyName == MinimumProperty.PropertyName)
			{
				UpdateButtonColors(Value);
				_internalSlider.Minimum = Minimum;
			}
			else if (propertyName == MaximumProperty.PropertyName)
			{
				UpdateButtonColors(Value);
				_internalSlider.Maximum = Maximum;
			}
		}

		void OnSliderValueChanged(object sender, ValueChangedEventArgs e)
		{
            // Slider positions at or beyond either end snap exactly to Minimum or Maximum.
            if (e.NewValue <= Minimum)
			    Value = Minimum;
            else if (e.NewValue >= Maximum)
			    Value = Maximum;
            else if (UnitType == "LinearUnit")
            {
				var linearUnit = Beldalor.Utils.UnitUtility.GetLinearUnit(Unit);
                // Rounds in the display unit, then converts back to meters, so dragging lands on
                // one-decimal display values.
                var sliderValue = linearUnit.ToMeters(Math.Round(linearUnit.FromMeters(e.NewValue), 1));
				// Rounding can carry the value just past a bound, so the result is clamped again
				// to Minimum through Maximum.
				Value = sliderValue < Minimum ? Minimum : sliderValue < Maximum ? sliderValue : Maximum;
            }
			else
				Value = e.NewValue;
		}

		/// <summary>
		/// Greys out the minus button at or below Minimum and the plus button at or above Maximum.
		/// The colors come from the application resources inactiveColor and foregroundColor.
		/// </summary>
		void UpdateButtonColors(double input)
		{
			if (input <= Minimum)
			{
				_minusButton.TextColor = (Color)Application.Current.Resources["inactiveColor"];
				_plusButton.TextColor = (Color)Application.Current.Resources["foregroundColor"];
			}
			else if (input >= Maximum)
			{
				_minusButton.TextColor = (Color)Application.Current.Resources["foregroundColor"];
				_plusButton.TextColor = (Color)Application.Current.Resources["inactiveColor"];
			}
			else
			{
				_minusButton.TextColor = (Color)Application.Current.Resources["foregroundColor"];
				_plusButton.TextColor = (Color)Application.Current.Resources["foregroundColor"];
			}
		}
	}
}
