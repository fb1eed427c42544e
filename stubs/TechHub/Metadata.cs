// Stand-in for the TechHub platform SDK: the diagnostics metadata types.
namespace Torritix.TechHub.Metadata
{
    /// <summary>Who consumes a diagnostic run.</summary>
    public enum DiagConsumerEnum
    {
        Ux
    }

    /// <summary>How much a diagnostic type needs the user.</summary>
    public enum UserInteractionLevel
    {
        None,
        Optional,
        Required
    }

    /// <summary>A sub-test chosen in a script configuration.</summary>
    public class SubTestInfo
    {
    }

    /// <summary>What a script runs and for whom.</summary>
    public class DiagnosticArgument
    {
        public bool IsInteractive { get; set; }
        public Enum DiagnosticType { get; set; }
        public List<SubTestInfo> SubTests { get; set; } = new();
        public int AppProcessId { get; set; }
        public IntPtr AppParentHandle { get; set; }
        public string AppLanguageToken { get; set; }
        public DiagConsumerEnum DiagConsumer { get; set; }
    }

    /// <summary>A script a diagnostic offers; the estimate is given in seconds.</summary>
    public class ScriptData(string key, string name, DiagnosticArgument argument, int durationEstimate)
    {
        public string Key { get; } = key;
        public string Name { get; } = name;
        public DiagnosticArgument Argument { get; } = argument;
        public TimeSpan DurationEstimate { get; } = TimeSpan.FromSeconds(durationEstimate);
    }

    /// <summary>Metadata of one diagnostic datatype.</summary>
    public interface IDiagnosticDatatypeMetadata
    {
        /// <summary>Assembly-qualified name of the diagnostic's result type.</summary>
        string TypeName { get; }
        string Description { get; }
        /// <summary>The enum whose members are the diagnostic's types.</summary>
        Type DiagnosticTypeType { get; }
        Sdk.Metadata.CommodityType CommodityType { get; }
        IEnumerable<ScriptData> GetSupportedScripts();
        IEnumerable<Enum> GetSupportedDiagnosticTypes();
        UserInteractionLevel GetDiagnosticInteractionLevel(Enum diagnosticType);
    }

    /// <summary>An item that a diagnostic supports, with its diagnostic types.</summary>
    public class DiagnosticSupport(string itemId, IEnumerable<Enum> diagnosticType)
    {
        public string ItemId { get; } = itemId;
        public IEnumerable<Enum> DiagnosticType { get; } = diagnosticType;
    }

    /// <summary>A diagnostic's metadata with the items it supports.</summary>
    public class DiagnosticMetadataEnumerationInfo(IDiagnosticDatatypeMetadata metadata, IEnumerable<DiagnosticSupport> supports)
    {
        public IDiagnosticDatatypeMetadata Metadata { get; } = metadata;
        public IEnumerable<DiagnosticSupport> Supports { get; } = supports;
    }
}
