/*
 * Drives the error-report dialog. The constructor may take the UI culture from a config file, then
 * starts one BackgroundWorker per registered diagnostic source to initialise it; the dialog stays
 * busy until the last of them finishes. Save runs one worker per selected source, each copying
 * that source's files into its own zip in a temp work directory. Each completion then adds that
 * zip into one timestamped report zip under a lock. The shared workers list counts running workers
 * in both phases: the last completion ends the busy state and sets Status, and Open shows the
 * report in Explorer.
 */
namespace Omron.Evtarel.ErrorReporting.Implementation.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;

    using Microsoft.Practices.Prism.Commands;

    using Omron.Evtarel.ErrorReporting.Core;

    using Ionic.Zip;

    using Properties;

    /// <summary>
    /// ERS View Model.
    /// </summary>
    public class ErrorReportingViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Supplies the reports directory, the studio and solutions directories and the registered
        /// diagnostic sources; it is read in the constructor and while saving.
        /// </summary>
        private readonly IErrorReportingService errorReportingService;

        /// <summary>
        /// Save sets this field directly before the savers start. The SavedFileName property
        /// publishes it only on a preparation error or when the last saver completes, so Open stays
        /// disabled while a save runs.
        /// </summary>
        private string savedFileName;
        private bool isWorkInProgressProperty;
        private int workInProgressPercentageProperty;
        private string workInProgressMessageProperty;
        private string statusProperty;
        private bool isInitialisedProperty;
        /// <summary>
        /// Set by Cancel and reset by Save; SaveWorkerCompleted reads it so that savers which had
        /// already passed their cancellation check are also treated as cancelled.
        /// </summary>
        private bool isCancelled;
        /// <summary>
        /// Fixed folder name under the user's temp path. The folder is deleted and recreated on
        /// each save and removed when the last saver completes.
        /// </summary>
        private const string WorkFolder = "2EC2DD12-86F3-4911-8CAC-D94860B2465B";
        /// <summary>
        /// Assigned only in Save, so it is null until the first save; per-source zips and copied
        /// files are written here.
        /// </summary>
        private string omronErrorReportsWorkDirectory;
        private readonly string omronErrorReportsDirectory;
        /// <summary>
        /// Serialises adding to and saving the shared report zip in SaveWorkerCompleted.
        /// </summary>
        private readonly object padlock = new object();
        /// <summary>
        /// Holds the running workers of either phase; each completion removes its own worker, and a
        /// count of zero marks the end of initialisation or of a save.
        /// </summary>
        private readonly List<BackgroundWorker> workers = new List<BackgroundWorker>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorReportingViewModel" /> class.
        /// </summary>
        /// <param name="errorReportingService">Error reporting service.</param>
        public ErrorReportingViewModel(IErrorReportingService errorReportingService)
        {
            this.errorReportingService = errorReportingService;
            // Read once here; Save creates this directory if it does not exist.
            this.omronErrorReportsDirectory = this.errorReportingService.OmronErrorReportsDirectory;

            // to use the same language as in Sysmac Studio
            var pathSysmacStudioConfig = this.errorReportingService.SysmacStudioDirectory + "\\SysmacStudio.exe.config";
            // When the config file is absent, the thread's UI culture is left unchanged.
            if (File.Exists(pathSysmacStudioConfig))
            {
                var document = XDocument.Load(pathSysmacStudioConfig, LoadOptions.PreserveWhitespace);

                if (document.Root != null)
                {
                    var appSettings = document.Root.Element("appSettings");

                    if (appSettings != null)
                    {
                        // Takes the first descendant of appSettings whose key attribute is
                        // "startupCulture". First throws when no element matches, and that
                        // exception leaves the constructor.
                        var startupCulture = appSettings.Descendants()
                            .First(s => s.Attribute("key").Value == "startupCulture");
                        // The value must be a culture name such as "ja-JP"; resource strings read
                        // later on this thread then come from that culture.
                        var culture = new CultureInfo(startupCulture.Attribute("value").Value);
                        Thread.CurrentThread.CurrentUICulture = culture;
                    }
                }
            }

            // The commands must exist before any worker completes, because the IsWorkInProgress,
            // IsInitialised and SavedFileName setters call RaiseCanExecuteChanged on them.
            SaveCommand = new DelegateCommand<object>(Save, CanSave);
            CancelCommand = new DelegateCommand<object>(Cancel, CanCancel);
            OpenCommand = new DelegateCommand<object>(Open, CanOpen);
            savedFileName = string.Empty;
            isInitialisedProperty = false;
            // Starts busy with the initialising message, so Save stays disabled until every
            // initialiser has finished.
            isWorkInProgressProperty = true;
            workInProgressMessageProperty = Omron.Evtarel.ErrorReporting.Core.Properties.Resources.WorkInProgressMessageInitialising;
            statusProperty = Omron.Evtarel.ErrorReporting.Core.Properties.Resources.StatusNoSave;
            // Runs last because initialiser completions read DiagnosticSources and the command
            // properties set above.
            LoadDiagnosticSources();
        }
          
        /// <summary>
        /// Notification Delegate.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the value for Title.
        /// </summary>
        public static string Title
        {
            get
            {
                // Does not depend on instance state; the text comes from the Core resources in the
                // thread's current UI culture.
                return Omron.Evtarel.ErrorReporting.Core.Properties.Resources.Title;
            }
        }

        /// <summary>
        /// Gets the value for List Title.
        /// </summary>
        public static string ListTitle
        {
            get
            {
                return Omron.Evtarel.ErrorReporting.Core.Properties.Resources.ListTitle;
            }
        }

        /// <summary>
        /// Gets the value for Status Label.
        /// </summary>
        public static string StatusLabel
        {
            get
            {
                return Omron.Evtarel.ErrorReporting.Core.Properties.Resources.StatusLabel;
            }
        }

        /// <summary>
        /// Gets Save Button Label.
        /// </summary>
        public static string ButtonSaveLabel
        {
            get
            {
                return Omron.Evtarel.ErrorReporting.Core.Properties.Resources.ButtonSaveLabel;
            }
        }

        /// <summary>
        /// Gets Cancel Button Label.
        /// </summary>
        public static string ButtonCancelLabel
        {
            get
            {
                return Omron.Evtarel.ErrorReporting.Core.Properties.Resources.ButtonCancelLabel;
            }
        }

        /// <summary>
        /// Gets Legal Information Label.
        /// </summary>
        public static string LegalInformation
        {
            get
            {
                return Omron.Evtarel.ErrorReporting.Core.Properties.Resources.LegalInformation;
            }
        }

        /// <summary>
        /// Gets Instructions Label.
        /// </summary>
        public static string Instructions
        {
            get
            {
                return Omron.Evtarel.ErrorReporting.Core.Properties.Resources.Instructions;
            }
        }

        /// <summary>
        /// Gets list of diagnostic sources.
        /// </summary>
        public ObservableCollection<BaseDiagnosticSource> DiagnosticSources { get; private set; }

        /// <summary>
        /// Gets or sets the Saved File Name.
        /// </summary>
        public string SavedFileName
        {
            get
            {
                return this.savedFileName;
            }

            set
            {
                // Also refreshes OpenCommand and IsSavedFileName, since both depend on whether
                // this value is empty.
                this.savedFileName = value;
                this.NotifyPropertyChanged("SavedFileName");
                this.OpenCommand.RaiseCanExecuteChanged();
                this.NotifyPropertyChanged("IsSavedFileName");
            }
        }

        /// <summary>
        /// Gets or sets the Status.
        /// </summary>
        public string Status
        {
            get
            {
                return statusProperty;
            }

            set
            {
                statusProperty = value;
                this.NotifyPropertyChanged("Status");
            }
        }

        /// <summary>
        /// Gets or sets the WorkInProgess property, which drives the
        /// rendering of the Work In Progress Bar.
        /// </summary>
        public bool IsWorkInProgress
        {
            get
            {
                return isWorkInProgressProperty;
            }

            set
            {
                // Save and Cancel availability both depend on this flag, so both commands are
                // refreshed.
                isWorkInProgressProperty = value;
                this.SaveCommand.RaiseCanExecuteChanged();
                this.CancelCommand.RaiseCanExecuteChanged();
                this.NotifyPropertyChanged("IsWorkInProgress");
            }
        }

        /// <summary>
        /// Gets the WorkInProgress Percentage to update the
        /// work in progress bar.
        /// </summary>
        public int WorkInProgressPercentage
        {
            get
            {
                return this.workInProgressPercentageProperty;
            }

            set
            {
                this.workInProgressPercentageProperty = value;
                this.NotifyPropertyChanged("WorkInProgressPercentage");
                // WorkInProgressMessage embeds the percentage, so its binding must refresh as
                // well.
                this.NotifyPropertyChanged("WorkInProgressMessage");
            }
        }

        /// <summary>
        /// Gets the WorkInProgress Percentage to update the
        /// work in progress bar.
        /// </summary>
        public string WorkInProgressMessage
        {
            get
            {
                // With the message "Saving" and 40 percent this gives "Saving 40%". An empty
                // message yields an empty string, which is how the text is cleared after a save.
                if (!string.IsNullOrEmpty(this.workInProgressMessageProperty))
                {
                    return string.Format(CultureInfo.CurrentCulture, "{0} {1}%", this.workInProgressMessageProperty, this.WorkInProgressPercentage);
                }

                return string.Empty;
            }

            set
            {
                this.workInProgressMessageProperty = value;
                this.NotifyPropertyChanged("WorkInProgressMessage");
            }
        }

        /// <summary>
        /// Gets a value indicating whether ERS initialization is completed.
        /// </summary>
        public bool IsInitialised
        {
            get
            {
                return isInitialisedProperty;
            }

            // Set once, when the last initialiser completes; only Cancel's availability depends on
            // it.
            private set
            {
                isInitialisedProperty = value;
                this.CancelCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Gets a value indicating whether Saved File Name is not empty.
        /// </summary>
        public bool IsSavedFileName
        {
            get { return !string.IsNullOrEmpty(this.SavedFileName); }
        }

        /// <summary>
        /// Gets the Save Command.
        /// </summary>
        public DelegateCommand<object> SaveCommand { get; private set; }

        /// <summary>
        /// Gets the Cancel Command.
        /// </summary>
        public DelegateCommand<object> CancelCommand { get; private set; }

        /// <summary>
        /// Gets the Open Command.
        /// </summary>
        public DelegateCommand<object> OpenCommand { get; private set; }

        #region Event Handlers

        /// <summary>
        /// Notifies the Property Changed.
        /// </summary>
        /// <param name="propertyName">PropertyName.</param>
        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Strips the separator and file name from the path, so "ProjA\\sub\\a.xml" gives
        /// "ProjA\\sub". On any of the caught exceptions the result is an empty string.
        /// </summary>
        private static string GetParentFolderName(string filePath)
        {
            string parentFolderName = string.Empty;
            try
            {
                return filePath.Replace(Path.DirectorySeparatorChar + Path.GetFileName(filePath), "");
            }
            catch (ArgumentException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return parentFolderName;
        }

        /// <summary>
        /// Maps a solution-relative file path to its folder inside the work directory;
        /// "ProjA\\a.xml" gives the work directory plus "ProjA". Valid only after Save has set the
        /// work directory.
        /// </summary>
        private string CreateOmronErrorReportsSolutionFilesPath(string filePath)
        {
            var name = GetParentFolderName(filePath);
            return Path.Combine(omronErrorReportsWorkDirectory, name);
        }

        private void LoadDiagnosticSources()
        {
            // OrderBy on the bool puts sources with Optional false before those with true.
            var results = this.errorReportingService.RegisteredDiagnosticSources.OrderBy(r => r.Optional);
            this.DiagnosticSources = new ObservableCollection<BaseDiagnosticSource>(results);

            foreach (var item in results)
            {
                // note this is a hack for the View button label. the resource is declared in the shared assembly
                // and is not accessible in the xaml for the data template
                item.ButtonViewLabel = Core.Properties.Resources.ButtonViewLabel;

                // The source is wrapped in a DoWorkEventArgs that is itself passed as the worker
                // argument, so InitialiseDoWork unwraps two levels.
                var args = new DoWorkEventArgs(item);
                var initialiser = new BackgroundWorker();
                // Added before RunWorkerAsync so the worker is in the count when its completion
                // removes it.
                workers.Add(initialiser);
                initialiser.RunWorkerCompleted += InitialiseWorkerCompleted;
                initialiser.ProgressChanged += InitialiseOnProgressChanged;
                initialiser.WorkerReportsProgress = true;
                // Initialisers are not cancellable; Cancel cannot run during this phase because
                // CanCancel requires IsInitialised.
                initialiser.WorkerSupportsCancellation = false;

                initialiser.DoWork += this.InitialiseDoWork;
                initialiser.RunWorkerAsync(args);
            }
        }

        /// <summary>
        /// Runs on a worker thread. Arguments of the wrong type are skipped silently; otherwise it
        /// reports progress so that the overall percentage is recalculated.
        /// </summary>
        private void InitialiseDoWork(object sender, DoWorkEventArgs e)
        {
            var doWorkEventArgs = e.Argument as DoWorkEventArgs;
            if (doWorkEventArgs != null)
            {
                var diagnosticSource = doWorkEventArgs.Argument as BaseDiagnosticSource;
                if (diagnosticSource != null)
                {
                    diagnosticSource.Initialise();
                    ((BackgroundWorker)sender).ReportProgress(0);
                }
            }
        }

        /// <summary>
        /// A worker completes whether or not Initialise threw. The last completion sets 100
        /// percent, marks initialisation done and leaves the busy state, which enables Save.
        /// </summary>
        private void InitialiseWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.workers.Remove((BackgroundWorker)sender);
            if (this.workers.Count == 0)
            {
                this.WorkInProgressPercentage = 100;
                this.IsInitialised = true;
                this.IsWorkInProgress = false;
            }
        }

        private void InitialiseOnProgressChanged(object sender, ProgressChangedEventArgs progressChangedEventArgs)
        {
            // update progress bar to represent the progress of all diagnostic sources
            var totalProgress = this.DiagnosticSources.Aggregate(0.0, (current, diagnosticSource) => current + diagnosticSource.SavedSizePercentage);
            // The reported value is ignored; the handler averages every source's
            // SavedSizePercentage instead. For 100, 50 and 0 the average is 150 / 3 = 50, and
            // Convert.ToInt32 rounds fractional results.
            this.WorkInProgressPercentage = Convert.ToInt32(totalProgress / this.DiagnosticSources.Count);
        }

        private bool CanSave(object o)
        {
            return !this.IsWorkInProgress;
        }

        /// <summary>
        /// Prepares the report path and a fresh work directory, enters the busy state, then starts
        /// the savers. Any exception during preparation sets the error status and clears the saved
        /// name.
        /// </summary>
        private void Save(object o)
        {
            // Clears the previous report name, which also disables Open for the new attempt.
            this.SavedFileName = string.Empty;
            if (!this.DiagnosticSources.Any(r => r.Save))
            {
                // No saver would start, and only the last saver's completion leaves the busy state.
                this.Status = Core.Properties.Resources.StatusNoSave;
                return;
            }

            // The timestamp uses the current culture, with '/' and ':' replaced by spaces because
            // Windows file names cannot contain either. Other separators a culture uses stay as
            // they are.
            string dateTime = DateTime.Now.ToString(CultureInfo.CurrentCulture).Replace('/', ' ');
            dateTime = dateTime.Replace(':', ' ');

            try
            {
                if (!Directory.Exists(this.omronErrorReportsDirectory))
                {
                    Directory.CreateDirectory(this.omronErrorReportsDirectory);
                }

                var tempDirectory = Path.GetTempPath();
                this.omronErrorReportsWorkDirectory = Path.Combine(tempDirectory, WorkFolder);
                // Deleting and recreating the work directory makes each per-source zip and copied
                // file start from nothing, rather than extending leftovers from an earlier save.
                if (Directory.Exists(this.omronErrorReportsWorkDirectory))
                {
                    Directory.Delete(this.omronErrorReportsWorkDirectory, true);
                }

                Directory.CreateDirectory(this.omronErrorReportsWorkDirectory);

                this.savedFileName = Path.Combine(this.omronErrorReportsDirectory, "ErrorReport" + dateTime + ".zip");
                // A report with the same name, such as one from an earlier save in the same
                // second, is deleted. Otherwise opening the zip by path in SaveWorkerCompleted
                // would add to it.
                if (File.Exists(this.savedFileName))
                {
                    File.Delete(this.savedFileName);
                }

                this.isCancelled = false;
                // Busy state is set before the savers start, and the percentage after the message,
                // so the text reads "Saving 0%".
                this.IsWorkInProgress = true;
                this.WorkInProgressMessage = Core.Properties.Resources.WorkInProgressMessageSaving;
                this.WorkInProgressPercentage = 0;

                this.SaveUsingBackgroundWorker();
            }
            catch
            {
                this.Status = Core.Properties.Resources.StatusError;
                this.savedFileName = string.Empty;
                this.SavedFileName = this.savedFileName;
            }
        }

        /// <summary>
        /// Starts one cancellable worker per selected source, wrapping the source in a
        /// DoWorkEventArgs as during initialisation.
        /// </summary>
        private void SaveUsingBackgroundWorker()
        {
            // Every selected source is reset before any worker starts, so the averaged percentage
            // starts at zero.
            foreach (var diagnosticSource in this.DiagnosticSources.Where(r => r.Save))
            {
                diagnosticSource.SavedSizePercentage = 0;
                diagnosticSource.SavedSizePercentageString = Omron.Evtarel.ErrorReporting.Core.Properties.Resources.WorkInProgressMessageLoading;
                diagnosticSource.SavedSize = 0;
            }

            foreach (var diagnosticSource in this.DiagnosticSources.Where(r => r.Save))
            {
                // Per-row busy flag; it is cleared for all selected sources only when the last
                // saver completes.
                diagnosticSource.IsWorkInProgress = true;
                var args = new DoWorkEventArgs(diagnosticSource);
                var saver = new BackgroundWorker();
                workers.Add(saver);
                saver.RunWorkerCompleted += this.SaveWorkerCompleted;
                saver.ProgressChanged += this.SaveOnProgressChanged;
                saver.WorkerReportsProgress = true;
                // Cancellable so that Cancel's CancelAsync can reach it; SaveDoWork checks for
                // cancellation only once.
                saver.WorkerSupportsCancellation = true;

                saver.DoWork += this.SaveDoWork;
                saver.RunWorkerAsync(args);
            }
        }

        private void SaveDoWork(object sender, DoWorkEventArgs e)
        {
            var doWorkEventArgs = e.Argument as DoWorkEventArgs;
            if (doWorkEventArgs != null)
            {
                var diagnosticSource = doWorkEventArgs.Argument as BaseDiagnosticSource;
                if (diagnosticSource != null)
                {
                    BackgroundWorker worker = (BackgroundWorker)sender;
                    // The default list is the first entry of SaveFileNames(). When the source has
                    // file names and a non-negative FileNamesIndex, the entry at that index is
                    // used instead.
                    DiagnosticFileNames currentFileNames = diagnosticSource.SaveFileNames().FirstOrDefault();

                    if (diagnosticSource.HasDiagnosticFileNames && diagnosticSource.FileNamesIndex >= 0)
                    {
                        currentFileNames = diagnosticSource.FileNames.ElementAt(diagnosticSource.FileNamesIndex);
                    }

                    if (currentFileNames != null)
                    {
                        // Cancellation is checked only before copying starts; after this point the
                        // copy runs to its end.
                        if (worker.CancellationPending)
                        {
                            e.Cancel = true;
                        }
                        else
                        {
                            this.SaveDoWorkCurrentItem(diagnosticSource, currentFileNames.FileNames.ToList(), worker);
                        }
                    }

                    // Set in every case, including a missing file list, so SaveWorkerCompleted can
                    // find the source's zip by FileName.
                    e.Result = diagnosticSource;
                }
            }
        }

        /// <summary>
        /// Copies the files into the work directory and adds them to the source's own zip. Progress
        /// after each file is i * part: four files give 25, 50, 75 and 100. Any exception while
        /// copying or saving is swallowed, leaving the zip possibly absent; completion then skips
        /// it.
        /// </summary>
        private void SaveDoWorkCurrentItem(BaseDiagnosticSource diagnosticSource, List<string> filenames, BackgroundWorker worker)
        {
            if (!filenames.Any())
            {
                // nothing to do
                return;
            }

            // The zip is named after FileName, so two sources with the same FileName would write
            // to one zip.
            string sourceFile = Path.Combine(this.omronErrorReportsWorkDirectory, diagnosticSource.FileName + ".zip");

            int i = 1;
            int j = 1;
            var part = 100.0 / filenames.Count;
            using (ZipFile zipFile = new ZipFile(sourceFile))
            {
                try
                {
                    // A value of -1 turns off DotNetZip's parallel deflate.
                    zipFile.ParallelDeflateThreshold = -1;

                    // The "SolutionFiles" source keeps its folder structure relative to the
                    // solutions directory; every other source is copied flat.
                    if (diagnosticSource.FileName == "SolutionFiles")
                    {
                        var relativePaths = new List<string>();
                        foreach (var file in filenames)
                        {
                            // Removes the solutions directory and its trailing separator, so
                            // "C:\\Sol\\ProjA\\a.xml" becomes "ProjA\\a.xml" when the solutions
                            // directory is "C:\\Sol".
                            relativePaths.Add(file.Replace(this.errorReportingService.SysmacStudioSolutionsDirectory + Path.DirectorySeparatorChar, ""));
                        }

                        foreach (var file in relativePaths)
                        {
                            this.CopySolutionFilesToOmronErrorReportsDirectory(file, zipFile);
                            diagnosticSource.SavedSizePercentage = Convert.ToInt32(i * part);
                            i++;
                        }
                    }
                    else
                    {
                        foreach (var file in filenames)
                        {
                            int updateCurrentNumber;
                            // j carries the name-clash counter from one file to the next, so
                            // prefix numbers keep rising within this source.
                            this.CopyFilesToOmronErrorReportsDirectory(file, zipFile, j, out updateCurrentNumber);
                            diagnosticSource.SavedSizePercentage = Convert.ToInt32(i * part);
                            j = updateCurrentNumber;
                            i++;
                        }
                    }

                    // While zip.Save compresses, the row shows the saving message from zero, and
                    // it moves to 100 only once the write succeeds.
                    diagnosticSource.SavedSizePercentage = 0;
                    diagnosticSource.SavedSizePercentageString = Omron.Evtarel.ErrorReporting.Core.Properties.Resources.WorkInProgressMessageSaving;
                    zipFile.Save();
                    diagnosticSource.SavedSizePercentage = 100;
                }
                catch
                {
                }
            }

            // Called after the using block, so the zip is already closed. SaveOnProgressChanged
            // ignores the reported value and recomputes the average.
            worker.ReportProgress(diagnosticSource.SavedSizePercentage);
        }

        /// <summary>
        /// Copies a tree recursively. The destination is deleted and recreated first, so an earlier
        /// copy with the same name is replaced. A missing source throws IOException, which the
        /// caller catches.
        /// </summary>
        private void CopyDirectory(string sourceDirectoryName, string destinationDirectoryName, bool copySubDirectories)
        {
            DirectoryInfo directory = new DirectoryInfo(sourceDirectoryName);
            if (!directory.Exists)
            {
                throw new IOException();
            }

            if (Directory.Exists(destinationDirectoryName))
            {
                Directory.Delete(destinationDirectoryName, true);
            }

            Directory.CreateDirectory(destinationDirectoryName);

            foreach (FileInfo file in directory.GetFiles())
            {
                string path = Path.Combine(destinationDirectoryName, file.Name);
                file.CopyTo(path, false);
            }

            if (copySubDirectories)
            {
                foreach (DirectoryInfo subDirectory in directory.GetDirectories())
                {
                    string path = Path.Combine(destinationDirectoryName, subDirectory.Name);
                    this.CopyDirectory(subDirectory.FullName, path, true);
                }
            }
        }

        /// <summary>
        /// filePath is relative to the solutions directory. The file is copied into the matching
        /// subfolder of the work directory and added to the zip under its parent folder, so
        /// "ProjA\\a.xml" becomes entry "ProjA/a.xml".
        /// </summary>
        private void CopySolutionFilesToOmronErrorReportsDirectory(string filePath, ZipFile zip)
        {
            var fileName = Path.GetFileName(filePath);
            if (string.IsNullOrEmpty(fileName))
            {
                // nothing to do
                return;
            }

            var tempFilePath = this.CreateOmronErrorReportsSolutionFilesPath(filePath);
            if (!Directory.Exists(tempFilePath))
            {
                Directory.CreateDirectory(tempFilePath);
            }

            var destFilePath = Path.Combine(tempFilePath, fileName);
            var parentFolder = GetParentFolderName(filePath);

            try
            {
                // File.Copy does not overwrite; if the destination already exists it throws
                // IOException, and the file is skipped without a zip entry.
                File.Copy(this.errorReportingService.SysmacStudioSolutionsDirectory + Path.DirectorySeparatorChar + filePath, destFilePath);
                zip.AddFile(destFilePath, parentFolder);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Copies a directory tree under its own name, or a file flat with a numbered prefix on a
        /// name clash. The out value returns the clash counter for the next call.
        /// </summary>
        private void CopyFilesToOmronErrorReportsDirectory(string filePath, ZipFile zip, int sameFilenameNumber, out int updateSameFilenameNumber)
        {
            updateSameFilenameNumber = sameFilenameNumber;
            var fileName = Path.GetFileName(filePath);
            if (string.IsNullOrEmpty(fileName))
            {
                // nothing to do
                return;
            }

            // Both checks are made before copying, so each branch acts on the path's state on
            // entry.
            bool isDirectory = Directory.Exists(filePath);
            bool isFile = File.Exists(filePath);
            if (isDirectory)
            {
                string tempFilePath = Path.Combine(this.omronErrorReportsWorkDirectory, fileName);
                try
                {
                    this.CopyDirectory(filePath, tempFilePath, true);
                    // Using the directory's name as the entry path keeps its contents under that
                    // folder in the zip.
                    zip.AddDirectory(tempFilePath, fileName);
                }
                catch (IOException)
                {
                }
            }

            if (isFile)
            {
                string destFilePath = Path.Combine(this.omronErrorReportsWorkDirectory, fileName);

                try
                {
                    // Name clash in the flat work directory gets a counter prefix. With j at 1, a
                    // second "log.txt" becomes "(1)log.txt" and the next "(2)log.txt"; a numbered
                    // name that is taken already, as by another source, moves on to the next number.
                    while (File.Exists(destFilePath))
                    {
                        string newFilename = string.Format(CultureInfo.CurrentCulture, "({0})" + fileName, updateSameFilenameNumber);
                        destFilePath = Path.Combine(this.omronErrorReportsWorkDirectory, newFilename);
                        updateSameFilenameNumber = updateSameFilenameNumber + 1;
                    }

                    File.Copy(filePath, destFilePath);
                    // An empty directory path puts the entry at the zip root, matching the flat
                    // work directory.
                    zip.AddFile(destFilePath, string.Empty);
                }
                catch (IOException)
                {
                }
            }
        }

        private void SaveOnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // update progress bar to represent the progress of all diagnostic sources
            var workingItems = this.DiagnosticSources.Where(r => r.Save).ToList();
            var totalProgress = workingItems.Sum(baseDiagnosticSource => baseDiagnosticSource.SavedSizePercentage);
            // Integer average over the selected sources: 100, 40 and 0 give 140 / 3 = 46, with the
            // fraction dropped.
            this.WorkInProgressPercentage = totalProgress / workingItems.Count();
        }

        /// <summary>
        /// Adds the finished source's zip into the report zip. success is true once a zip is added,
        /// false when nothing is added or an exception occurs, and null on cancellation. Only the
        /// value from the last completion decides Status.
        /// </summary>
        private void SaveWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bool? success = false;
            try
            {
                this.workers.Remove((BackgroundWorker)sender);
                // After Cancel, a saver that was already copying is treated as cancelled too, so it
                // does not make the report again.
                if (!e.Cancelled && !this.isCancelled)
                {
                    var diagnosticSource = e.Result as BaseDiagnosticSource;
                    if (diagnosticSource != null)
                    {
                        var sourceFile = Path.Combine(this.omronErrorReportsWorkDirectory, diagnosticSource.FileName + ".zip");
                        if (File.Exists(sourceFile))
                        {
                            var info = new FileInfo(sourceFile);
                            // Size in KB as 1 + length / 1024, so 500 bytes gives 1 and 2048 bytes
                            // gives 3.
                            diagnosticSource.SavedSize = 1 + (info.Length / 1024);

                            // Opening the report by path reads what earlier completions saved, so
                            // the report gains one inner zip per source.
                            using (ZipFile zip = new ZipFile(this.savedFileName))
                            {
                                zip.ParallelDeflateThreshold = -1;
                                lock (this.padlock)
                                {
                                    zip.AddFile(sourceFile, string.Empty);
                                    zip.Save();
                                    success = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // user canceled the operation
                    foreach (var diagnosticSource in this.DiagnosticSources)
                    {
                        diagnosticSource.SavedSizePercentage = 0;
                        diagnosticSource.SavedSize = 0;
                    }

                    // On cancellation any partial report is deleted, and success null later clears
                    // the saved name.
                    if (File.Exists(savedFileName))
                    {
                        File.Delete(savedFileName);
                    }

                    success = null;
                }

                if (this.workers.Count == 0)
                {
                    // The last completion removes the work directory. An exception here is
                    // swallowed, leaving success as already set.
                    Directory.Delete(this.omronErrorReportsWorkDirectory, true);
                }
            }
            catch
            {
            }
            finally
            {
                // Only the last completion updates the shared dialog state; earlier ones return
                // with the dialog still busy.
                if (this.workers.Count == 0)
                {
                    foreach (var source in this.DiagnosticSources.Where(r => r.Save))
                    {
                        source.IsWorkInProgress = false;
                    }

                    if (success == true)
                    {
                        this.Status = Omron.Evtarel.ErrorReporting.Core.Properties.Resources.StatusSave;
                    }

                    if (success == false)
                    {
                        this.Status = Omron.Evtarel.ErrorReporting.Core.Properties.Resources.StatusError;
                    }

                    if (success == null)
                    {
                        this.Status = Omron.Evtarel.ErrorReporting.Core.Properties.Resources.StatusNoSave;
                        this.savedFileName = string.Empty;
                    }

                    this.WorkInProgressMessage = string.Empty;
                    this.IsWorkInProgress = false;
                    // Publishing the name enables Open when a report was written; after a
                    // cancellation the name is empty, so Open stays disabled.
                    this.SavedFileName = this.savedFileName;
                }
            }
        }

        private bool CanCancel(object o)
        {
            // True only after initialisation and while busy, which in practice means during a
            // save.
            return this.IsInitialised && this.IsWorkInProgress;
        }

        private void Cancel(object o)
        {
            // CancelAsync only sets CancellationPending. Savers already past that check finish,
            // and SaveWorkerCompleted drops what they made.
            this.isCancelled = true;
            foreach (var worker in this.workers)
            {
                worker.CancelAsync();
            }
        }

        private bool CanOpen(object o)
        {
            return this.IsSavedFileName;
        }

        private void Open(object o)
        {
            // The "/Select," argument makes Explorer open the containing folder with the report
            // selected.
            string explorerArguments = string.Format(CultureInfo.CurrentCulture, "/Select, {0}", this.SavedFileName);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("Explorer.exe", explorerArguments));
        }
        #endregion
    }
}
