/*
 * Xamarin.Forms content view whose code-behind only builds its declared layout and passes
 * binding-context changes to the base class.
 */
using Xamarin.Forms;

namespace OpTracker2.Controls
{
    public partial class MapStatusBarView : ContentView
    {
        public MapStatusBarView()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            // The base call raises the BindingContextChanged event, so leaving it out would stop
            // notifying that event's subscribers.
            base.OnBindingContextChanged();
        }
    }
}
