/*
 * Keeps the signed-in user's first and last name, cached as JSON in ProductSettings so it
 * persists. The constructor loads that cache and subscribes to AccessTokenChanged. Both that event
 * and every read of UserProfile call UpdateUserName, which fetches the profile with an
 * authenticated request, replaces the cache and notifies listeners.
 */
using Avira.Core;
using Avira.Messaging;
using Avira.Messaging.Mediator;
using Avira.VPN.Core;
using Avira.VPN.Core.DiContainer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace FendaLix
{
    [Export(typeof(IUserManagementController))]
    internal class UserManagementController : IUserManagementController
    {

        private UserProfileData userProfile;

        public UserManagementController()
        {
            var auth = DiContainer.Resolve<IAuthenticator>();
            if (auth != null)
            {
                auth.AccessTokenChanged += (s, e) => { UpdateUserName().CatchAll(); };
            }
            if (!string.IsNullOrEmpty(ProductSettings.UserProfile))
            {
                userProfile = JsonConvert.DeserializeObject<UserProfileData>(ProductSettings.UserProfile);
            }
        }

        public Action RunAfterTrialActivation { get; set; }

        public Action RunAfterUserNameChanged { get; set; }

        public void ActivateTrial()
        {
            // Trial activation is a no-op, and RunAfterTrialActivation is never invoked here.
            return;
        }

        [Routing("userProfile", true)]
        public event EventHandler<EventArgs<UserProfileData>> UserProfileChanged;

        [Routing("userProfile")]
        public UserProfileData UserProfile
        {
            get
            {
                // The fetch is not awaited, so this returns the cached profile, which is null
                // before the first successful fetch. Newer data arrives through
                // UserProfileChanged.
                UpdateUserName().CatchAll();
                return userProfile;
            }
        }

        public async Task UpdateUserName()
        {
            // Returns early only when the resolved authenticator is this Authenticator class and
            // has no token. Any other resolved type, or null, lets the request go ahead.
            if (DiContainer.Resolve<IAuthenticator>() is Authenticator authenticator && authenticator.IsAuthenticated() == false)
            {
                return;
            }

            var request = $"{Endpoint.ApiBaseUri}{Endpoint.GetUserName}";
            try
            {
                var responseJson = await HttpAsyncHelper.AuthenticatedGet(request);
                var userNameData = JsonConvert.DeserializeObject<UserProfileData>(responseJson);
                userProfile = userNameData;
                // Listeners are notified before the profile is saved to settings and before
                // RunAfterUserNameChanged runs.
                UserProfileChanged?.Invoke(this, userProfile);
                ProductSettings.UserProfile = JsonConvert.SerializeObject(userProfile);

                RunAfterUserNameChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Unable to request user name, {0}", ex));
            }
        }
    }
}
