/*
 * Registers a launcher GUI controller whose methods all do nothing, so the interface still
 * resolves.
 */
using Avira.VPN.Core;
using Avira.VPN.Core.DiContainer;

namespace FendaLix
{
    [Export(typeof(ILauncherGuiController))]
    class GuiController : ILauncherGuiController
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
