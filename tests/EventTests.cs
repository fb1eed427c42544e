/*
 * Checks the event readers built on host.AppCrash: blue-screen records, BIOS IQ events and
 * application crashes, each read from a start time (and for BIOS IQ also an end time) against the
 * example data or a small inline data file. A later start, or an end before the start, gives an
 * empty result rather than an error. The WhileOneRuns tests pass afterRetrieval, so the first call
 * is held only after it has read its records; the second call is rejected with
 * ProcessAlreadyRunning and the first still returns everything. A crash item that cannot be read
 * surfaces as DataCollectionException.
 */
using System.Text.Json;

namespace Torritix.SupportAssist.Client.ShimLayer.Tests;

public class EventTests
{
    /// <summary>
    /// Window start shared by the tests; the example events fall after it.
    /// </summary>
    private static readonly DateTime November = new(2026, 11, 1);

    [Fact]
    public async Task BsodInfoReadsEachEventInTheWindow()
    {
        await using var host = await TestHost.StartAsync();
        var bsodInfo = new ShimLayerBsodInfo(host.AppCrash);

        var bsod = Assert.Single(await bsodInfo.GetBsodInfoAsync(November, null, CancellationToken.None));

        // The code is read as a uint and the parameters as ulongs, which the typed literals match.
        Assert.Equal(0x50u, bsod.BugCheckCode);
        Assert.Equal(18446708889337462784ul, bsod.BugCheckParam1);
        Assert.Equal(2ul, bsod.BugCheckParam2);
        Assert.Equal("PAGE_FAULT_IN_NONPAGED_AREA", bsod.BugCheckDescription);
        Assert.Equal("RTKVHD64.sys + 0x7a11", bsod.BugCheckString);
        Assert.Equal("10452", bsod.OriginalRecordId);
        Assert.Equal("C:\\Windows\\System32\\drivers\\RTKVHD64.sys", bsod.BugCheckTopDriverImagePath);
        Assert.Equal("IntcAzAudAddService", bsod.BugCheckTopDriverServiceName);
        // The stack is kept as a list of frames in order.
        Assert.Equal(["nt!KeBugCheckEx", "nt!MiSystemFault+0x1d5f4c", "RTKVHD64+0x7a11"], bsod.BugCheckStack);
        // The record has a single troubleshooting step, which carries a message and the scripts to
        // run.
        var step = Assert.Single(bsod.TroubleshootingSteps);
        Assert.Equal("Memory fault occurred. Scan the system.", step.TipMessage);
        Assert.Equal(["idiag.memory.basic.script"], step.ScriptToRun);
        // The report id is checked only through the serialized output.
        Assert.Contains("\"BugCheckReportID\": \"7c2e91d4-5b0a-4f43-9d1e-2a6b8c0f3e15\"", bsod.SerializeData());

        // A start after every example record gives an empty list.
        Assert.Empty(await bsodInfo.GetBsodInfoAsync(new DateTime(2026, 12, 1), null, CancellationToken.None));
    }

    [Fact]
    public async Task BsodInfoWhileOneRunsThrows()
    {
        await using var host = await TestHost.StartAsync();
        var bsodInfo = new ShimLayerBsodInfo(host.AppCrash);
        IEnumerable<BsodData> records = null;

        // The second call comes once the first has taken in its records, which it still returns.
        var ex = await GatedInstrumentation.CallWhileRunningAsync(host, async () => records = await bsodInfo.GetBsodInfoAsync(November, null, CancellationToken.None), afterRetrieval: true);

        Assert.Equal(ShimErrorCode.ProcessAlreadyRunning, ex.ErrorCode);
        // The first call still returns its record after the second call is rejected.
        Assert.Equal("10452", Assert.Single(records).OriginalRecordId);
    }

    [Fact]
    public async Task BsodInfoReadsARecordWhoseCodeHasNoTroubleshootingStep()
    {
        string dataFile = Path.GetTempFileName();
        // The parameters are strings in the data file while the code is a plain number.
        File.WriteAllText(dataFile, """{ "Datatypes": { "BsodEvent": [ { "ItemId": "Bsod_1", "TimeStamp": "2026-11-20T08:15:00Z", "Value": { "BugCheckCode": 268435582, "BugCheckParam1": "1", "BugCheckParam2": "2", "BugCheckParam3": "3", "BugCheckParam4": "4" } } ] } }""");
        await using var host = await TestHost.StartAsync(dataFile);

        var bsod = Assert.Single(await new ShimLayerBsodInfo(host.AppCrash).GetBsodInfoAsync(November, null, CancellationToken.None));

        // 268435582 in decimal is the same value as 0x1000007E.
        Assert.Equal(0x1000007Eu, bsod.BugCheckCode);
        // A code with no matching step still yields one step, with an empty script list.
        Assert.Empty(Assert.Single(bsod.TroubleshootingSteps).ScriptToRun);
    }

    [Fact]
    public async Task BiosIqInfoListsTheEventsInTheWindowOldestFirst()
    {
        await using var host = await TestHost.StartAsync();
        var bsodInfo = new ShimLayerBsodInfo(host.AppCrash);

        var data = await bsodInfo.GetBiosIQInfoAsync(November, new DateTime(2026, 12, 1), null, CancellationToken.None);

        // Events come back oldest first, not in the order of the data file.
        Assert.Equal(["MemoryTrainingRetry", "BatteryChargeStop"], data.Events.Select(biosEvent => biosEvent.EventName));
        Assert.Equal(new DateTime(2026, 11, 12, 9, 30, 0), data.EventsStartTime);
        var first = data.Events[0];
        Assert.Equal(BiosIqEvent.CategoryType.Error, first.Cat);
        Assert.Equal(BiosIqEvent.PriorityType.Critical, first.Priority);
        // Each scenario carries a Data dictionary, read here by its Slot key.
        Assert.Equal(["DIMM A", "DIMM B"], first.ScenarioData.Select(scenario => scenario.Data["Slot"]));
        Assert.False(data.Events[1].IsMfgTelemetry);

        // An end before the start gives an empty Events list rather than an exception.
        Assert.Empty((await bsodInfo.GetBiosIQInfoAsync(November, November.AddDays(-1), null, CancellationToken.None)).Events);
    }

    [Fact]
    public async Task AppCrashInfoReadsEachCrashFromTheStart()
    {
        await using var host = await TestHost.StartAsync();

        // The returned order is not fixed, so crashes are sorted by their first event time before
        // indexed checks.
        var crashes = (await host.AppCrash.GetAppCrashInfoAsync(November)).OrderBy(crash => crash.Events[0].EventTime).ToList();

        Assert.Equal([AppCrashType.Error, AppCrashType.Warning], crashes.Select(crash => crash.Status));
        var crashEvent = crashes[0].Events.Single();
        // Compared after ToUniversalTime, so the expected value is given in UTC.
        Assert.Equal(new DateTime(2026, 11, 18, 14, 4, 51), crashEvent.EventTime.ToUniversalTime());
        Assert.Equal("Application Error", crashEvent.EventTitle);
        Assert.Equal("firefox.exe", crashEvent.EventDetail.FaultingProcessName);
        Assert.Equal("0xc0000005", crashEvent.EventDetail.ExceptionCode);
        Assert.Equal("11220", crashEvent.EventDetail.ProcessId);
        Assert.Equal(new DateTime(2026, 10, 2), crashEvent.EventDetail.ModuleTimeStamp.ToUniversalTime());
        using var json = JsonDocument.Parse(crashes[0].SerializeData());
        // ModuleName is checked through the serialized JSON.
        Assert.Equal("xul.dll", json.RootElement.GetProperty("Events")[0].GetProperty("EventDetail").GetProperty("ModuleName").GetString());

        Assert.Empty(await host.AppCrash.GetAppCrashInfoAsync(new DateTime(2026, 12, 1)));
    }

    [Fact]
    public async Task AppCrashInfoWhileOneRunsThrows()
    {
        await using var host = await TestHost.StartAsync();
        IEnumerable<AppCrashDetail> crashes = null;

        // The second call comes once the first has taken in its crashes, which it still returns.
        var ex = await GatedInstrumentation.CallWhileRunningAsync(host, async () => crashes = await host.AppCrash.GetAppCrashInfoAsync(November), afterRetrieval: true);

        Assert.Equal(ShimErrorCode.ProcessAlreadyRunning, ex.ErrorCode);
        // Both crashes are still returned to the first call.
        Assert.Equal(2, crashes.Count());
    }

    [Fact]
    public async Task AppCrashInfoFailsWhenTheCollectionFails()
    {
        string dataFile = Path.GetTempFileName();
        // The only field in the item's Value is unknown, and the call fails with
        // DataCollectionException.
        File.WriteAllText(dataFile, """{ "Datatypes": { "ApplicationCrashEvent": [ { "ItemId": "AppCrash_1", "Value": { "NoSuchField": 1 } } ] } }""");
        await using var host = await TestHost.StartAsync(dataFile);

        var ex = await Assert.ThrowsAsync<ShimException>(() => host.AppCrash.GetAppCrashInfoAsync(November));

        Assert.Equal(ShimErrorCode.DataCollectionException, ex.ErrorCode);
    }
}
