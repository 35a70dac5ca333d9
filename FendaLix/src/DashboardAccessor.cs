/*
 * Opens account web pages for the UI and forwards logout and registration to the Authenticator
 * resolved from the DI container. Dashboard and upgrade links get the current access token and
 * product language appended. Without a token, it starts authentication instead of opening the
 * page.
 */
using Avira.VPN.Core;
using Avira.VPN.Core.DiContainer;

namespace FendaLix
{
    [Export(typeof(IDashboardAccessor))]
    public class DashboardAccessor : IDashboardAccessor
    {
        public string GetFtuUrl()
        {
            return "https://account.example/desktop-onboarding/";
        }

        public void Logout()
        {
            (DiContainer.Resolve<IAuthenticator>() as Authenticator).Logout();
        }

        public void OpenDashboard()
        {
            OpenLinkOrLogin("https://account.example/dashboard");
        }

        public void Register()
        {
            (DiContainer.Resolve<IAuthenticator>() as Authenticator).StartAuthentication().CatchAll();
        }

        public void Upgrade()
        {
            OpenLinkOrLogin("https://account.example/upgrade");
        }

        private void OpenLinkOrLogin(string link)
        {
            var authenticator = DiContainer.Resolve<IAuthenticator>() as Authenticator;
            // Reading AccessToken may itself start a refresh that clears the stored token, so this
            // check can fall through to StartAuthentication.
            if (string.IsNullOrEmpty(authenticator?.AccessToken))
            {
                authenticator.StartAuthentication().CatchAll();
                return;
            }
            DesktopShell.ShellExecute(link + "/?token=" + authenticator.AccessToken + "&lang=" + ProductSettings.ProductLanguage);
        }
    }
}
