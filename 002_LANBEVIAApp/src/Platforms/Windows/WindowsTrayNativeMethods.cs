/*
 * Declares the Win32 structs, the callback delegate and the user32, shell32 and comctl32 imports
 * used by the notification-area icon. They cover adding and updating the icon, finding its screen
 * rectangle, subclassing a window to receive its messages, sizing and loading icons per DPI, and
 * building and showing a popup menu. The file only declares and holds no state; the order of calls
 * and the release of handles belong to the callers.
 */
using System.Runtime.InteropServices;

namespace LANBEVIA.App.Platforms.Windows;

/// <summary>user32, shell32 and comctl32 declarations used by the notification-area icon.</summary>
internal static class WindowsTrayNativeMethods
{
    /// <summary>NOTIFYICONDATAW; Version shares the union slot with the balloon timeout.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct NotifyIconData
    {
        /// <summary>
        /// As with Win32 cbSize fields, this must hold the marshalled size of the struct
        /// (Marshal.SizeOf) before the struct is passed to Shell_NotifyIcon.
        /// </summary>
        public uint Size;
        public nint Window;
        public uint Id;
        public uint Flags;
        public uint Callback;
        public nint Icon;
        /// <summary>
        /// ByValTStr marshals the string into an inline buffer of SizeConst characters that
        /// includes the terminator, so longer tip text is cut to fit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State;
        public uint StateMask;
        /// <summary>
        /// The balloon text gets an inline 256-character buffer, and the title below gets 64;
        /// longer strings are cut to fit in the same way.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags;
        public Guid Guid;
        public nint BalloonIcon;
    }

    /// <summary>NOTIFYICONIDENTIFIER.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NotifyIconIdentifier
    {
        /// <summary>
        /// Like NotifyIconData.Size, this is expected to hold the struct's marshalled size before
        /// Shell_NotifyIconGetRect is called.
        /// </summary>
        public uint Size;
        public nint Window;
        public uint Id;
        public Guid Guid;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Point
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Native code keeps only a function pointer to the delegate passed to SetWindowSubclass, so
    /// the caller must keep that delegate referenced until RemoveWindowSubclass has run with the
    /// same delegate and id.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate nint SubclassProc(nint window, uint message, nuint wParam, nint lParam, nuint id, nuint data);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error give the cause when 0 is returned.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint RegisterWindowMessage(string message);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetWindowSubclass(nint window, SubclassProc callback, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool RemoveWindowSubclass(nint window, SubclassProc callback, nuint id);

    [DllImport("comctl32.dll")]
    internal static extern nint DefSubclassProc(nint window, uint message, nuint wParam, nint lParam);

    /// <summary>
    /// The window's DPI feeds GetSystemMetricsForDpi, so icon sizes match that monitor's scaling
    /// and not the system default.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern uint GetDpiForWindow(nint window);

    [DllImport("user32.dll")]
    internal static extern int GetSystemMetricsForDpi(int index, uint dpi);

    /// <summary>
    /// An icon handle loaded here is released with DestroyIcon when the caller is done with it.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint LoadImage(nint instance, string name, uint type, int width, int height, uint load);

    /// <summary>
    /// The message argument selects the action on the icon described by data; false means the shell
    /// refused it.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool NotifyIcon(uint message, ref NotifyIconData data);

    /// <summary>Returns an HRESULT; 0 means the rectangle was found.</summary>
    [DllImport("shell32.dll")]
    internal static extern int Shell_NotifyIconGetRect(ref NotifyIconIdentifier identifier, out Rect location);

    /// <summary>
    /// A menu created here is released with DestroyMenu after it has been shown.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool AppendMenu(nint menu, uint flags, nuint id, string? text);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetForegroundWindow(nint window);

    /// <summary>With TPM_RETURNCMD the chosen menu id is returned, 0 when dismissed.</summary>
    [DllImport("user32.dll")]
    internal static extern int TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint window, nint rectangle);

    /// <summary>
    /// PostMessage queues the message and returns at once, without waiting for the window to handle
    /// it.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool PostMessage(nint window, uint message, nuint wParam, nint lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DestroyIcon(nint icon);
}
