using System;
using System.Collections.Generic;

namespace Torritix.SupportAssist.Client.ShimLayer;

/// <summary>
/// Class holds the Troubleshooting related data.
/// </summary>
[Serializable()]
public class TroubleshootingSteps
{
    /// <summary>
    /// Trouble shooting tip message.
    /// </summary>
    public string TipMessage { get; set; }

    /// <summary>
    /// Action to be taken during troubleshooting step.
    /// </summary>
    public Actions Action { get; set; }

    /// <summary>
    /// Script to run during troubleshooting steps.
    /// </summary>
    public List<string> ScriptToRun { get; set; }
}

/// <summary>
/// Class to hold heartbeat related data.
/// </summary>
public class ProgressData
{
    /// <summary>
    /// Send progress to application to update heart beat.
    /// </summary>
    public IProgress<int> HeartbeatSend { get; set; }

    /// <summary>
    /// Store counter value to indicate 30 min sent with out any progress.
    /// </summary>
    /// <remarks>default value '0' zeno value</remarks>
    public int Counter { get; set; }
}

/// <summary>
/// Defines script hash value.
/// </summary>
public class ScriptFileHash
{
    /// <summary>
    /// Defines file's name
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// Defines the hash value.
    /// </summary>
    public string Hash { get; set; }
}
