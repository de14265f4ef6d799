/*
 * Gathers the paths of log files and log folders from several installed programs into one list for
 * error-reporting diagnostics. The constructor fixes the directories to search. Initialise, which
 * must run before the list exists, calls one collector per program group. Each collector checks
 * that a directory exists and then passes an exact file name or a wildcard pattern to AddLogFiles,
 * which appends the matching full paths to a shared list. The build log folder, the OnlineEdit
 * folder and a CommonApplicationData folder are added as plain paths, and the merged list is
 * registered under the source's Name.
 */
namespace Omron.Evtarel.ErrorReporting.LogFiles
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;

    using Omron.Evtarel.ErrorReporting.Core;

    /// <summary>
    /// Diagnostic source that provides log files.
    /// </summary>
    public class LogFilesDiagnosticSource : BaseDiagnosticSource
    {
        /// <summary>
        /// Searched in two places: inside the Cx-Server folder through cxserverLogFiles, and in the
        /// 32-bit system folder by GetCxserverLogFileNames.
        /// </summary>
        private const string InstallLog = "InstallLog.txt";
        private const string SetupLog = "Setup.log";
        private const string SsInstallLog = "SSInstallLog.txt";
        private const string OcDpInstLog = "OcDPInst.log";
        /// <summary>
        /// Ends with a separator because GetMiddlewareLogFileNames appends it to the Program Files
        /// (x86) path and a separator and then uses the result directly as a folder.
        /// </summary>
        private const string MiddlewareLogInstalledFolder = @"OMRON\Communications Middleware\log\";
        private const string ModemLogsFolder = @"ModemLogs\";
        private const string OnlineEditLogFolder = "OnlineEdit";
        private const string CodesysCacheFolder = "AP";
        private readonly string cxserverDirectory;
        private readonly string buildLogDirectory;
        private readonly string system32Folder;
        private readonly string windowsFolder;
        /// <summary>
        /// Each entry is used as a search pattern under cxserverDirectory, so the entries with
        /// subfolder parts name files below that directory, not in it.
        /// </summary>
        private readonly List<string> cxserverLogFiles = new List<string>() { "CheckWrite.log", InstallLog, @"Drivers\Common\InstallLog.txt", @"Drivers\Common\DeviceGroupReg.log", @"Drivers\Common\StaticData.log", @"Drivers\TJ1\StaticData.log" };
        /// <summary>
        /// Resolved against the 32-bit system folder, so each entry reaches into a subfolder of it.
        /// </summary>
        private readonly List<string> middlewareLogFiles = new List<string>() { @"Omron\autoip\Omron.Cxmw.Modules.AutoIP.AutoIPService.InstallLog", @"Omron\PppService\Omron.Cxmw.Modules.Ppp.PppService.InstallLog", @"Omron\SerialService\Omron.Cxmw.Modules.Serial.SerialService.InstallLog" };
        private readonly List<string> cxOneLogFiles = new List<string>() { @"CXOneInstall.log", @"CXORemover.log", @"CXSRemover.log" };
        /// <summary>
        /// These names are searched in the current user's temp folder, not in the diagnostics
        /// directory.
        /// </summary>
        private readonly List<string> sysmacStudioInstallLogFiles = new List<string>() { @"SysmacStudioInstall.log", @"SysmacStudioUpdate.log", @"CommunicationsMiddlewareInstall.log", @"CX-ServerInstall.log", @"CX-ServerDMTInstall.log", @"UpgradeUtilityInstall.log", @"CommonComponentsUpdate.log", @"UpgradeUtilityUpdate.log" };

        /// <summary>
        /// Initialises a new instance of the <see cref="LogFilesDiagnosticSource"/> class.
        /// </summary>
        /// <param name="diagnosticsDirectory">The diagnostics directory.</param>
        /// <param name="cxserverDirectory">Cx-Server directory.</param>
        /// <param name="buildLogDirectory">The build log directory.</param>
        public LogFilesDiagnosticSource(string diagnosticsDirectory, string cxserverDirectory, string buildLogDirectory)
            : base(diagnosticsDirectory, false, true)
        {
            // GetCxserverLogFileNames drops the last character of this value before asking for its
            // parent, so the value is expected to end with a separator.
            this.cxserverDirectory = cxserverDirectory;
            this.buildLogDirectory = buildLogDirectory;
            // GetFolderPath returns an empty string when the folder does not exist on the machine,
            // and Directory.Exists then returns false, so every search that uses it is skipped.
            this.system32Folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.SystemX86);
            this.windowsFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
        }

        #region IDiagnosticSource overrides
        ///<inheritdoc/>
        public override string Name
        {
            get
            {
                return Core.Properties.Resources.DiagnosticSourceNameLogFiles;
            }
        }

        ///<inheritdoc/>
        public override string FileName
        {
            get
            {
                return "Logs";
            }
        }

        ///<inheritdoc/>
        public override string Description
        {
            get
            {
                return Core.Properties.Resources.DiagnosticSourceDescriptionLogFiles;
            }
        }
        #endregion

        ///<inheritdoc/>
        public override void Initialise()
        {
            // Runs the base initialisation before this source fills its FileNames collection.
            base.Initialise();

            var sysmacStudioLogFiles = this.GetSysmacStudioLogFileNames();
            var cxserverLogFiles = this.GetCxserverLogFileNames();
            var middlewareLogFiles = this.GetMiddlewareLogFileNames();
            var cxOneLogFiles = this.GetCxOneLogFiles();
            // The OnlineEdit folder is added as a path under the diagnostics directory without
            // checking whether it exists.
            var onlineEditLogFiles = Path.Combine(this.DiagnosticsDirectory, LogFilesDiagnosticSource.OnlineEditLogFolder);
            // DoNotVerify returns the path without checking that it exists, so the AP folder is
            // listed even if it is absent.
            var codesysCacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), LogFilesDiagnosticSource.CodesysCacheFolder);

            var fileNames = new List<string>();
            fileNames.AddRange(sysmacStudioLogFiles);
            fileNames.AddRange(cxserverLogFiles);
            fileNames.AddRange(middlewareLogFiles);
            fileNames.AddRange(cxOneLogFiles);
            // The build log directory is passed through as given, with no existence check.
            fileNames.Add(this.buildLogDirectory);
            fileNames.Add(onlineEditLogFiles);
            fileNames.Add(codesysCacheFolder);

            // All collected paths go into a single group named after this source.
            this.FileNames.Add(new DiagnosticFileNames(this.Name, fileNames));
            this.IsLoaded = true;
            this.IsWorkInProgress = false;
            this.SavedSizePercentage = 100;
        }

        ///<inheritdoc/>
        public override void View(object sender)
        {
            // Explorer's /Select switch opens the parent folder with the diagnostics directory
            // highlighted. For example, "/Select, C:\Diag" opens C:\ with Diag selected.
            string viewLogsCommand = string.Format(CultureInfo.CurrentCulture, "/Select, {0}", this.DiagnosticsDirectory);
            Process.Start(new ProcessStartInfo("Explorer.exe", viewLogsCommand));
        }

        /// <summary>
        /// Adds a path of log file.
        /// </summary>
        /// <param name="path">Log file path.</param>
        /// <param name="searchPattern">The search pattern.</param>
        /// <param name="logFilenames">List of log file path.</param>
        private static void AddLogFiles(string path, string searchPattern, List<string> logFilenames)
        {
            // A missing folder, denied access or an invalid pattern leaves the list unchanged. One
            // unreachable location therefore does not stop the other searches.
            try
            {
                // Returns full paths built from path and the matching names. An exact file name
                // yields zero or one match, and "*" or "*.log" can yield many.
                var filenames = Directory.GetFiles(path, searchPattern);
                if (filenames.Count() != 0)
                {
                    logFilenames.AddRange(filenames);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.ArgumentException)
            {
            }
        }

        /// <summary>
        /// Get SysmacStudio Log File Names.
        /// </summary>
        /// <returns>List of log file path.</returns>
        private IEnumerable<string> GetSysmacStudioLogFileNames()
        {
            var logFilenames = new List<string>();
            // Every .log file directly in the diagnostics directory is taken, not only the named
            // files.
            if (Directory.Exists(this.DiagnosticsDirectory))
            {
                // Add SysmacStudio log files.
                AddLogFiles(this.DiagnosticsDirectory, "*.log", logFilenames);
            }

            // The install and update logs are looked for in the temp folder of the user running
            // this process.
            var tempPath = Path.GetTempPath();
            if (Directory.Exists(tempPath))
            {
                // Add SysmacStudio install log files.
                foreach (var logFilePath in this.sysmacStudioInstallLogFiles)
                {
                    AddLogFiles(tempPath, logFilePath, logFilenames);
                }
            }

            return logFilenames;
        }

        /// <summary>
        /// Get Cx-Server Log File Names.
        /// </summary>
        /// <returns>List of log file path.</returns>
        private IEnumerable<string> GetCxserverLogFileNames()
        {
            var logFilenames = new List<string>();
            // Stays empty if the Cx-Server folder is missing or its parent cannot be found, so the
            // Directory.Exists check below fails and Setup.log is not searched.
            var cxserverParentDirectory = string.Empty;
            if (Directory.Exists(this.cxserverDirectory))
            {
                // Add Cx-Server log files.
                foreach (var logFilePath in this.cxserverLogFiles)
                {
                    AddLogFiles(this.cxserverDirectory, logFilePath, logFilenames);
                }

                var cxserverFolderLength = this.cxserverDirectory.Length;
                // Removes the trailing separator so that GetParent steps up one level. For
                // example, "C:\P\OMRON\CX-Server\" becomes "C:\P\OMRON\CX-Server", whose parent is
                // "C:\P\OMRON".
                var parentPath = this.cxserverDirectory.Substring(0, cxserverFolderLength - 1);
                try
                {
                    cxserverParentDirectory = Directory.GetParent(parentPath).FullName;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (System.ArgumentException)
                {
                }
            }

            // Add CX-Server Installation log file.
            if (Directory.Exists(cxserverParentDirectory))
            {
                // Setup.log is looked for one level above the Cx-Server folder.
                AddLogFiles(cxserverParentDirectory, SetupLog, logFilenames);
            }

            // Add Softserver Installer log file.
            if (Directory.Exists(this.system32Folder))
            {
                // Same file name as in cxserverLogFiles, but this search is in the 32-bit system
                // folder.
                AddLogFiles(this.system32Folder, LogFilesDiagnosticSource.InstallLog, logFilenames);
            }

            return logFilenames;
        }

        /// <summary>
        /// Get CommiddleWare Log File Names.
        /// </summary>
        /// <returns>List of log file path.</returns>
        private IEnumerable<string> GetMiddlewareLogFileNames()
        {
            var logFilenames = new List<string>();
            // Builds "<Program Files (x86)>\OMRON\Communications Middleware\log\". If that special
            // folder is unavailable, the empty path leaves a string that starts with a separator,
            // which resolves against the current drive.
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var middlewareLogFilePath = new StringBuilder();
            middlewareLogFilePath.Append(programFilesX86);
            middlewareLogFilePath.Append(Path.DirectorySeparatorChar);
            middlewareLogFilePath.Append(LogFilesDiagnosticSource.MiddlewareLogInstalledFolder);
            var middlewareInstallLogFolder = middlewareLogFilePath.ToString();
            // The "*" pattern takes every file in the middleware log folder, whatever its
            // extension.
            if (Directory.Exists(middlewareInstallLogFolder))
            {
                // Add Middleware Installation log file.
                AddLogFiles(middlewareInstallLogFolder, "*", logFilenames);
            }

            if (Directory.Exists(this.system32Folder))
            {
                // Each entry carries its own subfolder, so the search reaches below the 32-bit
                // system folder.
                foreach (var logFilePath in this.middlewareLogFiles)
                {
                    // Add Middleware log files.
                    AddLogFiles(this.system32Folder, logFilePath, logFilenames);
                }
            }

            // Both the driver install log and the modem logs depend on the Windows folder, so both
            // are skipped when it is unavailable.
            if (Directory.Exists(this.windowsFolder))
            {
                // Add Driver installation log file.
                AddLogFiles(this.windowsFolder, LogFilesDiagnosticSource.OcDpInstLog, logFilenames);

                // Add Modem log file.
                this.GetModemLogs(logFilenames);
            }

            return logFilenames;
        }

        /// <summary>
        /// Get Modem Log File Names.
        /// </summary>
        /// <param name="logFileNames">Log file names.</param>
        private void GetModemLogs(List<string> logFileNames)
        {
            // Builds "<Windows>\ModemLogs\" and appends to the caller's list instead of returning
            // a new one.
            var modemLogFile = new StringBuilder();
            modemLogFile.Append(this.windowsFolder);
            modemLogFile.Append(Path.DirectorySeparatorChar);
            modemLogFile.Append(LogFilesDiagnosticSource.ModemLogsFolder);
            var modemLogsFolder = modemLogFile.ToString();
            // Only .txt files in the modem log folder are collected.
            if (Directory.Exists(modemLogsFolder))
            {
                // Add Modem log files.
                AddLogFiles(modemLogsFolder, "*.txt", logFileNames);
            }
        }

        /// <summary>
        /// Get CX-One Log File Names.
        /// </summary>
        /// <returns>List of log file path.</returns>
        private IEnumerable<string> GetCxOneLogFiles()
        {
            var logFilenames = new List<string>();
            // The CX-One install and remover logs are exact names looked for directly in the
            // Windows folder.
            if (Directory.Exists(this.windowsFolder))
            {
                // Add CX-One log files.
                foreach (var logFilePath in this.cxOneLogFiles)
                {
                    AddLogFiles(this.windowsFolder, logFilePath, logFilenames);
                }
            }

            return logFilenames;
        }
    }
}
