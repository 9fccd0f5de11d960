/*
 * Maps the int from SassiFpMode to 0 = not found, 1 = normal, 2 = boot.
 */
namespace Keysight.FrontPanel
{
    public enum FpMode
    {
        MODE_NOT_FOUND,
        MODE_NORMAL,
        MODE_BOOT
    }
}
