using System;
using System.Collections.Generic;
using System.Text.Json;
using Torritix.SupportAssist.Client.Utilities;

namespace Torritix.SupportAssist.Client.ShimLayer;

/// <summary>
/// Class holds the AppCrash data.
/// </summary>
[Serializable()]
public class AppCrashDetail
{
    /// <summary>
    /// Defines status AppCrash.
    /// </summary>
    public AppCrashType Status { get; set; }

    /// <summary>
    ///  List of AppCrash events.
    /// </summary>
    public List<AppCrashEvent> Events { get; set; }

    /// <summary>
    /// Defines the class member data.
    /// </summary>
    /// <returns></returns>
    public AppCrashDetail CloneClassMembers()
    {
        // Shallow copy, so the Events list is shared. AppCrashEvent is a struct, but its
        // EventDetail is a class reference, so both copies point to the same EventData.
        return (AppCrashDetail)MemberwiseClone();
    }

    /// <summary>
    /// Defines serialize data.
    /// </summary>
    /// <returns></returns>
    public string SerializeData()
    {
        // Uses the shared write options so crash output is formatted the same way as the other
        // serialized types.
        return JsonSerializer.Serialize(this, typeof(AppCrashDetail), JsonSerializerOptionsUtility.JsonSerializeWriteOptions());
    }
}

/// <summary>
/// Defines the AppCrash Event.
/// </summary>
[Serializable()]
public struct AppCrashEvent
{
    /// <summary>
    /// Defines the event's title.
    /// </summary>
    public string EventTitle { get; set; }

    /// <summary>
    /// Defines the event's time stamp.
    /// </summary>
    public DateTime EventTime { get; set; }

    /// <summary>
    /// Defines the event details.
    /// </summary>
    public EventData EventDetail { get; set; }
}

/// <summary>
/// Defines the event data struct.
/// </summary>
[Serializable()]
public class EventData
{
    /// <summary>
    /// Defines the event name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Defines application version.
    /// </summary>
    public string AppVersion { get; set; }

    /// <summary>
    /// Defines application time stamp.
    /// </summary>
    /// <remarks>yyyy-mm-dd hh:mm:ss</remarks>
    public DateTime AppTimeStamp { get; set; }

    /// <summary>
    /// Defines module name.
    /// </summary>
    public string ModuleName { get; set; }

    /// <summary>
    /// Defines module version.
    /// </summary>
    public string ModuleVersion { get; set; }

    /// <summary>
    /// Defines module time stamp.
    /// </summary>
    /// <remarks>yyyy-mm-dd hh:mm:ss</remarks>
    public DateTime ModuleTimeStamp { get; set; }

    /// <summary>
    /// Defines exception code in hexa decimal.
    /// </summary>
    public string ExceptionCode { get; set; }

    /// <summary>
    /// Defines the detail explanation of the exception code if present.
    /// </summary>
    public string ExceptionString { get; set; }

    /// <summary>
    /// Defines fault offset.
    /// </summary>
    public string FaultOffset { get; set; }

    /// <summary>
    /// Defines the process id.
    /// </summary>
    public string ProcessId { get; set; }

    /// <summary>
    ///  Defines the faulting process name.
    /// </summary>
    public string FaultingProcessName { get; set; }

    /// <summary>
    /// Defines the faulting process versions.
    /// </summary>
    public string FaultingProcessVersion { get; set; }

    /// <summary>
    /// Defines the faulting process description.
    /// </summary>
    public string FaultingProcessDescription { get; set; }

    /// <summary>
    /// Defines the faulting pruduct name.
    /// </summary>
    public string FaultingProcessProductName { get; set; }

    /// <summary>
    /// Defines the producs versions.
    /// </summary>
    public string FaultingProcessProductVersion { get; set; }

    /// <summary>
    /// Defines the module name where the fault happened.
    /// </summary>
    public string FaultingModuleName { get; set; }
}
