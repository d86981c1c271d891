/*
 * Sends this device's user and organisation to the registration function as a GET query and turns
 * the JSON answer into a RegistrationResponse holding the device's status and remaining transfers.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OpTracker2.Models;

namespace OpTracker2.Beldalor.Utils
{
    public enum ResponseStatus
    {
        Registered,
        Transferred,
        Deactivated
    }

    public class RegistrationResponse
    {
        public string Message { get; set; }
        public ResponseStatus DeviceStatus { get; set; }
        public int RemainingTransfers { get; set; }
    }

    /// <summary>
    /// Registers this device to the signed-in ArcGIS user with the web functions (FUNCTIONS_URL),
    /// which answer whether the device may be used.
    /// </summary>
    public static class DeviceRegistration
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        public static async Task<RegistrationResponse> RegisterDevice(string user, string orgId, string orgName, bool isSync)
        {
            // global:: is needed because inside OpTracker2.Beldalor.Utils the name Beldalor would
            // otherwise resolve to OpTracker2.Beldalor.
            global::Beldalor.Utils.Metrics.LogEvent("RegisterDevice Called", "user", user);
            // Null arguments go in as empty values and each one is escaped; isSync is written as
            // "True" or "False".
            string url = AppModel.Instance.Settings.FUNCTIONS_URL + "/RegisterDevice?user=" + Uri.EscapeDataString(user ?? "") + "&orgId=" + Uri.EscapeDataString(orgId ?? "")
                + "&orgName=" + Uri.EscapeDataString(orgName ?? "") + "&isSync=" + isSync;
            // A non-success status makes GetStringAsync throw HttpRequestException, so the caller
            // gets an exception instead of a response.
            string answer = await _httpClient.GetStringAsync(url);
            return JsonConvert.DeserializeObject<RegistrationResponse>(answer);
        }
    }
}
