/*
 * Shows an about page bound to the shared app model, records a metrics event when it is built and
 * on each tap, returns to the previous page on back, and opens a setup help address outside the
 * app.
 */
using System;
using Beldalor.Utils;
using OpTracker2.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace OpTracker2.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            Metrics.TrackEvent("About Page Called");

            InitializeComponent();

            // The XAML bindings on this page resolve against the single shared AppModel instance.
            BindingContext = AppModel.Instance;
        }

        async void OnBackTapped(object sender, EventArgs args)
        {
            Metrics.TrackEvent("On Back Tapped");
            // Pops this page off the navigation stack it was pushed onto.
            await Navigation.PopAsync();
        }

        void OnHelpSetupLinkTapped(object sender, EventArgs e) {
            Metrics.TrackEvent("On Help Setup Link Tapped");
            Device.OpenUri(new Uri("http://www.vendor-site.example/op-tracker-setup"));
        }
    }
}
