/*
 * Wraps the native sassifp.dll front-panel API behind an instance that tracks whether a device is
 * open. Open or OpenBootloader connects and registers the event callback, and Close unregisters it
 * before closing. Every wrapper except GetMode and ResetCauseToString calls native code only while
 * connected; otherwise it returns false or 0 without touching the device. Native callbacks arrive
 * through two delegate fields created in the constructor. EventCallback decodes them into RpgSpin,
 * RowColKeyChange and FpReset, and DownloadProgressCallback forwards firmware and bootloader
 * download progress to DownloadProgressChange. Dispose and the finalizer both go through Close.
 */
using System;
using System.Runtime.InteropServices;

namespace Keysight.FrontPanel
{
    internal class SASSIFrontPanel : IDisposable
    {
        /// <summary>
        /// Each cause is one bit, so the uint from GetResetCauses can hold several at once when
        /// cast to this type.
        /// </summary>
        [Flags]
        public enum ResetCause
        {
            POR = (1 << 0),
            EXTRST = (1 << 1),
            BOD = (1 << 2),
            WDT = (1 << 3),
            OCD = (1 << 4),
            SOFT = (1 << 5),
            SPIKE = (1 << 6),
            NA = (1 << 7)
        }

        #region Private function declarations

        /// <summary>
        /// Every import uses Cdecl, and each bool return uses default P/Invoke marshaling as a
        /// 4-byte BOOL.
        /// </summary>
        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpBootDownloadBlock(ushort pageByteAddress, IntPtr pageData);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpBootDownloadPrepare(ushort firmwareLengthBytes);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpBootEraseConfigTable();

        /// <summary>
        /// Native code writes into the caller's struct through the ref, so any fields it does not
        /// write keep the values set beforehand.
        /// </summary>
        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpBootGetFirmwareInformation(ref BootloaderInformation buf);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpBootReset();

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpBootUpdateChecksum();

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpClose();

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpDownloadBlock(ushort pageByteAddress, IntPtr pageData);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpDownloadPrepare(ushort bootloaderLengthBytes);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpGetFirmwareInformation(ref FirmwareInformation fwinfo);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 SassiFpGetResetCauses();

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 SassiFpGetRpgSamplePeriod();

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SassiFpMode();

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpOpen(ushort vid, ushort pid);

        /// <summary>
        /// Takes a pointer to an unmanaged buffer sized from Hdr; ReadHeader and WriteHeader
        /// allocate and free it around the call.
        /// </summary>
        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpReadHeader(IntPtr header);

        /// <summary>
        /// Open passes the stored delegate here, and Close passes null before calling SassiFpClose.
        /// </summary>
        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SassiFpRegisterEventCallback(EventCallbackFn fn);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpReset();

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpSaveConfigSection(SaveSection configSection);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpSetAlwaysReportRowColEnable(bool enable);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpSetAudioEnable(bool enable);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpSetBacklightBrightness(byte brightness);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpSetBacklightEnable(bool enable);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpSetLedsOn(byte leds);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpSetRpgReverseDirection(bool reverse);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpSetRpgSamplePeriod(byte period);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpStartBootloader();

        /// <summary>
        /// The progress delegate is passed for the length of this call; the same stored instance is
        /// used for firmware updates.
        /// </summary>
        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpUpdateBootloader(byte[] data, int len, DownloadProgressCallbackFn progCb);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpUpdateFirmware(byte[] data, int len, DownloadProgressCallbackFn progCb);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpWriteHeader(IntPtr header);

        /// <summary>
        /// len is passed as given and is not checked against map.Length here, so it must not exceed
        /// the array's length.
        /// </summary>
        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpWriteKeyMap(KeyMap[] map, int len);

        [DllImport("sassifp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SassiFpWritePinMap(PinMap[] map, int len);

        #endregion
        #region Private delegate declarations
        /// <summary>
        /// These fields hold the exact delegate instances handed to native code. Keeping a managed
        /// reference for the object's lifetime stops the garbage collector from reclaiming a
        /// delegate that native code may still call.
        /// </summary>
        private DownloadProgressCallbackFn _dllDownloadProgressCallbackInstance;
        private delegate void DownloadProgressCallbackFn(int phase, int overallPercentComplete);

        private EventCallbackFn _dllEventCallbackInstance;
        /// <summary>
        /// ev carries an EventType number and value carries that event's payload.
        /// </summary>
        private delegate void EventCallbackFn(int ev, int value);
        #endregion
        #region Private fields

        /// <summary>
        /// Numbering starts at 1, giving RpgSpin = 1, RpgSelect = 2, RowColKeyDown = 3, RowColKeyUp
        /// = 4 and Reset = 5. EventCallback dispatches only 1, 3, 4 and 5.
        /// </summary>
        private enum EventType
        {
            Event_RpgSpin = 1,
            Event_RpgSelect,
            Event_RowColKeyDown,
            Event_RowColKeyUp,
            Event_Reset
        }

        private enum RpgSelectEventType
        {
            RpgSelectEventType_Released,
            RpgSelectEventType_Pressed
        }

        /// <summary>
        /// Set by a successful Open and cleared by a failed Open or by Close; every gated wrapper
        /// reads it.
        /// </summary>
        protected bool _connected;
        #endregion
        #region Public Events

        public event Action<int> RpgSpin;
        /// <summary>
        /// Arguments are row, column, and true for key down or false for key up.
        /// </summary>
        public event Action<int, int, bool> RowColKeyChange;
        public event Action<int> FpReset;
        /// <summary>
        /// Arguments are the phase and overall percent complete, exactly as native code reports
        /// them.
        /// </summary>
        public event Action<int, int> DownloadProgressChange;
        #endregion
        #region Public Fields

        public bool Connected
        {
            get { return _connected; }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Each delegate is created once here, so the instance registered with native code is the
        /// same one that Close later replaces with null.
        /// </summary>
        public SASSIFrontPanel()
        {
            _dllEventCallbackInstance = EventCallback;
            _dllDownloadProgressCallbackInstance = DownloadProgressCallback;
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// The callback is registered only after a successful open; a failed open leaves _connected
        /// false and registers nothing.
        /// </summary>
        public bool Open(ushort vid, ushort pid)
        {
            var result = SassiFpOpen(vid, pid);
            if (result)
                //if device opened successfully then register events 
            {
                _connected = true;
                SassiFpRegisterEventCallback(_dllEventCallbackInstance);
            }
            else
            {
                _connected = false;
            }
            return result;
        }

        public bool Open()
        {
            // Open and OpenBootloader use the same vid and differ only in pid.
            return Open(0x957, 0xDD18);
        }

        public bool OpenBootloader()
        {
            return Open(0x957, 0xFC18);
        }

        /// <summary>
        /// Returns true without calling native code when not connected. _connected is cleared even
        /// if SassiFpClose returns false, so a second Close does nothing.
        /// </summary>
        public bool Close()
        {
            var result = true;

            if (_connected)
            {
                // The callback is unregistered before the device closes, so native code no longer
                // holds this delegate afterwards.
                SassiFpRegisterEventCallback(null);
                result = SassiFpClose();
                _connected = false;
            }

            return result;
        }

        /// <summary>
        /// The setters below follow one pattern: false when not connected, otherwise the native
        /// result.
        /// </summary>
        public bool SetLedsOn(byte leds)
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpSetLedsOn(leds);
            }

            return result;
        }

        public bool SetBacklightBrightness(byte brightness)
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpSetBacklightBrightness(brightness);
            }

            return result;
        }

        public bool SetBacklightEnable(bool enable)
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpSetBacklightEnable(enable);
            }

            return result;
        }

        public bool SetAudioEnable(bool enable)
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpSetAudioEnable(enable);
            }

            return result;
        }

        public bool SetRpgReverseDirection(bool enable)
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpSetRpgReverseDirection(enable);
            }

            return result;
        }

        public bool SetRpgSamplePeriod(byte period)
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpSetRpgSamplePeriod(period);
            }

            return result;
        }

        /// <summary>
        /// Returns 0 when not connected, which cannot be told apart from a period of 0 read from
        /// the device.
        /// </summary>
        public uint GetRpgSamplePeriod()
        {
            var result = (uint)0;

            if (_connected)
            {
                result = SassiFpGetRpgSamplePeriod();
            }

            return result;
        }

        /// <summary>
        /// Returns 0 when not connected, which reads the same as no cause bits set.
        /// </summary>
        public uint GetResetCauses()
        {
            var result = (uint)0;

            if (_connected)
            {
                result = SassiFpGetResetCauses();
            }

            return result;
        }

        /// <summary>
        /// Only single-bit values match a case. A combined value such as POR | WDT = 9, or NA,
        /// falls to default and returns "N/A".
        /// </summary>
        public static string ResetCauseToString(ResetCause cause)
        {
            switch (cause)
            {
                case ResetCause.POR: return "Power-on-reset";
                case ResetCause.EXTRST: return "External reset";
                case ResetCause.BOD: return "Brown-out detected";
                case ResetCause.WDT: return "Watchdog timeout";
                case ResetCause.OCD: return "On-chip debug system";
                case ResetCause.SOFT: return "Software reset";
                case ResetCause.SPIKE: return "Spike detected";
                default: return "N/A";
            }
        }

        public bool StartBootloader()
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpStartBootloader();
            }

            return result;
        }

        public bool Reset()
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpReset();
            }

            return result;
        }

        /// <summary>
        /// The version is zeroed first, so a caller that is not connected gets 0.0 alongside false.
        /// </summary>
        public bool GetFirmwareInformation(ref FirmwareInformation fwinfo)
        {
            fwinfo.VersionMinor = 0;
            fwinfo.VersionMajor = 0;

            var result = false;

            if (_connected)
            {
                result = SassiFpGetFirmwareInformation(ref fwinfo);
            }

            return result;
        }

        /// <summary>
        /// The object overload of PtrToStructure fills the existing header instance in place, which
        /// requires Hdr to be a class with sequential or explicit layout.
        /// </summary>
        public bool ReadHeader(ref Hdr header)
        {
            var result = false;

            if (_connected)
            {
                //IntPtr is assigned storage and is passed to the unsafe code that will write instrument header data into it. 
                //After that completes, IntPtr is marshaled back into the Header structure.
                var ptrToHeaderStorageSpace = Marshal.AllocHGlobal(Marshal.SizeOf(header));
                Marshal.StructureToPtr(header, ptrToHeaderStorageSpace, true); //copies managed structure contents into unmanaged parallel structure space

                // The buffer already holds the caller's header contents, so any bytes native code
                // leaves unwritten come back unchanged.
                result = SassiFpReadHeader(ptrToHeaderStorageSpace);

                Marshal.PtrToStructure(ptrToHeaderStorageSpace, header); //marshals unmanaged structure contents into managed parallel structure space

                Marshal.FreeHGlobal(ptrToHeaderStorageSpace);
                ptrToHeaderStorageSpace = IntPtr.Zero;
            }

            return result;
        }

        /// <summary>
        /// After the native write, the buffer is copied back into header, so the caller's object
        /// ends up holding whatever the buffer contains at that point.
        /// </summary>
        public bool WriteHeader(Hdr header)
        {
            var result = false;

            if (_connected)
            {
                //IntPtr is assigned storage and is passed to the unsafe code that will write it into the instrument . 
                //After that completes, IntPtr is cleaned up.
                var ptrToHeaderStorageSpace = Marshal.AllocHGlobal(Marshal.SizeOf(header));
                Marshal.StructureToPtr(header, ptrToHeaderStorageSpace, false); //copies managed structure contents into unmanaged parallel structure space

                result = SassiFpWriteHeader(ptrToHeaderStorageSpace);

                Marshal.PtrToStructure(ptrToHeaderStorageSpace, header); //copies unmanaged structure contents into managed parallel structure space

                Marshal.FreeHGlobal(ptrToHeaderStorageSpace);
                ptrToHeaderStorageSpace = IntPtr.Zero;
            }

            return result;
        }

        /// <summary>
        /// KeyMap is an explicit 4-byte struct, so the array marshals as a contiguous block of len
        /// × 4 bytes for native code.
        /// </summary>
        public bool WriteKeyMap(KeyMap[] map, int len)
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpWriteKeyMap(map, len);
            }

            return result;
        }

        public bool WritePinMap(PinMap[] map, int len)
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpWritePinMap(map, len);
            }

            return result;
        }

        /// <summary>
        /// The section goes to native code as its enum value, from 0 for RpgSettings through 3 for
        /// Keymap.
        /// </summary>
        public bool SaveConfigSection(SaveSection section)
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpSaveConfigSection(section);
            }

            return result;
        }

        /// <summary>
        /// Not gated by _connected, so it can run before Open. The int is cast without a range
        /// check, so values outside 0..2 produce an unnamed FpMode.
        /// </summary>
        public FpMode GetMode()
        {
            return (FpMode)SassiFpMode();
        }

        public bool SetAlwaysReportRowColEnable(bool enable)
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpSetAlwaysReportRowColEnable(enable);
            }

            return result;
        }

        /// <summary>
        /// During the call, native progress reports reach DownloadProgressChange on the stored
        /// callback.
        /// </summary>
        public bool UpdateBootloader(byte[] data, int len)
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpUpdateBootloader(data, len, _dllDownloadProgressCallbackInstance);
            }

            return result;
        }

        public bool BootReset()
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpBootReset();
            }

            return result;
        }

        /// <summary>
        /// Preset values come back with false when not connected: version 0.0, crc32 0xFFFFFFFF and
        /// image size 0xFFFF. ReportVersion is not preset.
        /// </summary>
        public bool BootGetFirmwareInformation(ref BootloaderInformation fwinfo)
        {
            fwinfo.VersionMinor = 0;
            fwinfo.VersionMajor = 0;
            fwinfo.crc32 = 0xFFFFFFFF;
            fwinfo.FirmwareImageSize = 0xFFFF;

            var result = false;

            if (_connected)
            {
                result = SassiFpBootGetFirmwareInformation(ref fwinfo);
            }

            return result;
        }

        public bool BootEraseConfigTable()
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpBootEraseConfigTable();
            }

            return result;
        }

        public bool BootUpdateChecksum()
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpBootUpdateChecksum();
            }

            return result;
        }

        /// <summary>
        /// Calls SassiFpUpdateFirmware, not a Boot-prefixed import, with the same progress callback
        /// as UpdateBootloader.
        /// </summary>
        public bool BootUpdateFirmware(byte[] data, int len)
        {
            var result = false;

            if (_connected)
            {
                result = SassiFpUpdateFirmware(data, len, _dllDownloadProgressCallbackInstance);
            }

            return result;
        }
        #endregion

        #region Private Methods

        //when firmware download progress event occurs pass it on to listeners
        //called by unmanaged code
        private void DownloadProgressCallback(int phase, int overallPercentComplete)
        {
            // Runs on whatever thread native code uses for the callback, and that thread also runs
            // the listeners.
            if (DownloadProgressChange != null)
            {
                DownloadProgressChange(phase, overallPercentComplete);
            }
        }
        //when new event info is received check the type of event, then pass it on to listeners
        //called by unmanaged code
        private void EventCallback(int ev, int value)
        {
            // Events are told apart only by the ev number; numbers not handled below, including
            // RpgSelect, are dropped.
            if (ev == (int)EventType.Event_RpgSpin)
            {
                if (RpgSpin != null)
                {
                    RpgSpin(value);
                }
            }
            else if (ev == (int)EventType.Event_Reset)
            {
                if (FpReset != null)
                {
                    FpReset(value);
                }
            }
            else if (ev == (int)EventType.Event_RowColKeyDown ||
                     ev == (int)EventType.Event_RowColKeyUp)
            {
                if (RowColKeyChange != null)
                {
                    // value packs the row in bits 8–15 and the column in bits 0–7. For example,
                    // value 0x0304 with ev = 3 gives row 3, column 4 and down = true; with ev = 4
                    // it gives down = false.
                    RowColKeyChange((value >> 8) & 0xFF, value & 0xFF, ev == (int)EventType.Event_RowColKeyDown);
                }
            }
        }

        #endregion

        #region IDisposable members

        /// <summary>
        /// After Close has run here, the finalizer is suppressed so Close is not run again during
        /// collection.
        /// </summary>
        public virtual void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only for objects that were never disposed and closes the device if it is still
        /// connected.
        /// </summary>
        ~SASSIFrontPanel()
        {
            Close();
        }

        #endregion

    }
}
