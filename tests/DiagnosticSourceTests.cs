/*
 * Each test initialises one module against a fresh ErrorReportingService and takes the one source
 * that module registers. It then checks what Initialise or SaveFileNames yields: paths on disk,
 * XML built from the registry or event log, or the arguments that View passes to Explorer. The
 * fixture's files, registry keys and event entries are written before the module runs, so each
 * source reads only what its test set up.
 */
namespace Omron.Evtarel.ErrorReporting.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    using Microsoft.Win32;

    using Omron.Evtarel.ErrorReporting.Core;
    using Omron.Evtarel.ErrorReporting.Implementation.Services;
    using Omron.Evtarel.ErrorReporting.LogFiles;
    using Omron.Evtarel.ErrorReporting.ProgramFiles;
    using Omron.Evtarel.ErrorReporting.SolutionFiles;
    using Omron.Evtarel.ErrorReporting.WindowsEventLog;
    using Omron.Evtarel.ErrorReporting.WindowsRegistry;

    using Xunit;

    /// <summary>
    /// Each source's content, registered through its module with the service.
    /// </summary>
    public class DiagnosticSourceTests : TestEnvironment
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so RegisteredDiagnosticSources holds only the
        /// sources of the modules that test initialises; the Single, First and Last calls rely on
        /// that.
        /// </summary>
        private readonly ErrorReportingService service;

        public DiagnosticSourceTests()
        {
            // Done before the service is built. The registry test expects this path as the first
            // value under the Sysmac Studio key.
            this.RegisterInstallPath();
            this.service = new ErrorReportingService();
        }

        [Fact]
        public void LogFilesListTheLogsOfTheirDirectoryAndTheBuildLogAndOnlineEditFolders()
        {
            // One .log file and one .txt file: the source is expected to list the first and skip
            // the second.
            File.WriteAllText(Path.Combine(this.service.LogDirectory, "Application.log"), "log");
            File.WriteAllText(Path.Combine(this.service.LogDirectory, "Notes.txt"), "not a log");
            new LogFilesModule(this.service).Initialize();
            var source = this.service.RegisteredDiagnosticSources.Single();

            // The asserts follow Initialise directly, so this source must fill FileNames before it
            // returns.
            source.Initialise();

            var fileNames = source.FileNames.Single().FileNames;
            Assert.Single(fileNames, f => Path.GetFileName(f) == "Application.log");
            Assert.DoesNotContain(fileNames, f => Path.GetFileName(f) == "Notes.txt");
            // Folders are listed as whole paths beside the files: the build log directory and the
            // OnlineEdit folder under the log directory.
            Assert.Contains(this.service.BuildLogDirectory, fileNames);
            Assert.Contains(Path.Combine(this.service.LogDirectory, "OnlineEdit"), fileNames);
        }

        [Fact]
        public void ViewSelectsTheFirstFileOfTheSourceOrTheLogFolderInExplorer()
        {
            // The returned path is a file that collects the arguments of each Explorer start, one
            // per line; the final asserts read it back.
            var record = this.RecordExplorer();
            new SolutionFilesModule(this.service).Initialize();
            new WindowsRegistryModule(this.service).Initialize();
            // Sources keep their registration order, so the first is the solutions source and the
            // last is the registry source.
            var solutions = this.service.RegisteredDiagnosticSources.First();
            var registry = this.service.RegisteredDiagnosticSources.Last();

            // Before it is loaded the registry source holds no file, and View does nothing.
            registry.View(null);
            // After Initialise the registry source holds its single file, so the next View starts
            // Explorer with it; the process writes the record later, hence RunUntil.
            registry.Initialise();
            registry.View(null);
            this.RunUntil(() => File.Exists(record));

            // The service's log directory ends with a backslash, which Mono can't pass to a
            // process, so the log-files source here has a folder without one.
            var logFolder = Path.Combine(Root, "Log");
            // This source was never initialised, so it has no file, yet its View still selects its
            // own folder, as the second recorded line shows.
            new LogFilesDiagnosticSource(logFolder, null, null).View(null);
            this.RunUntil(() => File.ReadAllLines(record).Length == 2);

            // Mono starts a process through a shell-like parser that drops the backslashes.
            var registryFile = registry.FileNames.Single().FileNames.Single().Replace("\\", string.Empty);
            // Exactly two lines: the View before Initialise added none. Both follow the "/Select,
            // {0}" format of the base View.
            Assert.Equal(new[] { "/Select, " + registryFile, "/Select, " + logFolder }, File.ReadAllLines(record));
            Assert.True(registry.CanView(null));
            // The solutions source reports that it cannot be viewed, while the registry source
            // keeps the base CanView result of true.
            Assert.False(solutions.CanView(null));
        }

        [Fact]
        public void ProgramFilesListEachExistingInstallFolderInItsOwnXmlAtSaveTime()
        {
            // One file at the top of the install folder and one in a subfolder, so the listing
            // must descend into folders.
            Directory.CreateDirectory(Path.Combine(this.InstallPath, "Lib"));
            File.WriteAllText(Path.Combine(this.InstallPath, "SysmacStudio.exe"), "program");
            File.WriteAllText(Path.Combine(this.InstallPath, "Lib", "Common.dll"), "library");
            new ProgramFilesModule(this.service).Initialize();
            var source = this.service.RegisteredDiagnosticSources.Single();

            source.Initialise();
            // Initialise lists nothing for this source; its files appear only when SaveFileNames
            // builds them.
            Assert.False(source.HasDiagnosticFileNames);
            var xmlFiles = source.SaveFileNames().Single().FileNames;

            // The CX-Server and middleware folders do not exist, so they have no XML.
            var document = XDocument.Load(xmlFiles.Single());
            Assert.Equal("SysmacStudioFiles", document.Root.Name.LocalName);
            // Names are compared sorted, so the order in which the source walks the folders does
            // not matter.
            Assert.Equal(
                new[] { "Common.dll", "SysmacStudio.exe" },
                document.Root.Elements("File").Select(e => Path.GetFileName((string)e.Attribute("Name"))).OrderBy(n => n));
            // Building the XML at save time drives the progress to 100.
            Assert.Equal(100, source.SavedSizePercentage);
        }

        [Fact]
        public void SolutionFilesOfferOneGroupPerSolutionWithItsFirstLevelFolders()
        {
            var solution = Path.Combine(this.DriveOmronFolder, "Data", "Solution", "Line1");
            // Program and StorageData are first-level folders, Program/Deep is a second level, and
            // the GUID folder has a random name. Of their Data.xml files only Program's is
            // expected, so deeper levels, StorageData and the random folder are left out.
            foreach (var folder in new[] { "Program", "Program/Deep", "StorageData", Guid.NewGuid().ToString() })
            {
                Directory.CreateDirectory(Path.Combine(solution, folder));
                File.WriteAllText(Path.Combine(solution, folder, "Data.xml"), "data");
            }

            // The manifest's solutionName attribute becomes the group name, in place of the folder
            // name Line1.
            File.WriteAllText(Path.Combine(solution, "Line1.manifest"), "<Manifest><Solution solutionName=\"Packaging line\" /></Manifest>");
            // A sibling folder with no manifest, which is expected to yield no group.
            Directory.CreateDirectory(Path.Combine(solution, "..", "NotASolution"));

            // A solution whose manifest is not XML is left out; the others are still offered.
            Directory.CreateDirectory(Path.Combine(solution, "..", "Broken"));
            File.WriteAllText(Path.Combine(solution, "..", "Broken", "Broken.manifest"), "not XML");
            new SolutionFilesModule(this.service).Initialize();
            var source = this.service.RegisteredDiagnosticSources.Single();

            source.Initialise();

            // Single shows that both NotASolution and Broken were skipped.
            var group = source.FileNames.Single();
            Assert.Equal("Packaging line", group.Name);
            // Substring skips "Line1" and the separator after it (5 characters plus 1), so
            // ".../Line1/Program/Data.xml" becomes "Program/Data.xml".
            Assert.Equal(
                new[] { "Line1.manifest", "Program/Data.xml" },
                group.FileNames.Select(f => f.Substring(f.IndexOf("Line1", StringComparison.Ordinal) + 6)).OrderBy(n => n));
            // Once a group is found the source picks index 0 instead of the -1 that Initialise
            // sets, and it starts unticked.
            Assert.Equal(0, source.FileNamesIndex);
            Assert.False(source.Save);
        }

        [Fact]
        public void EventLogSavesTheEntriesOfTheLastTenDaysNewestFirstWithTheWerFolder()
        {
            // Three entries are written in this order; the first two are then dated back by 11 and
            // 1 days, which leaves "new" at the current time.
            foreach (var message in new[] { "eleven days old", "one day old", "new" })
            {
                EventLog.WriteEntry(EventSource, message);
            }

            // Mono's file-backed log keeps each entry in a file; two of them are dated back.
            var entries = Path.Combine(Root, "eventlog", "Application");
            // Eleven days falls outside the ten-day window, and one day falls inside it.
            this.DateEntryBack(Path.Combine(entries, "1.log"), 11);
            this.DateEntryBack(Path.Combine(entries, "2.log"), 1);
            new WindowsEventLogModule(this.service).Initialize();
            var source = this.service.RegisteredDiagnosticSources.Single();

            // No Initialise call is made: SaveFileNames builds the entries' XML itself and returns
            // it first, then the WER archive folder.
            var fileNames = source.SaveFileNames().Single().FileNames.ToArray();

            // Only "new" and "one day old" remain, newest first; the eleven-day entry is dropped.
            Assert.Equal(
                new[] { "new", "one day old" },
                XDocument.Load(fileNames[0]).Root.Elements("EventLogEntry").Select(e => e.Element("Message").Value));
            Assert.EndsWith("WER\\ReportArchive", fileNames[1]);
        }

        [Fact]
        public void RegistrySavesTheKeysValuesAndSubkeysUnderTheRootsThatExist()
        {
            // Creating Options also creates Sysmac Studio above it, giving the chain Omron, Sysmac
            // Studio, Options.
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Omron\\Sysmac Studio\\Options"))
            {
                // Mono lists the default value first here, as Windows does when it was set first.
                key.SetValue(string.Empty, "default");
                key.SetValue("Language", "en");
            }

            new WindowsRegistryModule(this.service).Initialize();
            var source = this.service.RegisteredDiagnosticSources.Single();

            source.Initialise();

            var root = XDocument.Load(source.FileNames.Single().FileNames.Single()).Root.Element("RegistryKeyRoot");
            // The root element records the key path it was read from.
            Assert.Equal("SOFTWARE\\Omron", (string)root.Attribute("Value"));
            var studio = root.Element("SubKeys").Element("Key");
            Assert.Equal("Sysmac Studio", (string)studio.Attribute("Name"), ignoreCase: true);
            Assert.Equal(this.InstallPath, (string)studio.Element("Values").Element("Value").Attribute("Value"));
            var options = studio.Element("SubKeys").Element("Key").Element("Values").Elements("Value");
            // Each Value element holds name, data and kind as attributes in that order; the
            // default value has an empty name.
            Assert.Equal(new[] { string.Empty, "default", "String" }, options.First().Attributes().Select(a => a.Value));
            Assert.Equal(new[] { "Language", "en", "String" }, options.Last().Attributes().Select(a => a.Value));
        }

        /// <summary>
        /// Replaces the TimeGenerated line of an entry file with the local time "days" days ago, in
        /// yyyyMMddHHmmssfff form, and keeps every other line unchanged.
        /// </summary>
        private void DateEntryBack(string entryFile, int days)
        {
            var time = DateTime.Now.AddDays(-days).ToString("yyyyMMddHHmmssfff");
            var lines = File.ReadAllLines(entryFile).Select(l => l.StartsWith("TimeGenerated:") ? "TimeGenerated: " + time : l);
            File.WriteAllLines(entryFile, lines);
        }
    }
}
