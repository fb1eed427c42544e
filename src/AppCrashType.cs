/*
 * Severity levels for application crashes, each with display text in its Description attribute.
 */
namespace Torritix.SupportAssist.Client.ShimLayer
{
    public enum AppCrashType
    {
        [System.ComponentModel.Description("Warning - Application Crash")]
        Warning = 0,

        [System.ComponentModel.Description("Error - Application Crash")]
        Error = 1,

        /// <summary>
        /// Values are not ordered by severity.
        /// </summary>
        [System.ComponentModel.Description("Information - Application Crash")]
        Info = 2
    };

}
