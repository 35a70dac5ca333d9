/*
 * Handles desktop sign-in. It builds a browser login URL that carries a random state value, then
 * polls the server with that state until a token response arrives. Access token, refresh token and
 * expiry are kept in ProductSettings. When the stored expiry has passed, reading AccessToken
 * starts a background refresh, and DoRefreshToken trades the refresh token for a new pair. New
 * token values are written through StoreToken. AccessTokenChanged fires on logout, on a failed
 * refresh and when StoreToken sees different tokens. GetInAppLoginUrl must run before
 * WaitForInAppLoginToken, since it sets the state the poll uses.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avira.Core;
using Avira.VPN.Core;
using Avira.VPN.Core.DiContainer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FendaLix
{
    [Export(typeof(IAuthenticator))]
    public class Authenticator : IAuthenticator
    {
        private const string clientID = "YOUR_CLIENT_ID";
        private const string clientSecret = "YOUR_CLIENT_SECRET";
        private const string loginEndpoint = "https://account.example/desktop-login/";

        /// <summary>
        /// Set by GetInAppLoginUrl. PollForToken builds its request from this value and stops once
        /// it no longer matches the value it started with, so a newer login URL ends an older poll.
        /// </summary>
        internal string state = string.Empty;

        /// <summary>
        /// Delay in milliseconds between polls, 5000 by default, and settable within the assembly.
        /// </summary>
        internal int PollingInterval { get; set; } = 5 * 1000;

        public Authenticator()
        {
            // Assigns rather than adds, so TLS 1.2 becomes the only allowed protocol for the whole
            // process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public string AccessToken
        {
            get
            {
                if (TokenIsExpired())
                {
                    // DoRefreshToken runs synchronously up to its first await, and by then it has
                    // already cleared the stored token. A read that starts a refresh therefore
                    // returns an empty string. With no refresh token stored, the read returns the
                    // expired token unchanged.
                    DoRefreshToken().CatchAll();
                }

                return ProductSettings.AccessToken;
            }

            internal set { ProductSettings.AccessToken = value; }
        }

        /// <summary>
        /// Clears both tokens but leaves the expiry as it is, then notifies listeners.
        /// </summary>
        public void Logout()
        {
            AccessToken = String.Empty;
            RefreshToken = String.Empty;

            AccessTokenChanged?.Invoke(this, EventArgs.Empty);
        }

        public string RefreshToken
        {
            get { return ProductSettings.RefreshToken; }
            internal set { ProductSettings.RefreshToken = value; }
        }

        public DateTime TokenExpiration
        {
            get { return ProductSettings.TokenExpiration; }
            internal set { ProductSettings.TokenExpiration = value; }
        }

        public event EventHandler AccessTokenChanged;

        /// <summary>
        /// Compares against UTC, so TokenExpiration must be stored in UTC, as StoreToken and
        /// DoRefreshToken do. DateTime.MinValue always counts as expired.
        /// </summary>
        public bool TokenIsExpired()
        {
            return TokenExpiration < DateTime.UtcNow;
        }

        /// <summary>
        /// Forces a refresh: setting the expiry to DateTime.MinValue makes TokenIsExpired true, so
        /// DoRefreshToken does not skip. Being async void, it cannot be awaited, and failures only
        /// reach the log.
        /// </summary>
        public async void RefreshAccessToken()
        {
            try
            {
                AccessToken = String.Empty;
                TokenExpiration = DateTime.MinValue;
                await DoRefreshToken();
            }
            catch (Exception ex)
            {
                Log.Error(String.Format("Failed to refresh the access token. {0}", ex));
            }
        }

        public async Task DoRefreshToken()
        {
            // Skips when the token is still valid or no refresh token is stored, so a forced
            // refresh needs the expiry reset first.
            if (!TokenIsExpired() || string.IsNullOrEmpty(RefreshToken))
            {
                return;
            }

            // Set expiry to 10 seconds in the future so the rest of the request has a chance to complete
            TokenExpiration = DateTime.UtcNow + TimeSpan.FromSeconds(10);
            // Clearing the token makes IsAuthenticated report false and AccessToken reads return
            // empty until StoreToken writes the new one.
            AccessToken = "";

            // OAuth 2.0 refresh_token grant body with the client credentials.
            JObject payload = new JObject
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = RefreshToken,
                ["client_id"] = clientID,
                ["client_secret"] = clientSecret
            };

            string response = await HttpAsyncHelper.Post("https://account.example/oauth/token", payload);
            var token = JsonConvert.DeserializeObject<JObject>(response);
            // Any error field ends the session. Both tokens are cleared and the expiry is set to a
            // past date, so later refreshes stop at the empty refresh token check. Listeners are
            // told so they can react.
            if (token.TryGetValue("error", out _))
            {
                Log.Debug("Could not refresh token");
                AccessToken = string.Empty;
                RefreshToken = string.Empty;
                TokenExpiration = new DateTime(2000, 01, 01);
                AccessTokenChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Any response without an error field goes to StoreToken, which throws if
            // access_token, refresh_token or expires_in is missing, because the indexer returns
            // null.
            StoreToken(token);
        }

        public void StoreToken(JObject jsonResponse)
        {
            // The comparison happens before overwriting, so listeners fire only when either token
            // actually differs. It reads the stored token, since the getter would start a refresh
            // with the old refresh token when the stored token has expired.
            bool changed = ProductSettings.AccessToken != jsonResponse["access_token"].ToString() || RefreshToken != jsonResponse["refresh_token"].ToString();
            AccessToken = jsonResponse["access_token"].ToString();
            RefreshToken = jsonResponse["refresh_token"].ToString();
            // expires_in is a lifetime in seconds: 3600 received at 12:00 UTC stores an expiry of
            // 13:00 UTC.
            TokenExpiration = DateTime.UtcNow + TimeSpan.FromSeconds(jsonResponse["expires_in"].Value<int>());
            if (changed)
            {
                AccessTokenChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Only logs out and returns a completed task; it neither opens a login page nor polls,
        /// since those steps are in GetInAppLoginUrl and WaitForInAppLoginToken.
        /// </summary>
        public Task StartAuthentication()
        {
            Logout();
            return Task.FromResult(true);
        }

        /// <summary>
        /// The URL is fixed at entry from the field. Polling stops when a response contains
        /// access_token, when the timeout in milliseconds passes, or when the field differs from
        /// the state argument. Request errors are logged and polling continues. The default 300000
        /// ms at 5000 ms intervals gives at most about 60 polls, plus request time.
        /// </summary>
        internal async Task<string> PollForToken(string state, int timeout = 300000)
        {
            string request = "https://account.example/wp-json/oauth/state/token/" + this.state;
            int tick = Environment.TickCount;
            int count = 0;
            // Subtracting TickCount values as ints in an unchecked context still gives the right
            // elapsed time across the counter's wraparound.
            while (Environment.TickCount - tick < timeout)
            {
                try
                {
                    string response = await HttpAsyncHelper.Get(request + string.Format("?count={0}", count++));
                    // A substring test, not JSON parsing; the whole body is returned for the
                    // caller to parse.
                    if (response.Contains("access_token"))
                    {
                        return response;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("Failed to poll for access_token", ex);
                }

                await Task.Delay(PollingInterval);

                if (state != this.state)
                {
                    break;
                }
            }

            Log.Error("PollForToken: Failed to retrieve login-token.");
            // An empty string stands for timeout and state change alike.
            return string.Empty;
        }

        /// <summary>
        /// 32 random bytes give 44 base64 characters with one '=' pad, which is removed, leaving
        /// 43.
        /// </summary>
        protected static string RandomDataBase64url(uint length)
        {
            using (var rng = new RNGCryptoServiceProvider())
            {
                var buffer = new byte[length];
                rng.GetBytes(buffer);
                return Base64urlencodeNoPadding(buffer);
            }
        }

        /// <summary>
        /// Maps to the base64url alphabet so the value fits in a query string without escaping.
        /// </summary>
        protected static string Base64urlencodeNoPadding(byte[] buffer)
        {
            return Convert.ToBase64String(buffer)
                .Replace("+", "-")
                .Replace("/", "_")
                .Replace("=", "");
        }

        public bool IsAuthenticated()
        {
            // Goes through the AccessToken getter, so checking an expired token may start a
            // refresh and return false while that refresh runs.
            return !string.IsNullOrEmpty(AccessToken);
        }

        public string GetInAppLoginUrl()
        {
            // Each call makes a new state, which ends any poll started with the previous one.
            state = RandomDataBase64url(32);
            var url = loginEndpoint +
                "?scope=license" +
                "&client_id=" + clientID +
                "&client_secret=" + clientSecret +
                "&state=" + state +
                "&di=" + GeneratedDeviceInfo.GetUniqueId() +
                "&dn=" + Environment.MachineName +
                "&dt=desktop" +
                "&lang=" + ProductSettings.ProductLanguage;

            Log.Debug("Authorizaion request: " + url.Replace(clientSecret, "***"));

            return url;
        }

        public async void WaitForInAppLoginToken(int timeout = 300000)
        {
            // An empty result stores nothing and raises no event.
            string json = await PollForToken(state, timeout);

            if (string.IsNullOrEmpty(json))
            {
                return;
            }

            var token = JsonConvert.DeserializeObject<JObject>(json);
            StoreToken(token);
        }
    }
}
