// Stand-in for the Prism library (Microsoft.Practices.Prism): only the members this program calls.
namespace Microsoft.Practices.Prism.Regions
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Keeps one view factory for each region name, and hands it over when the shell shows the region.
    /// </summary>
    public class RegionManager : IRegionManager
    {
        private readonly Dictionary<string, Func<object>> viewFactories = new Dictionary<string, Func<object>>();

        /// <inheritdoc/>
        public void RegisterViewWithRegion(string regionName, Func<object> getContentDelegate)
        {
            this.viewFactories[regionName] = getContentDelegate;
        }

        /// <summary>
        /// Gets the factory of the view registered for a region.
        /// </summary>
        /// <param name="regionName">The name of the region.</param>
        /// <returns>The factory, or null when no view is registered.</returns>
        public Func<object> GetViewFactory(string regionName)
        {
            Func<object> factory;
            return this.viewFactories.TryGetValue(regionName, out factory) ? factory : null;
        }
    }
}
