using System.Runtime.CompilerServices;
using Torritix.TechHub.Client.Instrumentation;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.SupportAssist.Client.ShimLayer.Tests;

/// <summary>
/// Holds every collection at a gate until the test opens it, so that a job stays running while
/// the test acts on it, for example calls it again. With afterRetrieval, the end of every
/// retrieval is held instead, once the job has taken in what was retrieved.
/// </summary>
internal sealed class GatedInstrumentation(IInstrumentationClientSdk inner, bool afterRetrieval = false) : IInstrumentationClientSdk
{
    private readonly TaskCompletionSource _gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _reached = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Completes once a collection waits at the gate.</summary>
    public Task Reached => _reached.Task;

    public void Open() => _gate.TrySetResult();

    public event EventHandler<DtpAvailabilityEventArgs> DtpAvailabilityChanged
    {
        add => inner.DtpAvailabilityChanged += value;
        remove => inner.DtpAvailabilityChanged -= value;
    }

    public Task InitializeAsync(ClientAppId clientAppId, CancellationToken cancellationToken) => inner.InitializeAsync(clientAppId, cancellationToken);

    public Task<bool> UnregisterAsync(CancellationToken cancellationToken) => inner.UnregisterAsync(cancellationToken);

    public Task<DtpStatus> GetDtpStatusAsync() => inner.GetDtpStatusAsync();

    public async IAsyncEnumerable<StampedCollectionDatatypeItem> CollectDatatypeAsync(Type datatype, ItemId itemId, TimeSpan maxAge = default,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (!afterRetrieval)
        {
            await HoldAsync();
        }
        await foreach (var item in inner.CollectDatatypeAsync(datatype, itemId, maxAge, cancellationToken))
        {
            yield return item;
        }
    }

    public async IAsyncEnumerable<StampedCollectionDatatypeItem> RetrieveDataAsync(Type datatype, ItemId itemId, DateTimeOffset from, DateTimeOffset to,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var item in inner.RetrieveDataAsync(datatype, itemId, from, to, cancellationToken))
        {
            yield return item;
        }
        if (afterRetrieval)
        {
            await HoldAsync();
        }
    }

    private Task HoldAsync()
    {
        _reached.TrySetResult();
        return _gate.Task;
    }

    /// <summary>
    /// Starts the job on another thread, waits until it is held at the gate, and runs whileHeld
    /// meanwhile. The gate is opened afterwards and the job is awaited.
    /// </summary>
    public static async Task RunHeldAsync(TestHost host, Func<Task> job, Func<Task> whileHeld, bool afterRetrieval = false)
    {
        var gated = new GatedInstrumentation(host.Instrumentation, afterRetrieval);
        TestHost.UseInstrumentation(gated);
        var first = Task.Run(job);
        await gated.Reached.WaitAsync(TimeSpan.FromSeconds(30));
        try
        {
            await whileHeld();
        }
        finally
        {
            gated.Open();
            await first;
            TestHost.UseInstrumentation(host.Instrumentation);
        }
    }

    /// <summary>Returns the exception that a second call of the job throws while the first is held.</summary>
    public static async Task<ShimException> CallWhileRunningAsync(TestHost host, Func<Task> job, bool afterRetrieval = false)
    {
        ShimException ex = null;
        await RunHeldAsync(host, job, async () => ex = await Assert.ThrowsAsync<ShimException>(job), afterRetrieval);
        return ex;
    }
}
