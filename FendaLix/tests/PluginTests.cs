/*
 * Runs the plug-in's sign-in, refresh, sign-out, account-page and profile code against the
 * in-memory account server. The fixture starts that server once for the class and resolves the
 * plug-in's singletons, so all tests share one Authenticator, DashboardAccessor and
 * UserManagementController and the static ProductSettings; most tests begin with SignIn or Logout
 * to reset that state. Token and profile work ends on background tasks, so tests count
 * AccessTokenChanged events and poll or wait before asserting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avira.Core;
using Avira.VPN.Core;
using Avira.VPN.Core.DiContainer;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaLix.Tests
{
    /// <summary>
    /// Starts the account service's stand-in on a free loopback port and resolves the plug-in as the
    /// launcher does.
    /// </summary>
    public class AccountServiceFixture : IAsyncLifetime
    {
        private WebApplication server;

        public async Task InitializeAsync()
        {
            // Port 0 lets the server bind a free port, read back from Urls once started; FirstName
            // and LastName set the user the server returns, Ada Lovelace.
            server = AccountServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--FirstName", "Ada", "--LastName", "Lovelace", "--Logging:LogLevel:Default", "Warning" });
            await server.StartAsync();
            // The stub HTTP helper reads this on each request and sends account.example addresses
            // to the local server, so it must be set before any request.
            Environment.SetEnvironmentVariable("ACCOUNT_SERVER_URL", server.Urls.First());
            // Touching the type loads the plug-in assembly, which Resolve has to find among the
            // loaded assemblies.
            _ = typeof(Authenticator).Assembly;
            ((Authenticator)DiContainer.Resolve<IAuthenticator>()).PollingInterval = 50;
            DiContainer.Resolve<IUserManagementController>();
        }

        public Task DisposeAsync() => server.StopAsync();
    }

    public class PluginTests : IClassFixture<AccountServiceFixture>, IDisposable
    {
        /// <summary>
        /// Resolve returns the cached instance, so each test object gets the fixture's singletons;
        /// the casts reach members outside the interfaces, such as state and DoRefreshToken.
        /// </summary>
        private readonly Authenticator auth = (Authenticator)DiContainer.Resolve<IAuthenticator>();
        private readonly DashboardAccessor dashboard = (DashboardAccessor)DiContainer.Resolve<IDashboardAccessor>();
        private readonly UserManagementController users = (UserManagementController)DiContainer.Resolve<IUserManagementController>();
        private int tokenChanges;

        public PluginTests()
        {
            // The handler goes on the shared Authenticator, so Dispose removes it; otherwise
            // handlers of finished tests would keep counting.
            auth.AccessTokenChanged += CountTokenChange;
        }

        public void Dispose() => auth.AccessTokenChanged -= CountTokenChange;

        private void CountTokenChange(object sender, EventArgs e) => tokenChanges++;

        private static async Task Until(Func<bool> condition)
        {
            // Checks up to 100 times, 50 ms apart, then asserts once more so a condition that
            // never holds fails.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(50);
            }

            Assert.True(condition());
        }

        private async Task SignIn()
        {
            auth.Logout();
            tokenChanges = 0;
            await HttpAsyncHelper.Get(auth.GetInAppLoginUrl());
            auth.WaitForInAppLoginToken();
            await Until(() => tokenChanges == 1);
            // Lets the profile request that the sign-in started finish.
            await Task.Delay(300);
            tokenChanges = 0;
        }

        private static string Opened(Action open)
        {
            // The stub shell writes the address it would open to Console.Out; finally restores the
            // console even when open throws.
            var output = Console.Out;
            var opened = new StringWriter();
            Console.SetOut(opened);
            try
            {
                open();
            }
            finally
            {
                Console.SetOut(output);
            }

            return opened.ToString();
        }

        [Fact]
        public async Task SignInStoresTheTokensIssuedForTheLoginState()
        {
            async Task AssertIssuedTokensStored()
            {
                // The server keeps tokens by login state, so fetching them again returns the pair
                // issued at sign-in.
                var issued = JObject.Parse(await HttpAsyncHelper.Get("https://account.example/wp-json/oauth/state/token/" + auth.state));
                Assert.Equal((string)issued["access_token"], ProductSettings.AccessToken);
                Assert.Equal((string)issued["refresh_token"], auth.RefreshToken);
            }

            await SignIn();
            await AssertIssuedTokensStored();

            // A sign-in while the stored token has expired starts no refresh that replaces its tokens.
            auth.TokenExpiration = DateTime.MinValue;
            await HttpAsyncHelper.Get(auth.GetInAppLoginUrl());
            auth.WaitForInAppLoginToken();
            await Until(() => tokenChanges == 1);
            // Gives a refresh started by the expired token time to fire a second event, which
            // would make the count 2.
            await Task.Delay(300);
            Assert.Equal(1, tokenChanges);
            await AssertIssuedTokensStored();
        }

        [Fact]
        public async Task RefreshGivesANewPairAndAUsedRefreshTokenSignsOut()
        {
            await SignIn();
            string oldAccessToken = ProductSettings.AccessToken, oldRefreshToken = auth.RefreshToken;

            auth.RefreshAccessToken();
            await Until(() => tokenChanges == 1 && !string.IsNullOrEmpty(ProductSettings.AccessToken));
            Assert.NotEqual(oldAccessToken, ProductSettings.AccessToken);
            Assert.NotEqual(oldRefreshToken, auth.RefreshToken);

            // The server removed this refresh token when it was used, so it now answers
            // invalid_grant; awaiting the refresh lets its clearing finish before the asserts.
            auth.RefreshToken = oldRefreshToken;
            auth.TokenExpiration = DateTime.MinValue;
            await auth.DoRefreshToken();
            Assert.Equal(string.Empty, ProductSettings.AccessToken);
            Assert.Equal(string.Empty, auth.RefreshToken);
            Assert.Equal(2, tokenChanges);
        }

        [Fact]
        public async Task SignOutClearsBothTokens()
        {
            await SignIn();
            dashboard.Logout();
            Assert.Equal(string.Empty, ProductSettings.AccessToken);
            Assert.Equal(string.Empty, auth.RefreshToken);
            Assert.Equal(1, tokenChanges);
        }

        [Fact]
        public async Task AccountPagesOpenWithTheTokenOnlyWhenSignedIn()
        {
            await SignIn();
            Assert.Equal("https://account.example/dashboard/?token=" + ProductSettings.AccessToken + "&lang=en-US", Opened(dashboard.OpenDashboard).Trim());

            dashboard.Logout();
            Assert.Equal(string.Empty, Opened(dashboard.Upgrade));
            Assert.Equal(2, tokenChanges);
        }

        [Fact]
        public async Task ProfileIsFetchedAfterSignInAndStoredWhenNoneOrAnotherIsStored()
        {
            int profileChanges = 0, nameChanges = 0;
            users.UserProfileChanged += (s, e) => profileChanges++;
            users.RunAfterUserNameChanged = () => nameChanges++;
            ProductSettings.UserProfile = null;
            await SignIn();
            Assert.Equal("Lovelace", users.UserProfile?.LastName);
            Assert.Contains("Lovelace", ProductSettings.UserProfile);
            Assert.Equal(1, profileChanges);
            // Lets the request that reading UserProfile started finish.
            await Task.Delay(300);

            ProductSettings.UserProfile = "{\"first_name\":\"Grace\",\"last_name\":\"Hopper\"}";
            await users.UpdateUserName();
            await users.UpdateUserName();
            // The count rises from 1 to only 2 over two updates: the first replaces the stored
            // Hopper profile with the server's Lovelace one, the second finds it unchanged.
            Assert.Equal(2, profileChanges);
            Assert.Equal(2, nameChanges);
            Assert.Contains("Lovelace", ProductSettings.UserProfile);

            // A failed request keeps the previous profile.
            ProductSettings.AccessToken = "unknown";
            // The server knows no such access token and answers 401 Unauthorized.
            await users.UpdateUserName();
            Assert.Equal("Ada", users.UserProfile.FirstName);
            users.RunAfterUserNameChanged = null;
        }

        [Fact]
        public void StoreTokenFiresOnlyWhenATokenDiffers()
        {
            var token = new JObject { ["access_token"] = "access", ["refresh_token"] = "refresh", ["expires_in"] = 60 };
            auth.Logout();
            tokenChanges = 0;
            auth.StoreToken(token);
            auth.StoreToken(token);
            Assert.Equal(1, tokenChanges);
        }

        [Fact]
        public async Task PollForTokenEndsEmptyOnItsTimeoutOrANewerLogin()
        {
            auth.GetInAppLoginUrl();
            // Nothing loaded the login page for this state, so the poll ends empty at its 300
            // timeout.
            Assert.Equal(string.Empty, await auth.PollForToken(auth.state, 300));

            auth.GetInAppLoginUrl();
            var poll = auth.PollForToken(auth.state);
            // A newer login URL ends the earlier poll empty; WaitAsync caps the wait at 5 s so a
            // poll that keeps running fails instead of hanging.
            auth.GetInAppLoginUrl();
            Assert.Equal(string.Empty, await poll.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task ReadingAnExpiredTokenStartsARefresh()
        {
            await SignIn();
            string oldAccessToken = ProductSettings.AccessToken;
            // An expiration a minute in the past; merely reading AccessToken then starts a
            // refresh, seen as one change event and a new non-empty token.
            auth.TokenExpiration = DateTime.UtcNow.AddMinutes(-1);
            _ = auth.AccessToken;
            await Until(() => tokenChanges == 1 && !string.IsNullOrEmpty(ProductSettings.AccessToken));
            Assert.NotEqual(oldAccessToken, ProductSettings.AccessToken);
        }
    }
}
