/*
 * Shows a native folder-selection dialog on Windows and returns the chosen file-system path, or
 * null when the user cancels or another pick is already open. The async entry point serializes
 * calls through a semaphore and moves the COM work to the main thread. The COM objects are
 * released in all cases, and COM failures surface as IOException.
 */
using System.Runtime.InteropServices;
using LANBEVIA.App.Services;
using WinRT.Interop;

namespace LANBEVIA.App.Platforms.Windows;

public sealed class WindowsFolderPickerService : IFolderPickerService
{
    /// <summary>
    /// COM calls these members by slot position, so reordering or removing any declared member
    /// would invoke the wrong native method.
    /// </summary>
    [ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog
    {
        [PreserveSig] int Show(nint owner);
        void SetFileTypes(uint count, nint filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem folder);
        void SetFolder(IShellItem folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetResult(out IShellItem item);
    }
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint context, ref Guid handlerId, ref Guid iid, out nint handler);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint type, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHCreateItemFromParsingName(string path, nint bindContext, ref Guid iid, out IShellItem item);
    /// <summary>
    /// Permits one dialog at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<string?> PickFolderAsync(string? initialFolder, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A zero timeout means a second call made while a dialog is open returns null immediately
        // instead of queueing.
        if (!await _gate.WaitAsync(0, cancellationToken))
            return null;
        // The gate is released in finally, so a throwing or cancelled pick still frees it for the
        // next call.
        try { return await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() => PickNativeFolder(initialFolder, cancellationToken)); }
        finally { _gate.Release(); }
    }

    private static string? PickNativeFolder(string? initialFolder, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The first MAUI window's native WinUI window becomes the dialog owner. With no window,
        // the call throws before any COM object is created.
        if (Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window window) throw new InvalidOperationException("Open the DocGarriLin window before choosing an output folder.");
        object manager = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7"), true)!)!;
        IShellItem? initial = null, result = null;
        try
        {
            var dialog = (IFileDialog)manager;
            const uint noChangeDir = 0x00000008, pickFolders = 0x00000020, forceFilesystem = 0x00000040, pathMustExist = 0x00000800, dontAddToRecent = 0x02000000;
            dialog.SetOptions(noChangeDir | pickFolders | forceFilesystem | pathMustExist | dontAddToRecent);
            // The title follows the stored language preference; any code other than "de" or "hu"
            // gets English.
            dialog.SetTitle(ApplicationPreferences.Default.Get("lanbevia.language", "en") switch { "de" => "Ausgabeordner auswählen", "hu" => "Kimeneti mappa kiválasztása", _ => "Choose output folder" });
            // The initial folder is applied only if it exists and the shell item is created
            // successfully; otherwise the dialog opens at its own default.
            if (Directory.Exists(initialFolder))
            {
                var iid = typeof(IShellItem).GUID;
                if (SHCreateItemFromParsingName(initialFolder, 0, ref iid, out initial) >= 0) dialog.SetFolder(initial);
            }
            var choice = dialog.Show(WindowNative.GetWindowHandle(window));
            // This one HRESULT returns null. Any other failure is thrown by ThrowExceptionForHR
            // and rewrapped as IOException by the catch below.
            if (choice == unchecked((int)0x800704C7)) return null;
            Marshal.ThrowExceptionForHR(choice);
            // Cancellation is checked again after the dialog closes, so a token cancelled while it
            // was open discards the chosen path.
            dialog.GetResult(out result); const uint filesystemPath = 0x80058000; result.GetDisplayName(filesystemPath, out var folder); cancellationToken.ThrowIfCancellationRequested();
            return string.IsNullOrWhiteSpace(folder) ? throw new IOException("No output folder was selected.") : folder;
        }
        catch (COMException ex) { throw new IOException("The output folder could not be opened. Please choose a different folder.", ex); }
        finally { if (initial is not null) Marshal.ReleaseComObject(initial); if (result is not null) Marshal.ReleaseComObject(result); Marshal.ReleaseComObject(manager); }
    }
}
