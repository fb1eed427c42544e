// Stand-in for the TechHub platform SDK (the platform cannot be had here): the identifiers,
// plugin interfaces, exceptions and registration contract that the shim layer uses.
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Exceptions.Configuration;

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    /// <summary>
    /// Identifies a client application registered with TechHub.
    /// </summary>
    public sealed record ClientAppId(Guid Value);

    /// <summary>
    /// Identifies one item (device or record) of a datatype; <see cref="All"/> stands for every item.
    /// </summary>
    public sealed class ItemId
    {
        private readonly string _value;

        /// <summary>
        /// Every item of a datatype.
        /// </summary>
        public static ItemId All { get; } = new ItemId(null);

        /// <summary>
        /// Creates the id of one item.
        /// </summary>
        public ItemId(string value)
        {
            _value = value;
        }

        /// <summary>
        /// True for <see cref="All"/>.
        /// </summary>
        public bool IsAll => _value == null;

        /// <summary>
        /// The id text, or "*" for <see cref="All"/>.
        /// </summary>
        public override string ToString() => _value ?? "*";
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
    /// <summary>Handler side that is told when TechHub has started.</summary>
    public interface IInitializationNotificationSupport { }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager
{
    /// <summary>Handler side that receives streamed data.</summary>
    public interface IStreamingSupport { }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler
{
    /// <summary>Handler side of the app registration.</summary>
    public interface IAppRegistration { }

    /// <summary>Handler side of data streaming requests.</summary>
    public interface IDataStreaming { }

    /// <summary>Handler side of the secure file store.</summary>
    public interface ISecureFileStoreClient { }
}

namespace Torritix.TechHub.Sdk.Exceptions.Configuration
{
    /// <summary>
    /// Thrown when a client that is already registered registers again.
    /// </summary>
    public class ClientAlreadyRegisteredException() : Exception("The client is already registered.");

    /// <summary>
    /// Thrown when a client that is not registered unregisters or asks for data.
    /// </summary>
    public class ClientNotRegisteredException() : Exception("The client is not registered.");
}

namespace Torritix.TechHub.Sdk.Metadata
{
    /// <summary>
    /// TechHub's own commodity keys, by which diagnostics are grouped.
    /// </summary>
    public enum CommodityType
    {
        Unknown,
        Audio,
        Battery,
        Cpu,
        Memory,
        Network,
        Storage,
        System,
        Video
    }
}

namespace Torritix.TechHub.Sdk.BaseClientSdk
{
    /// <summary>
    /// State of the TechHub platform for one client.
    /// </summary>
    public enum DtpStatus
    {
        /// <summary>The platform is reachable; the client is not registered.</summary>
        Available,
        /// <summary>The client is registered and may ask for data.</summary>
        Enabled
    }

    /// <summary>
    /// Tells a client's new platform status.
    /// </summary>
    public class DtpAvailabilityEventArgs(DtpStatus status) : EventArgs
    {
        /// <summary>The new status.</summary>
        public DtpStatus Status { get; } = status;
    }

    /// <summary>
    /// The handler a client SDK registers with TechHub.
    /// </summary>
    public interface IClientRequestHandler : IAppRegistration, IStreamingSupport, IDataStreaming, IInitializationNotificationSupport, ISecureFileStoreClient { }

    /// <summary>
    /// Registration and status of a TechHub client SDK.
    /// </summary>
    public interface IBaseClientSdk<T> where T : IAppRegistration, IStreamingSupport, IDataStreaming, IInitializationNotificationSupport, ISecureFileStoreClient
    {
        /// <summary>Raised with the client as sender when its status changes.</summary>
        event EventHandler<DtpAvailabilityEventArgs> DtpAvailabilityChanged;

        /// <summary>Registers the client app.</summary>
        Task InitializeAsync(ClientAppId clientAppId, CancellationToken cancellationToken);

        /// <summary>Unregisters the client app.</summary>
        Task<bool> UnregisterAsync(CancellationToken cancellationToken);

        /// <summary>Gets the client's status.</summary>
        Task<DtpStatus> GetDtpStatusAsync();
    }

    /// <summary>
    /// Registration shared by the stand-in clients: one client app at a time, status Enabled while
    /// registered, and the data file that the client serves.
    /// </summary>
    public abstract class ClientSdkBase : IBaseClientSdk<IClientRequestHandler>
    {
        private readonly object _registrationLock = new();
        private ClientAppId _registeredApp;

        /// <summary>The data file's content.</summary>
        internal TechHubData Data { get; }

        /// <summary>Loads the data file that the client serves.</summary>
        protected ClientSdkBase(string dataFilePath)
        {
            Data = TechHubData.Load(dataFilePath);
        }

        /// <inheritdoc/>
        public event EventHandler<DtpAvailabilityEventArgs> DtpAvailabilityChanged;

        /// <inheritdoc/>
        public Task InitializeAsync(ClientAppId clientAppId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_registrationLock)
            {
                if (_registeredApp != null)
                {
                    throw new ClientAlreadyRegisteredException();
                }
                _registeredApp = clientAppId;
            }
            DtpAvailabilityChanged?.Invoke(this, new DtpAvailabilityEventArgs(DtpStatus.Enabled));
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public Task<bool> UnregisterAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_registrationLock)
            {
                EnsureRegistered();
                _registeredApp = null;
            }
            DtpAvailabilityChanged?.Invoke(this, new DtpAvailabilityEventArgs(DtpStatus.Available));
            return Task.FromResult(true);
        }

        /// <inheritdoc/>
        public Task<DtpStatus> GetDtpStatusAsync()
        {
            return Task.FromResult(_registeredApp != null ? DtpStatus.Enabled : DtpStatus.Available);
        }

        /// <summary>Throws unless a client app is registered.</summary>
        protected void EnsureRegistered()
        {
            if (_registeredApp == null)
            {
                throw new ClientNotRegisteredException();
            }
        }
    }
}
