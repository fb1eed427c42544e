/*
 * Lists the kinds of device and system data a client can name, from hardware parts to installed
 * software and sensors. Most members carry a DescriptionAttribute holding the member's name plus
 * dash-separated related names. No member sets an explicit value, so each takes its position
 * counting from zero and Max closes the list.
 */
namespace Torritix.SupportAssist.Client.ShimLayer
{
    using System.ComponentModel;

    /// <summary>
    /// Specifies the various type of comoodity available on the device
    /// </summary>
    public enum CommodityType
    {
        /// <summary>
        /// Unknown has the value zero, so a CommodityType field or variable that is never assigned
        /// reads as Unknown.
        /// </summary>
        [Description("Unknown")]
        Unknown,
        [Description("Keyboard- KeyboardData")]
        Keyboard,
        [Description("Monitor - DisplayCount - DisplayInfo - MonitorInfo")]
        Monitor,
        [Description("Mouse- MouseData")]
        Mouse,
        [Description("Touch pad - Touchpad - TouchPadInfo")]
        Touchpad,
        [Description("Touch screen - touchscreen - touchscreeninfo")]
        TouchScreen,
        [Description("Network- NetworkStaticInfo - NetworkDynamicInfo")]
        Network,
        [Description("Systemboard - SystemboardInfo")]
        SystemBoard,
        /// <summary>
        /// Disk, Storage, LogicalDrive and, further down, HardDrive and DrivePartition are separate
        /// members with separate values, so code matching on one of them does not match the others.
        /// </summary>
        [Description("StorageDisk - SMART - SmartStaticInfo - SmartNvmeInfo - SmartDynamicInfo - NvmeIdentifyControllerData")]
        Disk,
        [Description("Cmos")]
        CMOS,
        [Description("VideoPort for Test")]
        VideoPort,
        [Description("USBPorts")]
        USBPorts,
        [Description("Bluetooth Devices - BluetoothStaticInfo - BluetoothDynamicInfo")]
        BlueTooth,
        [Description("PCI Devices- PciSubSystemInfo")]
        PCI,
        [Description("Fan - FanData - FanStaticData")]
        Fan,
        [Description("Chipset Information")]
        Chipset,
        [Description("DIMM Memory Modules- DimmInfo ")]
        Dimm,
        [Description("Storage- PhysicalDiskStaticInfo - PhysicalDiskDynamicInfo")]
        Storage,
        [Description("LogicalDrive - LogicalDriveStaticInfo LogicalDriveDynamicInfo ")]
        LogicalDrive,
        [Description("CPU- CpuStaticInfo - CpuDynamicData")]
        CPU,
        [Description("Sensors")]
        Sensors,
        [Description("BIOS Information- BiosInfo")]
        BIOS,
        [Description("SMBIOS Information-")]
        Smbios,
        [Description("Memory Devices - MemoryStaticInfo - MemoryDynamicInfo")]
        Memory,
        [Description("Soundcard")]
        SoundCard,
        [Description("Speaker - AudioInputOutputInfo")]
        Speaker,
        [Description("Microphone Devices - AudioInputOutputInfo")]
        Microphone,
        [Description("Webcam")]
        Webcam,
        [Description("Printer Devices- PrinterData")]
        Printer,
        [Description("Multimedia - MultimediaData")]
        VideoPlayback,
        [Description("Application Information- ApplicationCrashEvent - ApplicationHangEvent - BsodEvent - ")]
        Application,
        [Description("Camera- CameraInfo")]
        Camera,
        [Description("TPM Information- TpmData")]
        TPM,
        [Description("Audio Devices- AudioInfo - Sound")]
        Audio,
        [Description("LAN Devices- LanData - LANDynamicData - LANStaticData")]
        Lan,
        [Description("Battery- BatteryStaticData - BatteryDynamicData")]
        Battery,
        [Description("Operating System Information- OperatingSystemInfo")]
        OperatingSystem,
        [Description("SystemInformation- OSSystemPerf - PowerSource")]
        System,
        [Description("Cable- CableInfo")]
        Cable,
        [Description("Biometric Devices- BiometricSensorInfo - Fingerprint")]
        Biometric,
        [Description("Oem Information")]
        OEMInfo,
        [Description("USB Devices- USBData")]
        USBData,
        [Description("Charger - ChargerStaticInfo - ChargerDynamicInfo")]
        Charger,
        [Description("StandbyHibernate - StandbyHibernateInfo")]
        StandbyHibernate,
        /// <summary>
        /// CardReader has the value 44 and is a different member from SmartcardReader (107) near
        /// the end, despite the similar names.
        /// </summary>
        [Description("SmartCardReader - SmartCardReaderData")]
        CardReader,
        [Description("Video Devices- AmdGraphicPerf - NvidiaPerf - VideoAdapterInfo")]
        Video,
        [Description("All AggregateMouse Data")]
        AggregateMouse,
        [Description("All AggregateKeyboard Data")]
        AggregateKeyboard,
        [Description("Dock - DockInfo")]
        Dock,
        [Description("All AggregateBiometric Data")]
        AggregateBiometric,
        [Description("All AggregateTouchPad Data")]
        AggregateTouchPad,
        [Description("Stylus - ActivePenInfo")]
        Stylus,
        [Description("PageFileInfo PagingFileInfo PageFile")]
        PagingFileInfo,
        [Description("WWANData - wwan")]
        Wwan,
        [Description("NvidiaGraphicStaticInfo - nvidia - NvidiaGraphicDynamicInfo")]
        Nvidia,
        [Description("amd - AmdGraphicStaticInfo - AmdGraphicDynamicInfo")]
        Amd,
        /// <summary>
        /// From NetworkShare on, many members have no Description attribute, so reflecting on them
        /// finds no DescriptionAttribute. NetworkShare (56) is also distinct from NetworkShares
        /// (82) below.
        /// </summary>
        NetworkShare,
        Software,
        [Description("WindowsUpdateConfigInfo")]
        WindowsUpdate,
        [Description("WebBrowserInfo")]
        WebBrowser,
        VirusScanner,
        [Description("SystemRestorePointInfo")]
        SystemRestorePoints,
        [Description("WindowsServiceInfo")]
        Service,
        /// <summary>
        /// The PCI, USB and controller members from here to CommunicationsController sit apart from
        /// the earlier PCI (13) and USBPorts (11) members and have values of their own.
        /// </summary>
        PciBus,
        PCIExpress,
        PCIHostBridge,
        PCIISABridge,
        PCIPCIBridge,
        USBController,
        MemoryController,
        MassStorageController,
        HDAudioController,
        CommunicationsController,
        USB,
        InternalHub,
        USBComposite,
        Digitizer,
        DrivePartition,
        FingerprintReader,
        FacialRecognition,
        [Description("InstalledApplicationInfo")]
        InstalledApplication,
        HardDrive,
        [Description("NetworkShareInfo")]
        NetworkShares,
        VideoCard,
        GPU,
        Firewall,
        [Description("PowerPlan")]
        PowerPlan,
        NetworkCard,
        CPUCore,
        MemoryChip,
        SMBusController,
        [Description("StartupSettingInfo")]
        StartupSetting,
        [Description("SecurityProductInfo")]
        SecurityProduct,
        PciStatus,
        USBStatus,
        [Description("ThermalInfo")]
        Thermistor,
        [Description("WLAN Devices - WlanData - WLANStaticData - WLANDynamicData ")]
        WirelessLan,
        AlienFxLed,
        DeviceStatus,
        LidSensor,
        Gyrometer,
        GPS,
        Accelerometer,
        AmbientLightSensor,
        NFC,
        OpticalDrive,
        Proximity,
        SmartcardReader,
        TobiiEyeTracker,
        /// <summary>
        /// Max is 109, the count of members above it. Because every value is positional, inserting
        /// or reordering a member shifts Max and every later member, which changes any value saved
        /// or compared as an integer.
        /// </summary>
        [Description("Max")]
        Max,
    }
}
