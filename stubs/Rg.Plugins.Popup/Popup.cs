// Stand-in for Rg.Plugins.Popup: a popup page is a ContentPage shown on the app's modal stack.
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        // True closes the popup when the background around it is tapped.
        protected virtual bool OnBackgroundClicked()
        {
            // Always true here; in Rg.Plugins.Popup this returns CloseWhenBackgroundIsClicked,
            // which is true by default.
            return true;
        }
    }
}

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
        private readonly List<PopupPage> _stack = new List<PopupPage>();

        public static PopupNavigation Instance { get; } = new PopupNavigation();

        public IReadOnlyList<PopupPage> PopupStack => _stack;

        public Task PushAsync(PopupPage page, bool animate = true)
        {
            _stack.Add(page);
            return Application.Current.MainPage.Navigation.PushModalAsync(page, animate);
        }

        public Task PopAsync(bool animate = true)
        {
            _stack.RemoveAt(_stack.Count - 1);
            return Application.Current.MainPage.Navigation.PopModalAsync(animate);
        }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtension
    {
        public static Task PushPopupAsync(this INavigation sender, PopupPage page, bool animate = true)
        {
            return PopupNavigation.Instance.PushAsync(page, animate);
        }
    }
}
