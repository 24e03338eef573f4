/*
 * Wraps a handful of user32, shell32, kernel32 and dwmapi calls in small static helpers that take
 * a WPF Window or return plain .NET values. Every window helper goes through Handle, so it also
 * works on a window that has not been shown yet. Readers such as Cursor, IdleTime, WallpaperPath
 * and Memory return a default, zero or empty value when the native call reports failure, while
 * StyleWindow and BlurBehind swallow exceptions. No state is kept between calls.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Encore;

/// <summary>
/// The few Win32 calls the app makes, collected in one place.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Special handles that SetWindowPos accepts in its after argument to pick a z-order position
    /// instead of a real sibling window.
    /// </summary>
    public static readonly nint HWND_BOTTOM = new(1);
    public static readonly nint HWND_TOPMOST = new(-1);
    public static readonly nint HWND_NOTOPMOST = new(-2);
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TOOLWINDOW = 0x80;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    public const int WS_EX_TRANSPARENT = 0x20;
    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010,
        SWP_NOOWNERZORDER = 0x0200, SWP_NOSENDCHANGING = 0x0400;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr64(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr64(nint hwnd, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")] public static extern bool LockWorkStation();
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool SystemParametersInfo(uint action, uint param, System.Text.StringBuilder value, uint flags);
    [DllImport("shell32.dll")] private static extern int SHQueryUserNotificationState(out int state);
    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static Point Cursor() => GetCursorPos(out var p) ? new Point(p.X, p.Y) : default;
    /// <summary>
    /// GetAsyncKeyState sets the high bit of its short while the key is held; the low "pressed
    /// since last call" bit is ignored here.
    /// </summary>
    public static bool IsDown(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;
    /// <summary>
    /// EnsureHandle creates the native window if it does not exist yet, which lets the helpers
    /// below run before Show.
    /// </summary>
    public static nint Handle(Window window) => new WindowInteropHelper(window).EnsureHandle();

    /// <summary>Hide it from Alt-Tab and stop it taking focus when it is dragged or clicked.</summary>
    public static void MakeToolWindow(Window window, bool noActivate)
    {
        var hwnd = Handle(window);
        // The current extended style is read and ORed, so bits set elsewhere survive; this only
        // adds flags, so calling with noActivate false does not clear a WS_EX_NOACTIVATE set
        // earlier.
        var style = GetWindowLongPtr64(hwnd, GWL_EXSTYLE).ToInt64() | WS_EX_TOOLWINDOW;
        if (noActivate) style |= WS_EX_NOACTIVATE;
        SetWindowLongPtr64(hwnd, GWL_EXSTYLE, (nint)style);
    }

    /// <summary>
    /// NOMOVE and NOSIZE make the zero coordinates meaningless, so only the z-order changes;
    /// NOACTIVATE leaves focus where it is, and NOSENDCHANGING skips WM_WINDOWPOSCHANGING.
    /// </summary>
    public static void SendToBottom(Window window) =>
        SetWindowPos(Handle(window), HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER | SWP_NOSENDCHANGING);

    /// <summary>True while a game, a presentation or a fullscreen video holds the screen.</summary>
    public static bool FullscreenBusy()
    {
        // A nonzero HRESULT means the state could not be read, and that is treated as not busy.
        if (SHQueryUserNotificationState(out var state) != 0) return false;
        // 2 = busy, 3 = running a D3D fullscreen app, 4 = presenting.
        return state is 2 or 3 or 4;
    }

    public static TimeSpan IdleTime()
    {
        var info = new LASTINPUTINFO { Size = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // Both values are 32-bit millisecond tick counts, so subtracting as uint survives the
        // wrap: with the tick at 5 and the last input at 4294967291 the result is 10 ms.
        return GetLastInputInfo(ref info) ? TimeSpan.FromMilliseconds((uint)Environment.TickCount - info.Time) : TimeSpan.Zero;
    }

    /// <summary>The path Explorer is currently using, or an empty string if it cannot be read.</summary>
    public static string WallpaperPath()
    {
        const uint SPI_GETDESKWALLPAPER = 0x0073;
        // The capacity is passed as the buffer size in characters, so the call writes at most that
        // many.
        var sb = new System.Text.StringBuilder(520);
        return SystemParametersInfo(SPI_GETDESKWALLPAPER, (uint)sb.Capacity, sb, 0) ? sb.ToString() : "";
    }

    public static bool SystemTimes(out long idle, out long kernel, out long user) => GetSystemTimes(out idle, out kernel, out user);

    public static (ulong total, ulong avail, uint load) Memory()
    {
        var status = new MEMORYSTATUSEX { Length = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        // Length must hold the struct size before the call; on failure all three values are zero,
        // so a caller computing a ratio must guard against a zero total.
        return GlobalMemoryStatusEx(ref status) ? (status.TotalPhys, status.AvailPhys, status.MemoryLoad) : (0, 0, 0);
    }

    /// <summary>Match a panel to Windows' light or dark theme. Harmless where the attribute is unknown.</summary>
    public static void StyleWindow(Window window, bool dark)
    {
        try
        {
            var hwnd = Handle(window);
            int on = dark ? 1 : 0;
            const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
            // The HRESULTs are ignored, so a build that rejects attribute 20 or 33 just leaves the
            // window as it was; the catch covers exceptions raised on the managed side of the
            // call.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
            const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWCP_ROUND = 2;
            int round = DWMWCP_ROUND;
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int));
        }
        catch { }
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowCompositionAttribute")]
    private static extern int SetWindowCompositionAttribute(nint hwnd, ref WINCOMPATTRDATA data);

    [StructLayout(LayoutKind.Sequential)]
    private struct ACCENTPOLICY { public int State, Flags, GradientColor, AnimationId; }
    [StructLayout(LayoutKind.Sequential)]
    private struct WINCOMPATTRDATA { public int Attribute; public nint Data; public int Size; }

    /// <summary>
    /// Blurs the desktop behind a window the way macOS widgets do, with a wash of <paramref name="tint"/>
    /// over it. <paramref name="tintAlpha"/> is 0 to 255; keep it low enough that the blur still reads.
    /// Older Windows 10 builds ignore it, and a widget that loses its chance of blur only gains contrast.
    /// </summary>
    public static bool BlurBehind(Window window, bool on, byte tintAlpha, (byte r, byte g, byte b) tint)
    {
        try
        {
            var accent = new ACCENTPOLICY { State = on ? 4 /* ACCENT_ENABLE_ACRYLICBLURBEHIND */ : 0,
                Flags = 0,
                GradientColor = (tintAlpha << 24) | (tint.b << 16) | (tint.g << 8) | tint.r };   // AARRGGBB, little-endian
            var size = Marshal.SizeOf<ACCENTPOLICY>();
            // WINCOMPATTRDATA carries only a pointer, so the policy is copied into unmanaged
            // memory that must stay valid until the synchronous call returns and is freed in
            // finally.
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(accent, ptr, false);
                var data = new WINCOMPATTRDATA { Attribute = 19 /* WCA_ACCENT_POLICY */, Data = ptr, Size = size };
                // A nonzero return means the accent was applied; an exception also yields false.
                return SetWindowCompositionAttribute(Handle(window), ref data) != 0;
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }
        catch { return false; }
    }

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    /// <summary>
    /// Size has to be filled in before GetLastInputInfo or the call fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct LASTINPUTINFO { public uint Size, Time; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        /// <summary>
        /// Sequential layout marshals by position, so these fields must stay in this order and with
        /// these types for the size in Length to match what the call expects.
        /// </summary>
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }
}
