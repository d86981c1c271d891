/*
 * Code-behind for the login page: it sets the view model as the page's binding context and builds
 * the operator list's item template in code, so each item shows its bound value and, when tapped,
 * sends that value to the view model's OperatorTappedCommand.
 */
using OpTracker2.ViewModel;
using Xamarin.Forms;

namespace OpTracker2.Pages
{
    public partial class LoginPage : ContentPage
    {
        public LoginPage(LoginViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
            BindableLayout.SetItemTemplate(_operatorList, CreateOperatorItemTemplate());
        }

        DataTemplate CreateOperatorItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var label = new Label();
                label.SetDynamicResource(VisualElement.StyleProperty, "listItemButtonLabel");
                label.SetBinding(Label.TextProperty, ".");

                var tapGestureRecognizer = new TapGestureRecognizer();
                // Inside an item the binding context is the item itself, so the command binding
                // goes through LoginView's BindingContext to reach the page's view model.
                tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty,
                    new Binding("BindingContext.OperatorTappedCommand", source: LoginView));
                tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
                label.GestureRecognizers.Add(tapGestureRecognizer);

                var layout = new StackLayout();
                layout.SetDynamicResource(VisualElement.StyleProperty, "listItemLayoutStyle");
                layout.Children.Add(label);

                return layout;
            });
        }
    }
}
