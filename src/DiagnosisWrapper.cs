/*
 * Plain data types that describe diagnostic scripts and where they apply. A top-level object holds
 * a script list and per-commodity test data; each commodity holds devices, and each device holds
 * its own list of scripts. Nothing here checks input, so any list may be null.
 */
namespace Torritix.SupportAssist.Client.ShimLayer;

using System;
using System.Collections.Generic;

/// <summary>
/// ScriptDefinition
/// </summary>
public class ScriptDefinition
{
    public string Key { get; set; }

    public string Name { get; set; }

    public bool Interactive { get; set; }

    public TimeSpan DurationEstimate { get; set; }

    public ScriptDefinition() { }
    /// <summary>
    /// Sets all four properties; the parameterless constructor leaves the strings null and the
    /// duration at zero.
    /// </summary>
    public ScriptDefinition(string key, string name, bool isInteractive, TimeSpan duration)
    {
        Key = key;
        Name = name;
        Interactive = isInteractive;
        DurationEstimate = duration;
    }

    public override string ToString()
    {
        // Omits DurationEstimate; for example, key "K1", name "Memory" and interactive true give
        // "K1 Memory True".
        return $"{Key} {Name} {Interactive}";
    }
}

/// <summary>
/// DiagDeviceDefinition
/// </summary>
public class DiagDeviceDefinition
{
    public string DeviceItemId { get; set; }
    public List<ScriptDefinition> Scripts { get; set; }
   public override string ToString()
    {
        // Returns an empty string rather than null when no id is set.
        return DeviceItemId ?? "";
    }
}

/// <summary>
/// CommodityTestData
/// </summary>
public class CommodityTestData
{
    public CommodityType CommodityType { get; set; }

    public string CategoryId { get; set; }

    public string Category { get; set; }

    public List<DiagDeviceDefinition> Devices { get; set; }
}

/// <summary>
/// DiagTopLevel
/// </summary>
public class DiagTopLevel
{
    public List<ScriptDefinition> Scripts { get; set; }

    public List<CommodityTestData> TestData { get; set; }
}
