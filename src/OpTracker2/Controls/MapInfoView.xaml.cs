namespace OpTracker2.Controls {
    public partial class MapInfoView : global::Xamarin.Forms.ContentView {
        
        public MapInfoView() {
            // Named child elements from the XAML layout stay null until this runs.
            this.InitializeComponent();
        }
    }
}
