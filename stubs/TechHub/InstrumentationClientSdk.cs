// Stand-in for the TechHub instrumentation client: serves the datatype items of the data file in
// place of the platform that reads them from the hardware.
using System.Reflection;
using System.Runtime.CompilerServices;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Client.Instrumentation
{
    /// <summary>A collected item with its time stamp.</summary>
    public class StampedCollectionDatatypeItem
    {
        public ItemId ItemId { get; set; }
        public DateTimeOffset TimeStamp { get; set; }
        public IMessage Value { get; set; }
    }

    /// <summary>Telemetry client of the TechHub platform.</summary>
    public interface IInstrumentationClientSdk : IBaseClientSdk<IClientRequestHandler>
    {
        /// <summary>Collects the items of a datatype (all of them for ItemId.All).</summary>
        IAsyncEnumerable<StampedCollectionDatatypeItem> CollectDatatypeAsync(Type datatype, ItemId itemId, TimeSpan maxAge = default, CancellationToken cancellationToken = default);

        /// <summary>Retrieves the stored items of a datatype stamped within [from, to].</summary>
        IAsyncEnumerable<StampedCollectionDatatypeItem> RetrieveDataAsync(Type datatype, ItemId itemId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Serves the items of one data file. Each item's message is parsed from protobuf JSON into the
    /// requested message type.
    /// </summary>
    public class InstrumentationClientSdk(string dataFilePath) : ClientSdkBase(dataFilePath), IInstrumentationClientSdk
    {
        /// <inheritdoc/>
        public async IAsyncEnumerable<StampedCollectionDatatypeItem> CollectDatatypeAsync(Type datatype, ItemId itemId, TimeSpan maxAge = default,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var item in GetItems(datatype, itemId))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Yield();
                yield return item;
            }
        }

        /// <inheritdoc/>
        public async IAsyncEnumerable<StampedCollectionDatatypeItem> RetrieveDataAsync(Type datatype, ItemId itemId, DateTimeOffset from, DateTimeOffset to,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await foreach (var item in CollectDatatypeAsync(datatype, itemId, default, cancellationToken))
            {
                if (item.TimeStamp >= from && item.TimeStamp <= to)
                {
                    yield return item;
                }
            }
        }

        private List<StampedCollectionDatatypeItem> GetItems(Type datatype, ItemId itemId)
        {
            EnsureRegistered();
            var descriptor = (MessageDescriptor)datatype.GetProperty("Descriptor", BindingFlags.Public | BindingFlags.Static).GetValue(null);
            return Data.Datatypes.GetValueOrDefault(datatype.Name, new List<DatatypeItem>())
                .Where(item => itemId.IsAll || item.ItemId == itemId.ToString())
                .Select(item => new StampedCollectionDatatypeItem
                {
                    ItemId = new ItemId(item.ItemId),
                    TimeStamp = item.TimeStamp,
                    Value = JsonParser.Default.Parse(item.Value.GetRawText(), descriptor)
                })
                .ToList();
        }
    }
}
