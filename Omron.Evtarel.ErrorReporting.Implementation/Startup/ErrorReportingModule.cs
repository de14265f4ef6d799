using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using Unity;
using Omron.Evtarel.ErrorReporting.Implementation.Views;

namespace Omron.Evtarel.ErrorReporting.Implementation.Startup
{
    /// <summary>
    /// Module for setting up the error viewer
    /// </summary>
    public class ErrorReportingModule : IModule
    {
        private readonly IUnityContainer container;
        private readonly IRegionManager regionManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorReportingModule" /> class.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="regionManager">The region manager.</param>
        public ErrorReportingModule(IUnityContainer container, IRegionManager regionManager)
        {
            // Both are supplied by the container when Prism creates the module, and they are kept
            // for use in Initialize.
            this.container = container;
            this.regionManager = regionManager;
        }

        /// <summary>
        /// Notifies the module that it has be initialized.
        /// </summary>
        public void Initialize()
        {
            // The view is resolved from the container only when the region is first shown, so it
            // is created lazily and receives its dependencies through Unity.
            this.regionManager.RegisterViewWithRegion("DiagnosticSourcesRegion", () => this.container.Resolve<ErrorReportingView>());
        }
    }
}
