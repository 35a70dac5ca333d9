/*
 * Opens account web pages in the browser, with the access token and language in the query string.
 * When no token is stored, it starts the browser login instead.
 */
using Avira.VPN.Core;
using Avira.VPN.Core.DiContainer;

namespace FendaLix
{
    [Export(typeof(IDashboardAccessor))]
    public class DashboardAccessor : IDashboardAccessor
    {
        public void OpenDashboard()
        {
            OpenLinkOrLogin("https://accounts.vpn-service.example/dashboard");
        }

        public void Register()
        {
            (DiContainer.Resolve<IAuthenticator>() as Authenticator).StartAuthentication().CatchAll();
        }

        public void Upgrade()
        {
            OpenLinkOrLogin("https://accounts.vpn-service.example/upgrade");
        }

        private void OpenLinkOrLogin(string link)
        {
            var authenticator = DiContainer.Resolve<IAuthenticator>() as Authenticator;
            // Reading AccessToken may itself start a background refresh. An empty value sends the
            // user to the login flow, and the link is not opened.
            if (string.IsNullOrEmpty(authenticator?.AccessToken))
            {
                authenticator.StartAuthentication().CatchAll();
                return;
            }

            var request = $"{link}/?token={authenticator.AccessToken}&lang={ProductSettings.ProductLanguage}";

            DesktopShell.ShellExecute(request);
        }
    }
}
