/*
 * Provides one shared instance holding the fixed choices for drawing tracks: nine colour themes
 * and three display modes. The static field builds it when the type is initialized, and the
 * private constructor is the only place the collections are filled. Three palettes of 22 colours
 * are each reused for three themes that differ only in the width value 2.0, 5.0 or 8.0. Callers
 * read everything through Instance. Because the collections are ObservableCollections, later
 * additions raise change notifications; the class has no property change notification, so
 * replacing a whole collection through its public setter does not.
 */
using System.Collections.ObjectModel;

namespace OpTracker2.Models
{
    /// <summary>
    /// There is no access modifier, so the class is internal and can only be reached from its own
    /// assembly.
    /// </summary>
    class DefinedColorModel
    {

        /// <summary>
        /// Created by the static initializer; the field is readonly and the constructor is private,
        /// so this is the only instance the program can obtain.
        /// </summary>
        private static readonly DefinedColorModel _instance = new DefinedColorModel();

        /// <summary>
        /// Holds nine themes in the order they are added, so index 0 is "Theme 1 Thin" and index 8
        /// is "Theme 3 Wide", and bound lists show them in that order.
        /// </summary>
        public  ObservableCollection<ColorThemeModel> ColorThemeModels { get; set; }

        /// <summary>
        /// Holds three entries in the order they are added, each pairing display text with a key
        /// string.
        /// </summary>
        public  ObservableCollection<TrackDisplayModeModel> TrackDisplayModeModels { get; set; }

        /// <summary>
        /// The getter only returns the field, so every caller shares one object and no lock is
        /// needed to create it.
        /// </summary>
        public static DefinedColorModel Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Private so no other code can build a second set of lists. It takes no input and fills
        /// both collections from literal values, so its only failure path is colour parsing.
        /// </summary>
        private DefinedColorModel()
        {
            // Must exist before the Add calls below.
            ColorThemeModels = new ObservableCollection<ColorThemeModel>();

            // Twenty-two hex strings parsed by Color.FromHex; mixing upper and lower case hex
            // digits does not change the parsed value. The array order is what each of the three
            // themes built from it receives.
            var theme1Palette = new Xamarin.Forms.Color[] { Xamarin.Forms.Color.FromHex("#FFFF0000"),
                                                                Xamarin.Forms.Color.FromHex("#FF0000FF"),
                                                                Xamarin.Forms.Color.FromHex("#ff3cb44b"),
                                                                Xamarin.Forms.Color.FromHex("#ffffe119"),
                                                                Xamarin.Forms.Color.FromHex("#FF33FFBB"),
                                                                Xamarin.Forms.Color.FromHex("#fff58231"),
                                                                Xamarin.Forms.Color.FromHex("#ff911eb4"),
                                                                Xamarin.Forms.Color.FromHex("#ff42d4f4"),
                                                                Xamarin.Forms.Color.FromHex("#fff032e6"),
                                                                Xamarin.Forms.Color.FromHex("#ffbfef45"),
                                                                Xamarin.Forms.Color.FromHex("#fffabed4"),
                                                                Xamarin.Forms.Color.FromHex("#ff469990"),
                                                                Xamarin.Forms.Color.FromHex("#ffdcbeff"),
                                                                Xamarin.Forms.Color.FromHex("#ff9A6324"),
                                                                Xamarin.Forms.Color.FromHex("#fffffac8"),
                                                                Xamarin.Forms.Color.FromHex("#ff800000"),
                                                                Xamarin.Forms.Color.FromHex("#ffaaffc3"),
                                                                Xamarin.Forms.Color.FromHex("#ff808000"),
                                                                Xamarin.Forms.Color.FromHex("#ffffd8b1"),
                                                                Xamarin.Forms.Color.FromHex("#ff000075"),
                                                                Xamarin.Forms.Color.FromHex("#ffa9a9a9"),
                                                                Xamarin.Forms.Color.FromHex("#ff000000")};

            // One array object is passed to all three themes; only the name and the width value
            // 2.0, 5.0 or 8.0 differ between them.
            ColorThemeModels.Add(new ColorThemeModel("Theme 1 Thin", theme1Palette, 2.0));
            ColorThemeModels.Add(new ColorThemeModel("Theme 1 Med.", theme1Palette, 5.0));
            ColorThemeModels.Add(new ColorThemeModel("Theme 1 Wide", theme1Palette, 8.0));

            // Also 22 entries, but not the theme 1 set in a new order: "#FFFFFF00" does not appear
            // in the theme 1 palette, and the theme 1 entry "#FF33FFBB" is absent here.
            var theme2Palette = new Xamarin.Forms.Color[] { Xamarin.Forms.Color.FromHex("#FFFFFF00"),
                                                                Xamarin.Forms.Color.FromHex("#FFFF0000"),
                                                                Xamarin.Forms.Color.FromHex("#fff032e6"),
                                                                Xamarin.Forms.Color.FromHex("#ffbfef45"),
                                                                Xamarin.Forms.Color.FromHex("#fffabed4"),
                                                                Xamarin.Forms.Color.FromHex("#ff469990"),
                                                                Xamarin.Forms.Color.FromHex("#ffdcbeff"),
                                                                Xamarin.Forms.Color.FromHex("#ff9A6324"),
                                                                Xamarin.Forms.Color.FromHex("#fffffac8"),
                                                                Xamarin.Forms.Color.FromHex("#ff800000"),
                                                                Xamarin.Forms.Color.FromHex("#ff808000"),
                                                                Xamarin.Forms.Color.FromHex("#ffffd8b1"),
                                                                Xamarin.Forms.Color.FromHex("#ff000075"),
                                                                Xamarin.Forms.Color.FromHex("#ffa9a9a9"),
                                                                Xamarin.Forms.Color.FromHex("#ffaaffc3"),
                                                                Xamarin.Forms.Color.FromHex("#ff3cb44b"),
                                                                Xamarin.Forms.Color.FromHex("#ffffe119"),
                                                                Xamarin.Forms.Color.FromHex("#FF0000FF"),
                                                                Xamarin.Forms.Color.FromHex("#fff58231"),
                                                                Xamarin.Forms.Color.FromHex("#ff911eb4"),
                                                                Xamarin.Forms.Color.FromHex("#ff42d4f4"),
                                                                Xamarin.Forms.Color.FromHex("#ff000000")};

            // Same pattern as theme 1: one shared array, three widths.
            ColorThemeModels.Add(new ColorThemeModel("Theme 2 Thin", theme2Palette, 2.0));
            ColorThemeModels.Add(new ColorThemeModel("Theme 2 Med.", theme2Palette, 5.0));
            ColorThemeModels.Add(new ColorThemeModel("Theme 2 Wide", theme2Palette, 8.0));

            // Same 22 colours as theme 1 in another order.
            var theme3Palette = new Xamarin.Forms.Color[] { Xamarin.Forms.Color.FromHex("#FF0000FF"),
                                                                Xamarin.Forms.Color.FromHex("#FF33FFBB"),
                                                                Xamarin.Forms.Color.FromHex("#ffdcbeff"),
                                                                Xamarin.Forms.Color.FromHex("#ff9A6324"),
                                                                Xamarin.Forms.Color.FromHex("#fffffac8"),
                                                                Xamarin.Forms.Color.FromHex("#ff800000"),
                                                                Xamarin.Forms.Color.FromHex("#ff808000"),
                                                                Xamarin.Forms.Color.FromHex("#ffffd8b1"),
                                                                Xamarin.Forms.Color.FromHex("#ff000075"),
                                                                Xamarin.Forms.Color.FromHex("#fff032e6"),
                                                                Xamarin.Forms.Color.FromHex("#FFFF0000"),
                                                                Xamarin.Forms.Color.FromHex("#fff58231"),
                                                                Xamarin.Forms.Color.FromHex("#ff911eb4"),
                                                                Xamarin.Forms.Color.FromHex("#ff42d4f4"),
                                                                Xamarin.Forms.Color.FromHex("#ffbfef45"),
                                                                Xamarin.Forms.Color.FromHex("#fffabed4"),
                                                                Xamarin.Forms.Color.FromHex("#ff469990"),
                                                                Xamarin.Forms.Color.FromHex("#ffa9a9a9"),
                                                                Xamarin.Forms.Color.FromHex("#ffaaffc3"),
                                                                Xamarin.Forms.Color.FromHex("#ff3cb44b"),
                                                                Xamarin.Forms.Color.FromHex("#ffffe119"),
                                                                Xamarin.Forms.Color.FromHex("#ff000000")};

            // These three additions complete the nine themes, three palettes times three widths.
            ColorThemeModels.Add(new ColorThemeModel("Theme 3 Thin", theme3Palette, 2.0));
            ColorThemeModels.Add(new ColorThemeModel("Theme 3 Med.", theme3Palette, 5.0));
            ColorThemeModels.Add(new ColorThemeModel("Theme 3 Wide", theme3Palette, 8.0));



            // Built only after all themes are added; the two collections do not depend on each
            // other.
            TrackDisplayModeModels = new ObservableCollection<TrackDisplayModeModel>();

            // The three keys share the prefix TRACK_THEME_BY_, and the first argument is the text
            // shown for each mode.
            TrackDisplayModeModels.Add(new TrackDisplayModeModel("Synced/Unsynced", "TRACK_THEME_BY_SYNCED_UNSYNCED"));
            TrackDisplayModeModels.Add(new TrackDisplayModeModel("By Operator", "TRACK_THEME_BY_OPERATOR"));
            TrackDisplayModeModels.Add(new TrackDisplayModeModel("By Date", "TRACK_THEME_BY_DATE"));
        }
    }
}
