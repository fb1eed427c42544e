/*
 * Builds a source-generated, case-insensitive regex for text starting with Webcam_ and containing
 * _Back later on.
 */
using System.Text.RegularExpressions;

namespace Torritix.SupportAssist.Client.ShimLayer
{
    public static partial class WebCamFix
    {
        [GeneratedRegex("^Webcam_.*_Back", RegexOptions.IgnoreCase, "en-IN")]
        public static partial Regex WebCamRegEx();
    }
}
