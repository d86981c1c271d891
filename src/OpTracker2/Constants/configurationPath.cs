using OpTracker2.Enums;

namespace OpTracker2.Constants
{
    /// <summary>
    /// The device's configuration: the licensed features by name, and the external receiver
    /// selected for the second receiver port (none is supported, so none is selected).
    /// </summary>
    public static class configurationPath
    {
        public const string FeatureBoundary = "FeatureBoundary";

        public const string FeatureGeonote = "FeatureGeonote";

        public static TelenavSelection Printer2 => TelenavSelection.NotSelected;
    }
}
