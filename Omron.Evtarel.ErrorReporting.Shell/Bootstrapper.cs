namespace Omron.Evtarel.ErrorReporting.Shell
{
    using System;

    using Microsoft.Practices.Prism.Modularity;
    using Microsoft.Practices.Prism.Regions;

    using Omron.Evtarel.ErrorReporting.Core;
    using Omron.Evtarel.ErrorReporting.Implementation.Services;
    using Omron.Evtarel.ErrorReporting.Implementation.Startup;
    using Omron.Evtarel.ErrorReporting.LogFiles;
    using Omron.Evtarel.ErrorReporting.ProgramFiles;
    using Omron.Evtarel.ErrorReporting.SolutionFiles;
    using Omron.Evtarel.ErrorReporting.WindowsEnvironment;
    using Omron.Evtarel.ErrorReporting.WindowsEventLog;
    using Omron.Evtarel.ErrorReporting.WindowsRegistry;

    using Unity;

    /// <summary>
    /// Joins the modules through one container. It holds no WPF types, so it runs without a window.
    /// </summary>
    public class Bootstrapper
    {
        /// <summary>
        /// The modules, in the order their sources are registered.
        /// </summary>
        private static readonly Type[] ModuleTypes =
        {
            typeof(ErrorReportingModule),
            typeof(LogFilesModule),
            typeof(ProgramFilesModule),
            typeof(SolutionFilesModule),
            typeof(WindowsEnvironmentModule),
            typeof(WindowsEventLogModule),
            typeof(WindowsRegistryModule)
        };

        /// <summary>
        /// Creates the container, registers the shared service and region manager, and initialises
        /// every module.
        /// </summary>
        /// <returns>The container.</returns>
        public IUnityContainer Run()
        {
            var container = new UnityContainer();

            // One instance each: the modules register their sources with the service that the view
            // model lists, and the shell reads the view that ErrorReportingModule registers.
            container.RegisterSingleton<IErrorReportingService, ErrorReportingService>();
            container.RegisterSingleton<IRegionManager, RegionManager>();

            foreach (var moduleType in ModuleTypes)
            {
                ((IModule)container.Resolve(moduleType)).Initialize();
            }

            return container;
        }
    }
}
