using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Portal;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace OpTracker2.Controls
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class MapLayerView : ContentView
    {
        // Row for a single layer category: highlighted while selected, shows its name.
        internal static DataTemplate CreateCategoryItemTemplate()
        {
            return new DataTemplate(() => CreateItemCell("Selected", "Name"));
        }

        // Row for a grouped entry whose data sits in its key.
        internal static DataTemplate CreateGroupItemTemplate()
        {
            return new DataTemplate(() => CreateItemCell("Key.Selected", "Key.FullName"));
        }

        private static ViewCell CreateItemCell(string selectedPath, string textPath)
        {
            var layout = new StackLayout
            {
                Padding = new Thickness(5),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };
            // Dynamic resources follow theme swaps at runtime; a static colour would stay fixed
            // after a theme change.
            layout.SetDynamicResource(VisualElement.BackgroundColorProperty, "backgroundColor");

            // The trigger value is the string "True"; Forms converts it to the bound property's
            // type, so a bool Selected matches when true. Any other value leaves the base colour.
            var selectedTrigger = new DataTrigger(typeof(StackLayout))
            {
                Binding = new Binding(selectedPath),
                Value = "True"
            };
            selectedTrigger.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = new DynamicResource("activeColor")
            });
            layout.Triggers.Add(selectedTrigger);

            var label = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Style also comes dynamically, so the label restyles with the theme.
            label.SetDynamicResource(VisualElement.StyleProperty, "mapLayerCategoryLabel");
            label.SetBinding(Label.TextProperty, new Binding(textPath));
            layout.Children.Add(label);

            var cell = new ViewCell
            {
                View = layout
            };
            return cell;
        }
    }
}
