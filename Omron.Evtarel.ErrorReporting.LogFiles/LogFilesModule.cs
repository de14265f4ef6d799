namespace Omron.Evtarel.ErrorReporting.LogFiles
{
    using Microsoft.Practices.Prism.Modularity;

    using Omron.Evtarel.ErrorReporting.Core;

    /// <summary>
    /// Prism module that provides the support for LogFiles.
    /// </summary>
    public class LogFilesModule : IModule
    {
        /// <summary>
        /// Error Reporting Service.
        /// </summary>
        private readonly IErrorReportingService errorReportingService;

        /// <summary>
        /// Initialises a new instance of the <see cref="LogFilesModule"/> class.
        /// </summary>
        /// <param name="errorReportingService">Error Reporting Service.</param>
        public LogFilesModule(IErrorReportingService errorReportingService)
        {
            // Paths are read from the service later, in Initialize, not here.
            this.errorReportingService = errorReportingService;
        }

        /// <summary>
        /// Logfile module initialisation
        /// </summary>
        public void Initialize()
        {
            var logDirectory = this.errorReportingService.LogDirectory;
            var cxserverDirectory = this.errorReportingService.CxserverDirectory;
            var buildLogDirectory = this.errorReportingService.BuildLogDirectory;
            var logFiles = new LogFilesDiagnosticSource(logDirectory, cxserverDirectory, buildLogDirectory);
            this.errorReportingService.RegisterDiagnosticSource(logFiles);
        }
    }
}
