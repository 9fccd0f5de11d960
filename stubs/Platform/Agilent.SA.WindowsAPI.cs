// Stand-in for the instrument platform's Agilent.SA.WindowsAPI library (not to be had): its user32.dll calls,
// done through WinForms, as user32.dll is not there under Mono. Written from LaunchXSA's calls.
using System;
using System.Windows.Forms;

namespace Agilent.SA.WindowsAPI
{
    /// <summary>
    /// Window placement and activation.
    /// </summary>
    public static class WinUser32
    {
        private const int HWND_TOPMOST = -1;
        private const int HWND_NOTOPMOST = -2;
        private const uint SWP_NOSIZE = 1;
        private const uint SWP_NOMOVE = 2;

        /// <summary>
        /// Places the window: HWND_TOPMOST keeps it on top, HWND_NOTOPMOST ends that; moves and sizes it unless the flags say not to.
        /// </summary>
        public static bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags)
        {
            Form form = Control.FromHandle(hWnd) as Form;
            if (form == null)
                return false;

            if (hWndInsertAfter == new IntPtr(HWND_TOPMOST))
                form.TopMost = true;
            else if (hWndInsertAfter == new IntPtr(HWND_NOTOPMOST))
                form.TopMost = false;
            if ((uFlags & SWP_NOMOVE) == 0)
                form.Location = new System.Drawing.Point(x, y);
            if ((uFlags & SWP_NOSIZE) == 0)
                form.Size = new System.Drawing.Size(cx, cy);
            return true;
        }

        /// <summary>
        /// The handle of the application's active form; IntPtr.Zero when none is active.
        /// </summary>
        public static IntPtr GetForegroundWindow()
        {
            Form active = Form.ActiveForm;
            return active != null ? active.Handle : IntPtr.Zero;
        }

        /// <summary>
        /// Brings the window to the front and activates it.
        /// </summary>
        public static bool ForegroundWindow(IntPtr hWnd)
        {
            Form form = Control.FromHandle(hWnd) as Form;
            if (form == null)
                return false;
            form.BringToFront();
            form.Activate();
            return true;
        }
    }
}
