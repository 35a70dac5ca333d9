/*
 * Runs a browser-based login and a token refresh, and keeps the access token, refresh token and
 * expiry in ProductSettings. StartAuthentication opens the login page with a new random state,
 * then PollForToken asks the server for the token bound to that state until one appears or time
 * runs out. DoRefreshToken trades the refresh token for a new pair once the expiry has passed.
 * Both a completed login and any refresh reply raise AccessTokenChanged after the tokens are
 * written.
 */
using System;
using System.Diagnostics;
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
        /// <summary>
        /// Random value that ties a login flow to its polled token. It is empty until
        /// StartAuthentication sets it, and PollForToken reads it once when it builds its URL.
        /// </summary>
        private string state = string.Empty;
        private const string clientID = "YOUR_CLIENT_ID";
        private const string clientSecret = "YOUR_CLIENT_SECRET";
        private const string loginEndpoint = "https://accounts.vpn-service.example/login/";
        internal int PollingInterval { get; set; } = 5000;

        public string AccessToken
        {
            get
            {
                // An expired token starts a refresh that is not awaited, so this read still
                // returns the stored token, which may be stale or empty. The new token arrives
                // later, and AccessTokenChanged announces it.
                if (TokenIsExpired())
                {
                    DoRefreshToken().CatchAll();
                }

                return ProductSettings.AccessToken;
            }

            internal set { ProductSettings.AccessToken = value; }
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

        public bool TokenIsExpired()
        {
            // Compares strictly against UTC, so DateTime.MinValue and the fixed past date set on a
            // failed refresh both count as expired.
            return TokenExpiration < DateTime.UtcNow;
        }

        public async void RefreshAccessToken()
        {
            try
            {
                // Clearing the token and setting the expiry to DateTime.MinValue lets
                // DoRefreshToken's guard pass, so the refresh runs even if the old token still had
                // time left.
                AccessToken = string.Empty;
                TokenExpiration = DateTime.MinValue;
                await DoRefreshToken();
            }
            catch (Exception e)
            {
                Log.Error($"Failed to refresh the access token. {e}");
            }
        }

        public async Task DoRefreshToken()
        {
            // Returns early when the token is still valid or there is no refresh token to trade. A
            // failed refresh leaves exactly that second state.
            if (!TokenIsExpired() || string.IsNullOrEmpty(RefreshToken))
            {
                return;
            }

            // Moving the expiry 10 seconds ahead before the request makes other callers, such as
            // the AccessToken getter, see a valid token. They then skip a second refresh: one
            // started at time t blocks repeats until t+10s.
            TokenExpiration = DateTime.UtcNow + TimeSpan.FromSeconds(10);

            var postData = new JObject
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = RefreshToken,
                ["client_id"] = clientID,
                ["client_secret"] = clientSecret
            };
            var response = await HttpAsyncHelper.Post("https://accounts.vpn-service.example/oauth/token", postData);
            var o = JsonConvert.DeserializeObject<JObject>(response);
            if (o.TryGetValue("error", out var error))
            {
                Log.Debug("Could not refresh token");

                AccessToken = string.Empty;
                RefreshToken = string.Empty;

                // access should be invalid, only in this case invalidate tokenExpiration
                TokenExpiration = new DateTime(2000, 1, 1);
                AccessTokenChanged?.Invoke(this, EventArgs.Empty);
                return;
            }
            // A missing field makes the JObject indexer return null, so ToString throws and the
            // exception reaches the caller. expires_in is in seconds, so 3600 gives an expiry one
            // hour from now.
            AccessToken = o["access_token"].ToString();
            RefreshToken = o["refresh_token"].ToString();
            TokenExpiration = DateTime.UtcNow + TimeSpan.FromSeconds(o["expires_in"].Value<int>());
            AccessTokenChanged?.Invoke(this, EventArgs.Empty);
        }

        public async Task StartAuthentication()
        {
            // Create a random state -> invalidates old authorization flows after login!
            state = RandomDataBase64url(32);

            // The login endpoint just helps with adding additional state parameters
            var request = $"{loginEndpoint}?scope=license&client_id={clientID}&client_secret={clientSecret}&state={state}&di={GeneratedDeviceInfo.GetId()}&dn={Environment.MachineName}&dt=desktop&lang={ProductSettings.ProductLanguage}";

            Log.Debug($"Authorizaion request: {request.Replace(clientSecret, "***")}");

            // Open the browser to show the login screen
            DesktopShell.ShellExecute(request);

            // Poll the wordpress plugin server until the access token shows up
            var loginResult = await PollForToken();

            // An empty result means polling timed out, so the stored tokens stay as they were and
            // no event fires.
            if (string.IsNullOrEmpty(loginResult))
            {
                return;
            }

            var o = JsonConvert.DeserializeObject<JObject>(loginResult);
            AccessToken = o["access_token"].ToString();
            RefreshToken = o["refresh_token"].ToString();
            TokenExpiration = DateTime.UtcNow + TimeSpan.FromSeconds(o["expires_in"].Value<int>());

            AccessTokenChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the raw token JSON, or an empty string once timeout milliseconds have passed.
        /// With the default 300000 ms and a 5000 ms interval, that is at most about 60 requests.
        /// </summary>
        internal async Task<string> PollForToken(int timeout = 300000)
        {
            // Request counter -> creates a different request each time
            var request = $"https://accounts.vpn-service.example/wp-json/oauth/state/token/{state}";
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var count = 0;
            while (stopwatch.ElapsedMilliseconds < timeout)
            {
                try
                {
                    // response will be a json serialized AccessToken response
                    var response = await HttpAsyncHelper.Get(request + $"?count={count++}");
                    if (response.Contains("access_token"))
                    {
                        return response;
                    }
                }
                catch (Exception e)
                {
                    Log.Warning("Failed to poll for access_token", e);
                }

                // Don't exhaust the server :)
                await Task.Delay(PollingInterval);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns length random bytes from the cryptographic generator as unpadded base64url. For
        /// example, 32 bytes give 44 base64 characters, and dropping the one '=' leaves 43.
        /// </summary>
        protected static string RandomDataBase64url(uint length)
        {
            using (var csp = new RNGCryptoServiceProvider())
            {
                var bytes = new byte[length];
                csp.GetBytes(bytes);
                return Base64urlencodeNoPadding(bytes);
            }
        }

        protected static string Base64urlencodeNoPadding(byte[] buffer)
        {
            // Formats bytes to Base64 and replaces: + -> -, / -> _, remove padding
            return Convert.ToBase64String(buffer).Replace("+", "-").Replace("/", "_").Replace("=", "");
        }

        public bool IsAuthenticated()
        {
            // Goes through the AccessToken getter, so checking an expired token also starts a
            // background refresh.
            return !string.IsNullOrEmpty(AccessToken);
        }
    }
}
