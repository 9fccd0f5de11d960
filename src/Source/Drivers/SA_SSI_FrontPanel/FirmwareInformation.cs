/*
 * Defines the 62-byte packed block that SassiFpGetFirmwareInformation fills with the firmware's
 * major and minor version.
 */
using System;
using System.Runtime.InteropServices;

namespace Keysight.FrontPanel
{
    [StructLayout(LayoutKind.Sequential, Pack=1, Size=62), Serializable]
    public struct FirmwareInformation
    {
        /// <summary>
        /// Only these two bytes are declared; Size = 62 pads the rest of the buffer.
        /// </summary>
        public byte VersionMajor;
        public byte VersionMinor;
    }
}
