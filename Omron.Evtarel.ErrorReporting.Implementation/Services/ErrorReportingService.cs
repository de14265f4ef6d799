namespace Omron.Evtarel.ErrorReporting.Implementation.Services
{
    using Microsoft.Win32;
    using Omron.Evtarel.ErrorReporting.Core;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The error reporting service.
    /// </summary>
    public class ErrorReportingService : IErrorReportingService
    {
        private const string InstalledPathRegistryItemName = "INSTALLPATH";

        private const string InstalledPath = "SOFTWARE\\Omron\\Sysmac Studio";

        private const string InstalledPath64 = "SOFTWARE\\Wow6432Node\\Omron\\Sysmac Studio";

        private const string CxserverInstalledPathRegistryItemName = "PATH";

        private const string CxserverInstalledPath = "SOFTWARE\\Omron\\CDM20\\SYSTEM";

        private const string CxserverInstalledPath64 = "SOFTWARE\\Wow6432Node\\Omron\\CDM20\\SYSTEM";

        private const string LogDirectoryPath = "$(AppData)\\OMRON\\EVTAREL\\Log\\";

        private const string BuildLogDirectoryPath = "$(AppData)\\OMRON\\EVTAREL\\BuildLog";

        private const string SysmacStudioSolutionsPath = "\\OMRON\\Data\\Solution";

        private const string OmronErrorReportsPath = "\\OMRON\\ErrorReports";

        private string installedDrive;

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorReportingService" /> class.
        /// </summary>
        public ErrorReportingService()
        {
            // The list must exist before any source registers. Both registry reads run here, so a
            // missing install leaves the directory properties null.
            this.RegisteredDiagnosticSources = new List<BaseDiagnosticSource>();
            this.LoadRegistrySettings();
            this.LoadCxserverRegistrySettings();
        }

        /// <summary>
        /// Gets the registered diagnostic sources.
        /// </summary>
        /// <value>The registered diagnostic sources.</value>
        public ICollection<BaseDiagnosticSource> RegisteredDiagnosticSources { get; private set; }

        /// <summary>
        /// Gets the log directory.
        /// </summary>
        /// <value>The log directory.</value>
        public string LogDirectory
        {
            get
            {
                string setting = LogDirectoryPath;
                setting = ErrorReportingService.ExpandVariables(setting);

                // Creates the log folder on every read, so callers can write to it at once.
                // CreateDirectory also builds any missing parent folders.
                if (!System.IO.Directory.Exists(setting))
                    System.IO.Directory.CreateDirectory(setting);

                return setting;
            }
        }

        /// <summary>
        /// Gets the build log directory.
        /// </summary>
        /// <value>The build log directory.</value>
        public string BuildLogDirectory
        {
            get
            {
                // Unlike LogDirectory, this does not create the folder, so callers must handle it
                // being absent.
                return ErrorReportingService.ExpandVariables(BuildLogDirectoryPath);
            }
        }

        /// <summary>
        /// Gets the sysmac studio directory.
        /// </summary>
        /// <value>The sysmac studio directory.</value>
        public string SysmacStudioDirectory { get; private set; }

        /// <summary>
        /// Gets the cxserver directory.
        /// </summary>
        /// <value>The cxserver directory.</value>
        public string CxserverDirectory { get; private set; }

        /// <summary>
        /// Gets the sysmac studio solutions directory.
        /// </summary>
        /// <value>The sysmac studio solutions directory.</value>
        public string SysmacStudioSolutionsDirectory
        {
            // If no install path was found in the registry, installedDrive is null and this
            // returns a path with no drive, such as "\OMRON\Data\Solution", which is relative to
            // the current drive.
            get { return installedDrive + SysmacStudioSolutionsPath; }
        }

        /// <summary>
        /// Gets the omron error reports directory.
        /// </summary>
        /// <value>The omron error reports directory.</value>
        public string OmronErrorReportsDirectory
        {
            get { return installedDrive + OmronErrorReportsPath; }
        }

        /// <summary>
        /// Registers the diagnostic source.
        /// </summary>
        /// <param name="diagnosticSource">The diagnostic source.</param>
        public void RegisterDiagnosticSource(BaseDiagnosticSource diagnosticSource)
        {
            if (diagnosticSource == null)
            {
                throw new ArgumentNullException("diagnosticSource");
            }

            //add diagnostic source if it isnt already there
            if (RegisteredDiagnosticSources.All(d => d.Name != diagnosticSource.Name))
            {
                this.RegisteredDiagnosticSources.Add(diagnosticSource);
            }
        }

        /// <summary>
        /// Expands the variables.
        /// </summary>
        /// <param name="setting">The setting.</param>
        /// <returns>The setting with all variables expanded.</returns>
        private static string ExpandVariables(string setting)
        {
            //Look for instances of embedded variables and replace any found with the value as defined below
            setting = setting.Replace("$(AppData)", System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

            return setting;
        }

        /// <summary>
        /// Loads the registry settings.
        /// </summary>
        private void LoadRegistrySettings()
        {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(InstalledPath);
            if (rk == null)
            {
                // When the first key is not found, this tries the WOW6432Node view of the key,
                // where the registry stores 32-bit entries on a 64-bit system.
                rk = Registry.LocalMachine.OpenSubKey(InstalledPath64);
            }

            if (rk != null)
            {
                // Defaults to an empty string when the value is missing. The cast throws if the
                // value is stored as something other than a string.
                string installPath = (string)rk.GetValue(InstalledPathRegistryItemName, string.Empty);
                this.SysmacStudioDirectory = installPath;

                if (!string.IsNullOrEmpty(this.SysmacStudioDirectory))
                {
                    // Keeps only the drive part of the install path, for example "D:" from
                    // "D:\Program Files\...", so the solutions and error report folders sit at the
                    // root of the install drive. This assumes the path starts with a drive letter.
                    this.installedDrive = this.SysmacStudioDirectory.Substring(0, 2);
                }

                rk.Close();
            }
        }

        /// <summary>
        /// Loads the cxserver registry settings.
        /// </summary>
        private void LoadCxserverRegistrySettings()
        {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(CxserverInstalledPath);
            if (rk == null)
            {
                // This falls back the same way as LoadRegistrySettings. CxserverDirectory stays
                // null if neither key exists, and it is empty if the value is missing.
                rk = Registry.LocalMachine.OpenSubKey(CxserverInstalledPath64);
            }

            if (rk != null)
            {
                string installPath = (string)rk.GetValue(CxserverInstalledPathRegistryItemName, string.Empty);
                this.CxserverDirectory = installPath;
                rk.Close();
            }
        }
    }
}
