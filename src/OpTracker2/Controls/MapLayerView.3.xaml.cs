using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace OpTracker2.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapLayerView : ContentView
    {
        private static DataTemplate CreateMapLayerCategoryTemplate()
        {
            // The factory runs once per cell, so every row gets its own layout, trigger and label
            // instances.
            return new DataTemplate(() =>
            {
                var stack = new StackLayout
                {
                    Padding = new Thickness(5),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Horizontal
                };
                // Dynamic resources, not fixed colours, so rows follow a theme change without
                // being rebuilt.
                stack.SetDynamicResource(VisualElement.BackgroundColorProperty, "backgroundColor");

                // While Selected matches, this trigger's setter overrides the base background;
                // when it stops matching, the dynamic "backgroundColor" applies again.
                var selectedTrigger = new DataTrigger(typeof(StackLayout))
                {
                    Binding = new Binding("Selected"),
                    Value = "True"
                };
                selectedTrigger.Setters.Add(new Setter
                {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = new DynamicResource("activeColor")
                });
                stack.Triggers.Add(selectedTrigger);

                var label = new Label
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                label.SetDynamicResource(VisualElement.StyleProperty, "mapLayerCategoryLabel");
                label.SetBinding(Label.TextProperty, "Name");
                stack.Children.Add(label);

                // The layout is wrapped in a ViewCell for use as a list row.
                return new ViewCell { View = stack };
            });
        }
    }
}
