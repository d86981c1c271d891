/*
 * Code-behind for a Xamarin.Forms view whose content is defined entirely in its paired XAML.
 */
using OpTracker2;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace OpTracker2.Controls
{
    public partial class ActivityStopCodeView : ContentView
    {
        public ActivityStopCodeView()
        {
            // Builds the XAML-declared elements, which are unavailable before this call.
            InitializeComponent();
        }
    }
}
