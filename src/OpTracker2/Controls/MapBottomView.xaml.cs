/*
 * Content view whose layout comes wholly from its build-compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace OpTracker2.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapBottomView : ContentView
    {
        public MapBottomView()
        {
            // Loads the XAML-defined child elements.
            InitializeComponent();
        }
    }
}
