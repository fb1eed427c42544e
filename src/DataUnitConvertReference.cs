namespace Torritix.SupportAssist.Client.ShimLayer;

/// <summary>
/// Class contains data fields required to convert the unit.
/// </summary>
public class DataUnitConvertReference
{
    /// <summary>
    /// define the key value
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    /// define the proto name
    /// </summary>
    public string ProtoName { get; set; }

    /// <summary>
    /// define the datapoint name.
    /// </summary>
    public string DataPointName { get; set; }

    /// <summary>
    /// define the current unit
    /// </summary>
    public string CurrentUnit { get; set; }

    /// <summary>
    /// define the needed unit
    /// </summary>
    public string RequiredUnit { get; set; }

    /// <summary>
    /// define the data type
    /// </summary>
    public string UnitDataType { get; set; }
}
