using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Web;
using Beldalor.OAuth;
using Newtonsoft.Json;
using OpTracker2.Models;
using OpTracker2.Server;
using OpTracker2.Services;

namespace OpTracker2.Tests
{
    /// <summary>
    /// One server replacement for the whole test run, on a free loopback port with a fresh copy of
    /// its sample data; the app's address settings point at it and an account is signed in.
    /// </summary>
    internal static class TestServer
    {
        private static readonly Lazy<ServerStandIn> _instance = new Lazy<ServerStandIn>(Start);

        public static ServerStandIn Instance => _instance.Value;

        public static string Services => Instance.BaseUrl + "/arcgis/rest/services";

        private static ServerStandIn Start()
        {
            string data = Path.Combine(Path.GetTempPath(), "OpTracker2.Tests", Guid.NewGuid().ToString("N"));
            ServerStandIn.CopySample(data);
            var server = new ServerStandIn();
            server.Start(0, data);

            SettingsModel settings = AppModel.Instance.Settings;
            settings.ARCGIS_PORTAL_URL = server.BaseUrl;
            settings.FUNCTIONS_URL = server.FunctionsUrl;
            settings.COMPANY = "Ransby Skog AB";
            settings.USER_NAME = "anna";
            settings.AGOL_USERNAME = "forester";
            settings.SERVER_REST_URL = server.BaseUrl + "/arcgis/rest/services/BlockBoundary/FeatureServer/0";
            settings.GEONOTES_POINT_URL = server.BaseUrl + "/arcgis/rest/services/GeoNotes/FeatureServer/0";
            settings.GEONOTES_LINE_URL = server.BaseUrl + "/arcgis/rest/services/GeoNotes/FeatureServer/1";
            settings.GEONOTES_POLYGON_URL = server.BaseUrl + "/arcgis/rest/services/GeoNotes/FeatureServer/2";
            AppModel.Instance.SaveSettings();
            SaveSignedInAccount(server.BaseUrl);
            return server;
        }

        /// <summary>
        /// Signs in as a person does in the login page, by the authorization code, and keeps the
        /// account with its refresh token as the app's sign-in does.
        /// </summary>
        public static Dictionary<string, string> SaveSignedInAccount(string baseUrl)
        {
            const string redirect = "https://www.mobileapp.example/wp-content/uploads/2019/07/MobileAppLoading.html";
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var answer = client.GetAsync(baseUrl + "/sharing/oauth2/authorize?client_id=YOUR_ARCGIS_CLIENT_ID&response_type=code&state=s1&redirect_uri=" + Uri.EscapeDataString(redirect)).Result;
                string code = HttpUtility.ParseQueryString(answer.Headers.Location.Query)["code"];
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "grant_type", "authorization_code" }, { "code", code }, { "redirect_uri", redirect }, { "client_id", "YOUR_ARCGIS_CLIENT_ID" } });
                var tokens = JsonConvert.DeserializeObject<Dictionary<string, string>>(client.PostAsync(baseUrl + "/sharing/oauth2/token", form).Result.Content.ReadAsStringAsync().Result);
                SecureStorageAccountStore.SaveAsync(new Account(tokens["username"], tokens), "OpTracker2").Wait();
                return tokens;
            }
        }
    }
}
