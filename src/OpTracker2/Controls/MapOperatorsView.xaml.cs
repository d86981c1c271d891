/*
 * A Xamarin.Forms content view whose layout comes from its XAML, compiled at build time.
 */
using OpTracker2.Internationalization.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace OpTracker2.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapOperatorsView : ContentView
    {
        public MapOperatorsView()
        {
            // Builds the XAML-declared children, so named elements are unset before this call.
            InitializeComponent();
        }
    }
}
