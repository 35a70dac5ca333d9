/*
 * Keeps the signed-in user's profile. It is loaded from ProductSettings on construction and
 * refreshed from the account server whenever the authenticator reports a token change or
 * UserProfile is read. UpdateUserName stores the raw JSON and raises UserProfileChanged and
 * RunAfterUserNameChanged only when that text differs from what was stored. Failures are logged
 * and leave the previous profile in place.
 */
using System;
using System.Threading.Tasks;
using Avira.Core;
using Avira.Messaging;
using Avira.VPN.Core;
using Avira.VPN.Core.DiContainer;
using Newtonsoft.Json;

namespace FendaLix
{
    [Export(typeof(IUserManagementController))]
    class UserManagementController : IUserManagementController
    {
        public UserManagementController()
        {
            // With no authenticator registered, updates come only from reads of UserProfile.
            var authenticator = DiContainer.Resolve<IAuthenticator>();
            if (authenticator != null)
            {
                authenticator.AccessTokenChanged += (s, e) => { UpdateUserName().CatchAll(); };
            }
            if (!string.IsNullOrEmpty(ProductSettings.UserProfile))
            {
                userProfile = JsonConvert.DeserializeObject<UserProfileData>(ProductSettings.UserProfile);
            }
        }

        public Action RunAfterTrialActivation { get; set; }

        public Action RunAfterUserNameChanged { get; set; }

        /// <summary>
        /// Does nothing, and RunAfterTrialActivation is not invoked anywhere in this class.
        /// </summary>
        public void ActivateTrial()
        {
            return;
        }

        private UserProfileData userProfile;

        [Routing("userProfile", true)]
        public event EventHandler<Avira.Messaging.EventArgs<UserProfileData>> UserProfileChanged;

        [Routing("userProfile")]
        public UserProfileData UserProfile
        {
            get
            {
                // Each read starts a background update and returns the cached value at once, so
                // the first read after a change still sees the old profile.
                UpdateUserName().CatchAll();
                return userProfile;
            }
        }

        public async Task UpdateUserName()
        {
            try
            {
                var userinfo = await HttpAsyncHelper.Post("https://account.example/wp-json/licensing/v1/user");
                userProfile = JsonConvert.DeserializeObject<UserProfileData>(userinfo);
                // Persists and notifies when the raw JSON differs from the stored profile, or
                // when nothing is stored yet.
                if (ProductSettings.UserProfile != userinfo)
                {
                    ProductSettings.UserProfile = userinfo;
                    UserProfileChanged?.Invoke(null, new Avira.Messaging.EventArgs<UserProfileData>(userProfile));

                    RunAfterUserNameChanged?.Invoke();
                }
            }
            catch (Exception exc)
            {
                Log.Warning("Updating username failed", exc);
            }
        }
    }
}
