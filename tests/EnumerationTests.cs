/*
 * Checks how the shim layer turns collected datatype items into a device tree, a full
 * system-information report and related outputs, using TestHost's example data or small inline
 * JSON files written for a single case. The Find helpers search a tree depth first: they return
 * the node itself when its DeviceItemId matches, otherwise the first match found among its
 * children, and null when Devices is null or nothing matches. Concurrency is checked through
 * GatedInstrumentation, which holds a running enumeration at its gate while a second call is
 * tried. The last theory checks the webcam name pattern on its own.
 */
using System.Text.Json;

namespace Torritix.SupportAssist.Client.ShimLayer.Tests;

public class EnumerationTests
{
    /// <summary>Completes once the first heartbeat is reported.</summary>
    private sealed class HeartBeatRecorder : IProgress<int>
    {
        /// <summary>
        /// Completes only once; later heartbeats have no effect, and continuations do not run
        /// inside Report.
        /// </summary>
        private readonly TaskCompletionSource _first = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task First => _first.Task;
        public void Report(int value) => _first.TrySetResult();
    }

    /// <summary>
    /// Depth first in child order. For "Core 0" it checks System, then each top-level child, and
    /// descends into CPU_0's Devices before it moves on to the next sibling.
    /// </summary>
    private static EnumerationData Find(EnumerationData device, string itemId) =>
        device.DeviceItemId == itemId ? device : device.Devices?.Select(child => Find(child, itemId)).FirstOrDefault(found => found != null);

    /// <summary>
    /// Same search over the full system-information tree, whose nodes are a different type.
    /// </summary>
    private static FullSysInfoData Find(FullSysInfoData device, string itemId) =>
        device.DeviceItemId == itemId ? device : device.Devices?.Select(child => Find(child, itemId)).FirstOrDefault(found => found != null);

    [Fact]
    public async Task EnumerateDevicesBuildsTheSystemTree()
    {
        await using var host = await TestHost.StartAsync();
        var heartBeat = new HeartBeatRecorder();
        // Assigned inside the job lambda, which runs on another thread; RunHeldAsync awaits the
        // job before it returns, so the value is set by the time it is read.
        IEnumerable<EnumerationData> devices = null;

        // The enumeration is held at the gate until its first heartbeat has been reported.
        await GatedInstrumentation.RunHeldAsync(host, async () => devices = await host.Enumeration.EnumerateDevicesAsync(true, heartBeat, CancellationToken.None),
            () => heartBeat.First.WaitAsync(TimeSpan.FromSeconds(10)));

        // The tree has exactly one root, the System node.
        var system = Assert.Single(devices);
        Assert.Equal("System", system.Name);
        Assert.Equal("Torritix ProBook 14", system.Model);
        Assert.Equal("7HX2QK3", Find(system, "OEM Info").Model);
        // Property values are lists of strings, even when there is only one value.
        Assert.Equal(["2"], system.Properties.Single(property => property.Key == "DimmFCount").Value);
        var cpu = Find(system, "CPU_0");
        Assert.Equal(["2.4 GHz"], cpu.Properties.Single(property => property.Key == "MaxQualifiedSpeed").Value);
        // The CPU's children are its cores, in order, each typed CPUCore.
        Assert.Equal(["Core 0", "Core 1"], cpu.Devices.Select(core => core.Name));
        Assert.All(cpu.Devices, core => Assert.Equal(CommodityType.CPUCore, core.DeviceType));
        var disk = Find(system, "Disk_0");
        Assert.Equal(CommodityType.HardDrive, disk.DeviceType);
        // The C: partition sits under its disk and not at the top level, as the next check
        // confirms.
        Assert.Equal("C:", Assert.Single(disk.Devices).Name);
        Assert.DoesNotContain(system.Devices, device => device.DeviceType == CommodityType.DrivePartition);
        var operatingSystem = Find(system, "OperatingSystem");
        // The OperatingSystem node has exactly these two children, in this order.
        Assert.Equal(["Software", "StartupSettingInfo"], operatingSystem.Devices.Select(device => device.DeviceItemId));
        Assert.Equal("software_Firewall", Assert.Single(operatingSystem.Devices[0].Devices).DeviceItemId);
        // Fixes the order of the last five top-level devices.
        Assert.Equal(["VideoPorts", "UsbPort_0", "UsbStatus_0", "PCIExpress_0", "Cables_0"], system.Devices.TakeLast(5).Select(device => device.DeviceItemId));
        // The network adapter is the PCI device it matches, and is not listed twice.
        Assert.DoesNotContain(system.Devices, device => device.DeviceItemId == "Network_0");
        // Network_0 is still found further down the tree, typed WirelessLan.
        Assert.Equal(CommodityType.WirelessLan, Find(system, "Network_0").DeviceType);
        // Each PCI child keeps its own plain and repeated fields.
        Assert.Equal(["PCI Express"], Find(system, "PCI\\VEN_8086&DEV_7E38&SUBSYS_0C1B1028&REV_20\\3&11583659&0&E0").Capability);
        Assert.Equal(["PCI\\VEN_8086&DEV_7D45"], Find(system, "Video_0").Properties.Single(property => property.Key == "WinPrimaryHardwareId").Value);
        // The check expects a space after the colon, so it also depends on how SerializeData
        // formats its output.
        Assert.Contains("\"DescriptionKey\": \"idiag.system.description\"", system.SerializeData());
    }

    [Fact]
    public async Task EnumerateDevicesWithoutSystemInformationIsEmpty()
    {
        // The data file has CPU items but no SystemInformation item, and enumeration returns an
        // empty list rather than throwing.
        string dataFile = Path.GetTempFileName();
        File.WriteAllText(dataFile, """{ "Datatypes": { "CpuStaticInfo": [ { "ItemId": "CPU_0", "Value": { "Name": "CPU" } } ] } }""");
        await using var host = await TestHost.StartAsync(dataFile);

        Assert.Empty(await host.Enumeration.EnumerateDevicesAsync(true, null, CancellationToken.None));
    }

    [Fact]
    public async Task EnumerateDevicesWhileOneRunsThrows()
    {
        await using var host = await TestHost.StartAsync();

        var ex = await GatedInstrumentation.CallWhileRunningAsync(host, () => host.Enumeration.EnumerateDevicesAsync(true, null, CancellationToken.None));

        Assert.Equal(ShimErrorCode.ProcessAlreadyRunning, ex.ErrorCode);
    }

    [Fact]
    public async Task FullSysInfoHoldsDevicesSoftwareTestsAndAlerts()
    {
        await using var host = await TestHost.StartAsync();

        // The full system information is built on top of the same enumeration client that the host
        // exposes.
        var info = Assert.Single(await new ShimLayerFullSysInfo(host.Enumeration).GetFullSysInfoAsync(true, null, CancellationToken.None));

        var system = Assert.Single(info.Devices);
        // Every top-level device names System as its parent, and nested nodes name their own
        // parent.
        Assert.All(system.Devices, device => Assert.Equal("System", device.ParentIndex));
        Assert.Equal("CPU_0", Find(system, "Core 0").ParentIndex);
        // OperatingSystem is not listed as a device here; its data appears under
        // OperatingSystemDetails instead.
        Assert.DoesNotContain(system.Devices, device => device.DeviceItemId == "OperatingSystem");
        var operatingSystem = Assert.Single(info.OperatingSystemDetails.Softwares);
        Assert.Equal("Windows 11 Pro", operatingSystem.SoftwareName);
        // The alert events are taken out of the software tree.
        Assert.Equal(["InstalledApplicationInfo", "OsBootInfo", "OsRestartShutdownInfo", "SecurityProductInfo", "WebBrowserInfo"],
            operatingSystem.Softwares.Single(software => software.SoftwareName == "BaseSoftwaresInfo").Softwares.Select(software => software.SoftwareName).Order());
        // Five tests are listed, and Network_0 links only to Wireless. A device with no test, such
        // as CPU_0, gets null rather than an empty list.
        Assert.Equal(["Microphone", "Pci", "Speaker", "Usb", "Wireless"], info.TestsDetails.Select(test => test.Name).Order());
        Assert.Equal(["Wireless"], Find(system, "Network_0").ApplicableTest);
        Assert.Null(Find(system, "CPU_0").ApplicableTest);
        // Alert keys can repeat, two each for AppError and Bsod, so the list is sorted before it
        // is compared.
        Assert.Equal(["AppError", "AppError", "AppHang", "Bsod", "Bsod", "UnexpectedShutdown"], info.AlertDetails.Select(alert => alert.Key).Order());
        Assert.Equal(new DateTime(2026, 11, 22, 7, 9, 12), info.AlertDetails.Single(alert => alert.Key == "UnexpectedShutdown").Time.Text.ToUniversalTime());
        var powerPlan = Find(system, "PowerPlan_Balanced");
        var acMode = powerPlan.Properties.Single(property => property.Key == "ACMode");
        // An ACMode that is a JSON object becomes a property with child properties, whose values
        // are checked in order.
        Assert.Equal(["600", "1800", "100"], acMode.Properties.Select(property => property.Value.Single()));
        // SleepAfterSeconds does not appear among the plan's own properties.
        Assert.DoesNotContain(powerPlan.Properties, property => property.Key == "SleepAfterSeconds");
        var standby = Find(system, "StandbyHibernate").Properties.ToDictionary(property => property.Key, property => property.Value.Single());
        // Booleans come out as "True" and "False", the way .NET writes them, and numbers come out
        // as strings.
        Assert.Equal(("True", "False", "30", "10"), (standby["POWER_BUTTON_PRESENT"], standby["SLEEP_BUTTON_PRESENT"], standby["SYSTEM_SLEEP_TIMEOUT"], standby["SYSTEM_DISPLAY_TIMEOUT"]));

        using var json = JsonDocument.Parse(info.SerializeData());
        Assert.Equal("System", json.RootElement.GetProperty("Devices")[0].GetProperty("Name").GetString());
    }

    [Fact]
    public async Task FullSysInfoKeepsAPowerPlanModeThatIsNoJsonObject()
    {
        string dataFile = Path.GetTempFileName();
        // ACMode here is the plain string "5" rather than an object.
        File.WriteAllText(dataFile, """{ "Datatypes": { "SystemInformation": [ { "ItemId": "System", "Value": { "Name": "PC" } } ], "PowerPlan": [ { "ItemId": "PowerPlan_0", "Value": { "Name": "Custom", "ACMode": "5" } } ] } }""");
        await using var host = await TestHost.StartAsync(dataFile);

        var info = Assert.Single(await new ShimLayerFullSysInfo(host.Enumeration).GetFullSysInfoAsync(true, null, CancellationToken.None));

        // A mode that is not an object is kept as an ordinary single-value property.
        Assert.Equal(["5"], Find(info.Devices[0], "PowerPlan_0").Properties.Single(property => property.Key == "ACMode").Value);
    }

    [Theory]
    [InlineData("Webcam_Front_Back_1", true)]
    [InlineData("webcam_rear_back", true)]
    [InlineData("Front_Webcam_Back", false)]
    [InlineData("Webcam_Front", false)]
    public void WebCamRegExMatchesNamesStartingWithWebcamAndHoldingBack(string name, bool matches)
    {
        // Both "Webcam" and "webcam" match at the start. A name needs "back" after it, and
        // "Front_Webcam_Back" fails because it does not start with the word.
        Assert.Equal(matches, WebCamFix.WebCamRegEx().IsMatch(name));
    }
}
