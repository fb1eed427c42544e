// Stand-in for the TechHub diagnostics client: serves the diagnostics of the data file and "runs"
// their tests by reporting the outcomes that the file gives, in place of the platform that tests
// the hardware.
using System.Runtime.CompilerServices;
using Duration = Google.Protobuf.WellKnownTypes.Duration;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using CommodityType = Torritix.TechHub.Sdk.Metadata.CommodityType;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;

namespace Torritix.TechHub.Client.Diagnostics
{
    /// <summary>
    /// Diagnostics client of the TechHub platform, on one data file.
    /// </summary>
    public class DiagnosticsClientSdk : ClientSdkBase
    {
        /// <summary>
        /// Time each reported step takes, as a hardware test takes a while; it also keeps the
        /// reports in order for a progress handler that runs on the thread pool.
        /// </summary>
        private static readonly TimeSpan StepTime = TimeSpan.FromMilliseconds(50);

        private readonly List<(DiagnosticEntry Entry, DiagnosticDatatypeMetadata Metadata)> _diagnostics;

        /// <summary>Creates the client on a data file.</summary>
        public DiagnosticsClientSdk(string dataFilePath) : base(dataFilePath)
        {
            _diagnostics = Data.Diagnostics.Select(entry => (entry, new DiagnosticDatatypeMetadata(entry))).ToList();
        }

        /// <summary>Lists the metadata of every diagnostic.</summary>
        public async IAsyncEnumerable<IDiagnosticDatatypeMetadata> GetAllMetadataAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            EnsureRegistered();
            foreach (var diagnostic in _diagnostics)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Yield();
                yield return diagnostic.Metadata;
            }
        }

        /// <summary>Lists the diagnostics of a commodity with the items each supports.</summary>
        public async IAsyncEnumerable<(IDiagnosticDatatypeMetadata, IEnumerable<DiagnosticSupport>)> GetMetadataAndItemIdsByCommodityAsync(CommodityType commodityType,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            EnsureRegistered();
            foreach (var diagnostic in _diagnostics.Where(diagnostic => diagnostic.Metadata.CommodityType == commodityType))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Yield();
                yield return (diagnostic.Metadata, diagnostic.Metadata.Supports);
            }
        }

        /// <summary>
        /// Runs the argument's diagnostic type on the given items (every supported item when the
        /// list is empty). For each item and test it reports the start and the outcome, then the
        /// item's completion, and yields the item. Overall progress reaches 100 with the last item.
        /// </summary>
        public async IAsyncEnumerable<StampedDatatypeItem> RunDiagnosticAsync(Type resultType, List<string> itemIds, DiagnosticArgument argument, TimeSpan timeout,
            IProgress<ProgressUpdate> progress, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            EnsureRegistered();
            var diagnostic = _diagnostics.FirstOrDefault(diagnostic => diagnostic.Metadata.DiagnosticTypeType == resultType);
            if (diagnostic.Entry == null)
            {
                throw new ArgumentException($"No diagnostic has the result type {resultType}.", nameof(resultType));
            }

            var devices = diagnostic.Metadata.Supports
                .Where(support => support.DiagnosticType.Contains(argument.DiagnosticType) && (itemIds.Count == 0 || itemIds.Contains(support.ItemId)))
                .Select(support => support.ItemId)
                .ToList();
            var tests = diagnostic.Entry.Tests.Where(test => test.DiagnosticType == argument.DiagnosticType.ToString()).ToList();
            int steps = devices.Count * (tests.Count + 1);
            int done = 0;

            foreach (var device in devices)
            {
                foreach (var test in tests)
                {
                    var startTime = DateTime.UtcNow;
                    await ReportAsync(progress, new ProgressUpdate
                    {
                        DeviceId = device, TestKey = test.TestKey, TestName = test.TestName, Result = ResultType.Running,
                        Progress = 0, OverallProgress = done * 100 / steps, StartTime = Timestamp.FromDateTime(startTime)
                    }, cancellationToken);
                    done++;
                    await ReportAsync(progress, new ProgressUpdate
                    {
                        DeviceId = device, TestKey = test.TestKey, TestName = test.TestName, Result = test.Result, ResultKey = test.Result.ToString(),
                        StatusCode = test.StatusCode, Progress = 100, OverallProgress = done * 100 / steps,
                        StartTime = Timestamp.FromDateTime(startTime), Duration = Duration.FromTimeSpan(DateTime.UtcNow - startTime)
                    }, cancellationToken);
                }
                done++;
                await ReportAsync(progress, new ProgressUpdate
                {
                    DeviceId = device, Result = ResultType.Completed, IsDiagnosticCompleted = true, OverallProgress = done * 100 / steps
                }, cancellationToken);
                yield return new StampedDatatypeItem { ItemId = new ItemId(device), TimeStamp = DateTimeOffset.Now };
            }
        }

        private static async Task ReportAsync(IProgress<ProgressUpdate> progress, ProgressUpdate update, CancellationToken cancellationToken)
        {
            await Task.Delay(StepTime, cancellationToken);
            progress?.Report(update);
        }
    }

    /// <summary>
    /// Metadata of one diagnostic of the data file. The stand-in runs a diagnostic under its
    /// diagnostic-type enum, so that enum is its result type too.
    /// </summary>
    internal sealed class DiagnosticDatatypeMetadata : IDiagnosticDatatypeMetadata
    {
        private readonly DiagnosticEntry _entry;
        private readonly List<ScriptData> _scripts;

        public DiagnosticDatatypeMetadata(DiagnosticEntry entry)
        {
            _entry = entry;
            DiagnosticTypeType = typeof(ResultType).Assembly.GetType($"{typeof(ResultType).Namespace}.{entry.TypeName}", throwOnError: true);
            _scripts = entry.Scripts.Select(script => new ScriptData(script.Key, script.Name,
                new DiagnosticArgument { IsInteractive = script.IsInteractive, DiagnosticType = ToEnum(script.DiagnosticType) }, script.DurationEstimate)).ToList();
            Supports = entry.Supports.Select(support => new DiagnosticSupport(support.ItemId, support.DiagnosticTypes.Select(ToEnum).ToList())).ToList();
        }

        public string TypeName => DiagnosticTypeType.AssemblyQualifiedName;

        public string Description => _entry.Description;

        public Type DiagnosticTypeType { get; }

        public CommodityType CommodityType => _entry.CommodityType;

        public List<DiagnosticSupport> Supports { get; }

        public IEnumerable<ScriptData> GetSupportedScripts() => _scripts;

        public IEnumerable<Enum> GetSupportedDiagnosticTypes() => _entry.DiagnosticTypes.Keys.Select(ToEnum);

        public UserInteractionLevel GetDiagnosticInteractionLevel(Enum diagnosticType) => _entry.DiagnosticTypes[diagnosticType.ToString()];

        private Enum ToEnum(string name) => (Enum)Enum.Parse(DiagnosticTypeType, name);
    }
}
