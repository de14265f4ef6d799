using Microsoft.Practices.Prism.Modularity;
using Omron.Evtarel.ErrorReporting.Core;

namespace Omron.Evtarel.ErrorReporting.ProgramFiles
{
    /// <summary>
    /// The <see cref="ProgramFilesModule"/> class.
    /// </summary>
    public class ProgramFilesModule : IModule
    {
        /// <summary>
        /// The error reporting service
        /// </summary> 
        private readonly IErrorReportingService errorReportingService;

        /// <summary>
        /// Initialises a new instance of the <see cref="ProgramFilesModule"/> class.
        /// </summary>
        /// <param name="errorReportingService">The error reporting service.</param>
        public ProgramFilesModule(IErrorReportingService errorReportingService)
        {
            this.errorReportingService = errorReportingService;
        }

        /// <summary>
        /// Notifies the module that it has been initialized.
        /// </summary>
        public void Initialize()
        {
            // Register diagnostic sources
            string sysmacStudioInstallFolder = this.errorReportingService.SysmacStudioDirectory;
            // The error-reporting log directory doubles as the temporary folder where this source
            // writes its XML reports.
            string diagnosticsTemporaryFolder = this.errorReportingService.LogDirectory;
            string cxserverInstallFolder = this.errorReportingService.CxserverDirectory;

            // Constructs ProgramFilesDiagnosticSource object
            var source = new ProgramFilesDiagnosticSource(diagnosticsTemporaryFolder, sysmacStudioInstallFolder, cxserverInstallFolder);
            // Registration is the only hook; the service decides when SaveFileNames is called on
            // the source.
            errorReportingService.RegisterDiagnosticSource(source);
        }
    }
}
