/*
 * Builds a device and operating-system inventory as a tree of EnumerationData nodes and turns
 * diagnostic metadata into per-category test data and a script list. EnumerateDevicesAsync allows
 * one run per client app ID at a time and clears the shared ShimLayerHelper collections. It then
 * collects SystemInformation, OperatingSystemInfo, the OS, static and dynamic type lists, and
 * finally PciSubSystemInfo, each type streamed from the instrumentation client and routed to a
 * PCI, multimedia, OS or generic collator. InitiateConversion converts the collected entries and
 * reshapes them under the first system entry. GetTestDataAsync depends on an earlier enumeration
 * having filled _enumBaseDataSA, and GetDiagTypesFromScriptGroup and IsEnumerationCompleted read
 * the DiagMetaData and Scripts that GetTestDataAsync sets.
 */
using Torritix.SupportAssist.Client.Logger;
using Torritix.TechHub.Client.Instrumentation;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using System.Threading.Tasks;
using DiagTypes = Torritix.TechHub.DiagnosticResults;
using System.Collections.Concurrent;

namespace Torritix.SupportAssist.Client.ShimLayer
{
    /// <summary>
    /// The lists of data types and the DiagMetaData and Scripts properties belong to each instance.
    /// Collected device data, task bookkeeping and test data live in the ShimLayerHelper
    /// collections that every method here reads and writes.
    /// </summary>
    public class ShimLayerEnumeration : IShimLayerEnumeration
    {
        private static ILogger Logger = LogManager.GetLogger(typeof(ShimLayerEnumeration));
        /// <summary>
        /// Holds the diagnostic metadata from the most recent GetTestDataAsync call. That call
        /// resets it and GetMetaDataAsync appends to it. GetDiagTypesFromScriptGroup reads it
        /// directly, so it depends on GetTestDataAsync having run first.
        /// </summary>
        private List<IDiagnosticDatatypeMetadata> DiagMetaData { get; set; }

        /// <summary>
        /// Holds every script supported by the metadata plus three built-in scan scripts, ordered
        /// by Name. The built-in scripts have a null Argument, which is what IsEnumerationCompleted
        /// and GetScript use to tell them apart from metadata scripts.
        /// </summary>
        private List<ScriptData> Scripts { get; set; }

        /// <summary>
        /// Lists the OS-level types that EnumerateOS collects; the order matters because a partial
        /// run takes only the first two. StartupSettingInfo, NetworkShareInfo,
        /// WindowsUpdateConfigInfo, SystemRestorePointInfo and WindowsServiceInfo hang directly
        /// under the OS node. Every other entry goes under the BaseSoftwares node.
        /// </summary>
        private readonly List<Type> _availableOSDataTypeList = new List<Type>
        {
            typeof(SecurityProductInfo),
            typeof(StartupSettingInfo),
            typeof(NetworkShareInfo),
            typeof(WindowsUpdateConfigInfo),
            typeof(SystemRestorePointInfo),
            typeof(WindowsServiceInfo),
            typeof(WebBrowserInfo),
            typeof(OsBootInfo),
            typeof(OsRestartShutdownInfo),
            typeof(InstalledApplicationInfo),
            typeof(ApplicationCrashEvent),
            typeof(BsodEvent),
            typeof(ApplicationHangEvent),
            typeof(UnexpectedShutdownEvent)
        };

        /// <summary>
        /// Lists the static hardware types, 40 entries in all. A partial run drops the last six,
        /// from PagingFileInfo through SmartStaticInfo, and keeps LogicalDriveStaticInfo.
        /// MultimediaData items are routed to CollateDataMultimedia rather than the generic
        /// collator.
        /// </summary>
        private readonly List<Type> _availableDataTypeList = new List<Type>
        {
            typeof(AmdGraphicStaticInfo),
            typeof(AudioInputOutputInfo),
            typeof(BiometricSensorInfo),
            typeof(BiosInfo),
            typeof(BatteryStaticData),
            typeof(BluetoothStaticInfo),
            typeof(ChargerStaticInfo),
            typeof(CpuStaticInfo),
            typeof(CameraInfo),
            typeof(CableInfo),
            typeof(DimmInfo),
            typeof(DockInfo),
            typeof(FanStaticData),
            typeof(KeyboardData),
            typeof(MemoryStaticInfo),
            typeof(MonitorInfo),
            typeof(MouseData),
            typeof(NetworkStaticInfo),
            typeof(NvidiaGraphicStaticInfo),
            typeof(PhysicalDiskStaticInfo),
            typeof(PortData),
            typeof(SystemboardInfo),
            typeof(SmartCardReaderData),
            typeof(TpmData),
            typeof(TouchPadInfo),
            typeof(TouchScreenInfo),
            typeof(ThermalInfo),
            typeof(UsbData),
            typeof(VideoAdapterInfo),
            typeof(WWANData),
            typeof(ActivePenInfo),
            typeof(MultimediaData),
            typeof(NvmeIdentifyControllerData),
            typeof(LogicalDriveStaticInfo),
            typeof(PagingFileInfo),
            typeof(PowerPlan),
            typeof(PowerSource),
            typeof(PrinterData),
            typeof(StandbyHibernateInfo),
            typeof(SmartStaticInfo)
        };

        /// <summary>
        /// Lists the dynamic counterparts, 11 entries. A partial run drops LogicalDriveDynamicInfo
        /// and SmartDynamicInfo.
        /// </summary>
        private readonly List<Type> _availableDynamicDataTypeList = new List<Type>
        {
            typeof(CpuDynamicData),
            typeof(AmdGraphicDynamicInfo),
            typeof(BatteryDynamicData),
            typeof(BluetoothDynamicInfo),
            typeof(MemoryDynamicInfo),
            typeof(NetworkDynamicInfo),
            typeof(NvidiaGraphicDynamicInfo),
            typeof(PhysicalDiskDynamicInfo),
            typeof(ChargerDynamicInfo),
            typeof(LogicalDriveDynamicInfo),
            typeof(SmartDynamicInfo)
        };

        /// <summary>
        /// Runs a full inventory pass for the current client app ID and returns the top-level
        /// entries of _enumBaseDataSA after conversion. It throws ShimException with
        /// ProcessAlreadyRunning when a run for the same app ID is still registered. It returns an
        /// empty list when no SystemInformation was collected, and it wraps any other exception in
        /// ShimException.
        /// </summary>
        public async Task<IEnumerable<EnumerationData>> EnumerateDevicesAsync(bool force, IProgress<int> heartBeat, CancellationToken cancellationToken)
        {
            ShimLayerHelper.ValidateInstrumentationSdkStatus();
            // The task name ties the running guard to the client app ID; for example, app ID 7
            // gives "EnumerateDevicesAsync7". Two different apps can therefore enumerate at the
            // same time, but one app cannot start twice.
            var taskName = "EnumerateDevicesAsync" + ShimLayerHelper.ClientAppId.ToString();
            Logger.Info($"EnumerateDevicesAsync : Enumeration Initiated By Client App ID => {ShimLayerHelper.ClientAppId} with enforcing : {force}");

            // The lock makes the check and the Add one atomic step, so two concurrent calls for
            // the same app cannot both pass. The throw happens before the try block, so the
            // finally below does not remove the entry that belongs to the run already in progress.
            lock (ShimLayerHelper._tasksCreateLock)
            {
                if (ShimLayerHelper._taskList.ContainsKey(taskName))
                {
                    var message = $"EnumerateDevicesAsync for the AppId : \"{ShimLayerHelper.ClientAppId}\"  => Already Processing";
                    Logger.Error(message);
                    throw new ShimException(message, ShimErrorCode.ProcessAlreadyRunning);
                }

                ShimLayerHelper._taskList.Add(taskName, cancellationToken); 
            }

            var progress = new ProgressData() { HeartbeatSend = heartBeat };
            // These shared collections are emptied at the start of every run so that entries from
            // an earlier run are not merged into this one. This also drops any test data that
            // GetTestDataAsync built earlier.
            ShimLayerHelper._enumDataSA.Clear();
            ShimLayerHelper._enumBaseDataSA.Clear();
            ShimLayerHelper._commodityTestData.Clear();

            // The heartbeat starts at once (due time 0) and repeats every HeartBeatTimerConfig.
            // The finally block disposes it on every exit path, including the early return.
            var heartbeatTimer = new Timer(ShimLayerHelper.TimerCallback, progress, 0, ShimLayerHelper.HeartBeatTimerConfig);              

            try
            {
                // The registration only logs the request. The actual stopping is done by passing
                // the same token to every collector, which check it between items.
                using var cancellationRegistration = cancellationToken.Register(() =>
                {
                    Logger.Warning("Cancellation requested during EnumerateDevicesAsync.");
                });

                // SystemInformation is collected alone and first. The check below treats an empty
                // _enumBaseDataSA as failure, and InitiateConversion later uses the first entry
                // there as the root of the returned tree.
                EnumerateGenericDatatypes(force, new[] { typeof(SystemInformation) }, cancellationToken);
                if (ShimLayerHelper._enumBaseDataSA.Count == 0)
                {
                    Logger.Error($"EnumerateDevicesAsync Failed to collect SystemInformation.");
                    return new List<EnumerationData>();
                }

                // OperatingSystemInfo has to be collected before EnmumerateOtherModules runs.
                // EnumerateOS looks for the "OperatingSystemInfoOperatingSystemInfo" entry in
                // _enumDataSA and builds no OS children when that entry is missing.
                EnumerateGenericDatatypes(force, new[] { typeof(OperatingSystemInfo) }, cancellationToken);
                EnmumerateOtherModules(force, false, cancellationToken);
                Logger.Debug($"Collating All Devices Data -> Complete !!!!!!!!");

                // PCI data is collected last because CollateDataPCI searches the entries already
                // in _enumDataSA. It folds each matching entry into a PCI child node and removes
                // it, so anything collected after this step would not be matched.
                EnumerateGenericDatatypes(force, new[] { typeof(PciSubSystemInfo) }, cancellationToken);
                return InitiateConversion();
            }
            catch (Exception e)
            {
                // EnmumerateOtherModules and each per-type collector log their own exceptions, so
                // this handler mostly sees failures from the SystemInformation step's surroundings
                // and from InitiateConversion.
                Logger.Error($"EnumerateDevicesAsync Error occurred. {e}");
                throw new ShimException($"EnumerateDevicesAsync Failed", e);
            }
            finally
            {
                // Releases the app's running guard on success, early return and failure alike, so
                // the next call for that app can start.
                lock (ShimLayerHelper._tasksCreateLock)
                {
                    ShimLayerHelper._taskList.Remove(taskName, out _);
                }
                await heartbeatTimer.DisposeAsync();
            }
        }


        /// <summary>
        /// Fetches diagnostic metadata and rebuilds the script list and the per-category device
        /// test data. Processing errors are logged and not thrown. The method always returns the
        /// shared ShimLayerHelper._diagTestData object, which keeps its previous Scripts or
        /// TestData when an error occurs before they are reassigned.
        /// </summary>
        public async Task<DiagTopLevel> GetTestDataAsync(IProgress<int> heartBeat, CancellationToken cancellationToken)
        {
            ShimLayerHelper.ValidateDiagnosticSdkStatus();
            await Task.CompletedTask;
            var progress = new ProgressData() { HeartbeatSend = heartBeat };

            Logger.Info("GetTestDataAsync requested.");

            // Uses TimerCallbackTestData, which reports an increasing counter (0, 10, 20, ...) on
            // each tick.
            var heartbeatTimer = new Timer(TimerCallbackTestData, progress, 0, ShimLayerHelper.HeartBeatTimerConfig);

            // Reset on every call so metadata and categories from an earlier request are not
            // mixed in; GetMetaDataAsync appends to this list.
            DiagMetaData = new List<IDiagnosticDatatypeMetadata>();
            // AddCommodityTestData adds into this dictionary by category name, so it is emptied
            // first to avoid mixing devices from an earlier call.
            ShimLayerHelper._commodityTestData.Clear();

            try
            {
                // Besides returning the per-commodity support information, this call fills
                // DiagMetaData, which the script list below is built from.
                var diagEnumerationData = await GetMetaDataAsync(cancellationToken);

                // Union drops entries that are equal under ScriptData's equality, so a built-in
                // scan script is not listed twice if metadata also supplies it. Every built-in
                // script has a null Argument and a duration estimate of 1500.
                Scripts = DiagMetaData?.SelectMany(metadata => metadata.GetSupportedScripts())
                    .Union(
                    [
                        new ScriptData("idiag.default.scan.script", "Default - Scan", null, 1500),
                        new ScriptData("idiag.full.scan.script", "Full - Scan", null, 1500),
                        new ScriptData("idiag.scheduled.scan.script", "Scheduled - Scan", null, 1500)
                    ])
                    .OrderBy(script => script.Name)
                    .ToList();


                // A script with a null Argument, such as the built-in scans, is reported as not
                // interactive.
                ShimLayerHelper._diagTestData.Scripts = Scripts.Select(script => new ScriptDefinition(script.Key, script.Name, script.Argument?.IsInteractive ?? false, script.DurationEstimate)).ToList();

                // Devices are matched against the tree left in _enumBaseDataSA by the last
                // EnumerateDevicesAsync, and the categories are then listed in order of category
                // name.
                AddCommodityTestData(diagEnumerationData);
                ShimLayerHelper._diagTestData.TestData = ShimLayerHelper._commodityTestData.Values.OrderBy(testData => testData.Category).ToList();
            }
            catch (Exception e)
            {
                Logger.Error("GetTestDataAsync : Error Occurred while processing GetTestDataAsync." + e.ToString() + " ");
            }

            await heartbeatTimer.DisposeAsync();

            Logger.Info("GetTestDataAsync completed.");
            return ShimLayerHelper._diagTestData;
        }

        /// <summary>
        /// Collects each listed type, up to MaxThreadsCount at once, and blocks until all are done.
        /// Each EnumerateCurrDataTypeAsync call logs its own exceptions, so a failing type does not
        /// stop the others. A token that is already cancelled makes this method return without
        /// collecting anything.
        /// </summary>
        public void EnumerateGenericDatatypes(bool force, IEnumerable<Type> enumeationTypes, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = ShimLayerHelper.MaxThreadsCount,
                CancellationToken = cancellationToken
            };

            try
            {
                Parallel.ForEach(enumeationTypes, parallelOptions, (dataType) =>
                {
                    // Each worker waits synchronously on the async collector. Passing null for the
                    // OS nodes sends items to the PCI, multimedia or generic collator depending on
                    // the type.
                    EnumerateCurrDataTypeAsync(force, dataType, null, null, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
                });
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Collects the OS types, then the static list, then the dynamic list, and then adds the
        /// fixed placeholder entries. Any exception is logged and not rethrown, so
        /// EnumerateDevicesAsync goes on to PCI collection with whatever was gathered.
        /// </summary>
        public void EnmumerateOtherModules(bool force, bool isFullEnumeration, CancellationToken cs)
        {
            try
            {
                if (cs.IsCancellationRequested)
                {
                    return;
                }

                // A partial run takes only the first two OS types (SecurityProductInfo and
                // StartupSettingInfo) and drops the last six static and the last two dynamic
                // types; a full run takes every list whole.
                EnumerateOS(force, isFullEnumeration ? _availableOSDataTypeList : _availableOSDataTypeList.Take(2), cs);
                EnumerateGenericDatatypes(force, isFullEnumeration ? _availableDataTypeList : _availableDataTypeList.SkipLast(6), cs);
                EnumerateGenericDatatypes(force, isFullEnumeration ? _availableDynamicDataTypeList : _availableDynamicDataTypeList.SkipLast(2), cs);

                // The placeholder port, status and cable entries are added after collection, so
                // they are in _enumDataSA before PCI matching and conversion run.
                AddAdditionalEntities();
            }
            catch (Exception e)
            {
                Logger.Error($"EnumerateDevicesAsync: Error occured while processing Device Data." + e.ToString() + " ");
            }
        }

        /// <summary>
        /// Resolves each script in the group to a tuple of its key, the metadata's .NET type and
        /// the matching ScriptData. Keys are compared without regard to case. A key that is not in
        /// Scripts is logged and skipped, and a key that no metadata entry supports gets its
        /// Argument filled in but is left out of the result.
        /// </summary>
        public List<(string, Type, ScriptData)> GetDiagTypesFromScriptGroup(ScriptGroup scriptGroup, DiagnosisArgs clientDetail)
        {
            var diagTypes = new List<(string, Type, ScriptData)>();

            foreach (var scriptInfo in scriptGroup.Scripts)
            {
                // Finds the first metadata entry that lists this key among its supported scripts;
                // its TypeName becomes the type in the result.
                var diagMetaData = DiagMetaData.FirstOrDefault(metadata => metadata.GetSupportedScripts().Any(scriptDef => string.Equals(scriptInfo.Key, scriptDef.Key, StringComparison.OrdinalIgnoreCase)));
                var validatedScript = Scripts.FirstOrDefault(scriptDef => string.Equals(scriptInfo.Key, scriptDef.Key, StringComparison.OrdinalIgnoreCase));

                if (validatedScript == null)
                {
                    Logger.Error("RunScriptConfigAsync No script definition found for the script-key: " + scriptInfo.Key + ".");
                    continue;
                }

                // The built-in scan scripts are created with a null Argument, so there is nothing
                // to fill in for them.
                validatedScript.Argument?.SubTests = scriptInfo.SubTests;
                validatedScript.Argument?.AppProcessId = clientDetail.AppProcessId;
                validatedScript.Argument?.AppParentHandle = clientDetail.AppParentHWND;
                validatedScript.Argument?.AppLanguageToken = clientDetail.AppLangToken;
                validatedScript.Argument?.DiagConsumer = DiagConsumerEnum.Ux;

                if(diagMetaData != null)
                {
                    // Type.GetType returns null when TypeName cannot be resolved, so the tuple can
                    // carry a null type.
                    diagTypes.Add((scriptInfo.Key, Type.GetType(diagMetaData.TypeName), validatedScript));
                }
            }

            return diagTypes;
        }

        /// <summary>
        /// Returns false while no scripts are known. For a config whose script has no Argument,
        /// which covers the built-in scans and any key not in Scripts, it returns true only when
        /// the test data holds at least one device. For any other script it returns true.
        /// </summary>
        public bool IsEnumerationCompleted(ScriptConfig config)
        {
            if (Scripts == null || Scripts.Count == 0)
                return false;

            if (Scripts.FirstOrDefault(script => ShimLayerHelper.EqualsIgnoreCase(script.Key, config.Key))?.Argument == null)
            {
                if (ShimLayerHelper._diagTestData.TestData != null)
                {
                    return ShimLayerHelper._diagTestData.TestData.SelectMany(testData => testData.Devices).Any();
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Searches the tree depth-first for a DeviceItemId equal to itemId, ignoring case. It
        /// checks the whole current level before descending into children that have their own
        /// devices, and it returns null for an empty list or when nothing matches.
        /// </summary>
        private static EnumerationData GetDevice(string itemId, IEnumerable<EnumerationData> devices)
        {
            if (devices != null && !devices.Any())
                return null;

            var foundDevice = devices.FirstOrDefault(device => ShimLayerHelper.EqualsIgnoreCase(device.DeviceItemId, itemId));
            if (foundDevice != null)
                return foundDevice;

            foreach (var parentDevice in devices.Where(x => x.Devices?.Count > 0))
            {
                foundDevice = GetDevice(itemId, parentDevice.Devices);
                if (foundDevice != null)
                    return foundDevice;
            }

            return null;
        }

        /// <summary>
        /// Groups the support records from every commodity by ItemId and finds each item's device
        /// in the enumerated tree. It may retype the device from its first diagnostic type, then
        /// files the device under its category with one script definition per distinct diagnostic
        /// type. An item with no device or no category is logged and skipped, and an exception
        /// affects only its own item.
        /// </summary>
        private void AddCommodityTestData(IEnumerable<DiagnosticMetadataEnumerationInfo> diagEnumerationData)
        {
            foreach (var supportGroup in diagEnumerationData.SelectMany(enumData => enumData.Supports).GroupBy(diagSupport => diagSupport.ItemId))
            {
                var itemId = supportGroup.Key;
                try
                {
                    var diagTypes = supportGroup.SelectMany(support => support.DiagnosticType).Distinct();
                    var device = GetDevice(itemId, ShimLayerHelper._enumBaseDataSA.Values);
                    if (device == null)
                    {
                        Logger.Error("Unable to find the telemetry data for " + itemId);
                        continue;
                    }

                    // Only the first distinct diagnostic type decides the mapping. For example,
                    // NetworkDiagnosticType.Wireless maps to WirelessLan, which files the device
                    // under "Communication Devices".
                    var mappedType = MapCommodity(diagTypes.FirstOrDefault());
                    if (mappedType != default(CommodityType))
                    {
                        Logger.Debug($"{itemId} Assigning from {device.DeviceType} to {mappedType}");
                        // The device object comes from the _enumBaseDataSA tree, so this change of
                        // type is also seen by anything that reads the enumeration tree
                        // afterwards.
                        device.DeviceType = mappedType;
                    }

                    var (category, categoryId) = GetCategoryFromCommodity(device.DeviceType);
                    if (category == null)
                    {
                        Logger.Info($"No cateogry found for {device.DeviceType}");
                        continue;
                    }

                    // A category is created by its first device and keeps that device's
                    // CommodityType. For example, if a Speaker device arrives before a Microphone
                    // device, "Audio Devices" records Speaker, and the microphone is only added to
                    // its Devices.
                    if (!ShimLayerHelper._commodityTestData.TryGetValue(category, out CommodityTestData commodityTestData))
                    {
                        commodityTestData = new CommodityTestData()
                        {
                            CommodityType = device.DeviceType,
                            Category = category,
                            CategoryId = categoryId,
                            Devices = new List<DiagDeviceDefinition>()
                        };
                        ShimLayerHelper._commodityTestData.Add(category, commodityTestData);
                    }

                    var deviceDefinition = new DiagDeviceDefinition()
                    {
                        DeviceItemId = itemId,
                        Scripts = diagTypes.Select(diagType => GetScript(diagType)).ToList()
                    };
                    commodityTestData.Devices.Add(deviceDefinition);
                }
                catch (Exception ex)
                {
                    Logger.Info($"AddCommodityTestData Error occurred for {itemId} : {ex}");
                }
            }
        }

        /// <summary>
        /// Finds the first script whose Argument's DiagnosticType equals diagType. object.Equals
        /// compares the boxed enum values by both type and value, and scripts with a null Argument
        /// never match. It returns null when nothing matches.
        /// </summary>
        private ScriptDefinition GetScript(Enum diagType)
        {
            var script = Scripts.FirstOrDefault(metadataScript => object.Equals(metadataScript.Argument?.DiagnosticType, diagType));
            if (script == null)
            {
                Logger.Info($"Unale to find script for {diagType}");
                return null;
            }

            return new ScriptDefinition(script.Key, script.Name, script.Argument.IsInteractive, script.DurationEstimate);
        }

        /// <summary>
        /// Maps a diagnostic type to a commodity by first matching the enum type and then the
        /// value. For example, StatusDiagnosticType.Usb gives USBStatus, and both CUDA variants
        /// give Video. A null input or any value not listed gives Unknown.
        /// </summary>
        private static CommodityType MapCommodity(Enum diagType)
        {
            switch (diagType)
            {
                case DiagTypes.AudioDiagnosticType audioType:
                    return audioType switch
                    {
                        DiagTypes.AudioDiagnosticType.Microphone => CommodityType.Microphone,
                        DiagTypes.AudioDiagnosticType.Speaker => CommodityType.Speaker,
                        _ => CommodityType.Unknown
                    };
                case DiagTypes.NetworkDiagnosticType networkType:
                    return networkType switch
                    {
                        DiagTypes.NetworkDiagnosticType.Ethernet => CommodityType.NetworkCard,
                        DiagTypes.NetworkDiagnosticType.Wireless => CommodityType.WirelessLan,
                        DiagTypes.NetworkDiagnosticType.Wwan => CommodityType.Wwan,
                        _ => CommodityType.Unknown
                    };
                case DiagTypes.StatusDiagnosticType statusType:
                    return statusType switch
                    {
                        DiagTypes.StatusDiagnosticType.Pci => CommodityType.PciStatus,
                        DiagTypes.StatusDiagnosticType.Usb => CommodityType.USBStatus,
                        _ => CommodityType.Unknown
                    };
                case DiagTypes.CudaDiagnosticType cudaType:
                    return cudaType switch
                    {
                        DiagTypes.CudaDiagnosticType.Quick => CommodityType.Video,
                        DiagTypes.CudaDiagnosticType.Extended => CommodityType.Video,
                        _ => CommodityType.Unknown
                    };
                default:
                    return CommodityType.Unknown;
            }
        }

        /// <summary>
        /// Returns the category's display name and its category ID for a commodity type. Any type
        /// not listed here, such as OperatingSystem or Software, gives (null, null), and
        /// AddCommodityTestData then skips that device.
        /// </summary>
        private static (string, string) GetCategoryFromCommodity(CommodityType currType)
        {
            switch (currType)
            {
                case CommodityType.Keyboard:
                case CommodityType.Mouse:
                case CommodityType.Touchpad:
                case CommodityType.Biometric:
                case CommodityType.Stylus:
                case CommodityType.Digitizer:
                case CommodityType.FingerprintReader:
                    return ("Other Devices", "idiag.other.category");
                case CommodityType.USBPorts:
                case CommodityType.BlueTooth:
                case CommodityType.PCI:
                case CommodityType.Battery:
                case CommodityType.System:
                case CommodityType.Cable:
                case CommodityType.Charger:
                case CommodityType.PciBus:
                case CommodityType.PciStatus:
                case CommodityType.USBStatus:
                case CommodityType.DeviceStatus:
                    return ("System Devices", "idiag.system.category");
                case CommodityType.Speaker:
                case CommodityType.Microphone:
                case CommodityType.Audio:
                    return ("Audio Devices", "idiag.audio.category");
                case CommodityType.Monitor:
                case CommodityType.TouchScreen:
                case CommodityType.VideoPort:
                    return ("Video Devices", "idiag.video.category");
                case CommodityType.Video:
                case CommodityType.Nvidia:
                case CommodityType.Amd:
                case CommodityType.VideoCard:
                    return ("Video Card Devices", "idiag.videocard.category");
                case CommodityType.Storage:
                case CommodityType.HardDrive:
                    return ("Storage Devices", "idiag.storage.category");
                case CommodityType.Camera:
                    return ("Camera Devices", "idiag.camera.category");
                case CommodityType.Network:
                case CommodityType.NetworkCard:
                case CommodityType.WirelessLan:
                    return ("Communication Devices", "idiag.communication.category");
                case CommodityType.Memory:
                    return ("Memory Devices", "idiag.physicalmemory.category");
                case CommodityType.StandbyHibernate:
                    return ("Standby//Hibernate", "idiag.standbyhibernate.category");
                case CommodityType.CPU:
                    return ("CPU Devices", "idiag.processor.category");
                case CommodityType.Fan:
                    return ("Thermal Devices", "idiag.thermal.category");
                case CommodityType.Dock:
                    return ("Dock Devices", "idiag.dock.category");
                default:
                    return (null, null);
            }
        }

        /// <summary>
        /// Reports the current counter and then raises it by 10, so the reports run 0, 10, 20 and
        /// so on with no upper bound. It does nothing when the state is not a ProgressData or has
        /// no heartbeat receiver.
        /// </summary>
        private static void TimerCallbackTestData(object indata)
        {
            if (indata is not ProgressData context || context.HeartbeatSend == null)
            {
                return;
            }

            context.HeartbeatSend.Report(context.Counter);
            context.Counter += 10;
        }

        /// <summary>
        /// Reshapes the collected operating-system entry into a parent node and then collects every
        /// given OS type into children of it. The OS entry's Name takes its old Description, and a
        /// BaseSoftwares child replaces all of its existing children. Each OS type then gets its
        /// own node, filled by CollateDataOS. The duplicate-key cleanup runs whether or not the OS
        /// entry was found.
        /// </summary>
        public void EnumerateOS(bool force, IEnumerable<Type> availableOSDataTypes, CancellationToken cancellationToken)
        {
            EnumerationData operatingSystemEnumData, softwareEnumData;
            // nameof concatenation gives the key "OperatingSystemInfoOperatingSystemInfo".
            var osDataKey = $"{nameof(OperatingSystemInfo)}{nameof(OperatingSystemInfo)}";
            var operatingSystemEnumDataBase = ShimLayerHelper._enumDataSA.TryGetValue(osDataKey, out operatingSystemEnumData) ? operatingSystemEnumData : null;

            if (operatingSystemEnumDataBase != null)
            {
                operatingSystemEnumDataBase.Name = operatingSystemEnumDataBase.Description;
                operatingSystemEnumDataBase.Description = nameof(CommodityType.OperatingSystem);

                softwareEnumData = new EnumerationData()
                {
                    Name = "BaseSoftwares",
                    DeviceItemId = "BaseSoftwaresInfo",
                    DeviceId = "Software",
                    Description = "Software",
                    DeviceType = CommodityType.Software,
                    Capability = new List<string> { "Software" },
                    Devices = new List<EnumerationData>()
                };

                // Assigning a new list discards any children the OS entry already had, so after
                // this step BaseSoftwares is its only child until the workers add theirs.
                operatingSystemEnumDataBase.Devices = new List<EnumerationData>
                {
                    softwareEnumData
                };
                operatingSystemEnumDataBase.DeviceType = CommodityType.OperatingSystem;

                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = ShimLayerHelper.MaxThreadsCount,
                    CancellationToken = cancellationToken
                };

                Parallel.ForEach(availableOSDataTypes, parallelOptions, (osDataType) =>
                {
                    // These five types are the same set that CombineOSDataTypes maps to
                    // WindowsServiceInfo.
                    var isSoftware = osDataType == typeof(WindowsUpdateConfigInfo) ||
                        osDataType == typeof(NetworkShareInfo) ||
                        osDataType == typeof(SystemRestorePointInfo) ||
                        osDataType == typeof(StartupSettingInfo) ||
                        osDataType == typeof(WindowsServiceInfo);

                    var enumData = new EnumerationData()
                    {
                        DeviceItemId = osDataType.Name,
                        DeviceType = AssignOSDeviceTypes(osDataType),
                        Capability = new List<string> { osDataType.Name },
                        Devices = new List<EnumerationData>()
                    };


                    // For example, StartupSettingInfo gets DeviceType StartupSetting from
                    // AssignOSDeviceTypes, and so Name "StartupSetting" and DeviceId
                    // "StartupSetting-OSData", and is added directly under the OS node.
                    if (osDataType == typeof(OperatingSystemInfo) || isSoftware)
                    {
                        ShimLayerHelper.GetCommodityCounter(enumData, osDataType);
                        enumData.Name = enumData.DeviceType.ToString();
                        enumData.DeviceId = enumData.DeviceType.ToString() + "-OSData";
                        enumData.Description = enumData.DeviceType.ToString();
                        // Parallel workers add to shared child lists, and both branches lock the
                        // same OS node, so adds to the OS list and to the BaseSoftwares list are
                        // serialized by a single lock.
                        lock (operatingSystemEnumDataBase)
                        {
                            operatingSystemEnumDataBase.Devices.Add(enumData);
                        }
                    }
                    else
                    {
                        // Non-software types such as WebBrowserInfo or BsodEvent all get the
                        // generic name "SoftwareData", and their DeviceType is overwritten with
                        // Software after AssignOSDeviceTypes set it.
                        enumData.Name = "SoftwareData";
                        enumData.DeviceId = "SoftwareData";
                        enumData.Description = "All OS Software Related Data";
                        enumData.DeviceType = CommodityType.Software;
                        lock (operatingSystemEnumDataBase)
                        {
                            softwareEnumData.Devices.Add(enumData);
                        }
                    }

                    // The last argument becomes the root that CollateDataOS registers in
                    // _enumDataSA: the OS node for the five software types, and the BaseSoftwares
                    // node, itself a child of the OS node, for the others.
                    if (isSoftware)
                    {
                        EnumerateCurrDataTypeAsync(force, osDataType, enumData, operatingSystemEnumDataBase, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                    else
                    {
                        EnumerateCurrDataTypeAsync(force, osDataType, enumData, softwareEnumData, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                });

                Logger.Debug($"Collating All OS - SA Data -> Complete !!!!!!!!");
            }

            RemoveDuplicateOsItems();
        }

        /// <summary>
        /// When _enumDataSA holds more than two entries, it keeps only the OS entry and "OEMInfo"
        /// and removes the rest. The roots that CollateDataOS registered under commodity keys are
        /// the OS node or its BaseSoftwares child, so their data stays reachable through the OS
        /// entry. With two entries or fewer nothing is removed.
        /// </summary>
        private static void RemoveDuplicateOsItems()
        {
            if (ShimLayerHelper._enumDataSA.Count > 2)
            {
                var keysToRemove = ShimLayerHelper._enumDataSA.Keys
                    .Where(key => key != $"{nameof(OperatingSystemInfo)}{nameof(OperatingSystemInfo)}" && key != "OEMInfo").ToList();

                foreach (var key in keysToRemove)
                {
                    ShimLayerHelper._enumDataSA.Remove(key);
                }
            }
        }

        /// <summary>
        /// Adds five fixed placeholder entries, for video ports, USB ports, USB status, PCIe status
        /// and cables, whether or not such hardware was reported. They are created without
        /// Properties, and SearchForMatchingDevice skips entries whose Properties is null, so PCI
        /// matching never absorbs them.
        /// </summary>
        private static void AddAdditionalEntities()
        {
            ShimLayerHelper._enumDataSA.Add("VideoPort", new EnumerationData() { DeviceItemId = "VideoPorts", Name = "VideoPort", Description = "Video Port", DeviceType = CommodityType.VideoPort, Capability = new List<string> { "Video Ports" } });
            ShimLayerHelper._enumDataSA.Add("UsbPort", new EnumerationData() { DeviceItemId = "UsbPort_0", Name = "UsbPort", Description = "USB Ports", DeviceType = CommodityType.USBPorts, Capability = new List<string> { "USB Ports" } });
            ShimLayerHelper._enumDataSA.Add("USBStatus", new EnumerationData() { DeviceItemId = "UsbStatus_0", Name = "UsbStatus", Description = "USB Status", DeviceType = CommodityType.USBStatus, Capability = new List<string> { "UsbStatus" } });
            ShimLayerHelper._enumDataSA.Add("PCIStatus", new EnumerationData() { DeviceItemId = "PCIExpress_0", Name = "PCIeStatus", Description = "PCIe Status", DeviceType = CommodityType.PciStatus, Capability = new List<string> { "PCI Status" } });
            ShimLayerHelper._enumDataSA.Add("Cables", new EnumerationData() { DeviceItemId = "Cables_0", Name = "Cables", Description = "Cable", DeviceType = CommodityType.Cable, Capability = new List<string> { "Cable" } });
        }

        /// <summary>
        /// ShimLayerHelper's conversion calls fill _enumDataConverted, which is first cleared so
        /// earlier results do not carry over. When something was converted, the first base entry
        /// becomes the root and receives all converted entries as its Devices, and a fixed sequence
        /// of reshaping steps runs on it. The method returns every base entry, or an empty sequence
        /// when nothing was converted or no base entry exists.
        /// </summary>
        private static IEnumerable<EnumerationData> InitiateConversion()
        {
            Logger.Info("InitiateConversion : Coversion Initiated  : No Of Items => " + ShimLayerHelper._enumDataSA.Count.ToString() + " ");
            ShimLayerHelper._enumDataConverted.Clear();
            ShimLayerHelper.ConvertSystemProperties();
            ShimLayerHelper.ConvertUnitDataType();
            Logger.Info("InitiateConversion : Coversion Successful  : No Of Items => " + ShimLayerHelper._enumDataConverted.Count.ToString() + " ");

            if (ShimLayerHelper._enumDataConverted.Count > 0 && ShimLayerHelper._enumBaseDataSA.Count != 0)
            {
                var systemData = ShimLayerHelper._enumBaseDataSA.ElementAt(0).Value;
                systemData.Devices = ShimLayerHelper._enumDataConverted.Select(item => item.Value).ToList();

                // Only the root's own DateTime properties are passed here; child devices are not
                // included.
                ShimLayerHelper.CheckAndCorrectDateTimeValue(systemData.Properties?.Where(item => item.DataType == PropertyType.DateTime));
                MergeAdditionalDevicesAsSubDevices(systemData);
                ShimLayerHelper.RemoveProperties(systemData);
                ConsolidateOsFilteredSysInfoData(systemData);
                ShimLayerHelper.UpdateDeviceTypesByCapability(systemData);
                ShimLayerHelper.UpdateDeviceTypesByName(systemData);
                // This step runs last so that it sees device types after both UpdateDeviceTypes
                // calls have run, since it selects partitions and hard drives by type.
                MergeDeviceAsSubDevice(systemData);

                return ShimLayerHelper._enumBaseDataSA.Select(item => item.Value).ToList();
            }

            return Enumerable.Empty<EnumerationData>();
        }

        /// <summary>
        /// Moves the root's top-level DrivePartition entries under matching HardDrive devices found
        /// anywhere in the tree. A drive matches when one of the values of its "Partitions"
        /// property contains the partition's drive letter. For example, a partition named "C:"
        /// becomes "C" and is attached to a drive whose Partitions values include a value
        /// containing "C".
        /// </summary>
        private static void MergeDeviceAsSubDevice(EnumerationData mainDevice)
        {
            var sourceDevices = mainDevice.Devices.Where(device => device.DeviceType == CommodityType.DrivePartition);
            var hardDrives = new List<EnumerationData>();
            FindDevicesByType(mainDevice, CommodityType.HardDrive, hardDrives);

            if (sourceDevices.Any() && hardDrives.Count > 0)
            {
                // Every hard drive is paired with every partition, so a partition can be attached
                // to more than one drive when several drives list its letter.
                foreach (var (destination, source) in hardDrives.SelectMany(hardDrive => sourceDevices.Select(partition => (hardDrive, partition))))
                {
                    var driveLetter = source.Name.Replace(":", "");
                    var partitionsIndex = destination.Properties.FindIndex(property => property.Key.Equals("Partitions"));

                    if (partitionsIndex != -1 && destination.Properties[partitionsIndex].Properties.Count > 0
                        && destination.Properties[partitionsIndex].Properties.FindIndex(property => property.Value.Contains(driveLetter)) != -1)
                    {
                        destination.Devices ??= new List<EnumerationData>();
                        destination.Devices.Add(source);
                    }
                }

                // ToList takes a snapshot of the deferred sourceDevices query before removing, so
                // the list being changed is not the one being enumerated. Every top-level
                // partition is removed from the root, including one that no drive claimed.
                sourceDevices.ToList().ForEach(source => mainDevice.Devices.Remove(source));
            }
        }

        /// <summary>
        /// Reduces the converted OperatingSystem node to two children, a "Software" node and the
        /// StartupSettingInfo node. The Software node's children become only the
        /// "software_Firewall" groups taken from SecurityProductInfo. Firewall entries get
        /// Description "Firewall" and startup entries get "StartupSetting". Nothing changes when
        /// the OS node or its BaseSoftwaresInfo child is missing.
        /// </summary>
        private static void ConsolidateOsFilteredSysInfoData(EnumerationData device)
        {
            var operatingSystemData = device.Devices.FirstOrDefault(d => d.DeviceItemId == "OperatingSystem");
            if (operatingSystemData == null)
                return;

            var softwareData = operatingSystemData.Devices.FirstOrDefault(d => d.DeviceItemId == "BaseSoftwaresInfo");
            var startupSettingData = operatingSystemData.Devices.FirstOrDefault(d => d.DeviceItemId == "StartupSettingInfo");
            if (softwareData == null)
                return;

            softwareData.Name = softwareData.Description = softwareData.DeviceItemId = "Software";
            // "software_Firewall" is the group node that ProductTypeParse creates for
            // SecurityProductInfo items whose Type property is Firewall, so its children are the
            // individual firewall products.
            softwareData.Devices = softwareData.Devices.FirstOrDefault(d => d.DeviceItemId == "SecurityProductInfo")?.Devices.Where(d => d.DeviceItemId == "software_Firewall").ToList();

            softwareData.Devices.ForEach(securityProduct =>
            {
                securityProduct.Devices.ForEach(firewall =>
                {
                    firewall.Description = CommodityType.Firewall.ToString();
                });
            });

            startupSettingData?.Devices.ForEach(startupSetting =>
            {
                startupSetting.Description = CommodityType.StartupSetting.ToString();
            });

            operatingSystemData.Devices = new List<EnumerationData> { softwareData, startupSettingData };
        }

        /// <summary>
        /// For CPU and PagingFileInfo entries that occur more than once at the top level, one entry
        /// becomes the parent and the others move under it. The first CPU entry and the last
        /// paging-file entry are the parents. For example, CPU entries [cpu0, cpu1, Cpu_total]
        /// leave cpu0 at the top level with cpu1 and Cpu_total as its children.
        /// </summary>
        private static void MergeAdditionalDevicesAsSubDevices(EnumerationData system)
        {
            // The Where is deferred and evaluated as the foreach runs, after earlier iterations
            // have reassigned system.Devices. Because the two types never overlap, merging the CPU
            // entries does not change the paging-file count.
            var typesToMerge = new List<CommodityType> { CommodityType.CPU, CommodityType.PagingFileInfo }
                .Where(type => system.Devices.Count(device => device.DeviceType == type) > 1);

            foreach (var type in typesToMerge)
            {
                var devices = system.Devices.Where(device => device.DeviceType == type).ToList();

                // An entry with no capability gets its own item ID as its only capability, so none
                // of the merged entries ends up with an empty list.
                devices.Where(device => device.Capability == null || device.Capability.Count == 0).ToList().ForEach(device =>
                {
                    device.Capability ??= new List<string>();
                    device.Capability.Add(device.DeviceItemId);
                });

                devices.ForEach(device => device.Description = device.DeviceType.ToString());

                foreach (var device in devices.Where(device => ShimLayerHelper.EqualsIgnoreCase(device.DeviceItemId, "Cpu_total")))
                {
                    device.Name ??= device.DeviceItemId;
                }

                var parentDevice = type == CommodityType.PagingFileInfo ? devices.Last() : devices.First();
                devices.Remove(parentDevice);
                // Except also yields distinct elements, so the rebuilt top-level list has the
                // moved entries removed and contains no duplicates.
                system.Devices = system.Devices.Except(devices).ToList();

                parentDevice.Devices ??= new List<EnumerationData>();
                parentDevice.Devices.AddRange(devices);
            }
        }

        /// <summary>
        /// Streams every item of one data type from the instrumentation client and sends each item
        /// to one collator. PciSubSystemInfo goes to CollateDataPCI, MultimediaData to
        /// CollateDataMultimedia, and items with an OS node to CollateDataOS. Everything else goes
        /// to ShimLayerHelper.CollateData. Exceptions are logged and not thrown, and cancellation
        /// between items ends the loop quietly.
        /// </summary>
        private async Task EnumerateCurrDataTypeAsync(bool force, Type type, EnumerationData enumOSData = null, EnumerationData enumRootNode = null, CancellationToken cs = default)
        {
            try
            {
                if (cs.IsCancellationRequested) {  return; }

                // ItemId.All asks for every instance of the type, and the span from GetTimeSpan
                // depends on whether the caller forced the run.
                await foreach (StampedCollectionDatatypeItem diagnosisData in ShimLayerHelper._instrumentationClient.CollectDatatypeAsync(type, ItemId.All, GetTimeSpan(force), cs))
                {                    
                    if (cs.IsCancellationRequested) {  return; }

                    var itemId = ShimLayerHelper.ConvertToString(diagnosisData.ItemId);
                    if (type == typeof(PciSubSystemInfo))
                    {
                        CollateDataPCI(typeof(PciSubSystemInfo), diagnosisData.Value, itemId, true);
                    }
                    else if (type == typeof(MultimediaData))
                    {
                        CollateDataMultimedia(type, diagnosisData.Value, itemId);
                    }
                    else if (enumOSData != null)
                    {
                        CollateDataOS(type, diagnosisData.Value, itemId, enumOSData, enumRootNode);
                    }
                    else
                    {
                        ShimLayerHelper.CollateData(type, diagnosisData.Value, itemId);
                    }
                }                
            }
            catch (Exception error)
            {
                Logger.Error($"EnumerateCurrDataTypeAsync : Exception Raised While Collecting DataTypes Information\nType : {type}\n{error}");
            }
            finally
            {
                Logger.Debug($"EnumerateCurrDataTypeAsync - Collating Data completed for type :{type}");
            }
        }

        /// <summary>
        /// A forced run maps to TimeSpan.Zero and any other run to TimeSpan.MaxValue, the two
        /// extreme values passed to CollectDatatypeAsync.
        /// </summary>
        private static TimeSpan GetTimeSpan(bool isForce)
        {
            if (isForce)
            {
                return TimeSpan.Zero;
            }
            else
            {
                return TimeSpan.MaxValue;
            }
        }

        /// <summary>
        /// Reduces every OS type to one of two types for lookup: the five software types become
        /// WindowsServiceInfo and all others become WebBrowserInfo. For example,
        /// SecurityProductInfo becomes WebBrowserInfo, which makes GetOSTypeData read its "Type"
        /// property for grouping.
        /// </summary>
        private static Type CombineOSDataTypes(Type type)
        {
            if (type == typeof(WindowsUpdateConfigInfo) ||
                type == typeof(NetworkShareInfo) ||
                type == typeof(SystemRestorePointInfo) ||
                type == typeof(StartupSettingInfo) ||
                type == typeof(WindowsServiceInfo))
            {
                type = typeof(WindowsServiceInfo);
            }
            else
            {
                type = typeof(WebBrowserInfo);
            }

            return type;
        }

        /// <summary>
        /// Groups OS items by product type under the per-type node and returns whether the caller
        /// should still add enumData itself. With a null product type it returns true and changes
        /// nothing. For example, the first Firewall item turns into a group node
        /// "software_Firewall" holding a copy of itself and returns true. A later Firewall item is
        /// copied into that existing group and returns false.
        /// </summary>
        private static bool ProductTypeParse(string productType, EnumerationData operatingSystemEnumData, EnumerationData enumData)
        {
            bool updateBase = true;
            int deviceIndex = 0;

            if (productType != null)
            {
                while (deviceIndex != operatingSystemEnumData.Devices.Count)
                {
                    var itemCopy = default(EnumerationData);
                    if (operatingSystemEnumData.Devices.ElementAt(deviceIndex).Name == productType)
                    {
                        // The group receives a copy made by CloneClassMembers, and enumData is
                        // then pointed at the existing group node, so the new item itself is not
                        // added anywhere else.
                        itemCopy = enumData.CloneClassMembers();

                        enumData = operatingSystemEnumData.Devices.ElementAt(deviceIndex);
                        enumData.Devices.Add(itemCopy);
                        updateBase = false;
                        break;
                    }
                    deviceIndex++;
                }

                // The index equals the count only when the loop ran to the end without a match; a
                // match leaves the loop early with a smaller index.
                if (operatingSystemEnumData.Devices.Count == deviceIndex)
                {
                    var itemCopy = enumData.CloneClassMembers();
                    // Selecting into a new list gives the copy its own Properties list, so the
                    // Clear on the next line leaves the copy's properties in place.
                    itemCopy.Properties = enumData.Properties.Select(property => property).ToList();

                    enumData.Properties.Clear();
                    enumData.Name = productType;
                    enumData.DeviceId = productType;
                    enumData.DeviceItemId = "software_" + productType;
                    enumData.Description = productType;
                    enumData.Capability.Add(productType);
                    // A DeviceType of 0 is replaced with InstalledApplication; any other type the
                    // item already had is kept.
                    enumData.DeviceType = enumData.DeviceType != 0 ? enumData.DeviceType : CommodityType.InstalledApplication;

                    if (enumData.Devices == null)
                    {
                        enumData.Devices = new List<EnumerationData>();
                    }

                    enumData.Devices.Add(itemCopy);
                }

                Logger.Info($"ProductTypeParse: {productType},{operatingSystemEnumData.Name},{enumData.Name},{updateBase}");
            }
            else
            {
                Logger.Info($" ProductTypeParse: {productType},{operatingSystemEnumData.Name},{enumData.Name},{updateBase}");
            }
            return updateBase;
        }

        /// <summary>
        /// Adds the item to the per-type node only when ProductTypeParse did not fold it into an
        /// existing group, and fills its capability list from its properties first.
        /// </summary>
        private static void UpdateOSBaseData(bool updateBase, EnumerationData operatingSystemEnumData, EnumerationData enumData)
        {
            if (updateBase)
            {
                ShimLayerHelper.FillCapabilityFromProperty(enumData);
                operatingSystemEnumData.Devices.Add(enumData);
            }
        }

        /// <summary>
        /// Collects every node of the given type depth-first, including the starting node itself,
        /// in pre-order.
        /// </summary>
        private static void FindDevicesByType(EnumerationData device, CommodityType deviceType, List<EnumerationData> desiredDeviceList)
        {
            if (device.DeviceType == deviceType)
            {
                desiredDeviceList.Add(device);
            }

            if (device.Devices != null && device.Devices.Count > 0)
            {
                device.Devices.ForEach(d =>
                {
                    FindDevicesByType(d, deviceType, desiredDeviceList);
                });
            }
        }

        /// <summary>
        /// Turns one OS item into a node and attaches it under its per-type node. The node's
        /// DeviceType is NetworkShare when the parent is the NetworkShares node, and otherwise
        /// comes from the item's own type. An item whose mapped type matches no entry in
        /// _commodityTypes is dropped.
        /// </summary>
        private static void CollateDataOS(Type type, IMessage message, string itemId, EnumerationData operatingSystemEnumData, EnumerationData operatingSystemEnumDataBase)
        {
            try
            {
                var enumData = new EnumerationData();
                // The device type is computed from the original type before CombineOSDataTypes
                // replaces the type on the next line; afterwards only WindowsServiceInfo or
                // WebBrowserInfo remain.
                enumData.DeviceType = (operatingSystemEnumData != null && operatingSystemEnumData.DeviceType == CommodityType.NetworkShares) ? CommodityType.NetworkShare : AssignOSDeviceTypes(type);

                type = CombineOSDataTypes(type);

                // type.ToString() is the full type name including its namespace, and FindIndex
                // returns the first _commodityTypes entry that appears anywhere in that name.
                var commodityIndex = ShimLayerHelper._commodityTypes.FindIndex(x => type.ToString().Contains(x, StringComparison.OrdinalIgnoreCase));

                if (commodityIndex != -1)
                {
                    enumData.Capability = new List<string>();
                    enumData.Properties = new List<Property>();
                    enumData.DeviceItemId = itemId;
                    enumData.DeviceId = itemId;
                    bool updateBase = true;

                    ShimLayerHelper.GetSystemBaseProperties(enumData, message);
                    ShimLayerHelper.UpdateSysPropertyInfo(type, enumData);

                    var productType = GetOSTypeData(type, enumData);
                    updateBase = ProductTypeParse(productType, operatingSystemEnumData, enumData);

                    try
                    {
                        // The shared mutex serializes additions coming from the parallel OS
                        // workers. The wait gives up after 10 seconds.
                        ShimLayerHelper._collateMutex.WaitOne(10000);
                        UpdateOSBaseData(updateBase, operatingSystemEnumData, enumData);
                        // TryAdd keeps the first root registered under a commodity key. Later
                        // items of the same mapped type add nothing here, because their root is
                        // already in the tree.
                        ShimLayerHelper._enumDataSA.TryAdd(ShimLayerHelper._commodityTypes[commodityIndex], operatingSystemEnumDataBase);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"CollateDataOS Exception raised while collating OS Data:{ex}");
                    }
                    finally
                    {
                        ShimLayerHelper._collateMutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"CollateDataOS Exception raised While Collating OS Data:{ex}");
            }
        }

        /// <summary>
        /// Any type not listed, such as OsBootInfo or BsodEvent, falls through to Software.
        /// </summary>
        private static CommodityType AssignOSDeviceTypes(Type type)
        {
            if (type == typeof(WindowsUpdateConfigInfo)) { return CommodityType.WindowsUpdate; }
            if (type == typeof(NetworkShareInfo)) { return CommodityType.NetworkShares; }
            if (type == typeof(SystemRestorePointInfo)) { return CommodityType.SystemRestorePoints; }
            if (type == typeof(StartupSettingInfo)) { return CommodityType.StartupSetting; }
            if (type == typeof(WindowsServiceInfo)) { return CommodityType.Service; }
            if (type == typeof(WebBrowserInfo)) { return CommodityType.WebBrowser; }
            if (type == typeof(SecurityProductInfo)) { return CommodityType.VirusScanner; }
            if (type == typeof(InstalledApplicationInfo)) { return CommodityType.InstalledApplication; }
            return CommodityType.Software;
        }

        /// <summary>
        /// Walks each child of the new PCI node through IterateChildPCI. The outer loop repeats the
        /// pass as many times as _enumDataSA has entries and re-reads the count each time, so
        /// entries removed during a pass shorten the loop.
        /// </summary>
        private static void UpdateChildPCIData(EnumerationData enumData, bool removedCommonItems)
        {
            int count = 0;
            while (count < ShimLayerHelper._enumDataSA.Count)
            {
                var parentData = enumData;
                if (parentData != null)
                {
                    for (int itemsCount = 0; itemsCount != parentData.Devices.Count; itemsCount++)
                    {
                        var itemData = parentData.Devices.ElementAt(itemsCount);
                        if (itemData != null)
                        {
                            IterateChildPCI(itemData, removedCommonItems);
                        }
                    }
                }
                count++;
            }
        }

        /// <summary>
        /// Builds a PCI node from one PciSubSystemInfo message and merges disk properties. If
        /// _enumDataSA has entries, its children are matched against them, and matched entries are
        /// folded in and removed. The PCI node is stored under the commodity name plus itemId only
        /// when _enumDataSA still has entries and the key is not taken, so a repeated item keeps
        /// the first node.
        /// </summary>
        private void CollateDataPCI(Type type, IMessage message, string itemId, bool removedCommonItems)
        {
            var commodityIndex = ShimLayerHelper._commodityTypes.FindIndex(x => type.ToString().Contains(x, StringComparison.OrdinalIgnoreCase));

            if (commodityIndex != -1)
            {
                var enumData = new EnumerationData()
                {
                    Capability = new List<string>() { "PCI Bus" },
                    Properties = new List<Property>(),
                    DeviceItemId = itemId,
                    DeviceId = itemId,
                    DeviceType = CommodityType.PCI
                };

                GetPCIBaseProperties(enumData, message);

                MergeDiskProperties();

                try
                {
                    if (ShimLayerHelper._enumDataSA.Count > 0)
                    {
                        UpdateChildPCIData(enumData, removedCommonItems);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"CollateDataPCI : Exception raised While Collating PCI Child Devices:{ex}");
                }
                finally
                {
                    if (ShimLayerHelper._enumDataSA.Count > 0)
                    {
                        ShimLayerHelper.UpdateSysPropertyInfo(type, enumData);
                        if (!ShimLayerHelper._enumDataSA.ContainsKey(ShimLayerHelper._commodityTypes[commodityIndex] + itemId))
                        {
                            ShimLayerHelper.FillCapabilityFromProperty(enumData);
                            ShimLayerHelper._enumDataSA.Add(ShimLayerHelper._commodityTypes[commodityIndex] + itemId, enumData);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the properties of each Disk entry onto the Storage entry with the same
        /// DeviceItemId, then removes the related "Smart" and "Nvme" keys. For example, Storage
        /// "Disk0" takes the union of its own properties and Disk "Disk0"'s properties, and the
        /// keys "SmartDisk0" and "NvmeDisk0" are removed.
        /// </summary>
        private static void MergeDiskProperties()
        {
            var storageDevices = ShimLayerHelper._enumDataSA.Values.Where(d => d.DeviceType == CommodityType.Storage).ToList();
            var diskDevices = ShimLayerHelper._enumDataSA.Values.Where(d => d.DeviceType == CommodityType.Disk).ToList();

            foreach (var device in storageDevices)
            {

                var matchingDisks = diskDevices.Where(d => d.DeviceItemId == device.DeviceItemId);
                if (matchingDisks.Any())
                {
                    device.Properties = device.Properties.Union(matchingDisks.SelectMany(x => x.Properties)).ToList();
                    ShimLayerHelper._enumDataSA.Remove("Smart" + device.DeviceItemId);
                    ShimLayerHelper._enumDataSA.Remove("Nvme" + device.DeviceItemId);
                }
            }
        }

        /// <summary>
        /// Returns a product type only for WebBrowserInfo, which CombineOSDataTypes also uses for
        /// SecurityProductInfo and the other non-software OS types. It takes the first value of the
        /// first "Type" property and strips the JSON-style brackets and quotes; for example, [
        /// "Firewall" ] becomes Firewall. It returns null when there is no such property.
        /// </summary>
        public static string GetOSTypeData(Type type, EnumerationData enumData)
        {
            if (type == typeof(WebBrowserInfo))
            {
                for (int count = 0; enumData.Properties.Count != count; count++)
                {
                    if (enumData.Properties.ElementAt(count).Key == "Type")
                    {
                        return enumData.Properties.ElementAt(count).Value.ElementAt(0).Replace("[ \"", string.Empty).Replace("\" ]", string.Empty);
                    }
                }

                return null;
            }
            return null;
        }

        /// <summary>
        /// Removes from _enumDataSA the first key whose value is the same object as the absorbed
        /// entry, compared with ==. An entry already removed finds no key, because FirstOrDefault
        /// then returns a pair with a null Key, and nothing happens. Nothing is removed at all when
        /// removeCommonItems is false.
        /// </summary>
        private static void DeleteRepeatedItems(List<EnumerationData> dataToDelete, bool removeCommonItems)
        {
            if (!removeCommonItems)
                return;

            foreach (var itemDel in dataToDelete)
            {
                var keyValuePairToRemove = ShimLayerHelper._enumDataSA.FirstOrDefault(kvp => kvp.Value == itemDel);
                if (keyValuePairToRemove.Key != null)
                {
                    ShimLayerHelper._enumDataSA.Remove(keyValuePairToRemove.Key);
                }
            }
        }

        /// <summary>
        /// Walks the PCI subtree post-order, so children are matched before their parent. A leaf is
        /// matched only when its DeviceItemId is non-empty, while an inner node is always searched.
        /// Entries that match are merged into the node and, when requested, removed from
        /// _enumDataSA.
        /// </summary>
        private static void IterateChildPCI(EnumerationData enumData, bool removeCommonItems)
        {
            if (enumData.Devices == null || enumData.Devices.Count == 0)
            {
                var currDeviceItemId = enumData.DeviceItemId;
                if (currDeviceItemId != null && currDeviceItemId != string.Empty && ShimLayerHelper._enumDataSA.Count > 0)
                {
                    // The search runs on a snapshot list of the values, so the deletions that
                    // follow do not change the collection being searched.
                    List<EnumerationData> dataToDelete = SearchForMatchingDevice(ShimLayerHelper._enumDataSA.Select(item => item.Value).ToList(), currDeviceItemId, enumData);
                    DeleteRepeatedItems(dataToDelete, removeCommonItems);
                }
            }
            else
            {
                int counter;
                for (counter = 0; counter != enumData.Devices.Count; counter++)
                {
                    IterateChildPCI(enumData.Devices.ElementAt(counter), removeCommonItems);
                }

                var currDeviceItemId = enumData.DeviceItemId;
                if (ShimLayerHelper._enumDataSA.Count > 0)
                {
                    List<EnumerationData> dataToDelete = SearchForMatchingDevice(ShimLayerHelper._enumDataSA.Select(item => item.Value).ToList(), currDeviceItemId, enumData);

                    DeleteRepeatedItems(dataToDelete, removeCommonItems);
                }
            }
        }

        /// <summary>
        /// Turns one nested protobuf message into a new child node of enumData and fills it from
        /// the fields in field-number order. Map fields are skipped, repeated fields are handed to
        /// PciRepeatedProtoParse, message fields to CreateProtoFieldMessage and scalar fields to
        /// CreateProtoFieldNormal.
        /// </summary>
        private void GetPCIBasePropertiesRepeated(EnumerationData enumData, IMessage protobufMessage)
        {
            if (protobufMessage == null)
                return;

            var enumInternal = new EnumerationData() { Properties = new List<Property>() };

            if (enumData != null)
            {
                if (enumData.Devices == null)
                {
                    enumData.Devices = new List<EnumerationData>();
                }
                enumData.Devices.Add(enumInternal);
            }

            foreach (var field in protobufMessage.Descriptor.Fields.InFieldNumberOrder())
            {
                if (field.IsMap)
                {
                    continue;
                }

                if (field.IsRepeated)
                {
                    PciRepeatedProtoParse(field, protobufMessage, enumInternal, enumData);
                }
                else
                {
                    if (field.FieldType == FieldType.Message)
                    {
                        CreateProtoFieldMessage(field, protobufMessage, enumInternal);
                    }
                    else
                    {
                        CreateProtoFieldNormal(field, protobufMessage, enumInternal);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the property for the first element of a repeated scalar field, named after the
        /// field and typed from the element's runtime type by ShimLayerHelper.GetDataType. A null
        /// element becomes an empty string of type String. The finally adds the property even after
        /// an exception, unless it is named seconds or nanos, the field names of the protobuf
        /// Timestamp and Duration messages.
        /// </summary>
        private static void GetPCIRepeatedNonMessage(FieldDescriptor field, object repeatedFieldValue, EnumerationData enumInternal)
        {
            var prop = new Property();
            try
            {
                prop.Key = field.Name;
                prop.Name = field.Name;

                if (repeatedFieldValue != null)
                {
                    var dataType = repeatedFieldValue.GetType().ToString();
                    ShimLayerHelper.GetDataType(prop, dataType);
                }

                prop.Value ??= new List<string>();
                prop.Value.Add(repeatedFieldValue == null ? string.Empty : repeatedFieldValue.ToString());
                prop.DataType = repeatedFieldValue == null ? PropertyType.String : prop.DataType;
            }
            catch (Exception ex)
            {
                Logger.Error($"GetPCIBasePropertiesRepeated: Exception raised While fetching Repeated Properties Exception:{ex}");
            }
            finally
            {
                if (prop.Name != "seconds" && prop.Name != "nanos")
                {
                    enumInternal.Properties.Add(prop);
                    enumInternal.DeviceType = CommodityType.PCI;
                }
            }
        }

        /// <summary>
        /// The first element of a repeated scalar field creates its property, and each later
        /// element is appended to the last property. For example, values ["a", "b", "c"] become one
        /// property with three values. The returned count lets the caller carry this state across
        /// elements.
        /// </summary>
        private static int IteratePCIRepeatedInternal(int currCount, FieldDescriptor field, object repeatedFieldValue, EnumerationData enumInternal)
        {
            if (currCount == 0)
            {
                GetPCIRepeatedNonMessage(field, repeatedFieldValue, enumInternal);
                currCount++;
            }
            else
            {
                enumInternal.Properties.LastOrDefault()?.Value.Add(repeatedFieldValue == null ? string.Empty : repeatedFieldValue.ToString());
            }

            return currCount;
        }

        /// <summary>
        /// Message elements become children of enumData's last child, which is the node
        /// GetPCIBasePropertiesRepeated just created for the enclosing message. Scalar elements are
        /// collected into one property of that node.
        /// </summary>
        private void PciRepeatedProtoParse(FieldDescriptor field, IMessage protobufMessage, EnumerationData enumInternal, EnumerationData enumData)
        {
            var repeatedFieldValues = field.Accessor.GetValue(protobufMessage) as System.Collections.IList;

            if (repeatedFieldValues == null)
                return;

            var repeatedInternalCount = 0;

            foreach (var repeatedFieldValue in repeatedFieldValues)
            {
                if (repeatedFieldValue is IMessage)
                {
                    GetPCIBasePropertiesRepeated(enumData.Devices.LastOrDefault(), repeatedFieldValue as IMessage);
                }
                else
                {
                    repeatedInternalCount = IteratePCIRepeatedInternal(repeatedInternalCount, field, repeatedFieldValue, enumInternal);
                }
            }
        }

        /// <summary>
        /// Handles a singular message-typed field. The names Name, Description, DeviceInstanceID,
        /// Manufacturer and Capability set the node's matching members, and any other name becomes
        /// a property through HandleDefaultProtoData. Failures are logged, and the node is left as
        /// it was.
        /// </summary>
        private static void CreateProtoFieldMessage(FieldDescriptor field, IMessage protobufMessage, EnumerationData enumInternal)
        {
            try
            {
                var fieldName = field.Accessor.Descriptor.Name;
                var fieldValue = field.Accessor.GetValue(protobufMessage);

                if (fieldValue != null)
                {
                    switch (fieldName)
                    {
                        case "Name":
                            enumInternal.Name = fieldValue.ToString(); break;
                        case "Description":
                            enumInternal.Description = fieldValue.ToString(); break;
                        case "DeviceInstanceID":
                            enumInternal.DeviceItemId = fieldValue.ToString(); break;
                        case "Manufacturer":
                            enumInternal.Manufacturer = fieldValue.ToString(); break;
                        case "Capability":
                            enumInternal.Capability = new List<string>((List<string>)fieldValue); break;
                        default:
                            HandleDefaultProtoData(new Property(), fieldName, fieldValue, enumInternal); break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"GetPCIBasePropertiesRepeated: Exception raised While fetching Properties Exception:{ex}");
            }
        }

        /// <summary>
        /// Adds a single-valued property named after the field, using the value's ToString() and a
        /// data type taken from its runtime type. The finally adds it even after a failure unless
        /// the name is seconds or nanos. It also creates the Properties list when it is missing and
        /// marks the node as PCI.
        /// </summary>
        private static void HandleDefaultProtoData(Property prop, string fieldName, object fieldValue, EnumerationData enumInternal)
        {
            try
            {
                prop.Key = fieldName;
                prop.Name = fieldName;

                if (fieldValue != null)
                {
                    var dataType = fieldValue.GetType().ToString();
                    ShimLayerHelper.GetDataType(prop, dataType);

                    if (prop.Value == null)
                    {
                        prop.Value = new List<string>();
                    }
                    prop.Value.Add(fieldValue.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"GetPCIBasePropertiesRepeated: Exception raised While fetching Properties Exception:{ex}");
            }
            finally
            {
                if (prop.Name != "seconds" && prop.Name != "nanos")
                {
                    if (enumInternal.Properties == null)
                    {
                        enumInternal.Properties = new List<Property>();
                    }
                    enumInternal.Properties.Add(prop);
                    enumInternal.DeviceType = CommodityType.PCI;
                }
            }
        }

        /// <summary>
        /// The property is passed to ShimLayerHelper.ParseType and then added unless it is named
        /// seconds or nanos. The returned name and value are used only for the debug log.
        /// </summary>
        private static void CreateProtoFieldNormal(FieldDescriptor field, IMessage protobufMessage, EnumerationData enumInternal)
        {
            var prop = new Property();

            try
            {
                (var fieldName, var fieldValue) = ShimLayerHelper.ParseType(field, protobufMessage, prop);

                if (fieldValue != null && fieldName != null)
                {
                    Logger.Debug($"FieldValue : {fieldValue}, FieldName : {fieldName}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"GetPCIBasePropertiesRepeated: Exception raised While fetching Repeated Properties  Exception:{ex}");
            }
            finally
            {
                if (prop.Name != "seconds" && prop.Name != "nanos")
                {
                    enumInternal.Properties.Add(prop);
                }
            }
        }

        /// <summary>
        /// Consecutive values of the same field are appended to the last property; a different
        /// field name starts a new property. For example, three values of one field followed by one
        /// value of another give two properties with three and one values. The returned name is
        /// carried by the caller into the next call.
        /// </summary>
        private static string HandlePropertyParsePciInternal(object repeatedFieldValue, string currRepeatedFieldName, EnumerationData enumData, FieldDescriptor field)
        {
            if (currRepeatedFieldName == field.Name)
            {
                enumData.Properties.LastOrDefault()?.Value.Add(repeatedFieldValue.ToString());
            }
            else
            {
                currRepeatedFieldName = field.Name;
                var currProp = new Property() { Value = new List<string>() };
                enumData.Properties.Add(currProp);
                currProp.Name = currProp.Key = field.Name;
                enumData.Properties.LastOrDefault()?.Value.Add(repeatedFieldValue.ToString());
            }

            return currRepeatedFieldName;
        }

        /// <summary>
        /// Reads a top-level PCI message into enumData, in field-number order. Repeated fields
        /// become grouped properties or child nodes. Singular fields go through
        /// ShimLayerHelper.SystemPropertiesTypeParse, and the nested messages it returns are walked
        /// recursively into the same node, so their fields are flattened onto it.
        /// </summary>
        private void GetPCIBaseProperties(EnumerationData enumData, IMessage protobufMessage)
        {
            if (protobufMessage == null)
                return;

            var currRepeatedFieldName = string.Empty;
            foreach (var field in protobufMessage.Descriptor.Fields.InFieldNumberOrder())
            {
                if (field.IsRepeated)
                {
                    var repeatedFieldValues = field.Accessor.GetValue(protobufMessage) as System.Collections.IList;

                    if (repeatedFieldValues == null)
                        continue;

                    currRepeatedFieldName = HandlePciInternalRepeatedMessage(field, repeatedFieldValues, enumData, currRepeatedFieldName);
                }
                else
                {
                    var fieldValue = ShimLayerHelper.SystemPropertiesTypeParse(field, protobufMessage, enumData);

                    if (field.FieldType == FieldType.Message)
                    {
                        GetPCIBaseProperties(enumData, fieldValue as IMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Each element of a repeated message field becomes a child node; an element that is not an
        /// IMessage, and every element of a scalar field, is added as a property value grouped by
        /// field name.
        /// </summary>
        private string HandlePciInternalRepeatedMessage(FieldDescriptor field, System.Collections.IList repeatedFieldValues, EnumerationData enumData, string currRepeatedFieldName)
        {
            foreach (var repeatedFieldValue in repeatedFieldValues)
            {
                if (field.FieldType == FieldType.Message)
                {
                    if (repeatedFieldValue is IMessage)
                    {
                        GetPCIBasePropertiesRepeated(enumData, repeatedFieldValue as IMessage);
                    }
                    else
                    {
                        currRepeatedFieldName = HandlePropertyParsePciInternal(repeatedFieldValue, currRepeatedFieldName, enumData, field);
                    }
                }
                else
                {
                    currRepeatedFieldName = HandlePropertyParsePciInternal(repeatedFieldValue, currRepeatedFieldName, enumData, field);
                }
            }

            return currRepeatedFieldName;
        }

        /// <summary>
        /// Returns the value that PCI matching compares against: the first value of a property
        /// whose key contains DeviceInstanceId or DeviceID, or DeviceKey for entries whose item ID
        /// starts with "Monitor_". It returns null for a property without values and for any entry
        /// whose item ID matches WebCamFix.WebCamRegEx, which excludes those entries from matching.
        /// </summary>
        private static string GetPropertyToMatch(Property currProp, string deviceItemId)
        {
            if (currProp.Value == null)
                return null;

            if (WebCamFix.WebCamRegEx().IsMatch(deviceItemId))
                return null;

            if (ShimLayerHelper.ContainsIgnoreCase(currProp.Key, "DeviceInstanceId")
                     || ShimLayerHelper.ContainsIgnoreCase(currProp.Key, "DeviceID")
                     || (ShimLayerHelper.ContainsIgnoreCase(currProp.Key, "DeviceKey")) && deviceItemId.StartsWith("Monitor_", StringComparison.OrdinalIgnoreCase))
            {
                return currProp.Value.ElementAt(0);
            }

            return null;
        }

        /// <summary>
        /// Copies the first value of well-known property keys onto the node's own members:
        /// Description, Manufacturer, Model or MakeModel, DeviceID and DeviceInstanceID. Capability
        /// copies the whole value list. Keys are matched exactly, and when a key appears twice, the
        /// later property wins.
        /// </summary>
        private static void FillMatchingFields(EnumerationData updateProp)
        {
            for (int propCount = 0; updateProp.Properties.Count != propCount; propCount++)
            {
                var keyValue = updateProp.Properties.ElementAt(propCount).Key;
                var keyCollection = updateProp.Properties.ElementAt(propCount).Value;

                if (keyValue != null && keyCollection != null && keyCollection.Count > 0)
                {
                    var firstKey = keyCollection.FirstOrDefault();

                    switch (keyValue)
                    {
                        case "Description":
                            {
                                updateProp.Description = firstKey;
                                break;
                            }
                        case "Manufacturer":
                            {
                                updateProp.Manufacturer = firstKey;
                                break;
                            }
                        case "Model":
                        case "MakeModel":
                            {
                                updateProp.Model = firstKey;
                                break;
                            }
                        case "DeviceID":
                            {
                                updateProp.DeviceId = firstKey;
                                break;
                            }
                        case "DeviceInstanceID":
                            {
                                updateProp.DeviceItemId = firstKey;
                                break;
                            }
                        case "Capability":
                            {
                                updateProp.Capability = new List<string>(keyCollection);
                                break;
                            }
                        default: continue;
                    }
                }
            }
        }

        /// <summary>
        /// Treats a collected entry as the same device when the search ID and the property value
        /// are equal or either contains the other. For example, "ab" matches "xaby". On a match,
        /// each of the entry's properties is either merged into the node's property with the same
        /// key or appended. The entry's identity may then pass to the node, and the entry is queued
        /// for deletion.
        /// </summary>
        private static void FillMatchingProperty(List<EnumerationData> listOfDelData, string searchParameter, string propDataToMatch, EnumerationData baseDeviceData, EnumerationData updateProp)
        {
            if (propDataToMatch != null && searchParameter != string.Empty && propDataToMatch != string.Empty)
            {
                var propList = baseDeviceData.Properties;
                if (ShimLayerHelper.EqualsIgnoreCase(searchParameter, propDataToMatch) || ShimLayerHelper.ContainsIgnoreCase(propDataToMatch, searchParameter) || ShimLayerHelper.ContainsIgnoreCase(searchParameter, propDataToMatch))
                {
                    for (int baseCount = 0; baseCount != baseDeviceData.Properties.Count; baseCount++)
                    {
                        int updateCount = 0;
                        bool newProp = true;
                        while (updateCount != updateProp.Properties.Count)
                        {
                            if (updateProp.Properties.ElementAt(updateCount).Key == propList.ElementAt(baseCount).Key)
                            {
                                newProp = false;
                                MergeProperties(updateProp, updateCount, baseDeviceData, baseCount);
                                break;
                            }
                            updateCount++;
                        }
                        if (newProp)
                        {
                            updateProp.Properties.Add(propList.ElementAt(baseCount));
                        }
                    }

                    UpdatePciDeviceItemId(baseDeviceData, updateProp);
                    // The same entry can be queued more than once when several of its properties
                    // match; DeleteRepeatedItems finds no key for it after the first removal.
                    listOfDelData.Add(baseDeviceData);
                    FillMatchingFields(updateProp);
                }
            }
        }

        /// <summary>
        /// Replaces the destination's value list with the union of both lists when the key allows
        /// merging. For example, [A, B] and [B, C] give [A, B, C]. Any other key is left unchanged.
        /// </summary>
        private static void MergeProperties(EnumerationData destination, int destinationIndex, EnumerationData source, int sourceIndex)
        {
            if (destination == null || !CanPropertiesMerged(destination, destinationIndex, source.DeviceType))
                return;

            var sourceValues = source.Properties.ElementAt(sourceIndex).Value;
            var destinationValues = destination.Properties.ElementAt(destinationIndex).Value;
            destination.Properties.ElementAt(destinationIndex).Value = destinationValues.Union(sourceValues).ToList();
        }

        /// <summary>
        /// Capability values always merge. HardwareIds merge only when the source entry is USBData.
        /// </summary>
        private static bool CanPropertiesMerged(EnumerationData destinationItem, int destinationIndex, CommodityType deviceType)
        {
            var destPropertyKey = destinationItem?.Properties.ElementAt(destinationIndex).Key.ToUpperInvariant();
            return destPropertyKey != null && (ShimLayerHelper.EqualsIgnoreCase(destPropertyKey, "CAPABILITY")
                || (ShimLayerHelper.EqualsIgnoreCase(destPropertyKey, "HARDWAREIDS") && deviceType == CommodityType.USBData));
        }

        /// <summary>
        /// Usually the node takes the matched entry's DeviceItemId and DeviceType. The exception is
        /// a Bluetooth, Biometric or Network node matched to a USBData entry, which keeps its own
        /// identity. A USBData node matched to one of those three types also takes the entry's
        /// Description property. For example, a PCI child matched to a Network entry becomes a
        /// Network device with that entry's ID.
        /// </summary>
        private static void UpdatePciDeviceItemId(EnumerationData baseDeviceData, EnumerationData updateProp)
        {
            if (baseDeviceData == null)
                return;

            if (updateProp.DeviceType == CommodityType.USBData)
            {
                if (baseDeviceData.DeviceType == CommodityType.BlueTooth || baseDeviceData.DeviceType == CommodityType.Biometric || baseDeviceData.DeviceType == CommodityType.Network)
                {
                    var enumDescProp = updateProp.Properties.FindIndex(x => x.Name.Equals("Description"));
                    if (enumDescProp > 0)
                        updateProp.Properties[enumDescProp] = baseDeviceData.Properties.FirstOrDefault(x => x.Name.Equals("Description"));
                }
            }

            if (!((updateProp.DeviceType == CommodityType.BlueTooth || updateProp.DeviceType == CommodityType.Biometric || updateProp.DeviceType == CommodityType.Network)
               && baseDeviceData.DeviceType == CommodityType.USBData))
            {
                updateProp.DeviceItemId = baseDeviceData.DeviceItemId;
                updateProp.DeviceType = baseDeviceData.DeviceType;
            }
        }

        /// <summary>
        /// Tries every property of every collected entry against the search ID and returns the
        /// entries that were merged into updateProp. Entries without a Properties list are skipped.
        /// </summary>
        private static List<EnumerationData> SearchForMatchingDevice(List<EnumerationData> baseProp, string searchParameter, EnumerationData updateProp)
        {
            var listOfDelData = new List<EnumerationData>();

            for (int count = 0; count != baseProp.Count; count++)
            {
                var itemBaseData = baseProp.ElementAt(count);
                if (itemBaseData != null)
                {
                    for (int propItr = 0; itemBaseData.Properties != null && propItr != itemBaseData.Properties.Count; propItr++)
                    {
                        var propDataToMatch = GetPropertyToMatch(itemBaseData.Properties.ElementAt(propItr), itemBaseData.DeviceItemId);
                        FillMatchingProperty(listOfDelData, searchParameter, propDataToMatch, itemBaseData, updateProp);
                    }
                }
            }

            return listOfDelData;
        }

        /// <summary>
        /// Each multimedia item becomes a VideoPlayback child of one "Multimedia" grouping node,
        /// stored under its commodity key. The first item creates that node while holding the
        /// shared mutex. A type with no _commodityTypes match is dropped.
        /// </summary>
        private static void CollateDataMultimedia(Type type, IMessage message, string itemId)
        {
            try
            {
                var commodityIndex = ShimLayerHelper._commodityTypes.FindIndex(x => type.ToString().Contains(x, StringComparison.OrdinalIgnoreCase));

                if (commodityIndex != -1)
                {
                    var enumData = new EnumerationData()
                    {
                        Capability = new List<string>(),
                        Properties = new List<Property>(),
                        DeviceItemId = itemId,
                        DeviceId = itemId,
                        DeviceType = CommodityType.VideoPlayback
                    };

                    ShimLayerHelper.GetSystemBaseProperties(enumData, message);
                    enumData.Description = "Multimedia";

                    try
                    {
                        ShimLayerHelper._collateMutex.WaitOne(10000);

                        if (!ShimLayerHelper._enumDataSA.TryGetValue(ShimLayerHelper._commodityTypes[commodityIndex], out EnumerationData enumInternalData))
                        {
                            enumInternalData = new EnumerationData() { Name = "Multimedia", DeviceItemId = "MultimediaData", DeviceId = "Multimedia", Description = "Multimedia", DeviceType = CommodityType.VideoPlayback, Capability = new List<string> { "Multimedia" }, Devices = new List<EnumerationData>() };
                            ShimLayerHelper._enumDataSA.Add(ShimLayerHelper._commodityTypes[commodityIndex], enumInternalData);
                        }

                        enumInternalData.Devices.Add(enumData);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"CollateDataMultimedia: Exception raised While Collating OS Data:{ex}");
                    }
                    finally
                    {
                        ShimLayerHelper._collateMutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"CollateDataMultimedia: Exception raised While Collating OS Data:{ex}");
            }
        }

        /// <summary>
        /// Streams all diagnostic metadata into DiagMetaData and then gathers supported item IDs
        /// for each distinct commodity type in parallel. Cancellation returns whatever has been
        /// gathered so far. The supported item IDs are always logged, one line per item with its
        /// item ID, a tab and its comma-separated diagnostic types.
        /// </summary>
        private async Task<ConcurrentBag<DiagnosticMetadataEnumerationInfo>> GetMetaDataAsync(CancellationToken cancellationToken)
        {
            Logger.Info("GetMetaDataAsync requested.");

            ConcurrentDictionary<Torritix.TechHub.Sdk.Metadata.CommodityType, List<string>> itemIDs = new ConcurrentDictionary<Torritix.TechHub.Sdk.Metadata.CommodityType, List<string>>();
            // A ConcurrentBag is used because the parallel workers below add to it at the same
            // time. The itemIDs dictionary is filled by the same workers but is not returned.
            var enumerationInfo = new ConcurrentBag<DiagnosticMetadataEnumerationInfo>();

            try
            {
                await foreach (var metadata in ShimLayerHelper._diagnosticClient.GetAllMetadataAsync(cancellationToken))
                {
                    // Items are appended one at a time as the stream yields them, before any
                    // parallel work starts.
                    DiagMetaData.Add(metadata);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    Logger.Info("GetMetaDataAsync Cancellation Requested.");
                    return enumerationInfo;
                }

                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = ShimLayerHelper.MaxThreadsCount,
                    CancellationToken = cancellationToken
                };

                Parallel.ForEach(DiagMetaData.Select(metadata => metadata.CommodityType).Distinct(), parallelOptions, (diagType) =>
                {
                    ShimLayerHelper.CollectDiagItemIDsAsync(diagType, itemIDs, enumerationInfo, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
                });
            }
            catch (OperationCanceledException)
            {
                Logger.Info("GetMetaDataAsync OperationCanceledException");
            }
            finally
            {
                string supportedItemIDs = string.Join(Environment.NewLine, enumerationInfo.SelectMany(enumInfo => enumInfo.Supports).Select(support => support.ItemId + "\t" + string.Join(',', support.DiagnosticType?.Select(diagType => diagType.ToString()) ?? Enumerable.Empty<string>())));
                Logger.Info("GetMetaDataAsync: Diag enumerated ItemIDs: \n" + supportedItemIDs);
            }

            Logger.Info("GetMetaDataAsync completed.");
            return enumerationInfo;
        }
    }
}
