// Stands in for the ArcGIS Runtime 100.x security API (Esri.ArcGISRuntime.Security): the AuthenticationManager
// keeps registered servers and token credentials, calls the app's challenge handler and OAuth authorize handler,
// and builds a TokenCredential from what the handler returns.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Esri.ArcGISRuntime.Security
{
    /// <summary>
    /// Servers and credentials are held only in memory, and no request goes to any portal from
    /// here: a token comes from a credential already added, from the app's ChallengeHandler, or
    /// straight from what the OAuthAuthorizeHandler returns.
    /// </summary>
    public enum TokenAuthenticationType
    {
        ArcGISToken, OAuthImplicit, OAuthAuthorizationCode, OAuthClientCredentials
    }

    public interface IOAuthAuthorizeHandler
    {
        Task<IDictionary<string, string>> AuthorizeAsync(Uri serviceUri, Uri authorizeUri, Uri callbackUri);
    }

    public abstract class Credential
    {
        public Uri ServiceUri { get; set; }
    }

    public class TokenCredential : Credential
    {
        internal TokenCredential()
        {
        }

        public string Token { get; internal set; }

        public DateTimeOffset? ExpirationDate { get; internal set; }

        public string UserName { get; internal set; }
    }

    public class ChallengeHandler
    {
        private readonly Func<CredentialRequestInfo, Task<Credential>> _createCredentialAsync;

        public ChallengeHandler(Func<CredentialRequestInfo, Task<Credential>> createCredentialAsync)
        {
            _createCredentialAsync = createCredentialAsync;
        }

        internal Task<Credential> CreateCredentialAsync(CredentialRequestInfo info)
        {
            return _createCredentialAsync(info);
        }
    }

    public class CredentialRequestInfo
    {
        public Uri ServiceUri { get; set; }

        public GenerateTokenOptions GenerateTokenOptions { get; set; }
    }

    public class GenerateTokenOptions
    {
        public TokenAuthenticationType TokenAuthenticationType { get; set; }
    }

    public class OAuthClientInfo
    {
        public string ClientId { get; set; }

        public Uri RedirectUri { get; set; }

        public string ClientSecret { get; set; }
    }

    public class ServerInfo
    {
        public Uri ServerUri { get; set; }

        public OAuthClientInfo OAuthClientInfo { get; set; }

        public TokenAuthenticationType TokenAuthenticationType { get; set; }
    }

    /// <summary>
    /// Servers and credentials are matched by scheme, host and port.
    /// </summary>
    public sealed class AuthenticationManager
    {
        private readonly List<ServerInfo> _servers = new List<ServerInfo>();
        private readonly List<Credential> _credentials = new List<Credential>();

        private AuthenticationManager()
        {
        }

        public static AuthenticationManager Current { get; } = new AuthenticationManager();

        public IOAuthAuthorizeHandler OAuthAuthorizeHandler { get; set; }

        public ChallengeHandler ChallengeHandler { get; set; }

        public IEnumerable<Credential> Credentials
        {
            get
            {
                lock (_credentials)
                {
                    return _credentials.ToList();
                }
            }
        }

        public void RegisterServer(ServerInfo serverInfo)
        {
            _servers.RemoveAll(s => SameServer(s.ServerUri, serverInfo.ServerUri));
            _servers.Add(serverInfo);
        }

        /// <summary>
        /// Replaces any credential held for the same server.
        /// </summary>
        public void AddCredential(Credential credential)
        {
            lock (_credentials)
            {
                _credentials.RemoveAll(c => SameServer(c.ServiceUri, credential.ServiceUri));
                _credentials.Add(credential);
            }
        }

        public void RemoveCredential(Credential credential)
        {
            lock (_credentials)
            {
                _credentials.Remove(credential);
            }
        }

        public Credential FindCredential(Uri serviceUri)
        {
            lock (_credentials)
            {
                return _credentials.FirstOrDefault(c => SameServer(c.ServiceUri, serviceUri));
            }
        }

        /// <summary>
        /// The credential held for the server unless it has expired; otherwise the challenge handler makes one, which
        /// is then held.
        /// </summary>
        public async Task<Credential> GetCredentialAsync(CredentialRequestInfo requestInfo, bool retryAfterChallenge)
        {
            Credential credential = FindCredential(requestInfo.ServiceUri);
            if (credential is TokenCredential token && token.ExpirationDate < DateTimeOffset.Now)
            {
                credential = null;
            }
            if (credential == null)
            {
                credential = await ChallengeHandler.CreateCredentialAsync(requestInfo);
                if (credential != null)
                {
                    AddCredential(credential);
                }
            }
            return credential;
        }

        /// <summary>
        /// For the registered OAuth server: asks the authorize handler to sign in at {portal}/sharing/oauth2/authorize
        /// with the registered redirect URI, and builds the credential from its answer (access_token, expires_in in
        /// seconds, username).
        /// </summary>
        public async Task<Credential> GenerateCredentialAsync(Uri serviceUri, GenerateTokenOptions generateTokenOptions)
        {
            // generateTokenOptions is never read in this stub. The server must already be
            // registered, or First throws. The handler's answer must itself hold access_token, so
            // an answer holding only an authorization code leads to the exception below, whereas
            // the library exchanges such a code for a token.
            ServerInfo server = _servers.First(s => SameServer(s.ServerUri, serviceUri));
            string root = server.ServerUri.AbsoluteUri;
            int sharing = root.IndexOf("/sharing", StringComparison.OrdinalIgnoreCase);
            Uri authorizeUri = new Uri((sharing < 0 ? root.TrimEnd('/') : root.Substring(0, sharing)) + "/sharing/oauth2/authorize");
            IDictionary<string, string> answer = await OAuthAuthorizeHandler.AuthorizeAsync(serviceUri, authorizeUri, server.OAuthClientInfo.RedirectUri);
            if (!answer.TryGetValue("access_token", out string accessToken))
            {
                throw new Exception("Unable to authenticate user.");
            }
            return new TokenCredential
            {
                ServiceUri = serviceUri,
                Token = accessToken,
                ExpirationDate = answer.TryGetValue("expires_in", out string expiresIn) ? DateTimeOffset.Now.AddSeconds(double.Parse(expiresIn, CultureInfo.InvariantCulture)) : (DateTimeOffset?)null,
                UserName = answer.TryGetValue("username", out string userName) ? userName : null
            };
        }

        private static bool SameServer(Uri a, Uri b)
        {
            return a != null && b != null && Uri.Compare(a, b, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
