// Stand-in for the Prism library (Microsoft.Practices.Prism): only the members this program calls.
namespace Microsoft.Practices.Prism.Modularity
{
    /// <summary>
    /// A part of the program that the bootstrapper creates and initialises.
    /// </summary>
    public interface IModule
    {
        /// <summary>
        /// Notifies the module that it has been initialised.
        /// </summary>
        void Initialize();
    }
}
