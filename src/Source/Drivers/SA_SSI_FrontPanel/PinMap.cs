using System;
using System.Runtime.InteropServices;

namespace Keysight.FrontPanel
{
    /// <summary>
    /// Pin mapping header for supported hardware and firmware.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct PinMap
    {
        /// <summary>
        /// Type of signal on this pin (See SIGNALIO_TYPE)
        /// </summary>
        [FieldOffset(0)]
        public Byte IoType;

        /// <summary>
        /// Addresses an enum field (Bool, Double, Int)
        /// </summary>
        [FieldOffset(1)]
        public Byte Index;

        /// <summary>
        /// Port on the ypsilon acromag module (0-1)
        /// </summary>
        [FieldOffset(2)]
        public Byte Port;

        /// <summary>
        /// PIN on the ypsilon acromag module (0-7)
        /// </summary>
        [FieldOffset(3)]
        public Byte Pin;

        /// <summary>
        /// Constructor for pin mapping
        /// </summary>
        /// <param name="ioType">The type of frontpanelcontrol for this pin (power switch, led, test pin, etc)</param>
        /// <param name="index">Address of the state field (double, bool, int)</param>
        /// <param name="port">Port of the acromag module</param>
        /// <param name="pin">Pin of the acromag module</param>
        public PinMap(Byte ioType, Byte index, Byte port, Byte pin)
        {
            IoType = ioType;
            Index = index;
            Port = port;
            Pin = pin;
        }
    }
    /// <summary>
    /// Pack = 1 lays the fields end to end with no padding, so hardwareId sits at offset 0 and
    /// partNumber at offset 2; Size = 62 makes the marshaled size at least 62 bytes.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 62)]
    public class Hdr
    {
        public UInt16 hardwareId;

        /// <summary>
        /// ByValTStr stores the string inline in SizeConst characters, one byte each under the
        /// default Ansi charset, and the last one holds the terminating null, so longer strings are
        /// cut off.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)HdrFieldSize.PART_NUMBER_SIZE)]
        public String partNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)HdrFieldSize.SERIAL_NUMBER_SIZE)]
        public String serialNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)HdrFieldSize.PIC_MATL_HW_REV_SIZE)]
        public String picMatlHwRev;

        public Byte ofRevision;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)HdrFieldSize.NAME_SIZE)]
        public String name;

        public UInt16 optionFlags;
        public UInt16 extra;
    }
}	
