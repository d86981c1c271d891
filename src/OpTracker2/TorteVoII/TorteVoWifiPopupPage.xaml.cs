using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace OpTracker2.TorteVoII
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TorteVoWifiPopupPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// No BindingContext is set here; the caller must supply one with every property and
        /// command the XAML binds.
        /// </summary>
        public TorteVoWifiPopupPage()
        {
            InitializeComponent();
        }

        protected override bool OnBackgroundClicked()
        {
            // return false to prevent closing by clicking outside the popup.
            return false;
        }
    }
}
