using OpTracker2.Enums;

namespace OpTracker2.Models
{
    /// <summary>
    /// The user's licence for the app's licensed features. It is a licence check: this app creates
    /// none, so the features it guards stay as they are.
    /// </summary>
    public abstract class UserLicense
    {
        public abstract UserLicenseType CanUseLicensedFeature(string feature);

        public abstract void AddLicensedFeatures(string feature);

        public abstract void RemoveLicensedFeatures(string feature);
    }
}
