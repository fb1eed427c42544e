/*
 * Checks that the shared shim initialization registers both TechHub clients, releases them on
 * unregistering, and fails when no instrumentation client can be resolved.
 */
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.SupportAssist.Client.ShimLayer.Tests;

public class InitializationTests
{
    [Fact]
    public async Task InitializeRegistersBothClientsAndUnRegisterReleasesThem()
    {
        var host = TestHost.Create();

        Assert.True(await host.Shim.InitializeAsync());
        Assert.Equal(DtpStatus.Enabled, await host.Instrumentation.GetDtpStatusAsync());
        Assert.Equal(DtpStatus.Enabled, await host.Diagnostics.GetDtpStatusAsync());

        Assert.True(await host.Shim.UnRegisterAsync());
        Assert.Equal(DtpStatus.Available, await host.Instrumentation.GetDtpStatusAsync());
        Assert.Equal(DtpStatus.Available, await host.Diagnostics.GetDtpStatusAsync());
    }

    [Fact]
    public async Task InitializeWithoutInstrumentationClientThrows()
    {
        var host = TestHost.Create();
        // This changes the static resolver that every test shares, so the shim gets no
        // instrumentation plugin; the next Create sets it again.
        TestHost.UseInstrumentation(null);

        var ex = await Assert.ThrowsAsync<ShimException>(() => host.Shim.InitializeAsync());

        Assert.Equal(ShimErrorCode.InstrumentationClientPluginLoadException, ex.ErrorCode);
    }

    [Fact]
    public async Task ClientAlreadyRegisteredCountsAsInitialized()
    {
        var host = TestHost.Create();
        // With the client registered beforehand, InitializeAsync must still report success.
        await host.Instrumentation.InitializeAsync(new ClientAppId(Guid.Empty), CancellationToken.None);

        Assert.True(await host.Shim.InitializeAsync());
        // This unregisters through the shared initialization, so later tests start from released
        // clients.
        await host.DisposeAsync();
    }
}
