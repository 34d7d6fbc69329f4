/*
 * Shows a tray icon for a window by subclassing the window and driving the shell notify-icon
 * calls. WindowsTrayNotification loads the icon and builds a WindowsTrayIconRegistration, which
 * tracks whether the shell holds the icon and whether the caller wants it shown. WindowMessage
 * routes the window's messages: one disposes, the shell's recovery message re-adds the icon with
 * the last status, and icon callbacks open the app or show a menu. Update has no effect until
 * TryShow has succeeded.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using LANBEVIA.App.Services;

namespace LANBEVIA.App.Platforms.Windows;

internal readonly record struct WindowsTrayCallback(uint Event, uint IconId, int X, int Y)
{
    /// <summary>
    /// Event is lParam's low word and icon id its next word; X and Y are wParam's low and high
    /// words read as signed, so wParam 0x0005FFFE gives X -2 and Y 5.
    /// </summary>
    public static WindowsTrayCallback Decode(nuint wParam, nint lParam)
    {
        return new WindowsTrayCallback((uint)(lParam & 0xffff), (uint)((lParam >> 16) & 0xffff),
            unchecked((short)(unchecked((nuint)wParam & 0xffff))),
            unchecked((short)(unchecked((nuint)(wParam >> 16) & 0xffff))));
    }
}

/// <summary>
/// _registered reflects this class's own sends to the shell, while _requested records that the
/// caller wants the icon shown and survives ExplorerRestarted.
/// </summary>
internal sealed class WindowsTrayIconRegistration
{
    private readonly Func<uint, WindowsTrayNativeMethods.NotifyIconData, bool> _send;
    private WindowsTrayNativeMethods.NotifyIconData _data;
    private bool _registered;
    private bool _requested;

    public WindowsTrayIconRegistration(Func<uint, WindowsTrayNativeMethods.NotifyIconData, bool> send, WindowsTrayNativeMethods.NotifyIconData data)
    {
        _send = send;
        _data = data;
    }

    public bool IsRequested => _requested;

    public bool Add(string status)
    {
        if (_registered) return Update(status);
        // Tips keep at most 127 characters: a 127-character status stays whole, and a
        // 128-character one loses its last character.
        _data.Tip = status.Length < 128 ? status : status[..127];
        if (!_send(0, _data)) return false;
        _registered = true;
        // After the first send succeeds, the data is sent again with command 4 and Version 4. If
        // that fails, Remove clears the request and sends command 2.
        _data.Version = 4;
        if (_send(4, _data))
        {
            _requested = true;
            return true;
        }
        Remove();
        return false;
    }

    public bool Update(string status)
    {
        _data.Tip = status.Length < 128 ? status : status[..127];
        return _registered && _send(1, _data);
    }

    /// <summary>
    /// The shell no longer holds the icon, so the next Add sends the first command again instead of
    /// an update.
    /// </summary>
    public void ExplorerRestarted() => _registered = false;

    public void Remove()
    {
        _requested = false;
        if (!_registered) return;
        _send(2, _data);
        _registered = false;
    }
}

internal sealed class WindowsTrayNotification : IDisposable
{
    private readonly nint _window;
    /// <summary>
    /// A per-instance GUID identifies the icon in every call that names it.
    /// </summary>
    private readonly Guid _guid = Guid.NewGuid();
    /// <summary>
    /// Kept as a field so the delegate behind the subclass lives as long as this object.
    /// </summary>
    private readonly WindowsTrayNativeMethods.SubclassProc _callback;
    private readonly uint _taskbarCreated;
    private readonly Action _open, _quit, _unavailable, _sessionEnding;
    private readonly Action<Exception> _report;
    private readonly Func<WindowsTrayReceiverText> _text;
    private WindowsTrayIconRegistration? _registration;
    private GCHandle _callbackRoot;
    private nint _icon;
    private bool _subclassAttached, _disposed;
    private string _status = "";

    public WindowsTrayNotification(nint window, Func<WindowsTrayReceiverText> text, Action open, Action quit, Action unavailable, Action sessionEnding, Action<Exception> report)
    {
        _window = window;
        _text = text; _open = open; _quit = quit; _unavailable = unavailable; _sessionEnding = sessionEnding; _report = report;
        _callback = WindowMessage;
        _taskbarCreated = WindowsTrayNativeMethods.RegisterWindowMessage("TaskbarCreated");
        if (_taskbarCreated == 0) throw new IOException("Could not register the taskbar recovery message.");
    }

    /// <summary>
    /// Returns false when disposed, when the subclass can't attach or when garrilin.ico is missing;
    /// a failed icon load throws. The subclass and icon are each set up only once.
    /// </summary>
    public bool TryShow(string status)
    {
        if (_disposed) return false;
        _status = status;
        if (!_subclassAttached)
        {
            // Roots this object while the subclass is attached; the handle is freed if attaching
            // fails.
            _callbackRoot = GCHandle.Alloc(this);
            if (!WindowsTrayNativeMethods.SetWindowSubclass(_window, _callback, 33061, 0))
            {
                _callbackRoot.Free(); return false;
            }
            _subclassAttached = true;
        }
        if (_icon == 0)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "garrilin.ico");
            if (!File.Exists(path)) return false;
            var dpi = WindowsTrayNativeMethods.GetDpiForWindow(_window);
            _icon = WindowsTrayNativeMethods.LoadImage(0, path, 1, WindowsTrayNativeMethods.GetSystemMetricsForDpi(49, dpi), WindowsTrayNativeMethods.GetSystemMetricsForDpi(50, dpi), 0x00000010);
            if (_icon == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not load garrilin.ico.");
            var data = new WindowsTrayNativeMethods.NotifyIconData
            {
                Size = (uint)Marshal.SizeOf<WindowsTrayNativeMethods.NotifyIconData>(), Window = _window, Id = 1,
                Flags = 0xA7, Callback = 33061, Icon = _icon, Guid = _guid, Tip = "", Info = "", InfoTitle = ""
            };
            _registration = new WindowsTrayIconRegistration((command, value) => WindowsTrayNativeMethods.NotifyIcon(command, ref value), data);
        }
        return _registration!.Add(status);
    }

    public void Update(string status)
    {
        // The status is stored even when nothing is shown, so a later re-add or menu uses it.
        // _unavailable runs only when the icon is wanted but the update fails.
        _status = status;
        if (!_disposed && _registration?.IsRequested == true && !_registration.Update(status)) _unavailable();
    }

    public void Remove() => _registration?.Remove();

    private nint WindowMessage(nint window, uint message, nuint wParam, nint lParam, nuint id, nuint data)
    {
        // Exceptions go to _report, and the message still reaches the default procedure.
        try
        {
            if (message == 130)
            {
                Dispose();
            }
            else if (message == 17)
            {
                _sessionEnding();
            }
            else if (!_disposed && message == _taskbarCreated && _registration?.IsRequested == true)
            {
                _registration.ExplorerRestarted();
                if (!_registration.Add(_status)) _unavailable();
            }
            else if (!_disposed && message == 33061)
            {
                var callback = WindowsTrayCallback.Decode(wParam, lParam);
                // Callbacks for other icon ids pass on; handled ones return 0.
                if (callback.IconId != 1) return WindowsTrayNativeMethods.DefSubclassProc(window, message, wParam, lParam);
                if (callback.Event is 515 or 1024 or 1025)
                    _open();
                else if (callback.Event == 123)
                    ShowMenu();
                return 0;
            }
        }
        catch (Exception exception)
        {
            _report(exception);
        }
        return WindowsTrayNativeMethods.DefSubclassProc(window, message, wParam, lParam);
    }

    private void ShowMenu()
    {
        var menu = WindowsTrayNativeMethods.CreatePopupMenu();
        if (menu == 0) throw new IOException("Could not create the receiver menu.");
        try
        {
            var text = _text();
            // The rows are: the current status with flag 2, a flag-2048 entry, Open as command 1
            // and Quit as command 2.
            if (!WindowsTrayNativeMethods.AppendMenu(menu, 2, 0, _status) ||
                !WindowsTrayNativeMethods.AppendMenu(menu, 2048, 0, null) ||
                !WindowsTrayNativeMethods.AppendMenu(menu, 0, 1, text.Open) ||
                !WindowsTrayNativeMethods.AppendMenu(menu, 0, 2, text.Quit))
                throw new IOException("Could not populate the receiver menu.");
            var identifier = new WindowsTrayNativeMethods.NotifyIconIdentifier
            {
                Size = (uint)Marshal.SizeOf<WindowsTrayNativeMethods.NotifyIconIdentifier>(), Window = _window, Id = 1, Guid = _guid
            };
            WindowsTrayNativeMethods.Point point;
            // Opens at the icon's lower-left corner, else at the cursor. If neither is known, no
            // menu appears, though finally still destroys it.
            if (WindowsTrayNativeMethods.Shell_NotifyIconGetRect(ref identifier, out var rectangle) == 0)
                point = new() { X = rectangle.Left, Y = rectangle.Bottom };
            else if (!WindowsTrayNativeMethods.GetCursorPos(out point))
                return;
            WindowsTrayNativeMethods.SetForegroundWindow(_window);
            var command = WindowsTrayNativeMethods.TrackPopupMenu(menu, 0x182, point.X, point.Y, 0, _window, 0);
            _ = WindowsTrayNativeMethods.PostMessage(_window, 0, 0, 0);
            if (command == 1) _open();
            else if (command == 2) _quit();
            else
            {
                // When no command was chosen, command 3 is sent with the icon's GUID.
                var identityQuery = new WindowsTrayNativeMethods.NotifyIconData
                {
                    Size = (uint)Marshal.SizeOf<WindowsTrayNativeMethods.NotifyIconData>(), Window = _window, Id = 1,
                    Flags = 0x20, Guid = _guid, Tip = "", Info = "", InfoTitle = ""
                };
                WindowsTrayNativeMethods.NotifyIcon(3, ref identityQuery);
            }
        }
        finally
        {
            WindowsTrayNativeMethods.DestroyMenu(menu);
        }
    }

    public void Dispose()
    {
        // Set first, so messages arriving during teardown skip tray handling. A failed detach
        // throws and keeps the subclass and its root. A second call finds nothing attached and no
        // icon to destroy.
        _disposed = true;
        Remove();
        if (_subclassAttached)
        {
            if (!WindowsTrayNativeMethods.RemoveWindowSubclass(_window, _callback, 33061))
                throw new IOException("Could not detach the receiver window callback.");
            _subclassAttached = false;
            _callbackRoot.Free();
        }
        if (_icon != 0)
        {
            _ = WindowsTrayNativeMethods.DestroyIcon(_icon);
            _icon = 0;
        }
    }
}
