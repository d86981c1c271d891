/*
 * Code-behind for a XAML-compiled content view; its constructor just loads the view's XAML.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace OpTracker2.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapInfoView : ContentView
    {
        public MapInfoView()
        {
            // Builds the view's children from its XAML; without this call the view stays empty.
            InitializeComponent();
        }
    }
}
