using System;
using System.Collections.Generic;

namespace Torritix.SupportAssist.Client.ShimLayer;

/// <summary>
/// BiosIqEvent class
/// </summary>
public class BiosIqEvent
{
    /// <summary>
    /// Event type enum
    /// </summary>
    public enum EventType
            {
        /// <summary>
        /// Action
        /// </summary>
        Action,
    }

    /// <summary>
    /// Category type enum
    /// </summary>
    public enum CategoryType
    {
        /// <summary>
        /// Info
        /// </summary>
        Info = 0,

        /// <summary>
        /// Warning
        /// </summary>
        Warning,

        /// <summary>
        /// Error
        /// </summary>
        Error
    }

    /// <summary>
    /// Priority type enum
    /// </summary>
    public enum PriorityType
    {
        /// <summary>
        /// Low
        /// </summary>
        Low = 0,

        /// <summary>
        /// Medium
        /// </summary>
        Med,
        /// <summary>
        /// High
        /// </summary>
        High,
        /// <summary>
        /// Critical
        /// </summary>
        Critical
    }

    /// <summary>
    /// Event time evaluation type enum
    /// </summary>
    public enum EventTimeEvaluation
    {
        /// <summary>
        /// The values are explicit. Keep them fixed, because anything that stores or compares the
        /// numeric value depends on them.
        /// </summary>
        Unknown = 0,
        Derived = 1,
        Logged = 2
    }

    /// <summary>
    /// Item id.
    /// </summary>
    public string ItemId { get; set; }

    /// <summary>
    /// Event name.
    /// </summary>
    public string EventName { get; set; }

    /// <summary>
    /// Event type.
    /// </summary>
    public BiosIqEvent.EventType Type { get; set; }

    /// <summary>
    /// Scenario name.
    /// </summary>
    public string ScenarioName { get; set; }

    /// <summary>
    /// Source for the event
    /// </summary>
    public string Source { get; set; }

    /// <summary>
    /// Category type of the event.
    /// </summary>
    public BiosIqEvent.CategoryType Cat { get; set; }

    /// <summary>
    /// Priority type of the event.
    /// </summary>
    public BiosIqEvent.PriorityType Priority { get; set; }

    /// <summary>
    /// How the event time is set
    /// </summary>
    public BiosIqEvent.EventTimeEvaluation TimeEvaluation { get; set; }

    /// <summary>
    /// Event log time.
    /// </summary>
    public DateTime LogTime { get; set; }

    /// <summary>Indicates if it is a manufacturing telemetry event</summary>
    public bool? IsMfgTelemetry { get; set; }

    /// <summary>
    /// Scenario data
    /// </summary>
    public List<ScenarioData> ScenarioData { get; set; }

    /// <summary>
    /// Shallow copy. The ScenarioData list and each ScenarioData's dictionary are shared with the
    /// source.
    /// </summary>
    public BiosIqEvent CloneClassMembers()
    {
        return (BiosIqEvent)MemberwiseClone();
    }
}

/// <summary>
/// ScenarioData class
/// </summary>
public class ScenarioData
{
    /// <summary>
    /// Free-form key/value pairs. Nothing here limits which keys are present.
    /// </summary>
    public Dictionary<string, string> Data { get; set; }
}

/// <summary>
/// BIOSIQCollectionData class
/// </summary>
public class BiosIqCollectionData
{
    /// <summary>
    /// Start time of the events collected
    /// </summary>
    public DateTime EventsStartTime { get; set; }

    /// <summary>
    /// Events
    /// </summary>
    public List<BiosIqEvent> Events { get; set; }

    /// <summary>
    /// Shallow copy. The Events list and its BiosIqEvent items are shared, so edits to them affect
    /// both objects.
    /// </summary>
    public BiosIqCollectionData CloneClassMembers()
    {
        return (BiosIqCollectionData)MemberwiseClone();
    }
}
