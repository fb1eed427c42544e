// The host's part: creates the TechHub clients on a data file, hands them to the shim layer
// through a plugin resolver, and runs every job in turn, printing each result as JSON.
// Usage: Example <TechHub data file> <program data folder> [script config file] [--test-mode]
using System.Text.Json;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.ShimLayer;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.TechHub.Client.Diagnostics;
using Torritix.TechHub.Client.Instrumentation;

// Both the TechHub data file and the program data folder are required; with fewer arguments the
// program exits with code 1 and runs no job.
if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: Example <TechHub data file> <program data folder> [script config file] [--test-mode]");
    return 1;
}

string dataFile = args[0];
// The script config file is the first argument after the first two that is not "--test-mode", so
// the flag may come before or after it. For example, "data.json dir --test-mode cfg.xml" gives
// cfg.xml, and "data.json dir" gives the default.
string scriptConfigFile = args.Skip(2).FirstOrDefault(arg => arg != "--test-mode") ?? "DiagnosticScripts.xml";
bool testMode = args.Contains("--test-mode");
// The example data's events lie in November 2026.
var since = new DateTime(2026, 11, 1);
// These options also serve as the lock object for every console write of a progress report or job
// result, so that lines from thread-pool progress callbacks do not interleave with results.
var options = JsonSerializerOptionsUtility.JsonSerializeWriteOptions();

// Each TechHub client loads the data file on its own, and args[1] becomes the program data folder
// that the data store reports.
var resolver = new ExampleResolver(new InstrumentationClientSdk(dataFile), new DiagnosticsClientSdk(dataFile), new ExampleDataStore(args[1]));
ShimLayerInitialization.PluginAgent = new ExampleAgent();
var initialization = new ShimLayerInitialization(resolver);
// One enumeration instance is shared by the full system info and run-diagnostics layers, and one
// app-crash instance by the BSOD layer.
var enumeration = new ShimLayerEnumeration();
var fullSysInfo = new ShimLayerFullSysInfo(enumeration);
var appCrash = new ShimLayerAppCrash();
var bsodInfo = new ShimLayerBsodInfo(appCrash);
var runDiagnostics = new ShimLayerRunDiagnostics(resolver, enumeration);

// The jobs run one after another in this order, each awaited before the next starts, with
// registration first and unregistration last.
await RunJob("InitializeAsync", async () => JsonSerializer.Serialize(await initialization.InitializeAsync()));
// Each result's SerializeData gives its own JSON text, and Join wraps these texts in one array.
await RunJob("EnumerateDevicesAsync", async () => Join((await enumeration.EnumerateDevicesAsync(true, null, CancellationToken.None)).Select(device => device.SerializeData())));
await RunJob("GetTestDataAsync", async () => JsonSerializer.Serialize(await enumeration.GetTestDataAsync(null, CancellationToken.None), options));
await RunJob("GetFullSysInfoAsync", async () => Join((await fullSysInfo.GetFullSysInfoAsync(true, null, CancellationToken.None)).Select(info => info.SerializeData())));
await RunJob("GetBsodInfoAsync", async () => Join((await bsodInfo.GetBsodInfoAsync(since, null, CancellationToken.None)).Select(bsod => bsod.SerializeData())));
// BIOS IQ data is asked for from the first of November 2026 up to the current local time.
await RunJob("GetBiosIQInfoAsync", async () => JsonSerializer.Serialize(await bsodInfo.GetBiosIQInfoAsync(since, DateTime.Now, null, CancellationToken.None), options));
await RunJob("GetAppCrashInfoAsync", async () => Join((await appCrash.GetAppCrashInfoAsync(since)).Select(crash => crash.SerializeData())));
await RunJob("RunScriptAsync", async () =>
{
    var finished = new TaskCompletionSource();
    // In a console app, Progress<T> runs this handler on the thread pool, so reports can arrive
    // concurrently with the rest of the job.
    var progress = new Progress<DiagnosticProgress>(report =>
    {
        lock (options)
        {
            Console.WriteLine($"Progress: {JsonSerializer.Serialize(report, options)}");
        }
        if (report.Progress == 100)
        {
            // TrySetResult is used because more than one report can carry 100, and a second
            // completion must not throw.
            finished.TrySetResult();
        }
    });
    var arguments = new List<ScriptConfigArgument> { new ScriptConfigArgument { FileName = scriptConfigFile } };
    var clientDetail = new DiagnosisArgs { AppProcessId = Environment.ProcessId, AppLangToken = "en-US" };
    string output = await runDiagnostics.RunScriptAsync(arguments, progress, clientDetail, testMode, CancellationToken.None);
    // The final report reaches the progress handler after the run has returned.
    await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));
    // The script output is serialized as a JSON string, so it is printed quoted and escaped.
    return JsonSerializer.Serialize(output);
});
await RunJob("UnRegisterAsync", async () => JsonSerializer.Serialize(await initialization.UnRegisterAsync()));
return 0;

// For example, the inputs "a" and "b" give "[a,\nb]", and no inputs give "[]".
static string Join(IEnumerable<string> results) => "[" + string.Join(",\n", results) + "]";

// The job's header is printed before it runs. Only ShimException is caught and printed with its
// error code. Any other exception, including the TimeoutException from the 30-second wait, leaves
// the top-level code and stops the remaining jobs.
async Task RunJob(string name, Func<Task<string>> job)
{
    Console.WriteLine($"=== {name}");
    try
    {
        string result = await job();
        lock (options)
        {
            Console.WriteLine(result);
        }
    }
    catch (ShimException ex)
    {
        Console.WriteLine($"ShimException {ex.ErrorCode}: {ex.Message}");
    }
}

/// <summary>The agent the example runs the shim layer for.</summary>
internal sealed class ExampleAgent : IAgent
{
}

/// <summary>Names the program data folder.</summary>
internal sealed class ExampleDataStore(string programDataDir) : ICentralDataStore
{
    /// <summary>
    /// Each call returns a new InstallDetails that carries the folder given on the command line.
    /// </summary>
    public Task<InstallDetails> GetInstallDetailsAsync() => Task.FromResult(new InstallDetails { ProgramDataDir = programDataDir });
}

/// <summary>Hands out the TechHub clients as internal plugins and the data store as an external one.</summary>
internal sealed class ExampleResolver(IInstrumentationClientSdk instrumentation, DiagnosticsClientSdk diagnostics, ICentralDataStore dataStore) : IPluginResolver
{
    /// <summary>
    /// The instrumentation client is checked first. The first client that is an instance of the
    /// requested type is returned, or null when neither matches.
    /// </summary>
    public object GetInternalPlugin(IAgent agent, Type pluginType) =>
        new object[] { instrumentation, diagnostics }.FirstOrDefault(pluginType.IsInstanceOfType);

    /// <summary>
    /// The data store is the only external plugin; any other type gives null.
    /// </summary>
    public object GetExternalPlugin(IAgent agent, Type pluginType) => pluginType.IsInstanceOfType(dataStore) ? dataStore : null;
}
