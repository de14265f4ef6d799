// Stand-in for the Prism library (Microsoft.Practices.Prism): only the members this program calls.
namespace Microsoft.Practices.Prism.Regions
{
    using System;

    /// <summary>
    /// Keeps the views that the modules offer for the named regions of the shell.
    /// </summary>
    public interface IRegionManager
    {
        /// <summary>
        /// Registers the factory of the view shown in a region.
        /// </summary>
        /// <param name="regionName">The name of the region.</param>
        /// <param name="getContentDelegate">Creates the view when the region is shown.</param>
        void RegisterViewWithRegion(string regionName, Func<object> getContentDelegate);
    }
}
