namespace Omron.Evtarel.ErrorReporting.Core
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// A source of diagnostic files that the user can save in an error report.
    /// </summary>
    public abstract class BaseDiagnosticSource : INotifyPropertyChanged
    {
        private bool save;
        private int fileNamesIndex;
        private bool isLoaded;
        private bool isWorkInProgress;
        private int savedSizePercentage;
        private string savedSizePercentageString;
        private long savedSize;
        private string buttonViewLabel;

        /// <summary>
        /// Initialises a new instance of the <see cref="BaseDiagnosticSource"/> class.
        /// </summary>
        /// <param name="diagnosticsDirectory">The directory the source reads or writes its files in.</param>
        /// <param name="optional">Whether the user may leave the source out of a report.</param>
        /// <param name="save">Whether the source is ticked for saving at first.</param>
        protected BaseDiagnosticSource(string diagnosticsDirectory, bool optional, bool save)
        {
            this.DiagnosticsDirectory = diagnosticsDirectory;
            this.Optional = optional;
            this.save = save;
            this.fileNamesIndex = -1;
            this.FileNames = new List<DiagnosticFileNames>();
        }

        /// <summary>
        /// Notification Delegate.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the name of the diagnostic source.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Gets the name of the file that holds the source in a report.
        /// </summary>
        public abstract string FileName { get; }

        /// <summary>
        /// Gets the diagnostic source's description.
        /// </summary>
        public abstract string Description { get; }

        /// <summary>
        /// Gets the diagnostics directory.
        /// </summary>
        public string DiagnosticsDirectory { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the user may leave the source out of a report.
        /// </summary>
        public bool Optional { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the source is saved in the report.
        /// </summary>
        public bool Save
        {
            get { return this.save; }
            set { this.save = value; this.NotifyPropertyChanged("Save"); }
        }

        /// <summary>
        /// Gets the groups of files of the source. Background workers fill it, so it is announced
        /// when the source is loaded rather than observed item by item.
        /// </summary>
        public ICollection<DiagnosticFileNames> FileNames { get; private set; }

        /// <summary>
        /// Gets or sets the index of the chosen group in <see cref="FileNames"/>; -1 until a source sets one.
        /// </summary>
        public int FileNamesIndex
        {
            get { return this.fileNamesIndex; }
            set { this.fileNamesIndex = value; this.NotifyPropertyChanged("FileNamesIndex"); }
        }

        /// <summary>
        /// Gets a value indicating whether the source holds a group of files.
        /// </summary>
        public bool HasDiagnosticFileNames
        {
            get { return this.FileNames.Any(); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the source has finished loading.
        /// </summary>
        public bool IsLoaded
        {
            get
            {
                return this.isLoaded;
            }

            set
            {
                this.isLoaded = value;
                this.NotifyPropertyChanged("IsLoaded");
                this.NotifyPropertyChanged("FileNames");
                this.NotifyPropertyChanged("HasDiagnosticFileNames");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the source is loading or saving.
        /// </summary>
        public bool IsWorkInProgress
        {
            get { return this.isWorkInProgress; }
            set { this.isWorkInProgress = value; this.NotifyPropertyChanged("IsWorkInProgress"); }
        }

        /// <summary>
        /// Gets or sets the progress of the current load or save, from 0 to 100. Setting it also
        /// shows it as the progress text.
        /// </summary>
        public int SavedSizePercentage
        {
            get
            {
                return this.savedSizePercentage;
            }

            set
            {
                this.savedSizePercentage = value;
                this.NotifyPropertyChanged("SavedSizePercentage");
                this.SavedSizePercentageString = string.Format(CultureInfo.CurrentCulture, "{0}%", value);
            }
        }

        /// <summary>
        /// Gets or sets the progress text.
        /// </summary>
        public string SavedSizePercentageString
        {
            get { return this.savedSizePercentageString; }
            set { this.savedSizePercentageString = value; this.NotifyPropertyChanged("SavedSizePercentageString"); }
        }

        /// <summary>
        /// Gets or sets the size of the saved source, in KiB.
        /// </summary>
        public long SavedSize
        {
            get { return this.savedSize; }
            set { this.savedSize = value; this.NotifyPropertyChanged("SavedSize"); }
        }

        /// <summary>
        /// Gets or sets the label of the View button.
        /// </summary>
        public string ButtonViewLabel
        {
            get { return this.buttonViewLabel; }
            set { this.buttonViewLabel = value; this.NotifyPropertyChanged("ButtonViewLabel"); }
        }

        /// <summary>
        /// Starts a load afresh. Sources override it to fill <see cref="FileNames"/>.
        /// </summary>
        public virtual void Initialise()
        {
            this.FileNames = new List<DiagnosticFileNames>();
            this.FileNamesIndex = -1;
            this.IsLoaded = false;
            this.IsWorkInProgress = true;
            this.SavedSizePercentage = 0;
        }

        /// <summary>
        /// Gets the groups of files to save. Sources that build their files at save time override it.
        /// </summary>
        /// <returns>The groups of files.</returns>
        public virtual ICollection<DiagnosticFileNames> SaveFileNames()
        {
            return this.FileNames;
        }

        /// <summary>
        /// Determines whether the source can be viewed.
        /// </summary>
        /// <param name="sender">The control that asks.</param>
        /// <returns>True when the source can be viewed.</returns>
        public virtual bool CanView(object sender)
        {
            return true;
        }

        /// <summary>
        /// Shows the first file of the current group selected in Explorer.
        /// </summary>
        /// <param name="sender">The control that asks.</param>
        public virtual void View(object sender)
        {
            var currentFileNames = this.FileNamesIndex >= 0 ? this.FileNames.ElementAtOrDefault(this.FileNamesIndex) : this.FileNames.FirstOrDefault();
            var fileName = currentFileNames == null ? null : currentFileNames.FileNames.FirstOrDefault();
            if (fileName == null)
            {
                // nothing to show
                return;
            }

            string explorerArguments = string.Format(CultureInfo.CurrentCulture, "/Select, {0}", fileName);
            Process.Start(new ProcessStartInfo("Explorer.exe", explorerArguments));
        }

        /// <summary>
        /// Gets the element of the given name: the parent itself or the first of its descendants.
        /// </summary>
        /// <param name="parent">The element to search.</param>
        /// <param name="name">The local name of the element.</param>
        /// <returns>The element, or null when there is none.</returns>
        protected static XElement GetElement(XElement parent, string name)
        {
            return parent == null ? null : parent.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == name);
        }

        /// <summary>
        /// Gets the value of an attribute of an element.
        /// </summary>
        /// <param name="name">The name of the attribute.</param>
        /// <param name="element">The element.</param>
        /// <returns>The value, or null when the element or the attribute is missing.</returns>
        protected static string GetElementAttributeValue(string name, XElement element)
        {
            var attribute = element == null ? null : element.Attribute(name);
            return attribute == null ? null : attribute.Value;
        }

        /// <summary>
        /// Writes an XML document to a stream, indented.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <param name="stream">The stream.</param>
        protected void WriteXmlToStream(XDocument document, Stream stream)
        {
            document.Save(stream);
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
