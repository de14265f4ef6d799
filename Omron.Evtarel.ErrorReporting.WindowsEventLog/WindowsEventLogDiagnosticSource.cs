/*
 * Exports the last ten days of the Windows Application event log, newest first, to an XML file in
 * the diagnostics directory, and reports progress through the base class's loaded, percentage and
 * work-in-progress state. SaveFileNames writes the file, then registers it under this source's
 * name in the shared FileNames collection together with the user's error-report archive folder,
 * and returns that collection.
 */
using Omron.Evtarel.ErrorReporting.Core;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Security;
using Omron.Evtarel.ErrorReporting.Core.Properties;

namespace Omron.Evtarel.ErrorReporting.WindowsEventLog
{
    public class WindowsEventLogDiagnosticSource : BaseDiagnosticSource
    {
        private const string RootElementName = "ApplicationEventLog";
        private const string EventLogElementName = "EventLogEntry";
        private const string EventLogMessageName = "Message";
        /// <summary>
        /// Look-back window in days: SaveFileNames keeps entries whose TimeGenerated is at or after
        /// now minus this value.
        /// </summary>
        private const int EventLogTimeGeneratedDays = 10;
        /// <summary>
        /// SaveFileNames fills this with a deferred query, so each enumeration reads the event log
        /// again.
        /// </summary>
        private IOrderedEnumerable<EventLogEntry> entries;
        private const string WerFolder = @"AppData\Local\Microsoft\Windows\WER\ReportArchive";

        public WindowsEventLogDiagnosticSource(string diagnosticsDirectory)
            : base(diagnosticsDirectory, true, true) { }

        #region Overriding properties
        public override string Name
        {
            get { return Resources.DiagnosticSourceNameEventLog; }
        }

        public override string FileName
        {
            get { return "EventLogs"; }
        }

        public override string Description
        {
            get { return Resources.DiagnosticSourceDescriptionEventLog; }
        }
        #endregion Overriding properties

        /// <summary>
        /// Starts in the finished state, so the source reports as fully loaded before any save.
        /// </summary>
        public override void Initialise()
        {
            base.Initialise();

            IsLoaded = true;
            SavedSizePercentage = 100;
            IsWorkInProgress = false;
        }

        #region Overriding method(s)
        public override ICollection<DiagnosticFileNames> SaveFileNames()
        {
            // The source is marked busy at zero percent while the export runs, and the end of the
            // method restores the finished state.
            IsLoaded = false;
            SavedSizePercentage = 0;
            IsWorkInProgress = true;

            bool isSecurityException = false;
            // If the directory is missing, nothing is written, yet the method still reports 100
            // percent and returns FileNames unchanged.
            if (Directory.Exists(DiagnosticsDirectory))
            {
                try
                {
                    var fromDate = DateTime.Now.AddDays(EventLogTimeGeneratedDays * -1);
                    EventLog eventLog = new EventLog();
                    eventLog.Log = "Application"; // call the Application Log
                    
                    entries = eventLog.Entries.Cast<EventLogEntry>().Where(e => e.TimeGenerated >= fromDate).OrderByDescending(e => e.TimeGenerated);

                    //just to keep track of the SavedSizePercentage property
                    double currentPercentage = 0;
                    // Count() runs the query once and the foreach runs it again. With 4 entries
                    // the increment is 25, giving 25, 50, 75 and 100; with none it is infinity,
                    // but the loop body never runs.
                    double increment = 100.0 / entries.Count();


                    //For storing event log in unit of 10 days.
                    string filename = Path.Combine(DiagnosticsDirectory, FileName + ".xml");
                    // FileMode.Create overwrites an export left by an earlier call.
                    using (var fs = new FileStream(filename, FileMode.Create))
                    {
                        XDocument document = new XDocument();
                        XElement rootElement = new XElement(RootElementName);

                        foreach (EventLogEntry entry in entries)
                        {
                            XElement entryElement = new XElement(EventLogElementName);

                            entryElement.Add(new XAttribute("Source", entry.Source));
                            entryElement.Add(new XAttribute("Type", entry.EntryType));
                            entryElement.Add(new XAttribute("Time", entry.TimeGenerated));

                            XElement message = new XElement(EventLogMessageName, entry.Message);
                            entryElement.Add(message);

                            rootElement.Add(entryElement);

                            currentPercentage += increment;
                            // Convert.ToInt32 rounds to the nearest integer: with 3 entries, 33.3
                            // gives 33 and 66.7 gives 67.
                            SavedSizePercentage = Convert.ToInt32(currentPercentage);
                        }
                        document.Add(rootElement);

                        WriteXmlToStream(document, fs);

                        List<string> fileNames = new List<string> { filename };
                        // DoNotVerify returns the profile path without checking that it exists, so
                        // the archive folder is listed even if absent.
                        fileNames.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), WerFolder));
                        // Each successful call appends another entry to the shared collection.
                        FileNames.Add(new DiagnosticFileNames(Name, fileNames));                        
                    }

                    eventLog.Dispose();

                    

                }
                catch (SecurityException)
                {
                    isSecurityException = true;
                }
            }

            // After a security exception, IsLoaded stays false and IsWorkInProgress stays true;
            // only the percentage and its text are reset. Other exceptions propagate.
            if (isSecurityException)
            {
                SavedSizePercentage = 0;
                SavedSizePercentageString = "Not loaded";
            }
            else
            {
                IsLoaded = true;
                SavedSizePercentage = 100;
                IsWorkInProgress = false;
            }

            return FileNames;
        }
        #endregion Overriding method(s)
    }
}
