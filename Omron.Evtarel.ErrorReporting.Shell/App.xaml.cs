namespace Omron.Evtarel.ErrorReporting.Shell
{
    using System.Windows;

    using Microsoft.Practices.Prism.Regions;

    using Unity;

    /// <summary>
    /// The application: shows the shell with the error reporting view.
    /// </summary>
    public partial class App : Application
    {
        /// <inheritdoc/>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The view sets the main window's title when it is built, so the shell comes first.
            var shell = new Shell();
            this.MainWindow = shell;

            var container = new Bootstrapper().Run();
            var regionManager = (RegionManager)container.Resolve<IRegionManager>();
            shell.DiagnosticSourcesRegion.Content = regionManager.GetViewFactory("DiagnosticSourcesRegion")();
            shell.Show();
        }
    }
}
