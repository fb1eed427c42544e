/*
 * Registers one client application with an instrumentation SDK client and another with a
 * diagnostics SDK client, and unregisters them later; both clients, their initialized flags and
 * their wait events live in static ShimLayerHelper state. Construction stores the plugin resolver
 * and rebuilds the unit conversion table from a comma-separated reference text. InitializeAsync
 * attaches an availability handler that sets or resets each client's ManualResetEvent, then runs
 * both registrations at once. Each registration retries on connection loss or
 * InvalidOperationException, waiting on its event, until the configured retry duration runs out.
 * UnRegisterAsync clears each flag only when that client's unregistration succeeds.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.TechHub.Client.Diagnostics;
using Torritix.TechHub.Client.Instrumentation;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Exceptions.Configuration;

namespace Torritix.SupportAssist.Client.ShimLayer
{
    /// <summary>
    /// This class is used to manage the initialization and uninitialization
    /// of ShimLayer instrumentation and diagnostics client SDK.
    /// </summary>
    public class ShimLayerInitialization : IShimLayerInitialization
    {
        private static ILogger Logger = LogManager.GetLogger(typeof(ShimLayerInitialization));

        /// <summary>
        /// Agent class object for the plugin.
        /// </summary>
        public static IAgent PluginAgent { get; set; }

        /// <summary>
        /// Fixed application id used only for the diagnostics registration; the instrumentation
        /// registration uses ShimLayerHelper.ClientAppId instead.
        /// </summary>
        private Guid _diagApp = new Guid("11e5e9ad-3d0d-4803-96d4-355499eecaf6");

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pluginResolver"></param>
        public ShimLayerInitialization(IPluginResolver pluginResolver)
        {
            // The resolver is kept in static helper state, so every instance shares it and the
            // most recently constructed instance's resolver is the one in effect.
            ShimLayerHelper.PluginResolver = pluginResolver;
            // A malformed conversion table makes the constructor itself throw a ShimException.
            LoadUnitDataConversionConfig();
        }

        /// <summary>
        /// Register Client with Instrumentation And Diag Client
        /// </summary>
        /// <returns>Async</returns>
        public async Task<bool> InitializeAsync()
        {
            try
            {
                Logger.Info($"InitializeAsync - {ShimLayerHelper.ClientAppId}");

                // The handlers are attached before registration starts, so an availability change
                // raised while registering still reaches the retry wait. Each is removed first, so
                // a repeated initialization attaches it once.
                if (ShimLayerHelper._instrumentationClient != null)
                {
                    ShimLayerHelper._instrumentationClient.DtpAvailabilityChanged -= OnDtpAvailabilityChanged;
                    ShimLayerHelper._instrumentationClient.DtpAvailabilityChanged += OnDtpAvailabilityChanged;
                }
                else
                {
                    // The instrumentation client is checked first, so when both clients are
                    // missing only this error is raised; the first catch below rethrows it
                    // unchanged.
                    throw new ShimException("Unable to load InstrumentationClient Plugin",
                        ShimErrorCode.InstrumentationClientPluginLoadException);
                }
                if (ShimLayerHelper._diagnosticClient != null)
                {
                    ShimLayerHelper._diagnosticClient.DtpAvailabilityChanged -= OnDtpAvailabilityChanged;
                    ShimLayerHelper._diagnosticClient.DtpAvailabilityChanged += OnDtpAvailabilityChanged;
                }
                else
                {
                    throw new ShimException("Unable to load DiagnosticClient Plugin",
                        ShimErrorCode.DiagnosticClientPluginLoadException);
                }

                // Both registrations run concurrently; if either throws, awaiting WhenAll rethrows
                // the first fault and the general catch wraps it. InternalInitializeAsync either
                // returns true or throws, so reaching the return means this call set both flags.
                await Task.WhenAll(InitializeInstrumentationClientAsync(ShimLayerHelper.ClientAppId), InitializeDiagnosticClientAsync(_diagApp));
                return ShimLayerHelper.IsInstrumentationSdkInitialized && ShimLayerHelper.IsDiagnosticsSdkInitialized;
            }
            catch (ShimException ex) when (ex.ErrorCode is ShimErrorCode.InstrumentationClientPluginLoadException or ShimErrorCode.DiagnosticClientPluginLoadException)
            {
                // Rethrowing keeps the original error code, so callers can tell a missing plugin
                // apart from a failed registration.
                Logger.Error($"InitializeAsync : {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                // The flags are logged because one registration may already have succeeded while
                // the other failed.
                Logger.Error($"InitializeAsync : Exception raised during initialization - Instrumentation-{ShimLayerHelper.IsInstrumentationSdkInitialized} Diag-{ShimLayerHelper.IsDiagnosticsSdkInitialized}\nException:{ex}");
                // Every other failure leaves this method as a ShimException with the
                // IntializeShimException code; the missing-plugin errors above keep their own.
                throw new ShimException(ex.Message, ShimErrorCode.IntializeShimException);
            }
        }

        /// <summary>
        /// Evoked on addin uninitialization -- To unregister ClientApp with Instrumentation and Diagnostics
        /// </summary>
        /// <returns>Async</returns>
        public async Task<bool> UnRegisterAsync()
        {
            Logger.Info($"UnRegisterAsync");

            try
            {
                if (ShimLayerHelper.IsInstrumentationSdkInitialized)
                {
                    // The flag becomes false only when the SDK reports success or says the client
                    // was not registered; if the call throws, the flag keeps its true value.
                    ShimLayerHelper.IsInstrumentationSdkInitialized = !await UnregisterAsync(ShimLayerHelper._instrumentationClient);
                }
            }
            finally
            {
                // Runs even when the instrumentation unregistration throws.
                if (ShimLayerHelper.IsDiagnosticsSdkInitialized)
                {
                    // If both unregistrations throw, this exception replaces the instrumentation
                    // one, because an exception leaving a finally block overrides the pending one.
                    ShimLayerHelper.IsDiagnosticsSdkInitialized = !await UnregisterAsync(ShimLayerHelper._diagnosticClient);
                }
            }

            Logger.Info($"UnRegisterAsync: IInstrumentationClientSdk - {ShimLayerHelper.IsInstrumentationSdkInitialized} " +
                $"DiagnosticsClientSdk : {ShimLayerHelper.IsDiagnosticsSdkInitialized}");

            // A client that was never initialized counts as unregistered, so a call with both
            // flags already false returns true.
            return !ShimLayerHelper.IsInstrumentationSdkInitialized && !ShimLayerHelper.IsDiagnosticsSdkInitialized;
        }

        /// <summary>
        /// Shared by both clients and told apart by sender type; setting an event wakes a
        /// registration retry waiting in InternalInitializeAsync, while resetting it makes the next
        /// wait block until the service is available again.
        /// </summary>
        private void OnDtpAvailabilityChanged(object sender, DtpAvailabilityEventArgs e)
        {
            Logger.Info($"OnDtpAvailabilityChanged method triggered: {sender} {e.Status}");

            // The lock serializes notifications from the two clients; a sender of neither type
            // changes no event.
            lock (ShimLayerHelper._sdkInitializeEventLock)
            {
                if (sender is IInstrumentationClientSdk)
                {
                    if (e.Status == DtpStatus.Available)
                    {
                        ShimLayerHelper._instrumentationSdkInitializeEvent.Set();
                    }
                    else
                    {
                        ShimLayerHelper._instrumentationSdkInitializeEvent.Reset();
                    }

                    Logger.Info($"IInstrumentationClientSdk status: {e.Status}");
                }
                else if (sender is DiagnosticsClientSdk)
                {
                    if (e.Status == DtpStatus.Available)
                    {
                        ShimLayerHelper._diagnosticSdkInitializeEvent.Set();
                    }
                    else
                    {
                        ShimLayerHelper._diagnosticSdkInitializeEvent.Reset();
                    }

                    Logger.Info($"DiagnosticsClientSdk status:  {e.Status}");
                }
            }
        }

        private static void LoadUnitDataConversionConfig()
        {
            try
            {
                Logger.Info($"Inside {nameof(LoadUnitDataConversionConfig)}");
                // Each line of the reference table is one conversion entry. The table is loaded
                // anew, so a second instance does not append every entry again.
                ShimLayerHelper._unitConvertPropertyFields.Clear();
                // Each line must have at least six comma-separated fields, with an optional
                // seventh for Key. For example "a,b,c,d,e,f" files an entry under key "a" with
                // DataPointName "b" and a null Key. A shorter line, including an empty one,
                // indexes past the array end and is wrapped below.
                String[] lines = DataRefernece.UnitConvertReference.Split(Environment.NewLine);
                foreach (String item in lines)
                {
                    String[] fields = item.Split(",");
                    String dataKey = fields[0];
                    // Lines with the same first field are grouped under one key in the order they
                    // appear.
                    if (!ShimLayerHelper._unitConvertPropertyFields.TryGetValue(dataKey, out var unitConvertList))
                    {
                        unitConvertList = new List<DataUnitConvertReference>();
                        ShimLayerHelper._unitConvertPropertyFields.Add(dataKey, unitConvertList);
                    }

                    unitConvertList.Add(new DataUnitConvertReference()
                    {
                        DataPointName = fields[1],
                        ProtoName = fields[2],
                        CurrentUnit = fields[3],
                        RequiredUnit = fields[4],
                        UnitDataType = fields[5],
                        Key = fields.ElementAtOrDefault(6)
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure in parsing surfaces as a ShimException with the
                // CategorizationConversionException code; the inner exception is not attached,
                // only its message.
                throw new ShimException($"LoadUnitDataConversionConfig : Exception raised While setting up Filtered Sys Info List Reference\n" + ex.Message, ShimErrorCode.CategorizationConversionException);
            }
        }

        private static async Task<bool> InitializeInstrumentationClientAsync(Guid clientAppId)
        {
            // Cleared before the attempt, so the flag reads false while registration is in
            // progress and stays false if it throws.
            ShimLayerHelper.IsInstrumentationSdkInitialized = false;

            ShimLayerHelper.IsInstrumentationSdkInitialized = await InternalInitializeAsync(ShimLayerHelper._instrumentationClient, clientAppId, ShimLayerHelper._instrumentationSdkInitializeEvent);
            Logger.Info($"InitializeAsync: IInstrumentationClientSdk completed with status - {ShimLayerHelper.IsInstrumentationSdkInitialized}");
            return ShimLayerHelper.IsInstrumentationSdkInitialized;
        }

        private static async Task<bool> InitializeDiagnosticClientAsync(Guid clientAppId)
        {
            ShimLayerHelper.IsDiagnosticsSdkInitialized = false;

            ShimLayerHelper.IsDiagnosticsSdkInitialized = await InternalInitializeAsync(ShimLayerHelper._diagnosticClient, clientAppId, ShimLayerHelper._diagnosticSdkInitializeEvent);
            Logger.Info($"InitializeAsync: DiagnosticsClientSdk completed with status - {ShimLayerHelper.IsDiagnosticsSdkInitialized}");
            return ShimLayerHelper.IsDiagnosticsSdkInitialized;
        }

        /// <summary>
        /// Loops until registration succeeds or the retry window is spent; the caller's flag is set
        /// from the returned value.
        /// </summary>
        private static async Task<bool> InternalInitializeAsync<RequestHandler>(IBaseClientSdk<RequestHandler> clientSdk, Guid clientAppId, ManualResetEvent resetEvent)
            where RequestHandler : Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler.IAppRegistration, 
            Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager.IStreamingSupport,
            Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler.IDataStreaming,
            Torritix.TechHub.Sdk.Common.PluginInterfaces.IInitializationNotificationSupport,
             Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler.ISecureFileStoreClient
        {
            // Measured once, so the retry window covers all attempts together rather than each
            // one.
            DateTime dtStartTime = DateTime.Now;
            while (true)
            {
                try
                {
                    await clientSdk.InitializeAsync(new ClientAppId(clientAppId), CancellationToken.None);
                    return true;
                }
                catch (Exception ex)
                {
                    string message = $"InitializeAsync failed for {clientSdk.GetType().Name}.";

                    // A client that is already registered is treated the same as a successful
                    // registration.
                    if (ex is ClientAlreadyRegisteredException)
                    {
                        return true;
                    }
                    else if (ex is StreamJsonRpc.ConnectionLostException || ex is InvalidOperationException)
                    {
                        // Blocks the current thread for one second after each transient failure
                        // before checking the elapsed time.
                        Thread.Sleep(1000);
                        int elapsedSec = (int)(DateTime.Now - dtStartTime).TotalSeconds;
                        // With a retry duration of 30 and 12 seconds elapsed, this waits up to 18
                        // seconds for an availability event; an event that is already set returns
                        // at once and the loop retries. At exactly 30 seconds the wait has zero
                        // timeout and only tests the current state, so an unset event ends the
                        // retries with a TimeoutException.
                        if (elapsedSec > ShimLayerHelper._initializationRetryDurationInSec
                            || !resetEvent.WaitOne((ShimLayerHelper._initializationRetryDurationInSec - elapsedSec) * 1000))
                        {
                            throw new ShimException(message, new TimeoutException(message, ex));
                        }
                        Logger.Debug($"{message}. Exception: {ex.Message}");
                        continue;
                    }
                    // Any other exception ends the retries immediately, wrapped in a
                    // ShimException.
                    throw new ShimException(message, ex);
                }
            }
        }

        private static async Task<bool> UnregisterAsync<RequestHandler>(IBaseClientSdk<RequestHandler> clientSdk)
            where RequestHandler : Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler.IAppRegistration,
            Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager.IStreamingSupport,
            Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler.IDataStreaming,
            Torritix.TechHub.Sdk.Common.PluginInterfaces.IInitializationNotificationSupport,
            Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler.ISecureFileStoreClient
        {
            try
            {
                // The SDK's own result is returned, so a false leaves the caller's initialized
                // flag set.
                return await clientSdk.UnregisterAsync(CancellationToken.None);
            }
            catch (ClientNotRegisteredException)
            {
                Logger.Info($"ClientNotRegisteredException - {clientSdk}");
                // Being unregistered already counts as success, so the caller clears its flag.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"UnregisterAsync - {clientSdk} Exception Raised during the Unregistration process. Exception: {ex}");
                // Other failures are logged in full here, then surface as a ShimException with the
                // DeRegisteration code that carries only the message.
                throw new ShimException(ex.Message, ShimErrorCode.DeRegisteration);
            }
        }
    }
}
