/*
 * Turns protobuf messages into a tree of EnumerationData entries with Property lists, then builds
 * a unit-converted copy of that tree. CollateData, holding _collateMutex, picks a commodity from
 * the message type and flattens the message's fields by reflection into a new or existing entry in
 * _enumDataSA. It keeps one system node in _enumBaseDataSA, on which CPU, PCI, memory, DIMM and
 * disk totals accumulate, so a SystemInformation message has to be collated before the data it
 * counts. ConvertUnitDataType later walks _enumDataSA, applies the per-commodity rules in
 * _unitConvertPropertyFields through ConvertUnit, and writes the results to _enumDataConverted.
 * The validate methods block until an SDK reports an enabled DtpStatus and throw a ShimException
 * when it never does.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Torritix.TechHub.Client.Diagnostics;
using Torritix.TechHub.Client.Instrumentation;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.SupportAssist.Client.ServiceRegistry;
namespace Torritix.SupportAssist.Client.ShimLayer
{
    internal static class ShimLayerHelper
    {
        /// <summary>
        /// Matched, ignoring case, as a substring of a repeated message field's name; each UsbData
        /// element of such a field is also collated on its own, keyed by its DeviceInstanceId.
        /// </summary>
        private const string UsbPortPropertyIdentifierKey = "USBPORTS";
        internal const int HeartBeatTimerConfig = 2000;
        /// <summary>
        /// Name of the DIMM property whose first value FormatPropertyValues replaces with a display
        /// name from _dimmFormFactor; the name match ignores case.
        /// </summary>
        private const string DimmFormFactorFormatKey = "FORMFACTOR";

        private static Logger.ILogger Logger = Torritix.SupportAssist.Client.Logger.LogManager.GetLogger(typeof(ShimLayerHelper), null);
        /// <summary>
        /// ClientStatusCheck waits on these for at most _initializationRetryDurationInSec seconds
        /// when an SDK is not yet enabled, and setting one ends that wait early. Nothing in this
        /// class sets or resets them.
        /// </summary>
        internal static readonly ManualResetEvent _instrumentationSdkInitializeEvent = new(false);
        internal static readonly ManualResetEvent _diagnosticSdkInitializeEvent = new(false);
        /// <summary>
        /// Seconds. ClientStatusCheck multiplies this by 1000 for WaitOne, so the default of 180
        /// allows a wait of up to 180000 ms.
        /// </summary>
        internal static int _initializationRetryDurationInSec { get; set; } = 180;
        /// <summary>
        /// This flag and the one below must be true before the matching Validate method even asks
        /// the SDK for its status; this class only reads them.
        /// </summary>
        internal static bool IsInstrumentationSdkInitialized { get; set; }
        internal static bool IsDiagnosticsSdkInitialized { get; set; }
        internal static Guid ClientAppId { get; set; } = new Guid("{00000000-0000-0000-0000-000000000000}");

        /// <summary>
        /// When true, ClientStatusCheck neither waits nor throws, whatever status the first query
        /// returns.
        /// </summary>
        internal static bool IsUnitCaseExecution { get; set; } = false;
        internal static int MaxThreadsCount { get; set; } = 7;

        /// <summary>
        /// Get Instrumentation Client SDK Reference.
        /// </summary>
        internal static IInstrumentationClientSdk _instrumentationClient
        {
            // Resolved again on every access through PluginResolver, so PluginResolver and
            // ShimLayerInitialization.PluginAgent must be set first; a plugin of another type
            // comes back as null through the as cast.
            get { return PluginResolver.GetInternalPlugin(ShimLayerInitialization.PluginAgent, typeof(IInstrumentationClientSdk)) as IInstrumentationClientSdk; }
        }

        /// <summary>
        /// Get Diagnostics Client SDK Reference.
        /// </summary>
        internal static DiagnosticsClientSdk _diagnosticClient
        {
            // Like _instrumentationClient, this is resolved per access and is null when the
            // resolver returns nothing of this type.
            get { return PluginResolver.GetInternalPlugin(ShimLayerInitialization.PluginAgent, typeof(DiagnosticsClientSdk)) as DiagnosticsClientSdk; }
        }

        internal static DiagTopLevel _diagTestData { get; set; } = new DiagTopLevel();
        internal static readonly object _sdkInitializeEventLock = new();
        internal static readonly object _tasksCreateLock = new();
        /// <summary>
        /// Guards CollateData, whose check, merge and add on _enumDataSA must not interleave with
        /// another worker's, and the writes in SetOtherTypesInfo and SetSystemInformation, which
        /// take it again on the same thread.
        /// </summary>
        internal static Mutex _collateMutex { get; set; } = new Mutex();
        /// <summary>
        /// Output of ConvertUnitDataType, keyed the same as _enumDataSA. Entries are added with
        /// Add, so a key already present makes that pass throw.
        /// </summary>
        internal static readonly Dictionary<string, EnumerationData> _enumDataConverted = new();
        internal static List<BiosIqEvent> _biosIqEvents { get; set; } = new();
        internal static Dictionary<string, CommodityTestData> _commodityTestData { get; set; } = new Dictionary<string, CommodityTestData>();
        /// <summary>
        /// Conversion rules per commodity name, as returned by GetCommodity or
        /// CommodityType.ToString. Each rule maps a property's ProtoName to a DataPointName, an
        /// optional Key, and a CurrentUnit and RequiredUnit that are joined with "to" into the code
        /// ConvertUnit understands, so mhz and ghz give mhztoghz.
        /// </summary>
        internal static readonly Dictionary<string, List<DataUnitConvertReference>> _unitConvertPropertyFields = new();
        /// <summary>
        /// Keys are upper case because FormatPropertyValues upper-cases the raw value before the
        /// lookup. A value that is missing here becomes null. Example: formfactorsodimm becomes
        /// SODIMM.
        /// </summary>
        private static readonly Dictionary<string, string> _dimmFormFactor = new Dictionary<string, string>()
        {
            { "FORMFACTORUNSPECIFIED",        "Unspecified"},
            { "FORMFACTOROTHER",              "Other"},
            { "FORMFACTORUNKNOWN",            "Unknown"},
            { "FORMFACTORSIMM",               "SIMM"},
            { "FORMFACTORSIP",                "SIP"},
            { "FORMFACTORCHIP",               "Chip"},
            { "FORMFACTORDIP",                "DIP"},
            { "FORMFACTORZIP",                "ZIP"},
            { "FORMFACTORPROPRIETARYCARD",    "ProprietaryCard"},
            { "FORMFACTORDIMM",               "DIMM"},
            { "FORMFACTORTSOP",               "TSOP"},
            { "FORMFACTORROWOFCHIPS",         "RowOfChips"},
            { "FORMFACTORRIMM",               "RIMM"},
            { "FORMFACTORSODIMM",             "SODIMM"},
            { "FORMFACTORSRIMM",              "SRIMM"},
            { "FORMFACTORFBDIMM",             "FBDIMM"},
            { "FORMFACTORDIE",                "Die"}
        };

        internal static Dictionary<string, CancellationToken> _taskList { get; set; } = new Dictionary<string, CancellationToken>();
        /// <summary>
        /// Collated entries, keyed by a _commodityTypes entry followed by the item id (for example
        /// CPU plus the id), plus one OEMInfo entry. CollateData merges later messages for an
        /// existing key into the stored entry.
        /// </summary>
        internal static Dictionary<string, EnumerationData> _enumDataSA { get; set; } = new Dictionary<string, EnumerationData>();
        /// <summary>
        /// Holds at most one entry, the system node, because SetSystemInformation clears it before
        /// adding. Count properties are appended to ElementAt(0), and each counter does nothing
        /// while it is empty.
        /// </summary>
        internal static Dictionary<string, EnumerationData> _enumBaseDataSA { get; set; } = new Dictionary<string, EnumerationData>();
        internal static Dictionary<string, FullSysInfoData> _enumFullSysData { get; set; } = new Dictionary<string, FullSysInfoData>();
        internal static Dictionary<string, FullSysInfoData> _enumFullSysInfoDataSA { get; set; } = new Dictionary<string, FullSysInfoData>();
        /// <summary>
        /// Suffix appended by ParseAndConvert, looked up by the part of the unit code after "to".
        /// Every target unit that ParseAndConvert's cases can reach has an entry here.
        /// </summary>
        private static readonly Dictionary<string, string> _unitDisplayed = new Dictionary<string, string>()
        {
            { "hz",        " Hz" },
            { "khz",       " KHz"},
            { "mhz",       " MHz"},
            { "ghz",       " GHz" },
            { "b",         " bytes" },
            { "kb",        " kB"},
            { "mb",        " MB"},
            { "gb",        " GB" },
            { "bps",       " bps"},
            { "mbps",      " Mbps"},
            { "gbps",      " Gbps" },
            { "w",         " WATTS" },
            { "ma",        " mA"},
            { "mw",        " mW"},
            { "ah",        " AMPHOURS" },
            { "wh",        " WATTHOURS" },
            { "v",         " VOLTS" },
            { "mts",       " MTs" },
            { "cm",        " cm" },
            { "rpm",       " rpm" },
            { "inches",    " inches" },
            { "bit",       " bits"},
            { "mah",       " mAh" },
            { "s",         " seconds" },
            { "byps",      " Bps" },
            { "h",         "h" }
        };

        /// <summary>
        /// Capability strings that set a device type in UpdateDeviceTypesByCapability. A string
        /// must equal a whole capability entry, ignoring case. When several types match, the one
        /// latest in CommodityType order wins, because each match overwrites the one before.
        /// </summary>
        private static readonly Dictionary<CommodityType, List<string>> _deviceTypeByCapability = new()
        {
            {CommodityType.SMBusController, new List<string> { "SMBus" } },
            {CommodityType.USBController, new List<string> { "USB Controller" } },
            {CommodityType.MemoryController, new List<string> { "Memory Controller" } },
            {CommodityType.MassStorageController, new List<string> { "Mass Storage Controller" } },
            {CommodityType.HDAudioController, new List<string> { "Multimedia Controller" } },
            {CommodityType.CommunicationsController, new List<string> { "Simple Communication Controller" } },
            {CommodityType.PCIPCIBridge, new List<string> { "PCI-to-PCI Bridge" } },
            {CommodityType.PCIISABridge, new List<string> { "ISA Bridge" } },
            {CommodityType.PCIHostBridge, new List<string> { "Host Bridge" } },
            {CommodityType.PCIExpress, new List<string> { "PCI Express" } },
            {CommodityType.PciBus, new List<string> { "PCI Bus" } },
            {CommodityType.PCI, new List<string> { "PCI" } },
            {CommodityType.FingerprintReader, new List<string> { "FingerprintReader" } },
            {CommodityType.FacialRecognition, new List<string> { "Face recognition" } },
            {CommodityType.USBComposite, new List<string> { "USBComposite" } },
            {CommodityType.InternalHub, new List<string> { "UsbHub" } },
            {CommodityType.VideoCard, new List<string>{ "Display Controller" } },
            {CommodityType.NetworkCard, new List<string>{ "Network Controller", "Network Card"} },
            {CommodityType.CPUCore, new List<string>{ "CPUCore" } },
            {CommodityType.InstalledApplication, new List<string>{ "InstalledApplication" } },
            {CommodityType.VirusScanner, new List<string>{ "SecurityProduct" } },
            {CommodityType.WebBrowser, new List<string>{ "WebBrowser" } },
            {CommodityType.NetworkShare, new List<string>{ "NetworkShare" } },
            {CommodityType.SystemRestorePoints, new List<string>{ "SystemRestorePoint" } },
            {CommodityType.Service, new List<string>{ "Service" } },
            {CommodityType.WindowsUpdate, new List<string>{ "WindowsUpdate" } },
            {CommodityType.Firewall, new List<string>{ "Firewall" } },
            {CommodityType.WirelessLan, new List<string>{ "Wireless" } },
        };

        /// <summary>
        /// One-step remap applied by UpdateDeviceTypesByName; a type reached through this map is
        /// not looked up a second time. Example: Dimm becomes MemoryChip.
        /// </summary>
        private static readonly Dictionary<CommodityType, CommodityType> _deviceTypeByNames = new()
        {
            { CommodityType.Stylus, CommodityType.Digitizer },
            { CommodityType.Storage, CommodityType.HardDrive },
            { CommodityType.LogicalDrive, CommodityType.DrivePartition },
            { CommodityType.USBData, CommodityType.USB },
            { CommodityType.Video, CommodityType.VideoCard },
            { CommodityType.Amd, CommodityType.GPU },
            { CommodityType.Nvidia, CommodityType.GPU },
            { CommodityType.Lan, CommodityType.NetworkCard },
            { CommodityType.Network, CommodityType.NetworkCard },
            { CommodityType.Speaker, CommodityType.SoundCard },
            { CommodityType.Dimm, CommodityType.MemoryChip },
        };

        /// <summary>
        /// CollateData takes the first entry, in this order, that occurs, ignoring case, anywhere
        /// in the message type's full name, namespace included, and uses it as the key prefix.
        /// Placement therefore decides which of two overlapping entries wins.
        /// </summary>
        internal static readonly List<string> _commodityTypes = new()
        {
            "OperatingSystemInfo",
            "WindowsServiceInfo",
            "WebBrowserInfo",
            "CPU",
            "Audio",
            "Battery",
            "Camera",
            "Antivirus",
            "Keyboard",
            "Lan",
            "Lid",
            "Disk",
            "LogicalDrive",
            "System",
            "Fan",
            "Memory",
            "Network",
            "Mouse",
            "Nvidia",
            "Printer",
            "Storage",
            "Wan",
            "Wlan",
            "Biometric",
            "Video",
            "Bluetooth",
            "Pci",
            "dimm",
            "Tpm",
            "Monitor",
            "ApplicationHang",
            "StandbyHibernateInfo",
            "bsod",
            "OEMInfo",
            "Usb",
            "BiosInfo",
            "BatteryData",
            "Charger",
            "Touchscreeninfo",
            "Touchpadinfo",
            "cable",
            "Dock",
            "ApplicationCrash",
            "ActivePen",
            "PagingFileInfo",
            "Nvidia",
            "Amd",
            "Wwan",
            "Multimedia",
            "Smart",
            "Nvme",
            "PortData",
            "ThermalInfo",
            "BiosIQ"
        };

        /// <summary>
        /// Task names attached to the first troubleshooting tip that UpdateSysPropertyInfo builds
        /// for a BsodEvent.
        /// </summary>
        private static readonly List<string> BsodTipsData = new()
        {
            "windows.update", "restart.machine", "install.anti.virus",
            "run.virus.scan", "check.disk", "run.diagnostic.memory",
            "launch.app", "run.script", "launch.webpage",
            "launch.external.tool"
        };

        /// <summary>
        /// Must be assigned before either SDK client property is read, because those getters call
        /// through it on each access.
        /// </summary>
        internal static IPluginResolver PluginResolver { get; set; }

        /// <summary>
        ///This is a callback method for Timer for updating heartbeat at every 10% iteration.
        /// </summary>
        internal static void TimerCallback(Object indata)
        {
            // The state object must be a ProgressData with a HeartbeatSend reporter, and anything
            // else is ignored. Each tick adds 10 and reports the new total, so a counter at 30
            // reports 40; nothing here caps it at 100.
            ProgressData progressData = indata as ProgressData;
            if (progressData == null || progressData.HeartbeatSend == null)
                return;

            progressData.Counter = progressData.Counter + 10;
            progressData.HeartbeatSend.Report(progressData.Counter);

        }

        /// <summary>
        /// Validate Instrumentation SDK Status before Diagnostic Scan invocation.
        /// </summary>
        internal static void ValidateInstrumentationSdkStatus()
        {
            // Fails fast when the client cannot be resolved or the flag is still false, before
            // ClientStatusCheck can block for the retry window.
            if (_instrumentationClient == null || !IsInstrumentationSdkInitialized)
            {
                var message = $"Instrumentation SDK is not ready. IsInitialized: {IsInstrumentationSdkInitialized}";
                Logger.Error(message);
                throw new ShimException(message, ShimErrorCode.IntializeShimException);
            }

            ClientStatusCheck(_instrumentationClient, _instrumentationSdkInitializeEvent);
        }

        /// <summary>
        /// Validate Diagnostic SDK Status before Diagnostic Scan invocation.
        /// </summary>
        internal static void ValidateDiagnosticSdkStatus()
        {
            // Only the flag is checked here; the client itself is resolved inside the
            // ClientStatusCheck call.
            if (!IsDiagnosticsSdkInitialized)
            {
                var message = $"DiagnosticClientSDK is not ready. IsInitialized: {IsDiagnosticsSdkInitialized}";
                Logger.Error(message);
                throw new ShimException(message, ShimErrorCode.IntializeShimException);
            }

            ClientStatusCheck(_diagnosticClient, _diagnosticSdkInitializeEvent);
        }

        /// <summary>
        /// Check Initialization status of BaseClientSdk.
        /// </summary>
        internal static void ClientStatusCheck<RequestHandler>(IBaseClientSdk<RequestHandler> clientSdk, ManualResetEvent resetEvent)
            where RequestHandler : IAppRegistration, IStreamingSupport, IDataStreaming, IInitializationNotificationSupport, ISecureFileStoreClient
        {
            // Blocks the calling thread on the async status call. When the first answer is not
            // Enabled, it waits on resetEvent for up to the retry duration, asks once more, and
            // throws if the status is still not Enabled. With the defaults the longest wait is
            // 180000 ms, and a set event cuts it short. In unit-case execution the first check's
            // result is ignored entirely.
            if (clientSdk.GetDtpStatusAsync().ConfigureAwait(false).GetAwaiter().GetResult() != DtpStatus.Enabled && !IsUnitCaseExecution)
            {
                resetEvent.WaitOne(_initializationRetryDurationInSec * 1000);
                if (clientSdk.GetDtpStatusAsync().ConfigureAwait(false).GetAwaiter().GetResult() != DtpStatus.Enabled)
                {
                    throw new ShimException(clientSdk.GetType().Name + " is not Initialized", ShimErrorCode.IntializeShimException);
                }
            }
        }

        internal static bool EqualsIgnoreCase(string s1, string s2)
        {
            // Static String.Equals treats two nulls as equal and one null as unequal, so callers
            // may pass a null ProtoName or unit value.
            return String.Equals(s1, s2, StringComparison.InvariantCultureIgnoreCase);
        }

        internal static void ConvertSystemProperties()
        {
            // Requires the system node in _enumBaseDataSA; on an empty dictionary, FirstOrDefault
            // yields a null key. The properties are converted with the rules of the commodity
            // named in the key, and the converted list replaces the original on the stored entry.
            var enumerationData = new EnumerationData();
            var commodity = GetCommodity(_enumBaseDataSA.FirstOrDefault().Key);
            AddConvertedData(enumerationData, _enumBaseDataSA.FirstOrDefault().Value, commodity);

            _enumBaseDataSA[_enumBaseDataSA.FirstOrDefault().Key].Properties = enumerationData.Properties;
        }

        internal static void ConvertUnitDataType()
        {
            try
            {
                // Walks _enumDataSA by index. IterateAndConvert adds the top-level copy to
                // _enumDataConverted, and the code below reaches that copy as LastOrDefault, which
                // relies on it being the entry just added. Child devices are rebuilt under it
                // through IterateConvert. Any exception, including a duplicate key left from an
                // earlier run, is logged and ends the whole pass; the entries converted so far are
                // kept.
                for (int count = 0; (count != _enumDataSA.Count); count++)
                {
                    IterateAndConvert(_enumDataSA.ElementAt(count).Value, _enumDataSA.ElementAt(count).Key);
                    if (_enumDataSA.ElementAt(count).Value.Devices != null)
                    {
                        // Replaces the device list that IterateAndConvert copied, so the children
                        // come only from IterateConvert.
                        _enumDataConverted.LastOrDefault().Value.Devices = new();
                        KeyValuePair<string, EnumerationData> entry = _enumDataSA.ElementAt(count);
                        foreach (var device in entry.Value.Devices)
                        {
                            IterateConvert(device, _enumDataSA.ElementAt(count).Key, _enumDataConverted.LastOrDefault().Value.Devices);
                        }
                        if (_enumDataConverted.LastOrDefault().Value.DeviceItemId != null)
                        {
                            Logger.Debug("ConvertUnitDataType Converted Data Item ID :" + _enumDataConverted.LastOrDefault().Value.DeviceItemId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"ConvertUnitDataType: Exception raised while converting unit:{ex}");
            }
        }


        internal static bool ConvertUnit(string units, string value, out string convertedData)
        {
            // Returns false for a null value, an unknown text unit, or any exception, for example
            // a null units string. The -to- code passes the value through untouched. A value that
            // parses as a float goes through ParseAndConvert, so 2400 with mhztoghz becomes 2.4
            // GHz. A float with a code ParseAndConvert does not list, such as -togb, comes back
            // only reformatted: 16 gives 16.
            convertedData = null;
            bool retStatus = true;
            try
            {
                if (value == null)
                {
                    return false;
                }

                if (units.Equals("-to-"))
                {
                    convertedData = value;
                    return retStatus;
                }

                // float.TryParse follows the current culture, so the decimal separator it accepts
                // depends on the machine's settings.
                if (float.TryParse(value, out var outValue))
                {
                    ParseAndConvert(units, outValue, out convertedData);

                    if (convertedData == null)
                    {
                        convertedData = FormatValidFloatNumber(outValue);
                    }
                }
                else
                {
                    // Only text that is not a number reaches these cases. With -toh, each colon
                    // gains an h, so 1:30 becomes 1h:30h. -tomin does not add the Minutes suffix a
                    // second time when it is already there.
                    switch (units)
                    {

                        case "-togb":
                            convertedData = value + " GB";
                            break;
                        case "-tomin":
                            convertedData = value.Contains(" Minutes") ? value : value + " Minutes";
                            break;
                        case "-togbps":
                            convertedData = value + " GBps";
                            break;
                        case "-toh":
                            value = value.Contains(":") ? value.Replace(":", "h:") : value;
                            convertedData = value + "h";
                            break;
                        default:
                            retStatus = false;
                            break;
                    }
                }
            }
            catch
            {
                return false;
            }
            return retStatus;
        }

        internal static string GetCommodity(string key)
        {
            // Scans CommodityType values from 0 up to Max and returns the first name found inside
            // key, ignoring case, so a short name inside a longer key wins if it comes earlier in
            // the enum. When the loop ends without a match, the name checked last is returned
            // rather than null, and a null key throws.
            var counter = 0;
            string name = null;
            while (counter != (int)CommodityType.Max)
            {
                name = Enum.GetName(typeof(CommodityType), counter);
                if (key.Contains(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    break;
                }
                counter++;
            }

            return name;
        }

        internal static void CheckAndCorrectDateTimeValue(IEnumerable<Property> dateTimeProperties)
        {
            // Strips every double-quote character from the first value of each property and leaves
            // later values alone. Properties are changed in place, and an empty Value list throws
            // ArgumentOutOfRangeException.
            if (dateTimeProperties == null)
            {
                return;
            }

            foreach (Property prop in dateTimeProperties)
            {
                prop.Value[0] = prop.Value[0]?.Replace("\"", string.Empty);
            }
        }

        internal static void RemoveProperties(EnumerationData device)
        {
            // Walks the tree depth first. On every node that has properties, it moves the Name,
            // Description and Capability properties into the matching device fields.
            if (device.Properties != null && device.Properties.Count > 0)
            {
                FillDeviceFields(device);
            }

            if (device.Devices != null && device.Devices.Count > 0)
            {
                device.Devices.ForEach((EnumerationData singleDevice) => { RemoveProperties(singleDevice); });
            }
        }

        internal static void UpdateDeviceTypesByCapability(EnumerationData enumData)
        {
            // Types are tried in CommodityType order and each hit overwrites the last one, so an
            // entry with capabilities Network Controller and PCI ends with whichever of
            // NetworkCard and PCI comes later in the enum. A node without capabilities keeps its
            // type, and its children are handled recursively either way.
            if (enumData.Capability != null && enumData.Capability.Count > 0)
            {
                foreach (var keyType in Enum.GetValues(typeof(CommodityType)).Cast<CommodityType>().Where(keyType => _deviceTypeByCapability.ContainsKey(keyType)))
                {
                    enumData.DeviceType = _deviceTypeByCapability[keyType].Any(data => ContainsIgnoreCase(enumData.Capability, data)) ? keyType : enumData.DeviceType;
                }
            }

            if (enumData.Devices != null && enumData.Devices.Count > 0)
            {
                enumData.Devices.ForEach((EnumerationData device) => { UpdateDeviceTypesByCapability(device); });
            }
        }

        internal static bool ContainsIgnoreCase(string s1, string s2)
        {
            // Substring test; a null s1 gives false instead of throwing.
            return s1 != null && s1.Contains(s2, StringComparison.InvariantCultureIgnoreCase);
        }

        internal static bool ContainsIgnoreCase(List<string> s1, string s2)
        {
            // Whole-element match, not a substring test: the list must hold an entry equal to s2,
            // ignoring case.
            return s1.Contains(s2, StringComparer.InvariantCultureIgnoreCase);
        }

        internal static void UpdateDeviceTypesByName(EnumerationData enumData)
        {
            // Only the node's own type is remapped, and only once: Storage becomes HardDrive, Dimm
            // becomes MemoryChip, and unmapped types stay as they are.
            enumData.DeviceType = _deviceTypeByNames.TryGetValue(enumData.DeviceType, out var type) ? type : enumData.DeviceType;

            if (enumData.Devices != null && enumData.Devices.Count > 0)
            {
                enumData.Devices.ForEach((EnumerationData device) => { UpdateDeviceTypesByName(device); });
            }
        }

        internal static async Task CollectDiagItemIDsAsync(Torritix.TechHub.Sdk.Metadata.CommodityType diagType, ConcurrentDictionary<Torritix.TechHub.Sdk.Metadata.CommodityType, List<string>> diagItemIDs,
            ConcurrentBag<DiagnosticMetadataEnumerationInfo> enumerationInfo, CancellationToken cancellationToken)
        {
            // Each streamed pair is recorded in enumerationInfo when one is passed, and its item
            // ids build up locally. diagItemIDs is written only after the stream completes. A
            // failure or a cancellation part way through therefore leaves no entry for diagType,
            // only a logged error, because the catch also takes OperationCanceledException.
            var itemIDs = new List<string>();
            try
            {
                Logger.Debug($"CollectDiagItemIDsAsync Commodity: {diagType}");

                await foreach ((var metadata, var supports) in _diagnosticClient.GetMetadataAndItemIdsByCommodityAsync(diagType, cancellationToken))
                {
                    enumerationInfo?.Add(new(metadata, supports));
                    itemIDs.AddRange(supports.Select(s => s.ItemId).ToList());
                }

                // The indexer replaces any list stored earlier for the same commodity.
                diagItemIDs[diagType] = itemIDs;

                Logger.Debug($"CollectDiagItemIDsAsync Commodity: {diagType}. AvailableItemIDs: \n{string.Join(Environment.NewLine, itemIDs)}");
            }
            catch (Exception ex)
            {
                Logger.Error($"CollectDiagItemIDsAsync Commodity: {diagType}. Exception raised While Collecting Test Data Information\n{ex}");
            }
        }

        /// <summary>
        /// Converts Item ID in to string format, If IsAll, the value will be empty string
        /// </summary>
        internal static string ConvertToString(this ItemId id) => id.IsAll ? string.Empty : id.ToString();

        internal static void CollateData(Type type, IMessage message, string itemId)
        {
            try
            {
                // ConvertRepeatedPropertyToDevice calls back into this method while the mutex is
                // held. This works because a Mutex can be entered again by the thread that owns
                // it. Every WaitOne in this class is paired with one ReleaseMutex, so this outer
                // release is the one that frees it.
                _collateMutex.WaitOne();
                EnumerationData existingData = null;
                // The match runs on the full type name. For a CpuStaticInfo type, CPU at index 3
                // is found, unless an earlier entry occurs in the namespace. The key is that entry
                // followed by itemId.
                var commodityIndex = _commodityTypes.FindIndex(x => type.ToString().Contains(x, StringComparison.OrdinalIgnoreCase));
                var enumDataKey = commodityIndex != -1 ? $"{_commodityTypes[commodityIndex]}{itemId}" : null;

                // An existing key means a further message for a known device: its fields are
                // appended to the stored entry and the counters run again. Only CpuDynamicData
                // also rebuilds the core list, from the Processors property it has just added.
                if ((commodityIndex != -1) && (_enumDataSA.ContainsKey(enumDataKey)))
                {
                    existingData = _enumDataSA.GetValueOrDefault(enumDataKey);
                    if ((existingData != null) && (type == typeof(CpuDynamicData)))
                    {
                        GetSystemBaseProperties(existingData, message);

                        UpdateSysPropertyInfo(type, existingData);

                        SetCpuHierarchy(existingData);
                    }
                    else if (existingData != null)
                    {
                        GetSystemBaseProperties(existingData, message);

                        UpdateSysPropertyInfo(type, existingData);
                    }
                }
                else if (commodityIndex != -1)
                {
                    // The item id serves as both DeviceItemId and DeviceId until later code sets
                    // other values. GetCommodityCounter then picks the device type from the enum
                    // descriptions.
                    var enumData = new EnumerationData
                    {
                        Capability = new List<string>(),
                        Properties = new List<Property>(),
                        DeviceItemId = itemId,
                        DeviceId = itemId
                    };
                    GetCommodityCounter(enumData, type);

                    if (type == typeof(SystemInformation))
                    {
                        SetSystemInformation(enumData, message, itemId);
                    }
                    else
                    {
                        SetOtherTypesInfo(enumData, message, itemId, type, commodityIndex);
                    }
                }
                else
                {
                    // Types that match no _commodityTypes entry are logged and dropped.
                    Logger.Warning($"Invalid CollateData With Type: {type} ItemID: {itemId}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"CollateData Exception raised While Collating DataTypes Information  Type : {type}\n{ex}");
            }
            finally
            {
                _collateMutex.ReleaseMutex();
            }
        }


        internal static void GetCommodityCounter(EnumerationData enumData, Type type)
        {
            // Takes the first CommodityType below Max whose Description attribute contains the
            // type's simple name, ignoring case; lower-casing the name has no effect on that
            // comparison. With no match the existing DeviceType is kept, and a null enumData is
            // searched but not written.
            for (int count = 0; count < (int)CommodityType.Max; count++)
            {
                if (GetEnumDescription((CommodityType)count).Contains(type?.Name.ToLowerInvariant(), StringComparison.InvariantCultureIgnoreCase))
                {
                    if (enumData != null) enumData.DeviceType = (CommodityType)count;
                    break;
                }
            }
        }

        internal static string GetEnumDescription(Enum enumVal)
        {
            // Reads the DescriptionAttribute on the enum member through reflection. A member
            // without one yields an empty string, which any string contains when it is the search
            // term, as it is in GetDataType.
            DescriptionAttribute attr = enumVal.GetType().GetMember(enumVal.ToString()).FirstOrDefault()
                .GetCustomAttribute<DescriptionAttribute>();

            return attr?.Description ?? String.Empty;
        }
        internal static void GetSystemBasePropertiesRepeated(List<Property> enumData, IMessage protobufMessage)
        {
            // Builds child properties from a nested message, in field-number order. Repeated
            // message fields become grouped properties through GetBasePropertyInternal, and
            // singular fields are used only when they are messages, through
            // GetBasePropertyIterate. A null message, which is what the as casts pass for values
            // that are not messages, adds nothing.
            if (protobufMessage == null)
                return;

            string currRepeatedFieldName = string.Empty;
            foreach (var field in protobufMessage.Descriptor.Fields.InFieldNumberOrder())
            {
                if (field.IsRepeated)
                {
                    if (field.Accessor.GetValue(protobufMessage) is IList repeatedFieldValues)
                    {
                        GetBasePropertyInternal(enumData, repeatedFieldValues, field, currRepeatedFieldName);
                    }
                }
                else
                {
                    Property prop = new();
                    if (field.FieldType == FieldType.Message)
                    {
                        GetBasePropertyIterate(field, prop, protobufMessage, enumData);
                    }
                }
            }
        }

        internal static Tuple<string, object> ParseType(FieldDescriptor field, IMessage protobufMessage, Property prop)
        {
            // Fills prop with the field name as both Key and Name and appends the value's ToString
            // text, or an empty string when the value is null, in which case the type is String.
            // Otherwise the data type is matched from the runtime type name through GetDataType.
            var (fieldName, fieldValue) = PrintProtobufField(field, protobufMessage);
            prop.Key = prop.Name = fieldName;

            if (fieldValue != null)
            {
                string typeName = fieldValue.GetType().ToString();
                GetDataType(prop, typeName);
            }

            prop.Value ??= new List<string>();
            prop.Value.Add(fieldValue == null ? string.Empty : fieldValue.ToString());

            if (fieldValue == null)
            {
                prop.DataType = PropertyType.String;
            }

            return Tuple.Create(fieldName, fieldValue);
        }

        internal static void GetDataType(Property prop, string typeName)
        {
            try
            {
                // Tries PropertyType values 0 to 13 in order and keeps the first whose description
                // occurs in typeName, ignoring case; a value with no description matches any name.
                // With no match the type is String, and any exception leaves DataType as it was.
                for (int count = 0; count < 14; count++)
                {
                    if (typeName.Contains(GetEnumDescription((PropertyType)count), StringComparison.InvariantCultureIgnoreCase))
                    {
                        prop.DataType = (PropertyType)count;
                        return;
                    }
                }
                prop.DataType = PropertyType.String;
            }
            catch { }
        }

        internal static void FillCapabilityFromProperty(EnumerationData enumData)
        {
            // Copies the values of the first property keyed exactly Capability into the entry's
            // Capability list. Later Capability properties are ignored, and the property itself
            // stays in the list.
            foreach (var prop in enumData.Properties)
            {
                if (prop.Key == "Capability")
                {
                    enumData.Capability = new(prop.Value);
                    break;
                }
            }
        }

        internal static void UpdateSysPropertyInfo(Type type, EnumerationData enumData)
        {
            // Dispatches on the type's simple name. Counting types add or increase a total on the
            // system node in _enumBaseDataSA, and a BsodEvent gets a TroubleshootingSteps property
            // with four tips. Any other type, or a null type, changes nothing.
            switch (type?.Name)
            {
                case "CpuStaticInfo":
                case "PciSubSystemInfo":
                    ExtractCommodityCount(enumData, type.Name == "CpuStaticInfo" ? "NumberOfLogicalProcessors" : "TotalPciDevices");
                    break;
                case "MemoryStaticInfo":
                    ExtractCommodityCount(enumData, "TotalCapacityInBytes");
                    break;
                case "DimmInfo":
                    ExtractDimmCount(enumData);
                    break;
                case "PhysicalDiskStaticInfo":
                    ExtractStorageCount(enumData);
                    break;
                case "BsodEvent":
                    Property prop = new();
                    prop.Properties = new List<Property>();
                    prop.Name = "TroubleshootingSteps";
                    prop.Key = "TroubleshootingSteps";
                    prop.DataType = PropertyType.String;

                    // The first tip carries the whole BsodTipsData task list and no parameters.
                    // The other three carry one task each, and two of them also carry one
                    // parameter.
                    CreateBsodTips(prop, new List<string> { "Scan your computer for viruses." }, BsodTipsData, null);
                    CreateBsodTips(prop, new List<string> { "Install driver updates available on the system manufacturer's website." }, new List<string> { "launch.web.page" },
                        new List<string> { "http://support.example/drivers" });
                    CreateBsodTips(prop, new List<string> { "Download and install updates and device drivers for your computer." }, new List<string> { "launch.web.page" },
                        new List<string> { "http://support.example/drivers" });
                    CreateBsodTips(prop, new List<string> { "Run a full set of syetem diagnostics to check your system health." }, new List<string> { "run.script" }, null);
                    enumData?.Properties.Add(prop);
                    break;
            }
        }

        internal static void GetSystemBaseProperties(EnumerationData enumData, IMessage protobufMessage)
        {
            // Flattens a message into enumData. Every singular field, message fields included,
            // becomes one property through SystemPropertiesTypeParse, and message values are then
            // walked again so their own fields land on the same entry. Repeated fields go through
            // HandleRepeatedBaseProperties, which returns the name of the field it last handled.
            if (protobufMessage == null)
                return;

            // Carried across the fields of this message only. A nested call starts again from
            // empty, so a repeated field there always opens a new property.
            string currRepeatedFieldName = string.Empty;

            foreach (var field in protobufMessage.Descriptor.Fields.InFieldNumberOrder())
            {
                if (field.IsRepeated)
                {
                    if (field.Accessor.GetValue(protobufMessage) is IList repeatedFieldValues)
                    {
                        currRepeatedFieldName = HandleRepeatedBaseProperties(enumData, currRepeatedFieldName, repeatedFieldValues, field);
                    }
                }
                else
                {
                    var systemProtoTypes = SystemPropertiesTypeParse(field, protobufMessage, enumData);
                    if (field.FieldType == FieldType.Message)
                    {
                        GetSystemBaseProperties(enumData, systemProtoTypes as IMessage);
                    }
                }
            }
        }

        private static string HandleRepeatedBaseProperties(EnumerationData enumData, string currRepeatedFieldName, IList repeatedFieldValues, FieldDescriptor field)
        {
            // Handles one repeated field element by element. Message elements become a grouped
            // property with child properties, and when the field name contains USBPORTS, each
            // UsbData element is also collated as a device of its own. Elements that are not
            // messages are gathered as values of a single property named after the field.
            foreach (var repeatedFieldValue in repeatedFieldValues)
            {
                if (field.FieldType == FieldType.Message)
                {
                    if (repeatedFieldValue is IMessage)
                    {
                        currRepeatedFieldName = HandleRepeatedBasePropertiesInt(enumData, currRepeatedFieldName, repeatedFieldValue, field);
                        if (field.Name.Contains(UsbPortPropertyIdentifierKey, StringComparison.InvariantCultureIgnoreCase))
                        {
                            ConvertRepeatedPropertyToDevice(repeatedFieldValue, UsbPortPropertyIdentifierKey);
                        }
                    }
                    else
                    {
                        // Reached only when the field is declared as a message but the element is
                        // not an IMessage.
                        currRepeatedFieldName = HandleRepeatedBasePropertyMessage(repeatedFieldValue, enumData, currRepeatedFieldName, field);
                    }
                }
                else
                {
                    currRepeatedFieldName = HandleRepeatedBasePropertyMessageInt(repeatedFieldValue, enumData, currRepeatedFieldName, field);
                }
            }

            return currRepeatedFieldName;
        }

        private static string HandleRepeatedBasePropertyMessage(object repeatedFieldValue, EnumerationData enumData, string currRepeatedFieldName, FieldDescriptor field)
        {
            // With a current name set, this defers to HandleRepeatedBasePropertyMessageInt;
            // otherwise it opens a property for this field and stores the element's text.
            if (currRepeatedFieldName != string.Empty)
            {
                currRepeatedFieldName = HandleRepeatedBasePropertyMessageInt(repeatedFieldValue, enumData, currRepeatedFieldName, field);
            }
            else
            {
                currRepeatedFieldName = field.Name;
                CreateProperty(repeatedFieldValue, enumData, field);
            }

            return currRepeatedFieldName;
        }

        private static string HandleRepeatedBasePropertiesInt(EnumerationData enumData, string currRepeatedFieldName, object repeatedFieldValue, FieldDescriptor field)
        {
            // A repeated message field adds to the last property when that property was created
            // for this same field. Any other field starts a property of its own.
            if (currRepeatedFieldName == field.Name)
            {
                GetSystemBasePropertiesRepeated(enumData.Properties.LastOrDefault()?.Properties, repeatedFieldValue as IMessage);
            }
            else
            {
                // The group property is added before it is filled, so it sits at the end of
                // Properties and later elements of this field find it through LastOrDefault.
                Property prop = new();
                enumData.Properties.Add(prop);

                prop.Key = field.Name;
                prop.Name = field.Name;
                currRepeatedFieldName = field.Name;
                prop.DataType = PropertyType.String;
                prop.Properties = new List<Property>();

                GetSystemBasePropertiesRepeated(prop.Properties, repeatedFieldValue as IMessage);
            }

            return currRepeatedFieldName;
        }

        internal static object SystemPropertiesTypeParse(FieldDescriptor field, IMessage protobufMessage, EnumerationData enumData)
        {
            // The property is added in the finally, so it is kept even when ParseType or
            // UpdatePrimaryDataPoints throws part way. Fields named seconds or nanos, as found in
            // protobuf's Timestamp and Duration messages, are left out. On an exception the method
            // returns null, so the caller does not descend into that field.
            Property prop = new();

            try
            {
                var (fieldName, fieldValue) = ParseType(field, protobufMessage, prop);

                UpdatePrimaryDataPoints(fieldName, fieldValue, enumData);

                return fieldValue;

            }
            catch (Exception ex)
            {
                Logger.Error($"SystemPropertiesTypeParse: Exception raised While fetching Properties Exception:{ex}");
            }
            finally
            {
                if (prop.Name != "seconds" && prop.Name != "nanos")
                {
                    enumData.Properties.Add(prop);
                }
            }
            return null;
        }

        internal static T GetPropertyValueOrDefault<T>(List<Property> obj, string key, T defaultValue = default(T))
        {
            // Returns the first value of the first property whose Key matches exactly, converted
            // with Convert.ChangeType; asking for an int on "8" gives 8. A null list, an empty
            // Value list or a failed conversion is logged and gives defaultValue, and a missing
            // key gives defaultValue without a log.
            try
            {
                foreach (var i in obj)
                {
                    if (i.Key == key)
                    {
                        return (T)Convert.ChangeType(i.Value.ElementAt(0), typeof(T));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"GetPropertyValueOrDefault : Error occured while reading {key}." + ex.ToString() + " ");
            }
            return defaultValue;
        }

        private static void ExtractCommodityCount(EnumerationData enumData, string dataPropertySearch)
        {
            // Copies the first property with the searched key to the system node under a
            // system-level key and name, typed Uint64. With NumberOfLogicalProcessors at 8 the
            // system gets CPUCount 8, and TotalCapacityInBytes is carried over as raw bytes under
            // TotalMemory. Nothing is added while no system node exists.
            for (int count = 0; enumData != null && enumData.Properties.Count != count; count++)
            {
                if (enumData.Properties.ElementAt(count).Key == dataPropertySearch && _enumBaseDataSA.Count != 0)
                {
                    var countProp = enumData.Properties.ElementAt(count).CloneClassMembers();
                    countProp.DataType = PropertyType.Uint64;

                    switch (dataPropertySearch)
                    {
                        case "NumberOfLogicalProcessors":
                            countProp.Name = "Total number of Logical Processors";
                            countProp.Key = "CPUCount";
                            break;
                        case "TotalPciDevices":
                            countProp.Key = "PciDevCount";
                            countProp.Name = "Total Pci Devices Count";
                            break;
                        case "TotalCapacityInBytes":
                            countProp.Key = "TotalMemory";
                            countProp.Name = "RAM";
                            break;
                    }
                    _enumBaseDataSA.ElementAt(0).Value.Properties.Add(countProp);
                    break;
                }
            }
        }


        private static void FillDeviceFields(EnumerationData device)
        {
            // count moves past a property only when the property stays. When CopyPropertyValue
            // removes one, the next property shifts into the same index and is examined on the
            // next pass. Properties with no key or no values are skipped and kept.
            int count = 0;
            while (device.Properties.Count > count)
            {
                string fieldName = device.Properties.ElementAt(count)?.Key;
                List<string> fieldValue = device.Properties.ElementAt(count)?.Value;

                if (fieldName == null || fieldValue == null || fieldValue.Count == 0)
                {
                    count++;
                    continue;
                }

                count = CopyPropertyValue(fieldName, fieldValue, device, count);
            }

            // If device information does not exists, add device item id as the device name and description
            if (string.IsNullOrEmpty(device.Name))
            {
                device.Name = device.DeviceItemId;
                device.Description = device.DeviceItemId;
            }
        }

        private static int CopyPropertyValue(string fieldName, List<string> fieldValue, EnumerationData device, int index)
        {
            // Returns the index to examine next: the same index after a removal, one more
            // otherwise. A field that is already set on the device keeps its value, but the
            // property is still removed. Name and Description take only the first value;
            // Capability takes all of them.
            switch (fieldName)
            {
                case "Name":
                    device.Name = string.IsNullOrEmpty(device.Name) ? fieldValue.ElementAt(0).ToString() : device.Name;
                    device.Properties.RemoveAt(index);
                    break;

                case "Description":
                    device.Description = string.IsNullOrEmpty(device.Description) ? fieldValue.ElementAt(0).ToString() : device.Description;
                    device.Properties.RemoveAt(index);
                    break;

                case "Capability":
                    device.Capability = device.Capability == null || device.Capability.Count == 0 ? new List<string>(fieldValue) : device.Capability;
                    device.Properties.RemoveAt(index);
                    break;

                default:
                    index++;
                    break;
            }
            return index;
        }

        private static void IterateAndConvert(EnumerationData dataGet, string key)
        {
            // Builds the top-level converted copy of one _enumDataSA entry, with Description
            // falling back to Name. Commodities that have rules get converted properties. Others
            // get new lists that hold the same Property objects, so the quote stripping below also
            // changes the source properties.
            EnumerationData enumerationData = new()
            {
                Description = dataGet.Description ?? dataGet.Name,
                DeviceId = dataGet.DeviceId,
                DeviceItemId = dataGet.DeviceItemId,
                Manufacturer = dataGet.Manufacturer,
                Name = dataGet.Name,
                Model = dataGet.Model,
                DeviceType = dataGet.DeviceType
            };
            if (dataGet.Capability != null)
            {
                enumerationData.Capability = new(dataGet.Capability);
            }
            // The commodity is the enum name GetCommodity finds in the key, and it must equal a
            // key of _unitConvertPropertyFields exactly.
            string commodity = GetCommodity(key);
            if (commodity != null && _unitConvertPropertyFields.ContainsKey(commodity))
            {
                AddConvertedData(enumerationData, dataGet, commodity);
                _enumDataConverted.Add(key, enumerationData);
            }
            else
            {
                if (dataGet.Properties != null)
                {
                    enumerationData.Properties = new(dataGet.Properties);
                    CheckAndCorrectDateTimeValue(enumerationData.Properties?.Where(item => item.DataType == PropertyType.DateTime));
                }
                if (dataGet.Devices != null)
                {
                    // ConvertUnitDataType replaces this list whenever the source has devices.
                    enumerationData.Devices = new(dataGet.Devices);
                }
                _enumDataConverted.Add(key, enumerationData);
            }
        }

        private static void IterateConvert(EnumerationData dataGet, string key, List<EnumerationData> currDevice)
        {
            // Converts one child device with the rules of the top-level key's commodity, so the
            // whole subtree shares one rule set. Unlike IterateAndConvert, it always goes through
            // AddConvertedData, which copies properties unchanged when there are no rules. The
            // copy is appended before the recursion, so CheckRecursiveDevice finds it as the last
            // element of the list.
            var commodity = GetCommodity(key);
            EnumerationData enumerationData = new()
            {
                Description = dataGet.Description ?? dataGet.Name,
                DeviceId = dataGet.DeviceId,
                DeviceItemId = dataGet.DeviceItemId,
                Manufacturer = dataGet.Manufacturer,
                Name = dataGet.Name,
                Model = dataGet.Model,
                DeviceType = dataGet.DeviceType
            };

            if (dataGet.Capability != null)
            {
                enumerationData.Capability = new(dataGet.Capability);
            }

            AddConvertedData(enumerationData, dataGet, commodity);
            currDevice.Add(enumerationData);
            CheckRecursiveDevice(dataGet, currDevice, key);
        }

        private static void CheckRecursiveDevice(EnumerationData dataGet, List<EnumerationData> currDevice, string key)
        {
            // The last element of currDevice is the copy IterateConvert has just appended. It gets
            // a fresh device list, which the recursion fills in source order.
            if ((currDevice != null) && (currDevice.Count > 0) && (dataGet.Devices != null))
            {
                currDevice.LastOrDefault().Devices = new();
                foreach (var device in dataGet.Devices)
                {
                    IterateConvert(device, key, currDevice.LastOrDefault()?.Devices);
                }
            }
        }

        private static string FormatValidFloatNumber(float input)
        {
            // Keeps the default text unless it shows more than three digits after a '.', in which
            // case it rounds to three: 3.14159 gives 3.142, and 2.5 stays 2.5. The default text
            // follows the current culture, so the check finds a fraction only where that culture
            // writes it after a dot.
            var tempString = input.ToString().Split(".");
            var isFormatRequired = tempString.Length > 1 && tempString[1].Length > 3;
            return input.ToString(isFormatRequired ? "F3" : String.Empty);
        }

        private static void ParseAndConvert(string units, float outValue, out string convertedData)
        {
            // Scales the value for the unit code, and every case then falls through to the shared
            // tail, which takes the part of the code after "to" and appends its suffix from
            // _unitDisplayed. Decimal units divide by 1000 and byte sizes by 1024 per step:
            // 8589934592 with btogb is divided three times to 8 and shown as 8 GB, and 1500 with
            // mhztoghz gives 1.5 GHz. A code that is not listed yields null.
            switch (units)
            {
                case "mhztoghz":
                case "mwhtowh":
                case "mvtov":
                case "mbpstogbps":
                    outValue /= 1000f;
                    goto case "gbtogb";

                case "btokb":
                case "kbtomb":
                case "mbtogb":
                    outValue /= 1024f;
                    goto case "gbtogb";

                case "btomb":
                case "kbtogb":
                    outValue = ((outValue / 1024f) / 1024f);
                    goto case "gbtogb";

                case "btogb":
                    outValue = (((outValue / 1024f) / 1024f) / 1024f);
                    goto case "gbtogb";

                case "bpstombps":
                    outValue = ((outValue / 1000f) / 1000f);
                    goto case "gbtogb";

                case "mmtocm":
                    outValue /= 10f;
                    goto case "gbtogb";

                case "gbtogb":
                case "mbtomb":
                case "kbtokb":
                case "btob":
                case "mbpstombps":
                case "bpstobps":
                case "mtstomts":
                case "mhztomhz":
                case "ghztoghz":
                case "khztokhz":
                case "hztohz":
                case "matoma":
                case "mwtomw":
                case "wtow":
                case "rpmtorpm":
                case "inchestoinches":
                case "bittobit":
                case "mahtomah":
                case "stos":
                case "-toh":
                    // The split needs exactly one "to" ahead of the target. -toh splits into - and
                    // h, and h maps to a bare h, so 5 with -toh becomes 5h.
                    string unitConvert = units.Split("to")?[1];
                    convertedData = $"{FormatValidFloatNumber(outValue)}{_unitDisplayed[unitConvert]}";
                    break;
                default:
                    convertedData = null;
                    break;
            }
        }

        private static void AddConvertedData(EnumerationData enumerationData, EnumerationData dataGet, string commodity)
        {
            // Rebuilds enumerationData.Properties from dataGet's properties. DateTime values are
            // unquoted and DIMM form factors renamed in the source first. Each property then
            // yields one converted property per matching rule, or a copy when no rule matches. The
            // rule list is the shared one from _unitConvertPropertyFields, which is why the
            // keyboard and mouse rename made by EditResults is undone after the loop.
            int dataCounter = 0;
            (bool modifySourceAlert, int index, string sourceDataPointName) oldIndexValue;
            enumerationData.Properties = new();
            CheckAndCorrectDateTimeValue(dataGet.Properties?.Where(item => item.DataType == PropertyType.DateTime));
            var result = _unitConvertPropertyFields.GetValueOrDefault(commodity);
            EditResults(result, enumerationData.DeviceType, out oldIndexValue);
            // Properties are visited in source order, and the output keeps that order, with
            // converted properties placed where their source stood.
            while (dataGet.Properties != null && dataCounter != dataGet.Properties.Count)
            {
                var propertyName = dataGet.Properties.ElementAt(dataCounter).Name;
                var dataCounterInternal = 0;
                var propertyValues = dataGet.Properties.ElementAt(dataCounter).Value;
                var propertyType = dataGet.Properties.ElementAt(dataCounter).DataType;
                FormatPropertyValues(dataGet, propertyName, propertyValues);
                var isModificationRequired = IsModificationRequired(enumerationData, result, dataCounterInternal, propertyName, propertyValues, propertyType);

                if (!isModificationRequired)
                {
                    CopyProperty(enumerationData, dataGet.Properties.ElementAt(dataCounter), result);
                }
                dataCounter++;
            }
            // The rule objects are shared by every device of the commodity, so leaving the swapped
            // DataPointName in place would rename DeviceID for the next device as well.
            if (oldIndexValue.modifySourceAlert)
            {
                result[oldIndexValue.index].DataPointName = oldIndexValue.sourceDataPointName;
            }
        }

        private static bool IsModificationRequired(EnumerationData enumerationData, List<DataUnitConvertReference> result, int dataCounterInternal, string propertyName,
            List<string> propertyValues, PropertyType propertyType)
        {
            // Checks every rule, not just the first, so one source property can produce several
            // converted properties. A rule whose DataPointName is null adds nothing and does not
            // count as a match, so the original is copied instead. Values that fail to convert are
            // left out of the new property. With CurrentUnit b and RequiredUnit gb, 8589934592
            // becomes 8 GB.
            var modificationRequired = false;
            while (result != null && dataCounterInternal != result.Count)
            {
                var resultDataName = result.ElementAt(dataCounterInternal).ProtoName;
                var resultDataPointName = result.ElementAt(dataCounterInternal).DataPointName;
                if (EqualsIgnoreCase(resultDataName, propertyName))
                {
                    var newProp = new Property() { Value = new List<string>() };
                    newProp.Name = resultDataPointName;
                    newProp.Key = result[dataCounterInternal].Key ?? resultDataPointName;
                    newProp.DataType = propertyType;
                    var units = result.ElementAt(dataCounterInternal).CurrentUnit + "to" + result.ElementAt(dataCounterInternal).RequiredUnit;
                    foreach (string item in propertyValues)
                    {
                        CheckAndAddConversionData(units, item, newProp);
                    }
                    // -to- keeps the source data type. Any other code ends as String, because
                    // CheckAndAddConversionData sets that after each successful value; if no value
                    // converts, the type stays the source's.
                    if (units.Equals("-to-"))
                    {
                        newProp.DataType = propertyType;
                    }

                    if (newProp.Name != null)
                    {
                        enumerationData.Properties.Add(newProp);
                        modificationRequired = true;
                    }
                }
                dataCounterInternal++;
            }
            return modificationRequired;
        }

        private static void CheckAndAddConversionData(string units, string item, Property newProp)
        {
            // Only successful conversions are added. For -to- on a Float property the text is
            // parsed again and cut to three decimals, so 3.14159 becomes 3.142.
            if (ConvertUnit(units, item, out var convertedData))
            {
                if (EqualsIgnoreCase(units, "-to-") && newProp.DataType == PropertyType.Float && float.TryParse(convertedData, out var floatData))
                {
                    convertedData = FormatValidFloatNumber(floatData);
                }

                newProp.Value.Add(convertedData);
                newProp.DataType = PropertyType.String;
            }
        }
        private static void FormatPropertyValues(EnumerationData dataGet, string propertyName, List<string> propertyValues)
        {
            // Applies only to DIMM devices and only to the form-factor property. The first value
            // is looked up upper-cased, its display name is appended and the original is removed,
            // so a single value formfactordimm becomes DIMM; with more values, the mapped one ends
            // up last. The source list is changed in place.
            if ((dataGet.DeviceType == CommodityType.Dimm) && propertyName.Equals(DimmFormFactorFormatKey, StringComparison.InvariantCultureIgnoreCase) && propertyValues != null && propertyValues.Count > 0)
            {
                propertyValues.Add(_dimmFormFactor.GetValueOrDefault(propertyValues[0].ToUpperInvariant()));
                propertyValues.RemoveAt(0);
            }
        }

        private static void EditResults(List<DataUnitConvertReference> result, CommodityType deviceType, out (bool modifySourceAlert, int index, string sourceDataPointName) oldIndexValue)
        {
            // For a keyboard or mouse, the DeviceID rule in the commodity's list temporarily takes
            // the DataPointName of the DeviceID rule registered under the device type's own name.
            // The out tuple records the index and the old name so AddConvertedData can restore
            // them. modifySourceAlert stays false when either rule is missing.
            oldIndexValue.modifySourceAlert = false;
            oldIndexValue.index = -1;
            oldIndexValue.sourceDataPointName = null;

            string commodity = deviceType.ToString();
            if ((deviceType == CommodityType.Keyboard) || (deviceType == CommodityType.Mouse))
            {
                if (_unitConvertPropertyFields.TryGetValue(commodity, out var value))
                {
                    var deviceIdRule = value.FirstOrDefault(item => EqualsIgnoreCase(item.ProtoName, "DeviceID"));
                    var deviceIdIndex = result.FindIndex(0, result.Count, item => EqualsIgnoreCase(item.ProtoName, "DeviceID"));
                    if (deviceIdRule != null && deviceIdIndex > -1)
                    {
                        oldIndexValue.modifySourceAlert = true;
                        oldIndexValue.index = deviceIdIndex;
                        oldIndexValue.sourceDataPointName = result[deviceIdIndex].DataPointName;
                        result[deviceIdIndex].DataPointName = deviceIdRule.DataPointName;
                    }
                }
            }
        }
        private static void CopyProperty(EnumerationData enumerationData, Property property, List<DataUnitConvertReference> dataUnits)
        {
            // The value list is copied, and child properties are copied and converted by
            // ConvertChildProperties. A property with a null Name is dropped.
            Property propertyNew = new()
            {
                Name = property.Name,
                Key = property.Key,
                DataType = property.DataType
            };
            if ((property.Value != null))
            {
                propertyNew.Value = new(property.Value);
            }
            if (property.Properties != null)
            {
                // This is a shallow copy. ConvertChildProperties replaces each child Property with
                // a copy before it rewrites it, so the source keeps its own.
                propertyNew.Properties = new(property.Properties);
                if (propertyNew.Properties.Count > 0)
                {
                    ConvertChildProperties(dataUnits, propertyNew);
                }
            }
            propertyNew.DataType = property.DataType;
            if (propertyNew.Name != null)
            {
                enumerationData.Properties.Add(propertyNew);
            }
        }

        private static void ConvertChildProperties(List<DataUnitConvertReference> result, Property oldProp)
        {
            for (int index = 0; index < oldProp.Properties.Count; index++)
            {
                // New lists for Value and Properties keep the in-place edits below from reaching
                // lists that the source property still holds.
                var property = oldProp.Properties[index] = oldProp.Properties[index].CloneClassMembers();
                property.Value = property.Value?.ToList();
                property.Properties = property.Properties?.ToList();
                // Child names are matched case-sensitively, unlike top-level properties, which are
                // matched ignoring case. A commodity without rules converts nothing.
                var resultData = result?.FirstOrDefault(x => x.ProtoName.Equals(property.Name, StringComparison.Ordinal));
                if (resultData != null)
                {
                    property.Key = resultData.DataPointName;
                    property.Name = resultData.DataPointName;
                    string units = resultData.CurrentUnit + "to" + resultData.RequiredUnit;
                    // Each value is converted in place, and a value that fails keeps its original
                    // text. The type becomes String once any value converts, and a -to- rule only
                    // renames.
                    for (int countValue = 0; countValue < property.Value.Count; countValue++)
                    {
                        if ((units != "-to-") && ConvertUnit(units, property.Value[countValue], out var outValue))
                        {
                            property.Value[countValue] = outValue;
                            property.DataType = PropertyType.String;
                        }
                    }
                }
                // Grandchildren and deeper levels use the same rules, and each level is replaced
                // with its own copy before it is changed.
                if (property.Properties != null && property.Properties.Count > 0)
                {
                    ConvertChildProperties(result, property);
                }
            }
        }

        private static void SetCpuHierarchy(EnumerationData result)
        {
            try
            {
                // Removes the first Processors property and replaces the entry's device list with
                // one CPU core device per child property. The child's first value becomes the
                // core's name and item id, and its child properties become the core's properties.
                // Each CpuDynamicData merge adds a fresh Processors property, so the list is
                // rebuilt from the latest message. Errors are logged, not thrown.
                for (int i = 0; result != null && result.Properties.Count != i; i++)
                {
                    if (result.Properties.ElementAt(i).Key == "Processors")
                    {
                        int counter = 0;
                        var coreList = result.Properties.ElementAt(i).CloneClassMembers().Properties;
                        result.Properties.RemoveAt(i);
                        result.Devices = new();
                        while (counter != coreList.Count)
                        {
                            var enumData = new EnumerationData();
                            enumData.Name = coreList.ElementAt(counter).Value.ElementAt(0);
                            enumData.DeviceItemId = enumData.Name;
                            enumData.Description = "CPU Core";
                            enumData.DeviceType = CommodityType.CPU;
                            enumData.Capability = new() { "CPUCore" };
                            enumData.Properties = coreList.ElementAt(counter).CloneClassMembersList();
                            result.Devices.Add(enumData);
                            counter++;
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("CollateData : Error occured while creating Cpu hierarchy." + ex.ToString() + " ");
            }
        }

        private static EnumerationData GetOEMInfo(EnumerationData sysEnumData, EnumerationData enumData)
        {
            // Builds the OEMInfo entry from the system data. enumData supplies the PPID and must
            // not be null, because the first property reads it directly. Each ServiceTag property
            // that has a value adds Service Tag, Serial Number and OEMSystemID properties carrying
            // that same value, sets the OEM Model to it, and writes it into sysEnumData.DeviceId.
            EnumerationData enumDataOEM = new()
            {
                Properties = new List<Property>(),
                Name = "OEM Model Information",
                DeviceId = "OEMSYSOEM Model Information",
                DeviceItemId = "OEM Info",
                Description = "OEM Model Information",
                Capability = new List<string> { "OEMInfo" },
                DeviceType = CommodityType.OEMInfo,
                PPID = enumData?.PPID
            };

            int sysCount = 0;
            var oemProp = new Property() { DataType = PropertyType.String, Name = "MB Eppid", Key = "OEMePPID" };
            oemProp.Value = new List<string>();
            oemProp.Value.Add(enumData.PPID);
            enumDataOEM.Properties.Add(oemProp);
            while (sysEnumData != null && sysEnumData.Properties.Count != sysCount)
            {
                if (sysEnumData.Properties.ElementAt(sysCount).Value.Count > 0 && sysEnumData.Properties.ElementAt(sysCount).Key == "ServiceTag")
                {
                    oemProp = new Property() { DataType = PropertyType.String, Name = "Service Tag", Key = "OEMServiceTag" };
                    oemProp.Value = new List<string>();
                    oemProp.Value.Add(sysEnumData.Properties.ElementAt(sysCount).Value.ElementAt(0));
                    enumDataOEM.Properties.Add(oemProp);

                    enumDataOEM.Model = sysEnumData.Properties.ElementAt(sysCount).Value.ElementAt(0);

                    oemProp = new Property() { DataType = PropertyType.String, Name = "Serial Number", Key = "OEMSerial" };
                    oemProp.Value = new List<string>();
                    oemProp.Value.Add(sysEnumData.Properties.ElementAt(sysCount).Value.ElementAt(0));
                    enumDataOEM.Properties.Add(oemProp);

                    // sysEnumData is the object SetSystemInformation stored in _enumBaseDataSA, so
                    // this changes the DeviceId of the stored system node.
                    sysEnumData.DeviceId = sysEnumData.Properties.ElementAt(sysCount).Value.ElementAt(0);

                    oemProp = new Property() { DataType = PropertyType.String, Name = "Internal: OEMSystemID", Key = "OEMSystemID" };
                    oemProp.Value = new List<string>();
                    oemProp.Value.Add(sysEnumData.Properties.ElementAt(sysCount).Value.ElementAt(0));
                    enumDataOEM.Properties.Add(oemProp);
                }
                sysCount++;
            }
            return enumDataOEM;
        }
        /// <summary>
        /// The first DIMM creates DimmCount at 1, and later DIMMs increment it. DimmFCount counts
        /// only modules whose capacity is not zero, and it is created by the first such module.
        /// </summary>
        private static void ExtractDimmCount(EnumerationData enumData)
        {
            for (int count = 0; enumData != null && enumData.Properties.Count != count; count++)
            {
                if (enumData.Properties.ElementAt(count).Key == "CapacityInBytes")
                {
                    if (!IterateDimmData("DimmCount") && _enumBaseDataSA.Count != 0)
                    {
                        _enumBaseDataSA.ElementAt(0).Value.Properties.Add(CreateDimmCount("DimmCount", "Total Number of DIMM slots"));
                    }

                    // ulong.Parse throws on a negative, empty or non-numeric capacity, which ends
                    // this call before DimmFCount is touched; CollateData's catch logs it. Zero is
                    // tested before IterateDimmData is called, so an empty slot never increases
                    // DimmFCount. With capacities 8589934592, 0 and 8589934592, DimmCount ends at
                    // 3 and DimmFCount at 2.
                    ulong intValue = ulong.Parse(enumData.Properties.ElementAt(count).Value.ElementAt(0));
                    if ((intValue != 0) && (!IterateDimmData("DimmFCount")) && _enumBaseDataSA.Count != 0)
                    {
                        _enumBaseDataSA.ElementAt(0).Value.Properties.Add(CreateDimmCount("DimmFCount", "Total Number of Memory Modules"));
                    }
                    break;
                }
            }
        }
        private static void ExtractStorageCount(EnumerationData enumData)
        {
            // Every property keyed Name counts as one drive, so a disk message that has one Name
            // property adds one to HDDCount.
            for (int count = 0; enumData != null && enumData.Properties.Count != count; count++)
            {
                StorageIterate(enumData, count);
            }
        }
        private static bool IterateDimmData(string dataToCheck)
        {
            // Returns true when at least one property keyed dataToCheck was found and increased,
            // which tells ExtractDimmCount not to create it. Counts are parsed as int and stored
            // back as decimal text.
            int dimmCounter = 0;
            bool retStatus = false;

            // Without a system node there is nothing to count. Every property with the matching
            // key is incremented.
            while (_enumBaseDataSA.Count != 0 && _enumBaseDataSA.ElementAt(0).Value.Properties.Count != dimmCounter)
            {
                if (_enumBaseDataSA.ElementAt(0).Value.Properties.ElementAt(dimmCounter).Key == dataToCheck)

                {
                    var dimmProp = _enumBaseDataSA.ElementAt(0).Value.Properties.ElementAt(dimmCounter);
                    var dimmCount = int.Parse(dimmProp.Value.ElementAt(0));
                    dimmCount++;
                    dimmProp.Value.Clear();
                    dimmProp.Value.Add(dimmCount.ToString());
                    retStatus = true;
                }
                dimmCounter++;
            }
            return retStatus;
        }
        /// <summary>
        /// Starts at 1 because it is created for the first module seen; later modules go through
        /// IterateDimmData.
        /// </summary>
        private static Property CreateDimmCount(string name, string desc)
        {
            var dimmProp = new Property();
            dimmProp.Key = name;
            dimmProp.Name = desc;
            dimmProp.DataType = PropertyType.Uint64;
            dimmProp.Value ??= new List<string>();
            dimmProp.Value.Add("1");
            return dimmProp;
        }
        private static void StorageIterate(EnumerationData enumData, int counter)
        {
            bool storageFound = false;
            // Acts only on a Name property. Unlike IterateDimmData, only the first HDDCount is
            // increased. When none exists, one starting at 1 is created, and it is added only when
            // a system node exists.
            if (enumData != null && enumData.Properties.ElementAt(counter).Key == "Name")
            {
                int storageCounter = 0;
                // Nothing is counted when no system node has been collated yet.
                while (_enumBaseDataSA.Count != 0 && _enumBaseDataSA.ElementAt(0).Value.Properties.Count != storageCounter)
                {
                    if (_enumBaseDataSA.ElementAt(0).Value.Properties.ElementAt(storageCounter).Key == "HDDCount")
                    {
                        var storageProp = _enumBaseDataSA.ElementAt(0).Value.Properties.ElementAt(storageCounter);
                        var storageCount = int.Parse(storageProp.Value.ElementAt(0));
                        storageCount++;
                        storageProp.Value.Clear();
                        storageProp.Value.Add(storageCount.ToString());
                        storageFound = true;
                        break;
                    }
                    storageCounter++;
                }

                if (!storageFound)
                {
                    var storageProp = StorageCountCreate();
                    if (_enumBaseDataSA.Count != 0)
                    {
                        _enumBaseDataSA.ElementAt(0).Value.Properties.Add(storageProp);
                    }
                }
            }
        }
        private static Property StorageCountCreate()
        {
            var storageProp = new Property();
            storageProp.Key = "HDDCount";
            storageProp.Name = "Total Number of Hard Drives";
            storageProp.DataType = PropertyType.Uint64;
            storageProp.Value ??= new List<string>();
            storageProp.Value.Add("1");
            return storageProp;
        }
        [ExcludeFromCodeCoverage]
        private static void GetBasePropertyInternal(List<Property> enumData, IList repeatedFieldValues, FieldDescriptor field, string currRepeatedFieldName)
        {
            // The first message element of a field creates a property named after the field, with
            // the element's fields as children. Every later element, seen once
            // currRepeatedFieldName is set, adds its children to the last property in the list.
            // Elements that are not messages are skipped.
            foreach (var repeatedFieldValue in repeatedFieldValues)
            {
                if (field.FieldType == FieldType.Message && (repeatedFieldValue as IMessage is not null))
                {
                    if (currRepeatedFieldName != string.Empty)
                    {
                        RepeatedFieldMessageParse(repeatedFieldValue, currRepeatedFieldName, field, enumData);
                    }
                    else
                    {
                        Property prop = new();
                        enumData.Add(prop);

                        prop.Key = field.Name;
                        prop.Name = field.Name;
                        currRepeatedFieldName = field.Name;
                        prop.Properties = new List<Property>();

                        GetSystemBasePropertiesRepeated(prop.Properties, repeatedFieldValue as IMessage);
                    }
                }
            }
        }

        [ExcludeFromCodeCoverage]
        private static void RepeatedFieldMessageParse(object repeatedFieldValue, string currRepeatedFieldName, FieldDescriptor field, List<Property> enumData)
        {
            // Acts only when the current name is this field's, appending the element's fields to
            // the children of the last property.
            if (currRepeatedFieldName == field.Name)
            {
                GetSystemBasePropertiesRepeated(enumData.LastOrDefault()?.Properties, repeatedFieldValue as IMessage);
            }
        }
        private static void GetBasePropertyIterate(FieldDescriptor field, Property prop, IMessage protobufMessage, List<Property> enumData)
        {
            // A field named Name opens a new property in enumData, and so does a field of an
            // NvmePowerStateDesc message while the list is still empty. Any other field becomes a
            // child of the last property, or is dropped when the list is empty. The field's value
            // is then walked for nested fields under this property.
            var (fieldName, fieldValue) = ParseType(field, protobufMessage, prop);

            if (fieldName != null)
            {
                Logger.Debug("fieldName is " + fieldName);
            }
            if (prop.Name != "seconds" && prop.Name != "nanos")
            {
                if (prop.Name == "Name" || (enumData.Count == 0 && EqualsIgnoreCase(field.ContainingType.Name, "NvmePowerStateDesc")))
                {
                    enumData.Add(prop);
                }
                else
                {
                    enumData.LastOrDefault()?.Properties.Add(prop);
                }
            }
            if (prop.Properties == null)
            {
                prop.Properties = new List<Property>();
            }
            GetSystemBasePropertiesRepeated(prop.Properties, fieldValue as IMessage);
        }

        private static Tuple<string, object> PrintProtobufField(FieldDescriptor field, IMessage protobufMessage)
        {
            // Returns the field's name and its current value, read through protobuf reflection
            // with no formatting.
            var fieldName = field.Accessor.Descriptor.Name;
            var fieldValue = field.Accessor.GetValue(protobufMessage);
            return Tuple.Create(fieldName, fieldValue);
        }
        private static void SetOtherTypesInfo(EnumerationData enumData, IMessage message, string itemId, Type type, int index)
        {
            // Parses the message and runs the type-specific counters before storing. Operating
            // system data is stored under a fixed item id, so its key does not depend on the
            // incoming itemId. The entry is added only while its key is free, so the first one
            // stored is kept, and Capability is filled from its property just before the add.
            GetSystemBaseProperties(enumData, message);
            CategorizeAudio(type, enumData);
            if ((type != null) && type.ToString().Contains("OperatingSystemInfo"))
            {
                itemId = "OperatingSystemInfo";
            }

            UpdateSysPropertyInfo(type, enumData);

            try
            {
                // The release in the finally balances only this nested acquisition; CollateData's
                // release is the one that frees the mutex.
                _collateMutex.WaitOne(10000);
                if (!_enumDataSA.ContainsKey(_commodityTypes[index] + itemId))
                {
                    FillCapabilityFromProperty(enumData);
                    _enumDataSA.Add(_commodityTypes[index] + itemId, enumData);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"CollateData: Exception raised While Collating DataTypes Information:{ex} Type : {type}");
            }
            finally
            {
                _collateMutex.ReleaseMutex();
            }
        }

        private static void CategorizeAudio(Type type, EnumerationData enumData)
        {
            // An AudioInputOutputInfo entry whose item id contains the given marker, ignoring
            // case, is retyped as a microphone. Other audio entries keep the type
            // GetCommodityCounter chose.
            if ((type == typeof(AudioInputOutputInfo)) && enumData is not null && !String.IsNullOrEmpty(enumData.DeviceItemId) 
                && enumData.DeviceItemId.Contains("0.0.1.00000000", StringComparison.OrdinalIgnoreCase))
            {
                enumData.DeviceType = CommodityType.Microphone;
            }
        }

        private static void CreateBsodTips(Property bsodProp, List<string> msg, List<string> task, List<string> param)
        {
            // Adds a TipMessage property whose children are TaskType and Parameters; a null list
            // leaves that property's Value null. Each LastOrDefault call below reaches the tip
            // just added.
            bsodProp.Properties.Add(new Property
            {
                Name = "TipMessage",
                Key = "TipMessage",
                Value = msg != null ? new List<string>(msg) : null,
                DataType = PropertyType.String
            });

            if (bsodProp.Properties.LastOrDefault() != null)
            {
                bsodProp.Properties.LastOrDefault().Properties = new List<Property>();
            }

            bsodProp.Properties.LastOrDefault()?.Properties.Add(new Property
            {
                Name = "TaskType",
                Key = "TaskType",
                Value = task != null ? new List<string>(task) : null,
                DataType = PropertyType.String
            });

            bsodProp.Properties.LastOrDefault()?.Properties.Add(new Property
            {
                Name = "Parameters",
                Key = "Parameters",
                Value = param != null ? new List<string>(param) : null,
                DataType = PropertyType.String
            });
        }

        private static void UpdatePrimaryDataPoints(string fieldName, object fieldValue, EnumerationData enumData)
        {
            // Lifts well-known fields onto the entry. An exact Name always wins and fills an empty
            // Description, while other fields containing Name only fill an empty Name. With
            // ProductName X and then Name Y, the entry ends with Name Y and Description Y.
            // Description fills an empty Name, and every field containing Model overwrites Model,
            // so the last one wins.
            if (fieldName == null || fieldValue == null)
            {
                return;
            }

            if (fieldName.Equals("Name"))
            {
                enumData.Name = fieldValue.ToString();
                if (string.IsNullOrEmpty(enumData.Description))
                {
                    enumData.Description = enumData.Name;
                }
            }
            else if (fieldName.Contains("Name") && string.IsNullOrEmpty(enumData.Name))
            {
                enumData.Name = fieldValue.ToString();
            }
            else if (fieldName.Equals("Description"))
            {
                enumData.Description = fieldValue.ToString();
                if (string.IsNullOrEmpty(enumData.Name))
                {
                    enumData.Name = enumData.Description;
                }
            }
            else if (fieldName.Equals("Manufacturer"))
            {
                enumData.Manufacturer = fieldValue.ToString();
            }

            if (fieldName.Contains("Model"))
            {
                enumData.Model = fieldValue.ToString();
            }

            // The cast needs the value to be a List<string>. Anything else throws, and
            // SystemPropertiesTypeParse logs it and keeps the property.
            if (string.Equals(fieldName, "Capability", StringComparison.InvariantCultureIgnoreCase))
            {
                enumData.Capability = new((List<string>)fieldValue);
            }
        }

        private static void CreateProperty(object repeatedFieldValue, EnumerationData enumData, FieldDescriptor field)
        {
            // Opens a property named after the field at the end of the list, and AddProperty then
            // stores this element there.
            Property prop = new();
            enumData.Properties.Add(prop);

            prop.Key = field.Name;
            prop.Name = field.Name;

            AddProperty(repeatedFieldValue, enumData);
        }

        private static void AddProperty(object repeatedFieldValue, EnumerationData enumData)
        {
            // Always writes to the last property in the list, which is the one opened for the
            // current repeated field. The data type is worked out again from each element's
            // runtime type.
            if (enumData.Properties.LastOrDefault()?.Value == null && enumData.Properties.LastOrDefault() != null)
            {
                enumData.Properties.LastOrDefault().Value = new List<string>();
            }

            enumData.Properties.LastOrDefault()?.Value.Add(repeatedFieldValue.ToString());
            GetDataType(enumData.Properties.LastOrDefault(), repeatedFieldValue.GetType().ToString());
        }

        private static void ConvertRepeatedPropertyToDevice(object repeatedFieldValue, string propertyIdentifier)
        {
            // Collates each UsbData port as a separate entry keyed by its DeviceInstanceId; this
            // enters CollateData again on the thread that already holds _collateMutex. Elements of
            // any other type are ignored.
            if (propertyIdentifier == UsbPortPropertyIdentifierKey)
            {
                if (repeatedFieldValue is UsbData usbPortProperty)
                {
                    CollateData(typeof(UsbData), usbPortProperty, usbPortProperty.DeviceInstanceId);
                }
            }
        }

        private static string HandleRepeatedBasePropertyMessageInt(object repeatedFieldValue, EnumerationData enumData, string currRepeatedFieldName, FieldDescriptor field)
        {
            // Appends to the open property while the field name stays the same, and opens a new
            // one otherwise. A repeated string field Capability with two values gives one
            // Capability property holding both.
            if (currRepeatedFieldName != string.Empty)
            {
                if (currRepeatedFieldName == field.Name)
                {
                    AddProperty(repeatedFieldValue, enumData);
                }
                else
                {
                    currRepeatedFieldName = field.Name;
                    CreateProperty(repeatedFieldValue, enumData, field);
                }
            }
            else
            {
                currRepeatedFieldName = field.Name;
                CreateProperty(repeatedFieldValue, enumData, field);
            }

            return currRepeatedFieldName;
        }
        private static void SetSystemInformation(EnumerationData enumData, IMessage message, string itemId)
        {
            // Clearing first keeps a single system node but also drops the counts added to the
            // earlier one, so counting restarts for data collated after this message. The parsed
            // Name becomes the Model, and the name is fixed to System.
            _enumBaseDataSA.Clear();

            GetSystemBaseProperties(enumData, message);

            if (enumData != null)
            {
                enumData.Model = enumData.Name;
                enumData.Name = "System";
                enumData.Capability = new() { "system" };
            }

            GetCommodityCounter(enumData, typeof(SystemInformation));

            if (enumData != null)
            {
                EnumerationData systemData = enumData.CloneClassMembers();
                // Counters later append to the object stored here, which is the one returned by
                // CloneClassMembers.
                _enumBaseDataSA.Add("SystemInfo" + itemId, systemData);
                EnumerationData oemInfo = GetOEMInfo(systemData, enumData);
                try
                {
                    _collateMutex.WaitOne(10000);
                    // TryAdd keeps the first OEMInfo entry, so a later SystemInformation message
                    // refreshes the system node but not the OEM entry.
                    _enumDataSA.TryAdd("OEMInfo", oemInfo);
                }
                catch (Exception ex)
                {
                    Logger.Error($"CollateData: Exception raised While Collating OEM Information Type : {typeof(SystemInformation)}\n{ex}");
                }
                finally
                {
                    _collateMutex.ReleaseMutex();
                }
            }
        }
    }
}
