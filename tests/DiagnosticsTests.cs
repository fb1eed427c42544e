/*
 * Exercises the diagnostics side of the shim layer against a started TestHost: listing test data
 * after enumeration, turning a script group into diagnostic entries, running the example script
 * file, and the argument checks made before any run starts. Most tests first enumerate devices and
 * request test data through StartEnumeratedAsync, because a run on a host that has not done so
 * fails with EnumerationDataNotAvailableException, as the last theory case shows. ProgressRecorder
 * collects progress reports, and its Started and Final tasks let a test wait for a run to begin or
 * to reach 100%. A second run started while one is still reporting must fail with
 * ProcessAlreadyRunning, and the first run must still finish.
 */
using System.Collections.Concurrent;
using Torritix.SupportAssist.Client.SecurityHelper;

namespace Torritix.SupportAssist.Client.ShimLayer.Tests;

public class DiagnosticsTests
{
    /// <summary>
    /// Shared caller arguments; the AppProcessId of 42 is checked later to show that the caller's
    /// arguments are copied into each built script.
    /// </summary>
    private static readonly DiagnosisArgs Client = new() { AppProcessId = 42, AppLangToken = "en-US" };

    /// <summary>Keeps every report, and completes on the first one and when one reaches 100%.</summary>
    private sealed class ProgressRecorder : IProgress<DiagnosticProgress>
    {
        /// <summary>
        /// Reports can arrive on the thread running the script while the test thread is elsewhere,
        /// so a concurrent queue holds them.
        /// </summary>
        public ConcurrentQueue<DiagnosticProgress> Reports { get; } = new();
        /// <summary>
        /// Continuations run asynchronously, so test code awaiting these tasks does not run inline
        /// inside Report on the reporting thread and hold up the run.
        /// </summary>
        public TaskCompletionSource Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<DiagnosticProgress> Final { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Report(DiagnosticProgress value)
        {
            Reports.Enqueue(value);
            // TrySetResult rather than SetResult, because Report is called for every step and
            // SetResult would throw on the second call.
            Started.TrySetResult();
            if (value.Progress == 100)
            {
                // Only the first report at 100% is kept; any later one leaves Final unchanged.
                Final.TrySetResult(value);
            }
        }
    }

    /// <summary>
    /// Brings a host to the state that script runs need: devices enumerated, then test data
    /// requested.
    /// </summary>
    private static async Task<TestHost> StartEnumeratedAsync()
    {
        var host = await TestHost.StartAsync();
        await host.Enumeration.EnumerateDevicesAsync(true, null, CancellationToken.None);
        await host.Enumeration.GetTestDataAsync(null, CancellationToken.None);
        return host;
    }

    /// <summary>
    /// Only a file name is passed; it resolves inside the ClientScript folder of the host's program
    /// data. testMode defaults to false.
    /// </summary>
    private static Task RunExampleScriptAsync(TestHost host, ProgressRecorder progress, bool testMode = false) =>
        host.CreateRunDiagnostics().RunScriptAsync([new() { FileName = "DiagnosticScripts.xml" }], progress, Client, testMode, CancellationToken.None);

    /// <summary>
    /// Waits on Final after the run returns, so the result is the 100% report itself. The 30-second
    /// limit turns a run that never reports 100% into a TimeoutException instead of a hang.
    /// </summary>
    private static async Task<DiagnosticProgress> RunExampleScriptAsync(TestHost host, bool testMode)
    {
        var progress = new ProgressRecorder();
        await RunExampleScriptAsync(host, progress, testMode);
        return await progress.Final.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task TestDataListsScriptsAndTheSupportedDevicesByCategory()
    {
        await using var host = await TestHost.StartAsync();
        await host.Enumeration.EnumerateDevicesAsync(true, null, CancellationToken.None);
        await host.Enumeration.GetTestDataAsync(null, CancellationToken.None);

        // A second request lists each device once again.
        var testData = await host.Enumeration.GetTestDataAsync(null, CancellationToken.None);

        // The eight scripts come back sorted by name, so the returned order equals the ascending
        // order of the names.
        Assert.Equal(8, testData.Scripts.Count);
        Assert.Equal(testData.Scripts.Select(script => script.Name).Order(), testData.Scripts.Select(script => script.Name));
        Assert.Contains(testData.Scripts, script => script.Key == "idiag.full.scan.script" && !script.Interactive);
        Assert.True(testData.Scripts.Single(script => script.Key == "idiag.audio.speaker.script").Interactive);
        // Categories are compared in order, so their sequence is checked as well as their names.
        Assert.Equal(["Audio Devices", "Communication Devices", "System Devices"], testData.TestData.Select(category => category.Category));
        var audio = testData.TestData[0];
        Assert.Equal("idiag.audio.category", audio.CategoryId);
        // The microphone is picked out by the prefix of its item id, not by its name.
        var microphone = audio.Devices.Single(device => device.DeviceItemId.StartsWith("{0.0.1."));
        Assert.Equal("idiag.audio.microphone.script", Assert.Single(microphone.Scripts).Key);
        // The Communication Devices category takes its commodity type from its single device,
        // Network_0.
        Assert.Equal(CommodityType.WirelessLan, testData.TestData[1].CommodityType);
        Assert.Equal("Network_0", Assert.Single(testData.TestData[1].Devices).DeviceItemId);
    }

    [Fact]
    public async Task ScriptGroupSkipsTheBuiltInScanScripts()
    {
        await using var host = await StartEnumeratedAsync();
        // A group that holds the full scan script and one ordinary script.
        var group = new ScriptGroup { Scripts = [new() { Key = "idiag.full.scan.script" }, new() { Key = "idiag.pci.status.script" }] };

        // The full scan entry is dropped, so only one entry is left; its middle element is not
        // needed here.
        var (key, _, script) = Assert.Single(host.Enumeration.GetDiagTypesFromScriptGroup(group, Client));

        Assert.Equal("idiag.pci.status.script", key);
        // The built script carries the caller's process id from Client.
        Assert.Equal(42, script.Argument.AppProcessId);
    }

    [Fact]
    public async Task RunScriptReportsEachDeviceAndTheConsolidatedResult()
    {
        await using var host = await StartEnumeratedAsync();

        var final = await RunExampleScriptAsync(host, testMode: false);

        Assert.Equal(100, final.Progress);
        // At 100% no device is listed as still running.
        Assert.Empty(final.DevicesRunning);
        // The script as a whole reports Failed even though Network_0 passed; the microphone device
        // carries the failing test.
        Assert.Equal(Result.Failed, final.Script.Result);
        var results = final.DevicesCompleted.ToDictionary(device => device.DeviceItemID);
        // Ordinal ordering puts "{" after the letters, so "Network_0" and "PCIExpress_0" come
        // before the microphone's "{0.0.1...." id.
        Assert.Equal(["Network_0", "PCIExpress_0", "{0.0.1.00000000}.{6a0c4e21-9b7d-4d2e-8f13-5c4a2b1e0d92}"], results.Keys.Order(StringComparer.Ordinal));
        Assert.Equal(Result.Passed, results["Network_0"].Result);
        var microphoneTest = Assert.Single(results["{0.0.1.00000000}.{6a0c4e21-9b7d-4d2e-8f13-5c4a2b1e0d92}"].Tests);
        // Checks name, result and customer error code in one tuple comparison.
        Assert.Equal(("MicrophoneInputTest", Result.Failed, "D1604"), (microphoneTest.TestName, microphoneTest.Result, microphoneTest.CustomerErrorCode));
    }

    [Fact]
    public async Task RunScriptWhileOneRunsThrowsAndTheFirstRunGoesOn()
    {
        await using var host = await StartEnumeratedAsync();
        var progress = new ProgressRecorder();
        // The first run goes onto another thread so the test can wait for its first progress
        // report, which shows the run is under way before the second call.
        var first = Task.Run(() => RunExampleScriptAsync(host, progress));
        await progress.Started.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // The second run gets its own recorder, so its reports cannot mix with those of the first.
        var ex = await Assert.ThrowsAsync<ShimException>(() => RunExampleScriptAsync(host, new ProgressRecorder()));

        Assert.Equal(ShimErrorCode.ProcessAlreadyRunning, ex.ErrorCode);
        await first;
        // The first run still completes all three devices after the rejected call.
        Assert.Equal(3, (await progress.Final.Task.WaitAsync(TimeSpan.FromSeconds(30))).DevicesCompleted.Count);
    }

    [Fact]
    public async Task RunScriptInTestModeInjectsTheConfiguredErrors()
    {
        await using var host = await StartEnumeratedAsync();
        // The error-injection file is written next to the assembly that holds
        // ShimLayerRunDiagnostics, which is where this test expects test mode to look for it.
        string config = Path.Combine(Path.GetDirectoryName(typeof(ShimLayerRunDiagnostics).Assembly.Location), "ErrorInjection_Config.ini");
        // Each line has the form Category.TestName.Code=Result.
        File.WriteAllText(config, "Network.WirelessConnectivityTest.D1301=Failed" + Environment.NewLine + "Audio.MicrophoneInputTest.D1601=Passed" + Environment.NewLine);
        try
        {
            var final = await RunExampleScriptAsync(host, testMode: true);

            var tests = final.DevicesCompleted.SelectMany(device => device.Tests).ToDictionary(test => test.TestName);
            // The Network entry forces the wireless test to Failed with code D1301.
            Assert.Equal((Result.Failed, "D1301"), (tests["WirelessConnectivityTest"].Result, tests["WirelessConnectivityTest"].CustomerErrorCode));
            // The Audio entry asks for Passed under D1601, yet the microphone test keeps its own
            // Failed result and code D1604.
            Assert.Equal((Result.Failed, "D1604"), (tests["MicrophoneInputTest"].Result, tests["MicrophoneInputTest"].CustomerErrorCode));
            // The PCI test has no entry and keeps its Passed result.
            Assert.Equal(Result.Passed, tests["PciStatusTest"].Result);
        }
        finally
        {
            // The file is deleted even when an assertion fails, so it cannot affect other runs
            // that read from the same folder.
            File.Delete(config);
        }
    }

    /// <summary>
    /// Cases in order: no argument, empty name, a name that climbs out of the folder, a file that
    /// does not exist, no hash file, a listed hash that does not match, a script file whose group
    /// is empty, and a valid file on a host that never enumerated.
    /// </summary>
    [Theory]
    [InlineData(null, true, ShimErrorCode.InvalidScriptConfiguration)]
    [InlineData("", true, ShimErrorCode.InvalidScriptFileName)]
    [InlineData("../DiagnosticScripts.xml", true, ShimErrorCode.InvalidScriptFileName)]
    [InlineData("Missing.xml", true, ShimErrorCode.InvalidScriptConfiguration)]
    [InlineData("DiagnosticScripts.xml", false, ShimErrorCode.InvalidScriptConfiguration)]
    [InlineData("Tampered.xml", true, ShimErrorCode.InvalidScriptConfiguration)]
    [InlineData("Empty.xml", true, ShimErrorCode.InvalidOrNoScripts)]
    [InlineData("DiagnosticScripts.xml", true, ShimErrorCode.EnumerationDataNotAvailableException)]
    public async Task RunScriptChecksItsArgumentsBeforeRunning(string fileName, bool withHashFile, ShimErrorCode expected)
    {
        // Each case gets its own temporary program-data folder, so a hash file written for one
        // case cannot leak into another.
        string programData = Directory.CreateTempSubdirectory().FullName;
        string scripts = Directory.CreateDirectory(Path.Combine(programData, "ClientScript")).FullName;
        File.Copy(Path.Combine(TestHost.ExampleProgramData, "ClientScript", "DiagnosticScripts.xml"), Path.Combine(scripts, "DiagnosticScripts.xml"));
        File.WriteAllText(Path.Combine(scripts, "Empty.xml"), """<ScriptConfig Key="empty"><ScriptGroup /></ScriptConfig>""");
        File.WriteAllText(Path.Combine(scripts, "Tampered.xml"), """<ScriptConfig Key="tampered"><ScriptGroup><ScriptInfo Key="idiag.pci.status.script" /></ScriptGroup></ScriptConfig>""");
        if (withHashFile)
        {
            string Hash(string name) => HashUtility.GetHashFromFile(Path.Combine(scripts, name));
            // $$ makes single braces literal JSON and {{ }} interpolation. Tampered.xml is listed
            // with 00 in place of its computed hash, and Missing.xml is not listed at all.
            File.WriteAllText(Path.Combine(scripts, "HwScriptHash.json"),
                $$"""[{"FileName":"DiagnosticScripts.xml","Hash":"{{Hash("DiagnosticScripts.xml")}}"},{"FileName":"Empty.xml","Hash":"{{Hash("Empty.xml")}}"},{"FileName":"Tampered.xml","Hash":"00"}]""");
        }
        // This host never enumerates, which is what the last case relies on.
        await using var host = await TestHost.StartAsync(programDataDir: programData);
        // A null name stands for an empty argument list, not a null list.
        var args = fileName == null ? new List<ScriptConfigArgument>() : [new() { FileName = fileName }];

        var ex = await Assert.ThrowsAsync<ShimException>(() => host.CreateRunDiagnostics().RunScriptAsync(args, new ProgressRecorder(), Client, false, CancellationToken.None));

        Assert.Equal(expected, ex.ErrorCode);
    }
}
