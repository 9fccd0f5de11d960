/*
 * Names the configuration sections to save, numbered 0 through 3 in declared order.
 */
namespace Keysight.FrontPanel
{
    public enum SaveSection
    {
        SaveSection_RpgSettings,
        SaveSection_Header,
        SaveSection_Pinmap,
        SaveSection_Keymap
    }
}
