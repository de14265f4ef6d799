/*
 * Prism module whose Initialize creates an event log diagnostic source that writes into the error
 * reporting service's log directory, then registers that source with the same injected service.
 */
using Omron.Evtarel.ErrorReporting.Core;
using Microsoft.Practices.Prism.Modularity;

namespace Omron.Evtarel.ErrorReporting.WindowsEventLog
{
    public class WindowsEventLogModule : IModule
    {
        private readonly IErrorReportingService errorReportingService;

        public WindowsEventLogModule(IErrorReportingService errorReportingService)
        {
            this.errorReportingService = errorReportingService;
        }

        public void Initialize()
        {
            var source = new WindowsEventLogDiagnosticSource(errorReportingService.LogDirectory);
            errorReportingService.RegisterDiagnosticSource(source);
        }
    }
}
