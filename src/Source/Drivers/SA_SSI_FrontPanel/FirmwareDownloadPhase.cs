/*
 * Names the two download phases, Erasing = 0 and Uploading = 1.
 */
namespace Keysight.FrontPanel
{
    public enum FirmwareDownloadPhase
    {
        DownloadPhase_Erasing,
        DownloadPhase_Uploading
    }
}
