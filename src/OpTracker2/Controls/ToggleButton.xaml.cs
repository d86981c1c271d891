/*
 * A two-part toggle control: its boolean Value decides which of two local color resources gets the
 * app's active color while the other gets the midground color. A tap flips Value and then raises
 * Tapped. Any change to Value, whether from a tap or a binding, swaps the two colors on the main
 * thread.
 */
using OpTracker2.Internationalization.Resources;
using Xamarin.Forms;

namespace OpTracker2.Controls
{
    public partial class ToggleButton : ContentView
    {
        public event System.EventHandler Tapped;

        public ToggleButton()
        {
            InitializeComponent();
            // These starting colors match Value's default of false, because setting that default
            // does not trigger the recolor in OnPropertyChanged.
            Resources["buttonOneBackgroundColor"] = Application.Current.Resources["midgroundColor"];
            Resources["buttonTwoBackgroundColor"] = Application.Current.Resources["activeColor"];
        }
        public bool Value
        {
            get => (bool)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == ValueProperty.PropertyName)
            {
                if (Value)
                {
                    // The swap is posted to the main thread, so Value can be set from any thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Resources["buttonOneBackgroundColor"] = Application.Current.Resources["activeColor"];
                        Resources["buttonTwoBackgroundColor"] = Application.Current.Resources["midgroundColor"];
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Resources["buttonOneBackgroundColor"] = Application.Current.Resources["midgroundColor"];
                        Resources["buttonTwoBackgroundColor"] = Application.Current.Resources["activeColor"];
                    });
                }
            }
        }
        void OnTapped(object sender, System.EventArgs args)
        {
            // Value is already flipped when Tapped fires, but the recolor is queued and may run
            // later.
            Value = !Value;
            Tapped?.Invoke(this, System.EventArgs.Empty);
        }
        /// <summary>
        /// TwoWay as the default mode sends each tap's flip back to a bound source property.
        /// </summary>
        public static readonly BindableProperty ValueProperty =
              BindableProperty.Create(nameof(Value), typeof(bool), typeof(ToggleButton), false, BindingMode.TwoWay);
    }
}
