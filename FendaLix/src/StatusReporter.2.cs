/*
 * Meets the status reporter contract without reporting anything: ReportStatus returns null rather
 * than a task, and Start and Dispose do nothing.
 */
using System;
using System.Threading.Tasks;
using Avira.VPN.Core;
using Avira.VPN.Core.DiContainer;
using Newtonsoft.Json.Linq;

namespace FendaLix
{
    [Export(typeof(IStatusReporter))]
    internal class StatusReporter : IStatusReporter, IDisposable
    {
        public Task<JToken> ReportStatus()
        {
            // do nothing
            return null;
        }

        public void Start(int delayTimeout) { }

        public void Dispose() { }
    }
}
