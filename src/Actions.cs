/*
 * Lists three runnable maintenance operations with fixed integer codes 0 to 2.
 */
namespace Torritix.SupportAssist.Client.ShimLayer
{
    public enum Actions
    {
        RunWindowsUpdate = 0,
        RunAntivirusScan = 1,
        RunScripts = 2
    };
}
