using System;
using System.Collections.Generic;

namespace Torritix.SupportAssist.Client.ShimLayer;

/// <summary>
/// Class holds the Property data of the devices.
/// </summary>
[Serializable()]
public class Property
{
    public string Key { get; set; }
    public string Name { get; set; }
    public PropertyType DataType { get; set; }
    public List<string> Value { get; set; }
    public List<Property> Properties { get; set; }

    /// <summary>
    /// Clone the class member.
    /// </summary>
    /// <returns></returns>
    public Property CloneClassMembers()
    {
        // Shallow copy. Value and the nested Properties lists are still shared with the source.
        return (Property)MemberwiseClone();
    }

    /// <summary>
    /// Clone the class member list.
    /// </summary>
    /// <returns></returns>
    public List<Property> CloneClassMembersList()
    {
        // Copies the list but not the items, so each Property is shared with the source.
        // Properties must not be null, because the List constructor throws on a null collection.
        return new List<Property>(Properties);
    }
}
