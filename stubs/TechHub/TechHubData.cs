// Stand-in for the TechHub platform: the JSON data file that the stand-in clients serve in place
// of the hardware that the real platform reads and tests.
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub
{
    /// <summary>
    /// The data file: each datatype's items, and each diagnostic with its scripts, supported
    /// items and test outcomes.
    /// </summary>
    internal sealed class TechHubData
    {
        /// <summary>Items by datatype (protobuf message) name.</summary>
        public Dictionary<string, List<DatatypeItem>> Datatypes { get; set; } = new();

        public List<DiagnosticEntry> Diagnostics { get; set; } = new();

        public static TechHubData Load(string path)
        {
            var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
            return JsonSerializer.Deserialize<TechHubData>(File.ReadAllText(path), options);
        }
    }

    /// <summary>One collected item; Value is the message in protobuf JSON.</summary>
    internal sealed class DatatypeItem
    {
        public string ItemId { get; set; }
        public DateTimeOffset TimeStamp { get; set; }
        public JsonElement Value { get; set; }
    }

    /// <summary>
    /// One diagnostic. TypeName names its diagnostic-type enum in Torritix.TechHub.DiagnosticResults,
    /// and DiagnosticTypes gives each member's user interaction level.
    /// </summary>
    internal sealed class DiagnosticEntry
    {
        public string TypeName { get; set; }
        public string Description { get; set; }
        public CommodityType CommodityType { get; set; }
        public Dictionary<string, UserInteractionLevel> DiagnosticTypes { get; set; } = new();
        public List<ScriptEntry> Scripts { get; set; } = new();
        public List<SupportEntry> Supports { get; set; } = new();
        public List<TestOutcome> Tests { get; set; } = new();
    }

    /// <summary>A script of a diagnostic; DurationEstimate is in seconds.</summary>
    internal sealed class ScriptEntry
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string DiagnosticType { get; set; }
        public bool IsInteractive { get; set; }
        public int DurationEstimate { get; set; }
    }

    /// <summary>An item that a diagnostic can test, with the diagnostic types it supports.</summary>
    internal sealed class SupportEntry
    {
        public string ItemId { get; set; }
        public List<string> DiagnosticTypes { get; set; } = new();
    }

    /// <summary>A test that a diagnostic type runs on each item, and its outcome.</summary>
    internal sealed class TestOutcome
    {
        public string DiagnosticType { get; set; }
        public string TestKey { get; set; }
        public string TestName { get; set; }
        public ResultType Result { get; set; }
        public string StatusCode { get; set; }
    }
}
