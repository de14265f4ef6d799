namespace Omron.Evtarel.ErrorReporting.Shell
{
    using System.Windows;

    /// <summary>
    /// The main window, holding the region DiagnosticSourcesRegion.
    /// </summary>
    public partial class Shell : Window
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="Shell"/> class.
        /// </summary>
        public Shell()
        {
            this.InitializeComponent();
        }
    }
}
