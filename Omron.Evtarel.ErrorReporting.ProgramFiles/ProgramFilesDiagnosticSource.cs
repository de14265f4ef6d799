using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Omron.Evtarel.ErrorReporting.Core;
using Omron.Evtarel.ErrorReporting.Core.Properties;

namespace Omron.Evtarel.ErrorReporting.ProgramFiles
{
    /// <summary>
    /// The <see cref="ProgramFilesDiagnosticSource"/> class.
    /// Generates a diagnostic file that contain all Sysmac Studio installed files
    /// </summary>
    /// <seealso cref="BaseDiagnosticSource"/>
    public class ProgramFilesDiagnosticSource : BaseDiagnosticSource
    {
        /// <summary> XML Root element name </summary>
        private const string RootElementName = "SysmacStudioFiles";

        /// <summary> Cxserver XML Root element name </summary>
        private const string CxserverRootElementName = "CxserverFiles";

        /// <summary> Middleware XML root element name </summary>
        private const string MiddlewareRootElementName = "MiddlewareFiles";

        /// <summary> XML element name for "File" </summary>
        private const string FileElementName = "File";

        /// <summary> CxServer files printout file name</summary>
        private const string CxserverFilesName = "CxserverFiles";

        /// <summary> Middleware Files printout file name</summary>
        private const string MiddlewareFilesName = "MiddlewareFiles";

        /// <summary>Middleware Install folder path</summary>
        private const string MiddlewareInstalledFolder = @"OMRON\Communications Middleware\";

        /// <summary> Sysmac Studio installed path </summary>
        private readonly string sysmacStudioDirectory;

        /// <summary> Cxserver installed path </summary>
        private readonly string cxserverDirectory;

        /// <summary> Set total files to export to control progress bar </summary>
        private int numberOfFiles;

        /// <summary> For progress bar, Current Percentage is increased accroding to the increment amount </summary>
        private double currentPercentage;

        /// <summary>
        /// Initialises a new instance of the <see cref="ProgramFilesDiagnosticSource"/> class.
        /// </summary>
        /// <param name="diagnosticsDirectory">The diagnostics temporary directory.</param>
        /// <param name="sysmacStudioDirectory">Sysmac Studio installed folder directory</param>
        /// <param name="cxserverDirectory">Cxserver installed folder directory</param>
        public ProgramFilesDiagnosticSource(string diagnosticsDirectory, string sysmacStudioDirectory, string cxserverDirectory)
            : base(diagnosticsDirectory, true, true)
        {
            // These paths are only used when SaveFileNames runs; they are not checked here.
            this.sysmacStudioDirectory = sysmacStudioDirectory;
            this.cxserverDirectory = cxserverDirectory;
        }

        /// <summary>
        /// Gets the name of the diagnostic source.
        /// </summary>
        /// <value>The name.</value>
        public override string Name
        {
            get
            {
            return Omron.Evtarel.ErrorReporting.Core.Properties.Resources.DiagnosticSourceNameSysmacStudioProgramFiles;
            }
        }

        /// <summary>
        /// Gets the name of the file created by this diagnostic source.
        /// </summary>
        /// <value>The name of the file.</value>
        public override string FileName
        {
            get { return RootElementName; }
        }

        /// <summary>
        /// Gets the diagnostic source's description.
        /// </summary>
        /// <value>The description.</value>
        public override string Description
        {
            get
            {
                return Omron.Evtarel.ErrorReporting.Core.Properties.Resources.DiagnosticSourceDescriptionSysmacStudioProgramFiles;
            }
        }


        /// <summary>
        /// Initialises this instance.
        /// </summary>
        public override void Initialise()
        {
            base.Initialise();

            // At start-up the source reports itself as idle and complete; the actual scan runs
            // only in SaveFileNames.
            this.IsLoaded = true;
            this.IsWorkInProgress = false;

            this.SavedSizePercentage = 100;
        }


        /// <summary>
        /// Generates the diagnostic information and runs the corresporting tool and gets the output file name.
        /// </summary>
        /// <returns>
        /// The tool generated files.
        /// </returns>
        public override ICollection<DiagnosticFileNames> SaveFileNames()
        {
            // The flags are cleared for the duration of the scan and restored at the end; an
            // exception from a file write leaves them in this in-progress state.
            this.IsLoaded = false;
            this.IsWorkInProgress = true;

            this.SavedSizePercentage = 0;

            // List contains all XML file names
            List<string> xmlFiles = new List<string>();

            // The middleware path comes from the 32-bit Program Files folder; if that folder does
            // not exist, both counting and listing skip it.
            string middlewarePath = GetMiddlewareInstalledPath();

            // Calculate the total number of files to locate
            this.numberOfFiles = 0;
            // The three folders are counted into one total before any XML is written, so a single
            // 0 to 100 range covers all three reports.
            this.CountNumberOfFiles(this.sysmacStudioDirectory);
            this.CountNumberOfFiles(this.cxserverDirectory);
            this.CountNumberOfFiles(middlewarePath);
            // Reset here so that a second call to SaveFileNames starts the progress from zero
            // rather than from the previous run's total.
            this.currentPercentage = 0.0;

            double percentageIncrement = 0.00;
            if (this.numberOfFiles != 0)
            {
                // Each file found during counting adds an equal share, so the bar reaches 100 once
                // every counted file is listed; for example 400 files give 0.25 per file.
                percentageIncrement = 100.0 / this.numberOfFiles;
            }
            else
            {
                // With no files nothing is ever added, so this value is never used; it only keeps
                // the increment defined.
                percentageIncrement = 100.0;
            }

            // Create a log file for Sysmac Studio, CX-Server and middleware installed files
            this.AddInstalledFiles(this.sysmacStudioDirectory, this.FileName, RootElementName, xmlFiles, percentageIncrement);

            this.AddInstalledFiles(this.cxserverDirectory, CxserverFilesName, CxserverRootElementName, xmlFiles, percentageIncrement);

            this.AddInstalledFiles(middlewarePath, MiddlewareFilesName, MiddlewareRootElementName, xmlFiles, percentageIncrement);

            // All existing report paths go into one entry under this source's name; a folder that
            // did not exist adds no path.
            this.FileNames.Add(new DiagnosticFileNames(this.Name, xmlFiles));

            this.IsLoaded = true;
            this.IsWorkInProgress = false;

            this.SavedSizePercentage = 100;

            return this.FileNames;
        }

        /// <summary>
        /// Get Middleware installed path
        /// </summary>
        /// <returns>The middleware installed folder path</returns>
        private static string GetMiddlewareInstalledPath()
        {
            // Programs installed in the 32-bit folder live under this path on a 64-bit system.
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            StringBuilder middlewareStrBuilder = new StringBuilder();
            middlewareStrBuilder.Append(programFilesX86);
            middlewareStrBuilder.Append(Path.DirectorySeparatorChar);
            middlewareStrBuilder.Append(ProgramFilesDiagnosticSource.MiddlewareInstalledFolder);

            return middlewareStrBuilder.ToString();
        }

        /// <summary>
        /// Create the XML element describing an installed file
        /// </summary>
        /// <param name="installedFile">installed file path</param>
        /// <returns>XML element and also File info</returns>
        private static XElement CreateXmlElement(string installedFile)
        {
            XElement fileElement = new XElement(FileElementName);
            fileElement.Add(new XAttribute("Name", installedFile));

            // Get File Version information
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(installedFile);

            // Files without version resources, such as plain data files, leave these values empty,
            // and the matching attribute is left out.
            string fileVersion = fileVersionInfo.FileVersion;
            if (!string.IsNullOrEmpty(fileVersion))
            {
                fileElement.Add(new XAttribute("FileVersion", fileVersion));
            }

            string productVersion = fileVersionInfo.ProductVersion;
            if (!string.IsNullOrEmpty(productVersion))
            {
                fileElement.Add(new XAttribute("ProductVersion", productVersion));
            }

            return fileElement;
        }

        /// <summary>
        /// Create Xml file and output the installed files of the given directory
        /// </summary>
        /// <param name="directory">installed folder directory</param>
        /// <param name="filename">name of the XML file</param>
        /// <param name="rootElementName">XML root element name</param>
        /// <param name="xmlFiles">a List contains all created XML files name</param>
        /// <param name="percentageIncrement">progress bar increment amount</param>
        private void AddInstalledFiles(string directory, string filename, string rootElementName, ICollection<string> xmlFiles, double percentageIncrement)
        {
            // A missing install folder produces no XML file and no list entry, while the other
            // folders are still reported.
            if (!Directory.Exists(directory))
            {
                return;
            }
            
            // FileMode.Create overwrites a report left by an earlier run in the same diagnostics
            // folder.
            string xmlFile = Path.Combine(this.DiagnosticsDirectory, filename + ".xml");

            using (FileStream diagnosticStream = new FileStream(xmlFile, FileMode.Create))
            {
                XDocument document = new XDocument();
                XElement rootElement = new XElement(rootElementName);

                this.InitialiseData(directory, rootElement, percentageIncrement);

                document.Add(rootElement);

                this.WriteXmlToStream(document, diagnosticStream);
            }

            if (!string.IsNullOrEmpty(xmlFile))
            {
                xmlFiles.Add(xmlFile);
            }
        }

        /// <summary>
        /// Count number of files
        /// </summary>
        /// <param name="directory">Directory</param>
        private void CountNumberOfFiles(string directory)
        {
            try
            {
                // Any folder that cannot be read is skipped along with everything beneath it, so
                // the total can be lower than what is on disk. Listing uses the same skip rules,
                // so the two totals normally match.
                this.numberOfFiles = this.numberOfFiles + Directory.GetFiles(directory).Count();

                string[] directories = Directory.GetDirectories(directory);
                foreach (string innerDirectory in directories)
                {
                    this.CountNumberOfFiles(innerDirectory);
                }
            }
            catch (System.IO.IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            catch (System.ArgumentException)
            {
            }
        }


        /// <summary>
        /// Locate files in all sub-directory
        /// </summary>
        /// <param name="directory">Directory</param>
        /// <param name="rootElement">XML root element</param>
        /// <param name="percentageIncrement">progress bar increment amount</param>
        private void InitialiseData(string directory, XElement rootElement, double percentageIncrement)
        {
            // An unreadable folder leaves this empty, so its files are skipped but its subfolders
            // are still tried below.
            string[] filePaths = new string[] { };
            try
            {
                filePaths = Directory.GetFiles(directory);
            }
            catch (System.IO.IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            catch (System.ArgumentException)
            {
            }

            if (filePaths.Count() != 0)
            {
                foreach (var filePath in filePaths)
                {
                    XElement xmlElement = CreateXmlElement(filePath);

                    rootElement.Add(xmlElement);

                    // Update progress bar (already done one task)
                    this.currentPercentage = this.currentPercentage + percentageIncrement;
                    // Rounded to the nearest whole percent; the running double total keeps small
                    // increments such as 0.25 from being lost to rounding.
                    this.SavedSizePercentage = Convert.ToInt32(this.currentPercentage);
                }
            }

            string[] dirPaths = new string[] { };
            try
            {
                dirPaths = Directory.GetDirectories(directory);
            }
            catch (System.IO.IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            catch (System.ArgumentException)
            {
            }

            if (dirPaths.Count() != 0)
            {
                foreach (var dirPath in dirPaths)
                {
                    // Every nested file is added straight under the single root element, so the
                    // XML is a flat list with full paths rather than a tree.
                    this.InitialiseData(dirPath, rootElement, percentageIncrement);
                }
            }
        }
    }
}
