/*
 * Connects the environment diagnostic source to error reporting: when the module system calls
 * Initialize, it creates the source over the service's log directory and registers it with that
 * service.
 */
using Microsoft.Practices.Prism.Modularity;
using Omron.Evtarel.ErrorReporting.Core;

namespace Omron.Evtarel.ErrorReporting.WindowsEnvironment
{
    public class WindowsEnvironmentModule : IModule
    {
        private readonly IErrorReportingService errorReportingService;

        public WindowsEnvironmentModule(IErrorReportingService errorReportingService)
        {
            this.errorReportingService = errorReportingService;
        }

        public void Initialize()
        {
            var source = new WindowsEnvironmentDiagnosticSource(errorReportingService.LogDirectory);
            errorReportingService.RegisterDiagnosticSource(source);
        }
    }
}
