// Stands in for the ArcGIS Runtime 100.x environment and licence API (Esri.ArcGISRuntime namespace), and holds the
// stand-in's shared REST helper. The licence check stays in force: no licence is ever accepted as valid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Esri.ArcGISRuntime
{
    public enum LicenseLevel
    {
        Developer, Lite, Basic, Standard, Advanced
    }

    public enum LicenseStatus
    {
        Invalid, Expired, LoginRequired, Valid
    }

    public static class ArcGISRuntimeEnvironment
    {
        private static LicenseLevel _level = LicenseLevel.Developer;

        public static void Initialize()
        {
        }

        /// <summary>
        /// No licence is accepted, whatever it holds; only its level is kept.
        /// </summary>
        public static LicenseResult SetLicense(LicenseInfo licenseInfo)
        {
            _level = licenseInfo.Level;
            return new LicenseResult();
        }

        public static LicenseResult SetLicense(string licenseKey)
        {
            return new LicenseResult();
        }

        /// <summary>
        /// Never a valid licence: the level of the last licence set (Developer before any), invalid,
        /// expired since DateTime.MinValue.
        /// </summary>
        public static License GetLicense()
        {
            return new License(_level);
        }
    }

    public class License
    {
        internal License(LicenseLevel level)
        {
            LicenseLevel = level;
        }

        public DateTime Expiry => DateTime.MinValue;

        public LicenseLevel LicenseLevel { get; }

        public LicenseStatus LicenseStatus => LicenseStatus.Invalid;
    }

    public class LicenseResult
    {
        internal LicenseResult()
        {
        }

        public LicenseStatus LicenseStatus => LicenseStatus.Invalid;
    }

    /// <summary>
    /// The portal's licenseInfo JSON, kept as it came.
    /// </summary>
    public class LicenseInfo
    {
        private readonly JObject _json;

        private LicenseInfo(JObject json)
        {
            _json = json;
        }

        public static LicenseInfo FromJson(string json)
        {
            return new LicenseInfo(JObject.Parse(json));
        }

        public string ToJson()
        {
            return _json.ToString(Formatting.None);
        }

        internal LicenseLevel Level => Enum.TryParse((string)_json["level"], true, out LicenseLevel level) ? level : LicenseLevel.Developer;
    }

    /// <summary>
    /// ArcGIS REST calls: f=json and the token of the credential held for the URL's server are added, and an
    /// {"error":...} answer becomes an exception.
    /// </summary>
    internal static class Rest
    {
        private static readonly HttpClient _http = new HttpClient();

        internal static async Task<JObject> GetAsync(string url, Dictionary<string, string> parameters)
        {
            AddCommon(url, parameters);
            string query = string.Join("&", parameters.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
            return await ReadAsync(await _http.GetAsync(url + (url.Contains('?') ? "&" : "?") + query));
        }

        /// <summary>
        /// A form post; with a file it is multipart/form-data and the file is the part named "attachment".
        /// </summary>
        internal static async Task<JObject> PostAsync(string url, Dictionary<string, string> parameters, string fileName = null, string contentType = null, byte[] file = null)
        {
            AddCommon(url, parameters);
            HttpContent content = new FormUrlEncodedContent(parameters);
            if (file != null)
            {
                MultipartFormDataContent form = new MultipartFormDataContent();
                foreach (KeyValuePair<string, string> parameter in parameters)
                {
                    form.Add(new StringContent(parameter.Value), parameter.Key);
                }
                ByteArrayContent part = new ByteArrayContent(file);
                part.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                form.Add(part, "attachment", fileName);
                content = form;
            }
            return await ReadAsync(await _http.PostAsync(url, content));
        }

        private static void AddCommon(string url, Dictionary<string, string> parameters)
        {
            parameters["f"] = "json";
            if (AuthenticationManager.Current.FindCredential(new Uri(url)) is TokenCredential credential)
            {
                parameters["token"] = credential.Token;
            }
        }

        private static async Task<JObject> ReadAsync(HttpResponseMessage response)
        {
            response.EnsureSuccessStatusCode();
            JObject answer = JObject.Parse(await response.Content.ReadAsStringAsync());
            if (answer["error"] is JObject error)
            {
                IEnumerable<string> details = error["details"]?.Select(d => (string)d) ?? Enumerable.Empty<string>();
                throw new Exception(string.Join(" ", new[] { (string)error["message"] }.Concat(details)));
            }
            return answer;
        }
    }
}
