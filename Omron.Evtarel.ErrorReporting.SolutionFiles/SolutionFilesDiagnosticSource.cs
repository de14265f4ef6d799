/*
 * Collects a per-solution list of files from a solutions folder, so they can be offered as one
 * diagnostic source in an error report. Initialise runs the base setup and then, only if the
 * folder exists, scans each immediate subfolder that holds a "<folder name>.manifest" file. For
 * each one it reads the solution name from the manifest and gathers the solution's files into one
 * FileNames entry. A solution whose manifest or files cannot be read is left out. The load flags
 * are set whether or not anything was found, and View only shows a message.
 */
namespace Omron.Evtarel.ErrorReporting.SolutionFiles
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Xml.Linq;

    using Omron.Evtarel.ErrorReporting.Core;
    using Omron.Evtarel.ErrorReporting.Core.Properties;

    public class SolutionFilesDiagnosticSource : BaseDiagnosticSource
    {
        /// <summary>
        /// Root folder whose immediate subfolders are each treated as one solution; if it does not
        /// exist, no files are listed.
        /// </summary>
        private readonly string solutionsDirectory;

        /// <summary>
        /// Subfolder name skipped by GetProjectFiles; the comparison is exact and case-sensitive,
        /// so a folder named "storagedata" is still included.
        /// </summary>
        private const string storageDataFolderName = "StorageData";

        public SolutionFilesDiagnosticSource(
            string diagnosticsDirectory,
            string solutionsDirectory)
            : base(diagnosticsDirectory, true, false)
        {
            this.solutionsDirectory = solutionsDirectory;
        }

        public override string Name => Resources.DiagnosticSourceNameSolutionFiles;

        public override string FileName => "SolutionFiles";

        public override string Description => Resources.DiagnosticSourceDescriptionSolutionFiles;

        public override void Initialise()
        {
            // Base setup runs before the scan adds any entries to FileNames.
            base.Initialise();

            if (Directory.Exists(this.solutionsDirectory))
            {
                this.InitialiseData(this.solutionsDirectory);
            }

            // These are set even when the folder is missing or every solution failed, so the
            // source is marked loaded with an empty or partial list.
            this.FileNamesIndex = 0;
            this.IsLoaded = true;
            this.IsWorkInProgress = false;
            this.SavedSizePercentage = 100;
        }

        public override bool CanView(object sender)
        {
            // Returns false for every sender; View does not check this and still shows its message
            // if called.
            return false;
        }

        public override void View(object sender)
        {
            MessageBox.Show(Resources.ViewSolutionFilesMessage, Resources.ViewSolutionFilesMessageTitle, MessageBoxButton.OK);
        }

        private static string GetSolutionNameFromManifestFile(string manifestFile)
        {
            // A malformed manifest makes XDocument.Load throw XmlException, which InitialiseData
            // catches so that only this solution is dropped.
            XDocument xmlDoc = XDocument.Load(manifestFile);
            XElement element = GetElement(xmlDoc.Root, "Solution");
            string solutionName = GetElementAttributeValue("solutionName", element);

            return solutionName;
        }

        private void InitialiseData(string directory)
        {
            // Starts empty so that a failed listing below leaves nothing to loop over rather than
            // a null array.
            string[] solutionDirectories = new string[0];
            try
            {
                solutionDirectories = Directory.GetDirectories(directory);
            }
            catch (IOException)
            {
                // swallow any exceptions reading directory
            }
            catch (UnauthorizedAccessException)
            {
                // swallow any exceptions reading directory
            }
            catch (ArgumentException)
            {
                // swallow any exceptions reading directory
            }

            if (solutionDirectories.Count() != 0)
            {
                foreach (var solutionDirectory in solutionDirectories)
                {
                    var directoryInfo = new DirectoryInfo(solutionDirectory);
                    var solutionName = directoryInfo.Name;
                    // For a folder "Line1" the expected manifest is "Line1\Line1.manifest"; a
                    // folder without it is skipped without any message.
                    var manifestFile = Path.Combine(solutionDirectory, string.Concat(solutionName, ".manifest"));
                    if (File.Exists(manifestFile))
                    {
                        try
                        {
                            // The display name comes from the manifest's solutionName attribute
                            // rather than the folder name; an IO, access, argument or XML failure
                            // drops only this solution and the loop continues.
                            var diagnosticFileNames = new DiagnosticFileNames(GetSolutionNameFromManifestFile(manifestFile), new List<string>(GetProjectFiles(solutionDirectory)));
                            this.FileNames.Add(diagnosticFileNames);
                        }
                        catch (IOException)
                        {
                            // swallow IO exceptions
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // swallow any exceptions reading directory
                        }
                        catch (ArgumentException)
                        {
                            // swallow any exceptions reading directory
                        }
                        catch (System.Xml.XmlException)
                        {
                            // swallow a manifest that is not XML
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the files directly in the solution folder plus those one level down, skipping a
        /// "StorageData" folder or any folder whose name parses as a GUID, such as
        /// "3f2504e0-4f89-11d3-9a0c-0305e82c3301"; deeper levels are never searched. IO, access or
        /// argument exceptions are not caught here, so they reach InitialiseData, which then drops
        /// the whole solution.
        /// </summary>
        private static IEnumerable<string> GetProjectFiles(string directory)
        {
            var projectFiles = new List<string>(Directory.GetFiles(directory));
            string[] subDirectories = Directory.GetDirectories(directory);
            if (!subDirectories.Any())
            {
                return projectFiles;
            }

            foreach (var subDirectory in subDirectories)
            {
                var directoryInfo = new DirectoryInfo(subDirectory);
                var folderName = directoryInfo.Name;

                // Guid.TryParse accepts several layouts, so braced or 32-digit GUID names are
                // skipped as well.
                if (folderName != storageDataFolderName && !Guid.TryParse(folderName, out _))
                {
                    projectFiles.AddRange(Directory.GetFiles(subDirectory));
                }
            }

            return projectFiles;
        }
    }
}
