// Stands in for the ArcGIS Online portal (portals/self, search, OAuth authorize and token), its feature
// services and the maker's web functions (NotifyBlocksSynchronized, RegisterDevice): a small HTTP server
// on 127.0.0.1 that answers from, and stores into, its data folder.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OpTracker2.Server
{
    public partial class ServerStandIn
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, JObject> _layers = new Dictionary<string, JObject>();
        private readonly Dictionary<string, string[]> _codes = new Dictionary<string, string[]>();
        private HttpListener _listener;
        private string _data;
        private JObject _portal;

        public string BaseUrl { get; private set; }

        public string FunctionsUrl => BaseUrl + "/api";

        public List<Dictionary<string, string>> Notifications { get; } = new List<Dictionary<string, string>>();

        public List<Dictionary<string, string>> Registrations { get; } = new List<Dictionary<string, string>>();

        /// <summary>Starts serving dataFolder (portal.json, services/{Service}/{layerId}.json) on 127.0.0.1; port 0 picks a free one.</summary>
        public void Start(int port, string dataFolder)
        {
            _data = dataFolder;
            _portal = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "portal.json")));
            foreach (string f in Directory.GetFiles(Path.Combine(dataFolder, "services"), "*.json", SearchOption.AllDirectories))
            {
                _layers[Path.GetFileName(Path.GetDirectoryName(f)) + "/" + Path.GetFileNameWithoutExtension(f)] = JObject.Parse(File.ReadAllText(f));
            }
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = "http://127.0.0.1:" + port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(Loop);
        }

        public void Stop()
        {
            _listener.Close();
        }

        /// <summary>The stored layer: name, fields, features (attributes, geometry), attachments.</summary>
        public JObject Layer(string service, int layerId) => _layers[service + "/" + layerId];

        public byte[] Attachment(string service, int layerId, long attachmentId) => File.ReadAllBytes(AttachmentPath(service + "/" + layerId, attachmentId));

        /// <summary>Copies the sample data folder shipped beside the assembly into folder.</summary>
        public static void CopySample(string folder)
        {
            string src = Path.Combine(AppContext.BaseDirectory, "ServerData");
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(src, f));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(f, target, true);
            }
        }

        private async Task Loop()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string raw = context.Request.RawUrl;
                int q = raw.IndexOf('?');
                string path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q)).TrimEnd('/');
                NameValueCollection p = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
                p.Add(HttpUtility.ParseQueryString(q < 0 ? "" : raw.Substring(q + 1)));
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                Dictionary<string, string[]> files = ReadBody(context.Request.ContentType ?? "", body.ToArray(), p);
                string baseUrl = context.Request.Url.GetLeftPart(UriPartial.Authority);
                lock (_lock)
                {
                    Route(path, p, files, baseUrl, response);
                }
            }
            catch (Exception e)
            {
                Json(response, Error(400, e.Message), "");
            }
        }

        private void Route(string path, NameValueCollection p, Dictionary<string, string[]> files, string baseUrl, HttpListenerResponse response)
        {
            string[] s = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            switch (path.ToLowerInvariant())
            {
                case "/sharing/oauth2/authorize":
                    Authorize(p, response);
                    return;
                case "/sharing/oauth2/token":
                    Json(response, Token(p), baseUrl);
                    return;
                case "/sharing/rest/portals/self":
                    Json(response, Self(p["token"]), baseUrl);
                    return;
                case "/sharing/rest/search":
                    Json(response, Search(p), baseUrl);
                    return;
                case "/api/notifyblockssynchronized":
                    Notifications.Add(p.AllKeys.Where(k => k != null).ToDictionary(k => k, k => p[k]));
                    Json(response, new JObject { ["Message"] = "Synchronization of " + p["blockIds"] + " recorded." }, baseUrl);
                    return;
                case "/api/registerdevice":
                    Registrations.Add(p.AllKeys.Where(k => k != null).ToDictionary(k => k, k => p[k]));
                    Json(response, new JObject { ["Message"] = "This device is not registered: it has been deactivated.", ["DeviceStatus"] = "Deactivated", ["RemainingTransfers"] = 0 }, baseUrl);
                    return;
            }
            if (s.Length < 6 || !path.StartsWith("/arcgis/rest/services/", StringComparison.OrdinalIgnoreCase) || s[4] != "FeatureServer")
            {
                Json(response, Error(404, "Not found: " + path), baseUrl);
                return;
            }
            string key = s[3] + "/" + s[5];
            JObject error = TokenError(p["token"], out _) ?? (_layers.ContainsKey(key) ? null : Error(404, "Service or layer not found."));
            if (error != null)
            {
                Json(response, error, baseUrl);
                return;
            }
            JObject layer = _layers[key];
            string[] rest = s.Skip(6).ToArray();
            string op = string.Join("/", rest.Select(x => long.TryParse(x, out _) ? "#" : x)).ToLowerInvariant();
            switch (op)
            {
                case "":
                    Json(response, Info(layer, int.Parse(s[5])), baseUrl);
                    return;
                case "query":
                    Json(response, Query(layer, p), baseUrl);
                    return;
                case "applyedits":
                    Json(response, ApplyEdits(layer, key, p), baseUrl);
                    return;
                case "#/addattachment":
                    Json(response, AddAttachment(layer, key, long.Parse(rest[0]), files["attachment"]), baseUrl);
                    return;
                case "#/attachments":
                    Json(response, Attachments(layer, long.Parse(rest[0])), baseUrl);
                    return;
                case "#/attachments/#":
                    JObject att = Attachments(layer, long.Parse(rest[0]))["attachmentInfos"]?.Children<JObject>().FirstOrDefault(a => (long)a["id"] == long.Parse(rest[2]));
                    if (att == null)
                    {
                        Json(response, Error(404, "Attachment not found."), baseUrl);
                        return;
                    }
                    byte[] data = File.ReadAllBytes(AttachmentPath(key, (long)att["id"]));
                    string type = (string)att["contentType"];
                    if (type.Contains("xml") || type.StartsWith("text"))
                    {
                        data = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(data).Replace("{base}", baseUrl));
                    }
                    Send(response, 200, type, data);
                    return;
            }
            Json(response, Error(400, "Invalid URL"), baseUrl);
        }

        /// <summary>
        /// The ArcGIS Online authorize endpoint shows a sign-in page; here nobody signs in, and a
        /// known client_id with response_type code is redirected at once with a code for the user
        /// in portal.json.
        /// </summary>
        private void Authorize(NameValueCollection p, HttpListenerResponse response)
        {
            string redirect = p["redirect_uri"];
            if (string.IsNullOrEmpty(redirect))
            {
                Send(response, 400, "text/plain", Encoding.UTF8.GetBytes("redirect_uri is required."));
                return;
            }
            string error = !_portal["clients"].Values<string>().Contains(p["client_id"]) ? "invalid_client" : p["response_type"] != "code" ? "unsupported_response_type" : null;
            string code = Guid.NewGuid().ToString("N");
            if (error == null)
            {
                _codes[code] = new[] { (string)_portal["user"]["username"], p["client_id"], redirect };
            }
            response.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + (error == null ? "code=" + code : "error=" + error) + "&state=" + Uri.EscapeDataString(p["state"] ?? ""));
            response.Close();
        }

        private JObject Token(NameValueCollection p)
        {
            JObject refresh = _portal["refreshTokens"][p["refresh_token"] ?? ""] as JObject;
            JObject answer;
            if (p["grant_type"] == "authorization_code" && _codes.Remove(p["code"] ?? "", out string[] c) && c[1] == p["client_id"] && c[2] == p["redirect_uri"])
            {
                answer = Issue(c[0]);
                answer["refresh_token"] = Guid.NewGuid().ToString("N");
                _portal["refreshTokens"][(string)answer["refresh_token"]] = new JObject { ["user"] = c[0], ["client"] = c[1] };
            }
            else if (p["grant_type"] == "refresh_token" && refresh != null && (string)refresh["client"] == p["client_id"])
            {
                answer = Issue((string)refresh["user"]);
            }
            else
            {
                return new JObject { ["error"] = new JObject { ["code"] = 400, ["error"] = "invalid_request", ["message"] = "Invalid authorization code, refresh token or client." } };
            }
            File.WriteAllText(Path.Combine(_data, "portal.json"), _portal.ToString(Formatting.None));
            return answer;
        }

        private JObject Issue(string user)
        {
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            _portal["tokens"][token] = new JObject { ["user"] = user, ["expires"] = DateTimeOffset.UtcNow.AddSeconds(7200).ToUnixTimeMilliseconds() };
            return new JObject { ["access_token"] = token, ["expires_in"] = 7200, ["username"] = user };
        }

        /// <summary>Null when the token is one the token endpoint issued (or the data folder holds) and unexpired.</summary>
        private JObject TokenError(string token, out string user)
        {
            JToken t = _portal["tokens"][token ?? ""];
            user = (string)t?["user"];
            if (string.IsNullOrEmpty(token))
            {
                return Error(499, "Token Required.");
            }
            long expires = (long?)t?["expires"] ?? 0;
            // A stored token without an expires value, or with 0, is accepted indefinitely here,
            // whereas portal tokens always carry an expiry time.
            return user == null || expires != 0 && expires < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ? Error(498, "Invalid token.") : null;
        }

        private JObject Self(string token)
        {
            string user = null;
            JObject error = string.IsNullOrEmpty(token) ? null : TokenError(token, out user);
            if (error != null)
            {
                return error;
            }
            JObject self = new JObject { ["id"] = _portal["orgId"], ["name"] = _portal["orgName"], ["licenseInfo"] = _portal["licenseInfo"] };
            if (user != null)
            {
                self["user"] = _portal["user"];
            }
            return self;
        }

        private JObject Search(NameValueCollection p)
        {
            string user = null;
            JObject error = string.IsNullOrEmpty(p["token"]) ? null : TokenError(p["token"], out user);
            if (error != null)
            {
                return error;
            }
            // Sorting parameters such as sortField are not read, so results keep their order in
            // portal.json.
            List<JObject> hits = _portal["items"].Children<JObject>().Where(i => (user != null || (string)i["access"] == "public") && Matches(i, p["q"])).ToList();
            int start = int.Parse(p["start"] ?? "1");
            int num = int.Parse(p["num"] ?? "10");
            return new JObject
            {
                ["total"] = hits.Count,
                ["start"] = start,
                ["num"] = num,
                ["nextStart"] = start + num <= hits.Count ? start + num : -1,
                ["results"] = new JArray(hits.Skip(start - 1).Take(num))
            };
        }

        /// <summary>Terms of q (field:value, field:"value", free text in the title) must all match; AND is ignored.</summary>
        private static bool Matches(JObject item, string q)
        {
            // In the portal's search syntax OR, NOT and wildcards are operators; here every term
            // must match, so OR or NOT is looked for as text in the title and a * is compared
            // literally.
            foreach (Match m in Regex.Matches(q ?? "", "(?:(\\w+):)?(?:\"([^\"]*)\"|(\\S+))"))
            {
                string field = m.Groups[1].Value;
                string value = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                if (field == "" && value == "AND")
                {
                    continue;
                }
                JToken t = item[field == "" ? "title" : field];
                IEnumerable<string> have = t is JArray a ? a.Values<string>() : new[] { (string)t ?? "" };
                if (!have.Any(h => field == "" ? h.Contains(value, StringComparison.OrdinalIgnoreCase) : h.Equals(value, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Adds form fields (urlencoded, multipart or JSON) to p; returns multipart files as name → [file name, content type, latin1 bytes].</summary>
        private static Dictionary<string, string[]> ReadBody(string contentType, byte[] body, NameValueCollection p)
        {
            Dictionary<string, string[]> files = new Dictionary<string, string[]>();
            if (contentType.StartsWith("application/x-www-form-urlencoded"))
            {
                p.Add(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)));
            }
            else if (contentType.StartsWith("application/json") && body.Length > 0)
            {
                foreach (JProperty j in JObject.Parse(Encoding.UTF8.GetString(body)).Properties())
                {
                    p[j.Name] = j.Value.ToString();
                }
            }
            else if (contentType.StartsWith("multipart/form-data"))
            {
                // Latin-1 maps bytes to chars one to one, so the parts can be cut as strings.
                string text = Encoding.Latin1.GetString(body);
                string delimiter = "--" + Regex.Match(contentType, "boundary=\"?([^\";]+)").Groups[1].Value;
                foreach (string part in text.Split(delimiter).Skip(1).Where(x => !x.StartsWith("--")))
                {
                    int split = part.IndexOf("\r\n\r\n");
                    string head = part.Substring(0, split);
                    string content = part.Substring(split + 4, part.Length - split - 6);
                    string name = Regex.Match(head, "\\bname=\"?([^\";\\r\\n]*)").Groups[1].Value;
                    Match file = Regex.Match(head, "\\bfilename=\"?([^\";\\r\\n]*)");
                    if (file.Success)
                    {
                        files[name] = new[] { file.Groups[1].Value, Regex.Match(head, "Content-Type:\\s*([^\\r\\n]+)", RegexOptions.IgnoreCase).Groups[1].Value.Trim(), content };
                    }
                    else
                    {
                        p[name] = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(content));
                    }
                }
            }
            return files;
        }

        private static JObject Error(int code, string message) => new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message, ["details"] = new JArray() } };

        /// <summary>Answers JSON; the placeholder {base} in stored URLs becomes this server's address.</summary>
        private static void Json(HttpListenerResponse response, JToken answer, string baseUrl)
        {
            Send(response, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(answer.ToString(Formatting.None).Replace("{base}", baseUrl)));
        }

        private static void Send(HttpListenerResponse response, int status, string contentType, byte[] data)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data);
            response.Close();
        }
    }
}
