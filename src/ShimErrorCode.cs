/*
 * Lists the error codes the shim layer reports, each with a DescriptionAttribute whose text
 * explains the failure. The values are positional, counting from zero, and cover initialization,
 * data collection and collation, plugin loading and script file checks.
 */
namespace Torritix.SupportAssist.Client.ShimLayer
{
    using System.ComponentModel;

    /// <summary>
    /// Enumeration for general Shim Layer exception and error codes
    /// </summary>
    public enum ShimErrorCode
    {
        /// <summary>
        /// UnknownException has the value zero, so an unset ShimErrorCode reads as this catch-all
        /// code.
        /// </summary>
        [Description("Reason For Exception Not Listed")]
        UnknownException,
        [Description("Duplicate Request from the User Application")]
        ProcessAlreadyRunning,
        [Description("Shim Layer Data Collation or Collection Raised Exception")]
        DataCollectionException,
        [Description("Shim Layer Initialization Failed and Caused Exception")]
        IntializeShimException,
        [Description("Shim Layer Data Categorization and Conversion Set up Caused Exception")]
        CategorizationConversionException,
        /// <summary>
        /// DataCollationException has the same description text as
        /// CategorizationConversionException, so mapping a description back to a member cannot tell
        /// the two apart.
        /// </summary>
        [Description("Shim Layer Data Categorization and Conversion Set up Caused Exception")]
        DataCollationException,
        [Description("Shim Layer De-registration Caused Exception")]
        DeRegisteration,
        [Description("Shim Layer Enumeration Data Not Available Caused Exception")]
        EnumerationDataNotAvailableException,
        [Description("Shim Layer - Unable to load InstrumentationClient Plugin")]
        InstrumentationClientPluginLoadException,
        [Description("Shim Layer - Unable to load DiagnosticClient Plugin")]
        DiagnosticClientPluginLoadException,
        /// <summary>
        /// The script file codes from here to the end separate the failed hash check, a missing
        /// file name, non-JSON structure and a file with no valid scripts.
        /// </summary>
        [Description("Shim Layer - Script Files Hash Validation Failed")]
        InvalidScriptConfiguration,
        [Description("Shim Layer - Script File Name not avaialble")]
        InvalidScriptFileName,
        [Description("Shim Layer - Script File structure is not a valid json")]
        InvalidScriptStructure,
        [Description("Shim Layer - Script File doesn't have valid scripts")]
        InvalidOrNoScripts,
    }
}
