/*
 * Builds a tappable button from an IronIcon and a Label, laid out by the StackLayout it derives
 * from. OnPropertyChanged forwards the bindable properties to the two children. Icon names go
 * straight to the IronIcon, while the text and both colors follow the Active flag, choosing either
 * the active or the inactive text and color. A tap runs the bound command only while the button is
 * enabled, active and not in a ScaleTo animation. Child styles come from application resources
 * chosen by orientation, applied in the constructor and again whenever Orientation changes.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace OpTracker2.Controls
{
    public class IronIconButton : StackLayout
    {
        public static readonly BindableProperty IconProperty = BindableProperty.Create(
            propertyName: nameof(Icon),
            returnType: typeof(string),
            declaringType: typeof(IronIconButton),
            defaultValue: null);

        public static readonly BindableProperty IconCollectionProperty = BindableProperty.Create(
            propertyName: nameof(IconCollection),
            returnType: typeof(string),
            declaringType: typeof(IronIconButton),
            defaultValue: null);

        public static readonly BindableProperty TextProperty = BindableProperty.Create(
            propertyName: nameof(Text),
            returnType: typeof(string),
            declaringType: typeof(IronIconButton),
            defaultValue: null);

        public static readonly BindableProperty InactiveTextProperty = BindableProperty.Create(
            propertyName: nameof(InactiveText),
            returnType: typeof(string),
            declaringType: typeof(IronIconButton),
            defaultValue: null);

        /// <summary>
        /// Defaults to true, so a button with no binding for Active uses Text and Color and accepts
        /// taps.
        /// </summary>
        public static readonly BindableProperty ActiveProperty = BindableProperty.Create(
            propertyName: nameof(Active),
            returnType: typeof(bool),
            declaringType: typeof(IronIconButton),
            defaultValue: true);

        public static readonly BindableProperty ColorProperty = BindableProperty.Create(
            propertyName: nameof(Color),
            returnType: typeof(Color),
            declaringType: typeof(IronIconButton),
            defaultValue: Color.White);

        public static readonly BindableProperty InactiveColorProperty = BindableProperty.Create(
            propertyName: nameof(InactiveColor),
            returnType: typeof(Color),
            declaringType: typeof(IronIconButton),
            defaultValue: Color.Gray);

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            propertyName: nameof(Command),
            returnType: typeof(ICommand),
            declaringType: typeof(IronIconButton),
            defaultValue: null);

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(
            propertyName: nameof(CommandParameter),
            returnType: typeof(object),
            declaringType: typeof(IronIconButton),
            defaultValue: null);

        /// <summary>
        /// Both children are created once in the constructor; afterwards only their properties
        /// change.
        /// </summary>
        private IronIcon _ironIcon;
        private Label _label;

        public string Icon
        {
            get => (string) GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public string IconCollection
        {
            get => (string) GetValue(IconCollectionProperty);
            set => SetValue(IconCollectionProperty, value);
        }

        public string Text
        {
            get => (string) GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string InactiveText
        {
            get => (string) GetValue(InactiveTextProperty);
            set => SetValue(InactiveTextProperty, value);
        }

        public bool Active
        {
            get => (bool) GetValue(ActiveProperty);
            set => SetValue(ActiveProperty, value);
        }

        public Color Color
        {
            get => (Color) GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public Color InactiveColor
        {
            get => (Color) GetValue(InactiveColorProperty);
            set => SetValue(InactiveColorProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand) GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public IronIconButton()
        {
            VerticalOptions = LayoutOptions.Center;
            HorizontalOptions = LayoutOptions.Center;
            Spacing = 0;
            Margin = 0;
            Padding = 0;

            _ironIcon = new IronIcon();
            _label = new Label();

            // Orientation still holds the StackLayout default, Vertical, at this point, so the
            // vertical styles are applied first. The orientation branch in OnPropertyChanged swaps
            // them if Orientation is set later. Application.Current must exist and contain all
            // four style keys before any button is built.
            if (Orientation == StackOrientation.Vertical)
            {
                _ironIcon.Style = (Style) Application.Current.Resources["mapPageButtonIronIcon"];
                _label.Style = (Style) Application.Current.Resources["mapPageButtonLabel"];
            }
            else
            {
                _ironIcon.Style = (Style) Application.Current.Resources["mapPageButtonIronIconHorizontal"];
                _label.Style = (Style) Application.Current.Resources["mapPageButtonLabelHorizontal"];
            }

            Children.Add(_ironIcon);
            Children.Add(_label);

            GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Taps are ignored while the button is disabled or inactive, or while a
                    // ScaleTo animation runs on this view. As a result, taps during that animation
                    // do not execute the command again.
                    if (IsEnabled && Active && !this.AnimationIsRunning("ScaleTo"))
                    {
                        // CanExecute is checked on every tap with the current CommandParameter; a
                        // null Command makes the tap do nothing.
                        if (Command != null && Command.CanExecute(CommandParameter))
                        {
                            Command.Execute(CommandParameter);
                        }
                    }
                })
            });
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            // Icon and IconCollection are copied one at a time; the IronIcon itself loads only
            // once both are non-empty.
            if (propertyName == IconProperty.PropertyName)
            {
                _ironIcon.Icon = Icon;
            }
            else if (propertyName == IconCollectionProperty.PropertyName)
            {
                _ironIcon.IconCollection = IconCollection;
            }
            else if (propertyName == TextProperty.PropertyName ||
                     propertyName == InactiveTextProperty.PropertyName ||
                     propertyName == ActiveProperty.PropertyName ||
                     propertyName == ColorProperty.PropertyName ||
                     propertyName == InactiveColorProperty.PropertyName)
            {
                // All three targets are set together whichever of the five properties changed, so
                // flipping Active swaps the text, label color and icon color at once. For example,
                // Active false with the default InactiveColor shows InactiveText with a gray label
                // and a gray icon. Until one of these five properties changes, the label keeps no
                // text.
                if (Active)
                {
                    _label.Text = Text;
                    _label.TextColor = Color;
                    _ironIcon.Color = Color;
                }
                else
                {
                    _label.Text = InactiveText;
                    _label.TextColor = InactiveColor;
                    _ironIcon.Color = InactiveColor;
                }
            }
            else if (propertyName == OrientationProperty.PropertyName)
            {
                // Reapplied here so that a button whose Orientation is set after construction,
                // such as from markup, gets the horizontal styles.
                if (Orientation == StackOrientation.Vertical)
                {
                    _ironIcon.Style = (Style) Application.Current.Resources["mapPageButtonIronIcon"];
                    _label.Style = (Style) Application.Current.Resources["mapPageButtonLabel"];
                }
                else
                {
                    _ironIcon.Style = (Style) Application.Current.Resources["mapPageButtonIronIconHorizontal"];
                    _label.Style = (Style) Application.Current.Resources["mapPageButtonLabelHorizontal"];
                }
            }
        }
    }
}
