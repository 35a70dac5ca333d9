/*
 * Meets the launcher GUI controller contract with empty methods, so initializing, stopping or
 * setting a VPN provider does nothing.
 */
using Avira.VPN.Core;
using Avira.VPN.Core.DiContainer;

namespace FendaLix
{
    [Export(typeof(ILauncherGuiController))]
    internal class GuiController : ILauncherGuiController
    {
        public void Initialize()
        {
        }

        public void Stop()
        {
        }

        public void SetVpnProvider(IVpnProvider vpnProvider)
        {
        }
    }
}
