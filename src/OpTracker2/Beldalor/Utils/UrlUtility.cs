using System;

namespace Beldalor.Utils
{
    public static class UrlUtility
    {
        /// <summary>
        /// An http:// address on an ArcGIS Online host becomes https://, which those hosts
        /// require; any other address is returned as it is.
        /// </summary>
        public static string CheckForSecureURL(string url)
        {
            Uri uri = new Uri(url);
            if (uri.Scheme == Uri.UriSchemeHttp && (uri.Host == "arcgis.com" || uri.Host.EndsWith(".arcgis.com")))
            {
                return Uri.UriSchemeHttps + url.Substring(Uri.UriSchemeHttp.Length);
            }
            return url;
        }
    }
}
