/*
 * Defines the 62-byte packed block that SassiFpBootGetFirmwareInformation fills with the
 * bootloader's version, firmware image size and crc32.
 */
using System;
using System.Runtime.InteropServices;

namespace Keysight.FrontPanel
{
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 62), Serializable]
    public struct BootloaderInformation
    {
        public byte ReportVersion;
        public byte VersionMajor;
        public byte VersionMinor;
        public UInt16 FirmwareImageSize;
        public UInt32 crc32;

    }
}
