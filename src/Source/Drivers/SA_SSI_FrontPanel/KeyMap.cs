using System.Runtime.InteropServices;

namespace Keysight.FrontPanel
{
    //must be defined as a 4-byte struct to align with unsafe code
    [StructLayout(LayoutKind.Explicit)]
    public struct KeyMap
    {
        /// <summary>
        /// Explicit offsets 0 to 3 fix Row, Col, modifiers and key in this byte order.
        /// </summary>
        [FieldOffset(0)]
        public byte Row;

        [FieldOffset(1)]
        public byte Col;

        [FieldOffset(2)]
        public byte modifiers;

        [FieldOffset(3)]
        public byte key;
    }
}
