using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.TechHub.Metadata;

namespace Torritix.SupportAssist.Client.ShimLayer;

/// <summary>
/// interface for progressdatadiag
/// </summary>
public class ProgressDataDiag
{
    /// <summary>
    /// Application will send the progress data commands and from diagnostic output will get as part of this.
    /// </summary>
    public IProgress<DiagnosticProgress> DiagSend { get; set; }

    /// <summary>
    /// Latest progress snapshot. It is held separately from the DiagSend reporter.
    /// </summary>
    public DiagnosticProgress DiagProgress { get; set; }
}

/// <summary>
/// class for diagnosisargs.
/// </summary>
[Serializable()]
public class DiagnosisArgs
{
    /// <summary>
    /// The JSON names differ from the property names. Renaming the property is safe, but the JSON
    /// name must stay the same for readers of existing payloads.
    /// </summary>
    [JsonPropertyName("ApplicationProcessID")]
    public int AppProcessId { get; set; }

    /// <summary>
    /// A window handle is only meaningful inside the session where it was obtained. It is
    /// serialized as a number.
    /// </summary>
    [JsonPropertyName("ApplicationParentWindow")]
    public IntPtr AppParentHWND { get; set; }

    [JsonPropertyName("ApplicationLanguageToken")]
    public string AppLangToken { get; set; }
}

/// <summary>
/// interface for scriptconfigargument.
/// </summary>
public class ScriptConfigArgument
{
    /// <summary>
    /// Gets or sets the value of FileName.
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// Gets or sets the value of Config.
    /// </summary>
    public ScriptConfig Config { get; set; }

    /// <summary>
    /// Gets or sets the value of ItemIDs.
    /// </summary>
    public List<string> ItemIDs { get; set; }
}

/// <summary>
/// XML-serializable configuration. Key and Name are written as attributes, not child elements.
/// </summary>
public class ScriptConfig
{
    public ScriptConfig()
    {
        // The list is created here so that a document with no ScriptGroup elements gives an empty
        // list, not null. XmlSerializer adds the parsed items to this list.
        ScriptGroups = new List<ScriptGroup>();
    }

    /// <summary>
    /// Gets or sets the value of Key.
    /// </summary>
    [System.Xml.Serialization.XmlAttribute]
    public string Key { get; set; }

    /// <summary>
    /// Gets or sets the value of Name.
    /// </summary>
    [System.Xml.Serialization.XmlAttribute]
    public string Name { get; set; }


    /// <summary>
    /// With XmlElement on a list there is no wrapper element; each group appears as a repeated
    /// &lt;ScriptGroup&gt; directly under the parent.
    /// </summary>
    [System.Xml.Serialization.XmlElement("ScriptGroup")]
    public List<ScriptGroup> ScriptGroups { get; set; }
}

public class ScriptGroup
{
    /// <summary>
    /// Same pattern as ScriptConfig: Scripts is never null after construction.
    /// </summary>
    public ScriptGroup()
    {
        Scripts = new List<ScriptInfo>();
    }

    /// <summary>
    /// A missing attribute leaves the default of false.
    /// </summary>
    [System.Xml.Serialization.XmlAttribute]
    public bool ShouldRunParallel { get; set; }

    [System.Xml.Serialization.XmlElement("ScriptInfo")]
    public List<ScriptInfo> Scripts { get; set; }
}

public class ScriptInfo
{
    /// <summary>
    /// SubTests starts as an empty list, so a script with no SubTestInfo elements still has a
    /// usable collection.
    /// </summary>
    public ScriptInfo()
    {
        SubTests = new List<SubTestInfo>();
    }

    [System.Xml.Serialization.XmlAttribute]
    public string Key { get; set; }

    [System.Xml.Serialization.XmlElement("SubTestInfo")]
    public List<SubTestInfo> SubTests { get; set; }
}

/// <summary>
/// Class holds the Full System Info collected data.
/// Only this class will be used to produce full system info JSON string.
/// </summary>
[Serializable()]
public class FullSysInfoData
{
    /// <summary>
    /// Read-only mirror of DeviceItemId. It is written to JSON as "Index" but cannot be set from
    /// JSON.
    /// </summary>
    [JsonPropertyName("Index")]
    public string Index => DeviceItemId;

    [JsonPropertyName("ParentIndex")]
    public string ParentIndex { get; set; }

    [JsonPropertyName("Name")]
    public string Name { get; set; }

    [JsonPropertyName("DeviceType")]
    public string DeviceType { get; set; }

    [JsonPropertyName("DeviceItemId")]
    public string DeviceItemId { get; set; }

    [JsonPropertyName("DeviceId")]
    public string DeviceId { get; set; }

    [JsonPropertyName("PPID")]
    public string PPID { get; set; }

    [JsonPropertyName("Description")]
    public string Description { get; set; }

    [JsonPropertyName("Model")]
    public string Model { get; set; }
    [JsonPropertyName("Manufacturer")]
    public string Manufacturer { get; set; }
    /// <summary>
    /// Serialized as false when not set.
    /// </summary>
    [JsonPropertyName("SupportsDiagnostic")]
    public bool SupportsDiagnostic { get; set; }
    [JsonPropertyName("Capability")]
    public List<string> Capability { get; set; }

    [JsonPropertyName("Properties")]
    public List<Property> Properties { get; set; }

    [JsonPropertyName("Devices")]
    public List<FullSysInfoData> Devices { get; set; }

    [JsonPropertyName("ApplicableTest")]
    public List<string> ApplicableTest { get; set; }
}

/// <summary>
/// Class holds the Full System Info Test details.
/// </summary>
[Serializable()]
public class TestInfo
{
    /// <summary>
    /// Mirrors Name. It is emitted on output and cannot be assigned.
    /// </summary>
    public string Index => Name;
    public string Name { get; set; }
    public string DeviceType { get; set; }
    public string Description { get; set; }
    public Guid Guid { get; set; }
    public UserInteractionLevel IsInteractive { get; set; }
    public List<Parameters> Parameters { get; set; }
    public List<string> SupportedCapabilities { get; set; }
}

/// <summary>
/// Class holds the Full System Info collected data. Only this class will be used to produce full system info JSON string.
/// </summary>
[Serializable()]
public class Parameters
{
    public string Name { get; set; }
    public string Key { get; set; }
    public string Description { get; set; }
    public string ValueSource { get; set; }
    public List<string> Value { get; set; }
}

/// <summary>
/// Class holds the Full System Info collected data. Only this class will be used to produce full system info JSON string.
/// </summary>
[Serializable()]
public class FullSysInfo
{
    /// <summary>
    /// SchemaVersion
    /// </summary>
    public string SchemaVersion { get; set; }

    /// <summary>
    /// Device
    /// </summary>
    public List<FullSysInfoData> Devices { get; set; }

    /// <summary>
    /// Operating System
    /// </summary>
    public OperatingSystem OperatingSystemDetails { get; set; }

    /// <summary>
    /// TestDetails
    /// </summary>
    public List<TestInfo> TestsDetails { get; set; }

    /// <summary>
    /// List of alerts that are active
    /// </summary>
    public List<AlertDetails> AlertDetails { get; set; }

    /// <summary>
    /// Clone the class members
    /// </summary>
    /// <returns></returns>
    public FullSysInfo CloneClassMembers()
    {
        // Shallow copy. Devices, OperatingSystemDetails, TestsDetails and AlertDetails are shared
        // with the source.
        return (FullSysInfo)MemberwiseClone();
    }

    /// <summary>
    /// SerializeData
    /// </summary>
    /// <returns></returns>
    public string SerializeData()
    {
        // The OperatingSystem type here is the class in this namespace, not
        // System.OperatingSystem.
        return JsonSerializer.Serialize(this, typeof(FullSysInfo), JsonSerializerOptionsUtility.JsonSerializeWriteOptions());
    }
}

/// <summary>
/// Class holds the Full System Info collected data. Only this class will be used to produce full system info JSON string.
/// </summary>
[Serializable()]
public class Software
{
    public string SoftwareIndex { get; set; }
    public string SoftwareName { get; set; }
    public string ParentSoftwareIndex { get; set; }
    public string Description { get; set; }
    public string SoftwareType { get; set; }
    public string Location { get; set; }
    public List<string> SoftwareAttributes { get; set; }
    public List<string> Capability { get; set; }
    public List<Property> Properties { get; set; }
    public List<Software> Softwares { get; set; }
}

/// <summary>
/// Class holds the Software collected data. Only this class will be used to produce full system info JSON string.
/// </summary>
[Serializable()]
public class OperatingSystem
{
    public List<Software> Softwares { get; set; }
}

/// <summary>
/// Alert Details
/// </summary>
[Serializable()]
public class Time
{
    public int Hour { get; set; }
    public int Minute { get; set; }
    public int Second { get; set; }
    public int Millisecond { get; set; }
    public int Month { get; set; }
    public int Day { get; set; }
    public int Year { get; set; }
    /// <summary>
    /// Offset from UTC kept alongside the separate fields. Text holds the same moment as a
    /// DateTime.
    /// </summary>
    public int UtcOffset { get; set; }
    public DateTime Text { get; set; }
}

[Serializable()]
public class KeyValue
{
    public string Key { get; set; }
    public List<string> Value { get; set; }
}

[Serializable()]
public class Tip
{
    public string Key { get; set; }
    public string Type { get; set; }
    public string Title { get; set; }
    public string Content { get; set; }
    public string ContentEx { get; set; }
}

[Serializable()]
public class AlertDetails
{
    public string Key { get; set; }
    public string Type { get; set; }
    public string Title { get; set; }
    public string Message { get; set; }
    public Time Time { get; set; }
    public Tip Tip { get; set; }
    public List<KeyValue> KeyValues { get; set; }
}
