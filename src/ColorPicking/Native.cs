/*
 * Declares the user32 and gdi32 entry points and Win32 constants used for finding dialogs, hooking
 * their messages, positioning pop-ups and sampling the screen. Small wrappers turn raw calls into
 * managed values: window text and class name, a snapshot of all child windows, the work area of a
 * monitor, the virtual screen bounds and a screen copy in a new GDI bitmap. All rectangles are in
 * physical screen pixels. The class holds no state; the only resource it hands out, the captured
 * bitmap, becomes the caller's to delete.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Talnozo.ColorPicking;

/// <summary>
/// The user32 and gdi32 calls and constants the colour tools and pop-ups use.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Standard window message ids; GaRoot is GetAncestor's GA_ROOT flag.
    /// </summary>
    internal const uint WmClose = 0x0010, WmDestroy = 0x0002, WmCommand = 0x0111, WmSysCommand = 0x0112, GaRoot = 2;
    internal const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
    /// <summary>
    /// ScClose is the SC_CLOSE system command, CallWndProc and GetMessageHook are the
    /// WH_CALLWNDPROC and WH_GETMESSAGE hook types, and IdOk and IdCancel are the standard dialog
    /// button ids.
    /// </summary>
    internal const int ScClose = 0xF060, CallWndProc = 4, GetMessageHook = 3, IdOk = 1, IdCancel = 2;
    /// <summary>
    /// GWL_STYLE and the SM_ metrics for the virtual screen origin and size.
    /// </summary>
    private const int GwlStyle = -16, SmXVirtualScreen = 76, SmYVirtualScreen = 77, SmCxVirtualScreen = 78, SmCyVirtualScreen = 79;
    /// <summary>
    /// SRCCOPY copies pixels as they are; CAPTUREBLT also includes layered windows in the copy.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2, SrcCopy = 0x00CC0020, CaptureBlt = 0x40000000;

    /// <summary>
    /// Sequential layout matches Win32 POINT, so it can be passed by value to MonitorFromPoint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Point { internal int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect
    {
        /// <summary>
        /// Same layout as Win32 RECT, with Right and Bottom exclusive, so Width is simply Right −
        /// Left.
        /// </summary>
        internal int Left, Top, Right, Bottom;
        internal int Width => Right - Left;
        internal int Height => Bottom - Top;
        /// <summary>
        /// Integer division truncates; for example, Top 10 and Bottom 21 give 15.
        /// </summary>
        internal int CenterY => (Top + Bottom) / 2;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { internal int Size; internal Rect Monitor, Work; internal uint Flags; }

    /// <summary>
    /// A snapshot taken at enumeration time; Bounds is a default Rect when the window's rectangle
    /// could not be read.
    /// </summary>
    internal sealed record Child(nint Handle, int Id, string Class, string Text, bool Visible, bool Enabled, Rect Bounds);

    /// <summary>
    /// Returning true from the callback continues the enumeration.
    /// </summary>
    private delegate bool EnumProc(nint window, nint state);

    /// <summary>
    /// SetLastError lets a caller read the Win32 error code after a failed move.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")]
    internal static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    internal static extern nint GetAncestor(nint window, uint flags);
    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")]
    internal static extern bool IsWindowEnabled(nint window);
    [DllImport("user32.dll")]
    internal static extern bool IsChild(nint parent, nint window);
    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll", EntryPoint = "keybd_event")]
    internal static extern void KeyboardEvent(byte key, byte scan, uint flags, nint extra);
    [DllImport("user32.dll")]
    internal static extern int GetDlgCtrlID(nint window);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextLengthW")]
    private static extern int GetWindowTextLength(nint window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextW")]
    private static extern int GetWindowText(nint window, StringBuilder text, int capacity);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SetWindowTextW")]
    private static extern bool SetWindowText(nint window, string text);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")]
    private static extern int GetClassName(nint window, StringBuilder name, int capacity);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll")]
    internal static extern bool GetWindowRect(nint window, out Rect bounds);
    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumProc callback, nint state);
    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(Point point, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")]
    private static extern nint GetDC(nint window);
    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);
    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint value);
    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(nint target, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint operation);
    [DllImport("gdi32.dll")]
    internal static extern bool DeleteObject(nint value);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);

    /// <summary>
    /// Zero and destroyed handles are rejected before the process lookup, and a zero thread id from
    /// GetWindowThreadProcessId also counts as a mismatch.
    /// </summary>
    internal static bool BelongsTo(nint window, uint processId) => window != 0 && IsWindow(window) && GetWindowThreadProcessId(window, out uint process) != 0 && process == processId;
    internal static bool SetText(nint window, string text) => SetWindowText(window, text);
    /// <summary>
    /// GWL_STYLE read as a pointer-sized value and widened to long.
    /// </summary>
    internal static long Style(nint window) => GetWindowLongPtr(window, GwlStyle);
    // WM_COMMAND packs the notification code in the high word of wParam and the control id in the low word.
    internal static int CommandNotification(nint wParam) => (int)(((long)wParam >> 16) & 0xFFFF);
    /// <summary>
    /// For example, wParam 0x00030001 gives notification 3 and id 1 (IdOk).
    /// </summary>
    internal static int CommandId(nint wParam) => (int)((long)wParam & 0xFFFF);

    internal static string Text(nint window)
    {
        // The extra character makes room for the terminating null; text that grows between the two
        // calls is truncated to this capacity.
        var text = new StringBuilder(GetWindowTextLength(window) + 1);
        GetWindowText(window, text, text.Capacity);
        return text.ToString();
    }

    internal static string ClassName(nint window)
    {
        // 256 characters covers the longest class name Windows registers; anything longer would be
        // truncated.
        var name = new StringBuilder(256);
        GetClassName(window, name, name.Capacity);
        return name.ToString();
    }

    internal static IReadOnlyList<Child> Children(nint parent)
    {
        var handles = new List<nint>();
        // EnumChildWindows visits all descendants, not only direct children; handles are collected
        // first and described afterwards.
        EnumChildWindows(parent, (window, _) => { handles.Add(window); return true; }, 0);
        // Windows are described after enumeration, so one destroyed in between gets an id of 0,
        // empty strings and default bounds.
        return handles.Select(h => new Child(h, GetDlgCtrlID(h), ClassName(h), Text(h), IsWindowVisible(h), IsWindowEnabled(h), GetWindowRect(h, out var bounds) ? bounds : default)).ToList();
    }

    /// <summary>The work area of the monitor nearest to the point, in physical pixels.</summary>
    internal static Rect WorkAreaAt(int x, int y)
    {
        // GetMonitorInfo requires Size to be set to the struct size; on failure the method returns
        // a default Rect.
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        return GetMonitorInfo(MonitorFromPoint(new Point { X = x, Y = y }, MonitorDefaultToNearest), ref info) ? info.Work : default;
    }

    internal static Rect VirtualScreen()
    {
        // The virtual screen origin is negative when a monitor lies left of or above the primary
        // one.
        int left = GetSystemMetrics(SmXVirtualScreen), top = GetSystemMetrics(SmYVirtualScreen);
        return new Rect { Left = left, Top = top, Right = left + GetSystemMetrics(SmCxVirtualScreen), Bottom = top + GetSystemMetrics(SmCyVirtualScreen) };
    }

    /// <summary>Copies the screen area into a new GDI bitmap; the caller deletes it with DeleteObject.</summary>
    internal static nint CaptureScreen(Rect area)
    {
        // GetDC(0) is the whole screen, so area is read in screen coordinates; the bitmap matches
        // the screen's format.
        nint screen = GetDC(0), memory = CreateCompatibleDC(screen), bitmap = CreateCompatibleBitmap(screen, area.Width, area.Height);
        try
        {
            // The bitmap is selected only for the copy and deselected again, so it is free to use
            // once the memory DC is deleted.
            var previous = SelectObject(memory, bitmap);
            bool copied = BitBlt(memory, 0, 0, area.Width, area.Height, screen, area.Left, area.Top, SrcCopy | CaptureBlt);
            SelectObject(memory, previous);
            // On failure the bitmap is freed here and an exception is thrown; on success ownership
            // passes to the caller.
            if (!copied) { DeleteObject(bitmap); throw new System.ComponentModel.Win32Exception(); }
            return bitmap;
        }
        finally { DeleteDC(memory); ReleaseDC(0, screen); }
    }
}
