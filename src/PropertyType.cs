namespace Torritix.SupportAssist.Client.ShimLayer
{
    using System.ComponentModel;

    /// <summary>
    /// Type of the properties that will be of Grids
    /// </summary>
    public enum PropertyType
    {
        /// <summary>
        /// Invalid Type
        /// </summary>
        [Description("InvalidType")]
        InvalidType,
        /// <summary>
        /// String Type
        /// </summary>
        [Description("String")]
        String,
        /// <summary>
        /// only Positive integer
        /// </summary>
        [Description("Uint32")]
        Uint32,
        /// <summary>
        /// percent which could be int or float
        /// </summary>
        [Description("Percent")]
        Percent,
        /// <summary>
        /// int or float etc
        /// </summary>
        [Description("Nondiscreetmeasurement")]
        Nondiscreetmeasurement,
        /// <summary>
        /// discrete list of values
        /// </summary>
        [Description("Discreetmeasurement")]
        Discreetmeasurement,
        /// <summary>
        /// Boolean Type
        /// </summary>
        [Description("Boolean")]
        Boolean,
        /// <summary>
        /// Table Type
        /// </summary>
        [Description("Table")]
        Table,
        /// <summary>
        /// Uint64 Type
        /// </summary>
        [Description("Uint64")]
        Uint64,
        /// <summary>
        /// Double
        /// </summary>
        [Description("Double")]
        Double,
        /// <summary>
        /// Int32
        /// </summary>
        [Description("Int32")]
        Int32,
        /// <summary>
        /// Int64
        /// </summary>
        [Description("Int64")]
        Int64,
        /// <summary>
        /// DateTime
        /// </summary>
        [Description("Timestamp")]
        DateTime,
        /// <summary>
        /// float
        /// </summary>
        [Description("Single")]
        Float,
        /// <summary>
        /// Several values
        /// </summary>
        [Description("MultiString")]
        MultiString,
        /// <summary>
        /// Maintains the maximum count
        /// </summary>
        [Description("Maintains the maximum count")]
        Max,
    }
}
