namespace Omron.Evtarel.ErrorReporting.Core
{
    using System.Collections.Generic;

    /// <summary>
    /// A named group of file and folder paths that a diagnostic source saves together.
    /// </summary>
    public class DiagnosticFileNames
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="DiagnosticFileNames"/> class.
        /// </summary>
        /// <param name="name">The name of the group.</param>
        /// <param name="fileNames">The paths of the group.</param>
        public DiagnosticFileNames(string name, ICollection<string> fileNames)
        {
            this.Name = name;
            this.FileNames = fileNames;
        }

        /// <summary>
        /// Gets the name of the group.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the paths of the group.
        /// </summary>
        public ICollection<string> FileNames { get; private set; }
    }
}
