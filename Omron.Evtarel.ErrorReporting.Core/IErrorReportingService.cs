namespace Omron.Evtarel.ErrorReporting.Core
{
    using System.Collections.Generic;

    /// <summary>
    /// The service shared by the modules: the directories of the installed products and the list
    /// of diagnostic sources offered in a report.
    /// </summary>
    public interface IErrorReportingService
    {
        /// <summary>
        /// Gets the registered diagnostic sources.
        /// </summary>
        ICollection<BaseDiagnosticSource> RegisteredDiagnosticSources { get; }

        /// <summary>
        /// Gets the log directory.
        /// </summary>
        string LogDirectory { get; }

        /// <summary>
        /// Gets the build log directory.
        /// </summary>
        string BuildLogDirectory { get; }

        /// <summary>
        /// Gets the sysmac studio directory.
        /// </summary>
        string SysmacStudioDirectory { get; }

        /// <summary>
        /// Gets the cxserver directory.
        /// </summary>
        string CxserverDirectory { get; }

        /// <summary>
        /// Gets the sysmac studio solutions directory.
        /// </summary>
        string SysmacStudioSolutionsDirectory { get; }

        /// <summary>
        /// Gets the omron error reports directory.
        /// </summary>
        string OmronErrorReportsDirectory { get; }

        /// <summary>
        /// Registers the diagnostic source.
        /// </summary>
        /// <param name="diagnosticSource">The diagnostic source.</param>
        void RegisterDiagnosticSource(BaseDiagnosticSource diagnosticSource);
    }
}
