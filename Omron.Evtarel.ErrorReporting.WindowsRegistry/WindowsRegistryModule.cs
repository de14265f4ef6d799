/*
 * Prism module that, on initialisation, creates the registry diagnostic source over the error
 * reporting service's log directory and registers it with that same service, so its Registry.xml
 * is written there.
 */
using Microsoft.Practices.Prism.Modularity;
using Omron.Evtarel.ErrorReporting.Core;

namespace Omron.Evtarel.ErrorReporting.WindowsRegistry
{
    public class WindowsRegistryModule : IModule
    {
        private readonly IErrorReportingService errorReportingService;

        public WindowsRegistryModule(IErrorReportingService errorReportingService)
        {
            this.errorReportingService = errorReportingService;
        }

        public void Initialize()
        {
            var source = new WindowsRegistryDiagnosticSource(this.errorReportingService.LogDirectory);

            this.errorReportingService.RegisterDiagnosticSource(source);
        }
    }
}
