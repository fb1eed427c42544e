using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The agent a plugin runs for; the host hands it to the plugin resolver.
    /// </summary>
    public interface IAgent
    {
    }
}

namespace Torritix.SupportAssist.Client.ServiceRegistry
{
    /// <summary>
    /// Implemented by the host: finds the plugins the shim layer talks to.
    /// </summary>
    public interface IPluginResolver
    {
        /// <summary>
        /// Returns the host's internal plugin of the given type, or null.
        /// </summary>
        object GetInternalPlugin(IAgent agent, Type pluginType);

        /// <summary>
        /// Returns the host's external plugin of the given type, or null.
        /// </summary>
        object GetExternalPlugin(IAgent agent, Type pluginType);
    }
}

namespace Torritix.SupportAssist.Client.AgentContracts
{
    /// <summary>
    /// Implemented by the host: the data it keeps about the installation.
    /// </summary>
    public interface ICentralDataStore
    {
        /// <summary>
        /// Gets the install details, among them the program data folder.
        /// </summary>
        Task<InstallDetails> GetInstallDetailsAsync();
    }
}
