/*
 * Registers a status reporter that does no work: ReportStatus returns a null Task rather than a
 * completed one, and Start and Dispose are empty.
 */
using System;
using System.Threading.Tasks;
using Avira.VPN.Core;
using Avira.VPN.Core.DiContainer;
using Newtonsoft.Json.Linq;

namespace FendaLix
{
    [Export(typeof(IStatusReporter))]
    class StatusReporter : IStatusReporter, IDisposable
    {
        public Task<JToken> ReportStatus()
        {
            return null;
        }

        public void Start(int delayTimeout)
        {
        }

        public void Dispose()
        {
        }
    }
}
