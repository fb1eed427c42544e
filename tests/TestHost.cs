using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.TechHub.Client.Diagnostics;
using Torritix.TechHub.Client.Instrumentation;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.SupportAssist.Client.ShimLayer.Tests;

/// <summary>
/// Does the host's part for a test: TechHub clients on a data file, handed out by a resolver.
/// The shim layer keeps its state in statics and loads its unit table once per
/// ShimLayerInitialization, so one initialization and one resolver serve every test.
/// </summary>
internal sealed class TestHost : IAsyncDisposable
{
    public static readonly string ExampleData = Path.Combine(AppContext.BaseDirectory, "techhub-data.json");
    public static readonly string ExampleProgramData = Path.Combine(AppContext.BaseDirectory, "ProgramData");

    private static readonly TestResolver Resolver = new();
    private static readonly ShimLayerInitialization Initialization = new(Resolver);

    private TestHost(string dataFile, string programDataDir)
    {
        Instrumentation = new InstrumentationClientSdk(dataFile);
        Diagnostics = new DiagnosticsClientSdk(dataFile);
        Resolver.Instrumentation = Instrumentation;
        Resolver.Diagnostics = Diagnostics;
        Resolver.ProgramDataDir = programDataDir;
        ShimLayerInitialization.PluginAgent = Resolver;
        Enumeration = new ShimLayerEnumeration();
        AppCrash = new ShimLayerAppCrash();
    }

    public InstrumentationClientSdk Instrumentation { get; }
    public DiagnosticsClientSdk Diagnostics { get; }
    public ShimLayerEnumeration Enumeration { get; }
    public ShimLayerAppCrash AppCrash { get; }
    public ShimLayerInitialization Shim => Initialization;

    /// <summary>Creates the clients without registering them.</summary>
    public static TestHost Create(string dataFile = null, string programDataDir = null) =>
        new(dataFile ?? ExampleData, programDataDir ?? ExampleProgramData);

    /// <summary>Creates the clients and registers the shim layer with them.</summary>
    public static async Task<TestHost> StartAsync(string dataFile = null, string programDataDir = null)
    {
        var host = Create(dataFile, programDataDir);
        Assert.True(await Initialization.InitializeAsync());
        return host;
    }

    /// <summary>Lets the instrumentation client be replaced, for example by a gated one.</summary>
    public static void UseInstrumentation(IInstrumentationClientSdk instrumentation) => Resolver.Instrumentation = instrumentation;

    public ShimLayerRunDiagnostics CreateRunDiagnostics(ShimLayerEnumeration enumeration = null) => new(Resolver, enumeration ?? Enumeration);

    public async ValueTask DisposeAsync() => await Initialization.UnRegisterAsync();

    private sealed class TestResolver : IPluginResolver, ICentralDataStore, IAgent
    {
        public IInstrumentationClientSdk Instrumentation { get; set; }
        public DiagnosticsClientSdk Diagnostics { get; set; }
        public string ProgramDataDir { get; set; }

        public object GetInternalPlugin(IAgent agent, Type pluginType) =>
            new object[] { Instrumentation, Diagnostics }.FirstOrDefault(pluginType.IsInstanceOfType);

        public object GetExternalPlugin(IAgent agent, Type pluginType) => pluginType.IsInstanceOfType(this) ? this : null;

        public Task<InstallDetails> GetInstallDetailsAsync() => Task.FromResult(new InstallDetails { ProgramDataDir = ProgramDataDir });
    }
}
