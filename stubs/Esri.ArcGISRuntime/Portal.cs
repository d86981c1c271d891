// Stands in for the ArcGIS Runtime 100.x portal API (Esri.ArcGISRuntime.Portal): reads the portal's
// {portal}/portals/self and {portal}/search REST answers at the URL given, with the held credential's token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Security;
using Newtonsoft.Json.Linq;

namespace Esri.ArcGISRuntime.Portal
{
    public enum PortalAccess
    {
        Private, Organization, Public, Shared
    }

    public class ArcGISPortal
    {
        private readonly string _url;

        private ArcGISPortal(string url, PortalInfo portalInfo, PortalUser user)
        {
            _url = url;
            PortalInfo = portalInfo;
            User = user;
        }

        public PortalInfo PortalInfo { get; }

        /// <summary>
        /// The signed-in user; null when the portal was read without a token.
        /// </summary>
        public PortalUser User { get; }

        /// <summary>
        /// With loginRequired a credential is obtained first (through the challenge handler when none is held).
        /// </summary>
        public static async Task<ArcGISPortal> CreateAsync(Uri portalUri, bool loginRequired = false)
        {
            if (loginRequired)
            {
                await AuthenticationManager.Current.GetCredentialAsync(new CredentialRequestInfo { ServiceUri = portalUri }, true);
            }
            string url = portalUri.AbsoluteUri.TrimEnd('/');
            JObject self = await Rest.GetAsync(url + "/portals/self", new Dictionary<string, string>());
            LicenseInfo licenseInfo = self["licenseInfo"] is JObject license ? LicenseInfo.FromJson(license.ToString()) : null;
            PortalUser user = self["user"] is JObject u ? new PortalUser((string)u["username"]) : null;
            return new ArcGISPortal(url, new PortalInfo((string)self["id"], (string)self["name"], licenseInfo), user);
        }

        public async Task<PortalQueryResultSet<PortalItem>> FindItemsAsync(PortalQueryParameters queryParameters)
        {
            // CanSearchPublic is never sent and start is fixed at 1, so every search gets only the
            // first Limit results; in ArcGIS Runtime the query parameters' public-search and
            // start-index settings shape the request.
            JObject answer = await Rest.GetAsync(_url + "/search", new Dictionary<string, string>
            {
                ["q"] = queryParameters.Query,
                ["num"] = queryParameters.Limit.ToString(),
                ["start"] = "1"
            });
            return new PortalQueryResultSet<PortalItem>(answer["results"].Select(r => new PortalItem(r)).ToList(), (int)answer["total"]);
        }
    }

    public class PortalInfo
    {
        internal PortalInfo(string organizationId, string organizationName, LicenseInfo licenseInfo)
        {
            OrganizationId = organizationId;
            OrganizationName = organizationName;
            LicenseInfo = licenseInfo;
        }

        public string OrganizationId { get; }

        public string OrganizationName { get; }

        public LicenseInfo LicenseInfo { get; }
    }

    public class PortalUser
    {
        internal PortalUser(string userName)
        {
            UserName = userName;
        }

        public string UserName { get; }
    }

    public class PortalQueryParameters
    {
        public PortalQueryParameters(string query)
        {
            Query = query;
        }

        public string Query { get; set; }

        public int Limit { get; set; } = 10;

        public bool CanSearchPublic { get; set; } = true;
    }

    public class PortalQueryResultSet<T>
    {
        internal PortalQueryResultSet(IEnumerable<T> results, int totalResultsCount)
        {
            Results = results;
            TotalResultsCount = totalResultsCount;
        }

        public IEnumerable<T> Results { get; }

        public int TotalResultsCount { get; }
    }

    public class PortalItem
    {
        internal PortalItem(JToken json)
        {
            Name = (string)json["name"];
            Title = (string)json["title"];
            Owner = (string)json["owner"];
            ServiceUrl = string.IsNullOrEmpty((string)json["url"]) ? null : new Uri((string)json["url"]);
            string access = (string)json["access"];
            Access = access == "org" ? PortalAccess.Organization : access == "public" ? PortalAccess.Public : access == "shared" ? PortalAccess.Shared : PortalAccess.Private;
        }

        public string Name { get; }

        public string Title { get; }

        public string Owner { get; }

        public Uri ServiceUrl { get; }

        public PortalAccess Access { get; }
    }
}
