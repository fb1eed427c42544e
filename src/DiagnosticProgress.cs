/*
 * Snapshots of a diagnostic run: overall progress, the current script's result, devices still
 * running and completed devices with their per-test results. DiagnosticProgress.Clone rebuilds
 * both device lists from cloned elements. DeviceResults.Clone also rebuilds its test list, so the
 * copy's lists and list items are new objects. Each TestResult copy still shares its Tips list
 * with the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torritix.SupportAssist.Client.ShimLayer;

public class DeviceUnderTest
{
    public int Progress { get; set; }

    public string DeviceItemId { get; set; }

    public string TestName { get; set; }
    public string TestKey { get; set; }

    public DeviceUnderTest Clone()
    {
        return (DeviceUnderTest)MemberwiseClone();
    }
}

public class ScriptResults
{
    public DateTimeOffset StartTime { get; set; }

    public TimeSpan Duration { get; set; }

    public Result Result { get; set; }

    /// <summary>
    /// Cancelled is reported as "Aborted"; any other value uses its enum name, and Enum.GetName
    /// gives null for an undefined value.
    /// </summary>
    public string ResultKey => Result == Result.Cancelled ? "Aborted" : Enum.GetName(Result);

    public ScriptResults Clone()
    {
        return (ScriptResults)MemberwiseClone();
    }
}

public class DeviceResults
{
    public string DeviceItemID { get; set; }

    public Result Result { get; set; }

    public string ResultKey => Result == Result.Cancelled ? "Aborted" : Enum.GetName(Result);

    public string Tips { get; set; }

    public List<TestResult> Tests { get; set; }

    public DeviceResults Clone()
    {
        var results = (DeviceResults)MemberwiseClone();
        // Tests must be non-null, or Select throws ArgumentNullException; each test is copied
        // shallowly, so its Tips list stays shared.
        results.Tests = new List<TestResult>(
            Tests.Select(testResult => testResult.Clone()));
        return results;
    }
}

public class TestResult
{
    public string TestKey { get; set; }

    public string TestName { get; set; }

    public Result Result { get; set; }

    public DateTimeOffset StartTime { get; set; }

    public TimeSpan Duration { get; set; }

    public string ResultKey => Result == Result.Cancelled ? "Aborted" : Enum.GetName(Result);

    public string CustomerErrorCode { get; set; }

    public string REKey { get; set; }

    public List<Tip> Tips { get; set; }

    public TestResult Clone()
    {
        return (TestResult)MemberwiseClone();
    }
}

public class DiagnosticProgress
{
    public int Progress { get; set; }

    public ScriptResults Script { get; set; }

    public List<DeviceUnderTest> DevicesRunning { get; set; }

    public List<DeviceResults> DevicesCompleted { get; set; }

    public DiagnosticProgress Clone()
    {
        // A null Script is carried over as null, but a null DevicesRunning or DevicesCompleted
        // makes Select throw.
        return new DiagnosticProgress
        {
            Progress = Progress,
            Script = Script?.Clone(),
            DevicesRunning = new List<DeviceUnderTest>(
                DevicesRunning.Select(device => device.Clone())),
            DevicesCompleted = new List<DeviceResults>(
                DevicesCompleted.Select(device => device.Clone()))
        };
    }
}
