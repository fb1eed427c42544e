using System;
using System.Collections.Generic;
using System.Text.Json;
using Torritix.SupportAssist.Client.Utilities;

namespace Torritix.SupportAssist.Client.ShimLayer;

/// <summary>
/// Class holds the BSOD data. Only this class will be used to produce BSOD JSON string.
/// </summary>
[Serializable()]
public class BsodData
{
    /// <summary>
    /// Holds event log record id
    /// </summary>
    public string OriginalRecordId { get; set; }

    /// <summary>
    /// Holds the bug check code
    /// </summary>
    public uint BugCheckCode { get; set; }

    /// <summary>
    /// Holds the bug check description based on the bug check code
    /// </summary>
    public string BugCheckDescription { get; set; }

    /// <summary>
    /// Holds the bug check parameter 1
    /// </summary>
    public ulong BugCheckParam1 { get; set; }

    /// <summary>
    /// Holds the bug check parameter 2
    /// </summary>
    public ulong BugCheckParam2 { get; set; }

    /// <summary>
    /// Holds the bug check parameter 3
    /// </summary>
    public ulong BugCheckParam3 { get; set; }

    /// <summary>
    /// Holds the bug check parameter 4
    /// </summary>
    public ulong BugCheckParam4 { get; set; }

    /// <summary>
    /// Holds the bug check stack
    /// </summary>
    public List<string> BugCheckStack { get; set; }

    /// <summary>
    /// Holds service name of the driver
    /// </summary>
    public string BugCheckTopDriverServiceName { get; set; }

    /// <summary>
    /// Holds friendly name of the driver
    /// </summary>
    public string BugCheckTopDriverFriendlyName { get; set; }

    /// <summary>
    /// Holds version name of the driver
    /// </summary>
    public string BugCheckTopDriverVersion { get; set; }

    /// <summary>
    /// Holds image path of the driver
    /// </summary>
    public string BugCheckTopDriverImagePath { get; set; }

    /// <summary>
    /// Holds report id after the execution of <see cref="WhoCrashedExecutor"/> which is the GUID of crash
    /// <remarks> Note : This report id is specific to <see cref="WhoCrashedExecutor"/></remarks>
    /// </summary>
    public string BugCheckReportID { get; set; }

    /// <summary>
    /// Holds the path of the dump file
    /// </summary>
    public string DumpFilePath { get; set; }

    /// <summary>
    /// Holds the checksum of the driver collected in <see cref="DriverChecksumExecutor"/>
    /// </summary>
    public string BugCheckTopDriverChecksum { get; set; }

    /// <summary>
    /// Holds the Bug Check string collected in <see cref="BugCheckStringExecutor"/>
    /// <para>Format will be [<see langword="Faulting Module"/>]+Hexavalue</para>
    /// <para>Example for output : tcpip.sys + 0xc8391</para>
    /// </summary>
    public string BugCheckString { get; set; }

    /// <summary>
    /// Defines troubleshooting steps
    /// </summary>
    public List<TroubleshootingSteps> TroubleshootingSteps { get; set; }

    /// <summary>
    /// Clone the class member.
    /// </summary>
    /// <returns></returns>
    public BsodData CloneClassMembers()
    {
        // Shallow copy. BugCheckStack and TroubleshootingSteps are the same list instances as in
        // the source.
        return (BsodData)MemberwiseClone();
    }

    /// <summary>
    /// SerializeData
    /// </summary>
    /// <returns> json serializable string</returns>
    public string SerializeData()
    {
        // Writes only the members declared on BsodData, with the shared write options.
        return JsonSerializer.Serialize(this, typeof(BsodData), JsonSerializerOptionsUtility.JsonSerializeWriteOptions());
    }
}
