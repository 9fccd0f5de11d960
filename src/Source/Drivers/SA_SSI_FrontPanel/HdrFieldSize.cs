/*
 * Fixed lengths of header fields, with HDR_SIZE = 64 for the whole header.
 */
namespace Keysight.FrontPanel
{
    enum HdrFieldSize
    {
        PART_NUMBER_SIZE = 12,
        SERIAL_NUMBER_SIZE = 12,
        PIC_MATL_HW_REV_SIZE = 5,
        NAME_SIZE = 26,
        HDR_SIZE = 64
    }
}
