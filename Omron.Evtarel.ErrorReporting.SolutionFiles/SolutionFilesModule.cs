/*
 * Registers a solution files diagnostic source with the error reporting service, pointing it at
 * the service's solutions folder and using its log directory as the diagnostics directory.
 */
namespace Omron.Evtarel.ErrorReporting.SolutionFiles
{
    using Microsoft.Practices.Prism.Modularity;

    using Omron.Evtarel.ErrorReporting.Core;

    public class SolutionFilesModule : IModule
    {
        private readonly IErrorReportingService errorReportingService;

        public SolutionFilesModule(IErrorReportingService errorReportingService)
        {
            this.errorReportingService = errorReportingService;
        }

        /// <summary>
        /// The source is created and registered here but not initialised; its folder is scanned
        /// only when its Initialise runs.
        /// </summary>
        public void Initialize()
        {
            string solutionsDirectory = this.errorReportingService.SysmacStudioSolutionsDirectory;
            var solutionFilesDiagnosticSource = new SolutionFilesDiagnosticSource(this.errorReportingService.LogDirectory, solutionsDirectory);
            this.errorReportingService.RegisterDiagnosticSource(solutionFilesDiagnosticSource);
        }
    }
}
