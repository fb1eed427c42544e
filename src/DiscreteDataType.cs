/*
 * Names the discrete instrumentation queries for Bsod data, AppCrash information, BsodList and
 * BiosIqEventData, each with a DescriptionAttribute.
 */
namespace Torritix.SupportAssist.Client.ShimLayer
{
    using System.ComponentModel;

    /// <summary>
    /// Type for instrumentation data specific functions
    /// </summary>
    public enum DiscreteDataType
    {
        /// <summary>
        /// Bsod has the value zero and so is the default.
        /// </summary>
        [Description("Get Bsod Crash Dump Data Only")]
        Bsod,
        [Description("Get Application Crash Information")]
        AppCrash,
        [Description("Get List of Bsod")]
        BsodList,
        [Description("Get List of BiosIqEventData")]
        BiosIqEventData,
    }
}
