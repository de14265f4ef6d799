/*
 * Tests that drive the error-report view model, resolved from the Bootstrapper's container,
 * through save, cancel, open and culture startup. They check the status text, the saved zip's
 * entries and what is left on disk. Each test makes its own thread the UI thread, starts the model
 * and waits for it to initialise. Background work is awaited by running the callbacks it posts
 * until a condition holds. Reports are read back with DotNetZip, including inner zips unpacked
 * into memory.
 */
namespace Omron.Evtarel.ErrorReporting.Tests
{
    using System.IO;
    using System.Linq;
    using System.Threading;

    using Ionic.Zip;

    using Omron.Evtarel.ErrorReporting.Core;
    using Omron.Evtarel.ErrorReporting.Core.Properties;
    using Omron.Evtarel.ErrorReporting.Implementation.Services;
    using Omron.Evtarel.ErrorReporting.Implementation.ViewModels;
    using Omron.Evtarel.ErrorReporting.Shell;

    using Unity;

    using Xunit;

    /// <summary>
    /// The report jobs, run through the view model that the Bootstrapper's container makes.
    /// </summary>
    public class ErrorReportingViewModelTests : TestEnvironment
    {
        /// <summary>
        /// The base constructor has already run and cleared the registry, so this key is always
        /// freshly written. The service takes its drive from the key, so the report and solution
        /// folders of every test depend on it.
        /// </summary>
        public ErrorReportingViewModelTests()
        {
            this.RegisterInstallPath();
        }

        /// <summary>
        /// No test creates this folder before saving, except the one that blocks it with a file;
        /// Save has to make it.
        /// </summary>
        private string ReportsFolder
        {
            get { return Path.Combine(this.DriveOmronFolder, "ErrorReports"); }
        }

        [Fact]
        public void SaveWritesOneInnerZipPerTickedSourceAndOpenSelectsTheReport()
        {
            // Two install logs of one name and a log that has the first numbered name already: the
            // flat Logs zip keeps the three apart.
            var installLogs = new[] { InstallLog(Path.GetTempPath()), InstallLog(new ErrorReportingService().LogDirectory) };
            // With "(1)SysmacStudioInstall.log" already taken, the test expects three distinct
            // names in Logs.zip and no overwritten entry.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(installLogs[1]), "(1)SysmacStudioInstall.log"), "numbered");
            var record = this.RecordExplorer();
            var viewModel = this.StartViewModel();

            try
            {
                this.Save(viewModel);
            }
            finally
            {
                // The temp-folder log lies outside Root, so Dispose would not remove it; it is
                // deleted here even if Save throws.
                File.Delete(installLogs[0]);
            }

            Assert.Equal(Resources.StatusSave, viewModel.Status);
            // Single also fails if the save left a second file, such as a stray temporary, in the
            // folder.
            var report = Directory.GetFiles(this.ReportsFolder).Single();
            Assert.Equal(Path.GetFileName(report), Path.GetFileName(viewModel.SavedFileName));
            Assert.StartsWith("ErrorReport", Path.GetFileName(report));
            // Entries are sorted, so the order in which the sources write does not matter;
            // Environment is absent because StartViewModel unticks it.
            Assert.Equal(new[] { "EventLogs.zip", "Logs.zip", "Registry.zip", "SysmacStudioFiles.zip" }, Entries(report));
            Assert.Equal(new[] { "(1)SysmacStudioInstall.log", "(2)SysmacStudioInstall.log", "SysmacStudioInstall.log" }, InnerEntries(report, "Logs.zip"));

            viewModel.OpenCommand.Execute(null);
            // The recording script's echo ends with a newline, so waiting for it means the whole
            // argument line has been written.
            this.RunUntil(() => File.Exists(record) && File.ReadAllText(record).EndsWith("\n"));

            // Mono starts a process through a shell-like parser that drops the backslashes.
            Assert.Equal("/Select, " + viewModel.SavedFileName.Replace("\\", string.Empty), File.ReadAllText(record).Trim());
        }

        [Fact]
        public void SaveShowsAnErrorWhenTheReportFolderCannotBeMade()
        {
            Directory.CreateDirectory(this.DriveOmronFolder);
            // A file with the folder's name makes creating the report folder fail.
            File.WriteAllText(this.ReportsFolder, "a file where the folder should be");
            var viewModel = this.StartViewModel();

            viewModel.SaveCommand.Execute(null);

            Assert.Equal(Resources.StatusError, viewModel.Status);
            Assert.False(viewModel.IsSavedFileName);
            // The command must be usable again so the user can retry after the error.
            Assert.True(viewModel.SaveCommand.CanExecute(null));
        }

        [Fact]
        public void SaveWithNoSourceTickedSavesNothingAndLeavesTheBusyState()
        {
            var viewModel = this.StartViewModel();
            // This unticks every source, Environment included.
            foreach (var source in viewModel.DiagnosticSources)
            {
                source.Save = false;
            }

            viewModel.SaveCommand.Execute(null);

            Assert.False(viewModel.IsWorkInProgress);
            Assert.Equal(Resources.StatusNoSave, viewModel.Status);
            Assert.True(viewModel.SaveCommand.CanExecute(null));
        }

        [Fact]
        public void AnUntickedSourceIsLeftOutAndTheChosenSolutionIsSavedWithItsFolders()
        {
            foreach (var name in new[] { "Line1", "Line2" })
            {
                var solution = Path.Combine(this.DriveOmronFolder, "Data", "Solution", name);
                Directory.CreateDirectory(Path.Combine(solution, "Program"));
                File.WriteAllText(Path.Combine(solution, name + ".manifest"), "<Manifest><Solution solutionName=\"" + name + "\" /></Manifest>");
                File.WriteAllText(Path.Combine(solution, "Program", "Main.xml"), name);
            }

            var viewModel = this.StartViewModel();
            Source(viewModel, "EventLogs").Save = false;
            var solutions = Source(viewModel, "SolutionFiles");
            solutions.Save = true;
            // Line2's position is looked up in whatever order FileNames lists the solutions found,
            // rather than assumed.
            solutions.FileNamesIndex = solutions.FileNames.ToList().FindIndex(g => g.Name == "Line2");

            this.Save(viewModel);

            Assert.Equal(new[] { "Logs.zip", "Registry.zip", "SolutionFiles.zip", "SysmacStudioFiles.zip" }, Entries(viewModel.SavedFileName));
            // Paths are relative to the Solution folder, so each starts with the solution's name,
            // and nothing from Line1 is saved.
            Assert.Equal(new[] { "Line2/Line2.manifest", "Line2/Program/Main.xml" }, InnerEntries(viewModel.SavedFileName, "SolutionFiles.zip"));
        }

        [Fact]
        public void CancelBeforeTheSourcesCopyRemovesTheReport()
        {
            var viewModel = this.StartViewModel();

            // The program-files and event-log sources build their files on their workers and say
            // so before the check for cancellation; they are held there until Cancel is given.
            var ui = Thread.CurrentThread;
            var cancelled = new ManualResetEventSlim();
            foreach (var source in viewModel.DiagnosticSources)
            {
                source.Save = source.FileName == "SysmacStudioFiles" || source.FileName == "EventLogs";
                // Property changes on the UI thread pass freely; a worker's change blocks until
                // the event is set.
                source.PropertyChanged += (sender, e) => { if (Thread.CurrentThread != ui) { cancelled.Wait(); } };
            }

            viewModel.SaveCommand.Execute(null);
            // Cancel is given while both workers are still held, so each meets the cancellation
            // check after it is released.
            viewModel.CancelCommand.Execute(null);
            cancelled.Set();
            this.RunUntil(() => !viewModel.IsWorkInProgress);

            Assert.Equal(Resources.StatusNoSave, viewModel.Status);
            Assert.Equal(string.Empty, viewModel.SavedFileName);
            // GetFiles would throw if the folder were missing, so this also shows the folder was
            // made before the sources were copied.
            Assert.Empty(Directory.GetFiles(this.ReportsFolder));
        }

        [Fact]
        public void TheUiCultureFollowsTheStartupCultureOfTheMainProduct()
        {
            // The config sits beside the registered install path, where the main product's config
            // would be.
            File.WriteAllText(
                Path.Combine(this.InstallPath, "SysmacStudio.exe.config"),
                "<configuration><appSettings><add key=\"startupCulture\" value=\"ja-JP\" /></appSettings></configuration>");
            var culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                this.StartViewModel();

                Assert.Equal("ja-JP", Thread.CurrentThread.CurrentUICulture.Name);
            }
            finally
            {
                // The culture is restored so that later tests on this thread do not run in
                // Japanese.
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        private static BaseDiagnosticSource Source(ErrorReportingViewModel viewModel, string fileName)
        {
            // Single throws when no source, or more than one, has the name.
            return viewModel.DiagnosticSources.Single(s => s.FileName == fileName);
        }

        private static string[] Entries(string zipFile)
        {
            using (var zip = ZipFile.Read(zipFile))
            {
                return zip.EntryFileNames.OrderBy(n => n).ToArray();
            }
        }

        private static string[] InnerEntries(string zipFile, string innerZip)
        {
            using (var zip = ZipFile.Read(zipFile))
            using (var inner = new MemoryStream())
            {
                // Extract leaves the stream at its end, so it is rewound before being read as a
                // zip.
                zip[innerZip].Extract(inner);
                inner.Position = 0;
                using (var innerZipFile = ZipFile.Read(inner))
                {
                    return innerZipFile.EntryFileNames.OrderBy(n => n).ToArray();
                }
            }
        }

        private static string InstallLog(string folder)
        {
            var installLog = Path.Combine(folder, "SysmacStudioInstall.log");
            // Each log holds its own folder's path, so the copies differ in content as well as in
            // location.
            File.WriteAllText(installLog, folder);
            return installLog;
        }

        private ErrorReportingViewModel StartViewModel()
        {
            // The context must be set before Run, because only workers started after this post
            // back to the test's thread.
            this.UseUiThread();
            var viewModel = new Bootstrapper().Run().Resolve<ErrorReportingViewModel>();
            // Initialisation completes through posted callbacks, so they have to be run here.
            this.RunUntil(() => viewModel.IsInitialised);

            // Mono has no WMI, so the environment source can't load here: it is left out.
            Source(viewModel, "Environment").Save = false;
            return viewModel;
        }

        private void Save(ErrorReportingViewModel viewModel)
        {
            viewModel.SaveCommand.Execute(null);
            // Save runs on workers, so the call returns at once; completion is reached by running
            // what they post.
            this.RunUntil(() => !viewModel.IsWorkInProgress);
        }
    }
}
