/*
 * Win32 monitor functions used to read the size of the monitor a window is on.
 */
using System.Runtime.InteropServices;

namespace Talrovel.Common.Helpers;

internal static class NativeMethods
{
    /// <summary>
    /// Flag for MonitorFromWindow: a window that lies on no monitor gets the nearest monitor
    /// instead of a null handle.
    /// </summary>
    public const int MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class MONITORINFO
    {
        /// <summary>
        /// GetMonitorInfo needs cbSize set to the structure's size before the call, and this
        /// initializer sets it on each new instance.
        /// </summary>
        public int cbSize = Marshal.SizeOf<MONITORINFO>();
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
    }

    [DllImport("user32")]
    public static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

    [DllImport("user32")]
    public static extern bool GetMonitorInfo(IntPtr hMonitor, [In, Out] MONITORINFO lpmi);
}
