using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.SupportAssist.Client.Utilities;

namespace Torritix.SupportAssist.Client.ShimLayer;

/// <summary>
/// Class holds the Full System Info collected data. Only this class will be used to produce full system info JSON string.
/// </summary>
[Serializable()]
public class EnumerationData
{
    [JsonPropertyName("Name")]
    public string Name { get; set; }
    [JsonPropertyName("DeviceType")]
    public CommodityType DeviceType { get; set; }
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
    /// DescriptionKey will be used to fetch the commodity type name to show in UI. Done to avoid localized keys in Supportassist layer.
    /// </summary>
    [JsonPropertyName("DescriptionKey")]
    public string DescriptionKey { get => "idiag." + DeviceType.ToString().ToLowerInvariant() + ".description"; }

    [JsonPropertyName("Capability")]
    public List<string> Capability { get; set; }

    [JsonPropertyName("Properties")]
    public List<Property> Properties { get; set; }

    [JsonPropertyName("Devices")]
    public List<EnumerationData> Devices { get; set; }

    /// <summary>
    /// Clone the class members
    /// </summary>
    /// <returns></returns>
    public EnumerationData CloneClassMembers()
    {
        // Shallow copy. Capability, Properties and Devices stay the same list instances as in the
        // source, so changing a list through the copy also changes it in the original.
        return (EnumerationData)MemberwiseClone();
    }

    /// <summary>
    /// Clone the Class member list
    /// </summary>
    /// <returns></returns>
    public List<Property> CloneClassMembersList()
    {
        // Only Properties is read from the clone, so this hands back the original Properties list
        // itself, not a copy. Callers that modify it also modify this object.
        var data = (EnumerationData)MemberwiseClone();
        if (data.Properties != null)
        {
            return data.Properties;
        }
        // A null Properties gives a new empty list, so callers can iterate without a null check.
        return [];
    }

    /// <summary>
    /// SerializeData
    /// </summary>
    /// <returns></returns>
    public string SerializeData()
    {
        // Serializing with typeof(EnumerationData) uses the declared type's shape. DescriptionKey
        // is written as well, because it is a public getter, and it follows DeviceType.
        return JsonSerializer.Serialize(this, typeof(EnumerationData), JsonSerializerOptionsUtility.JsonSerializeWriteOptions());
    }
}
