using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;
#if WINDOWS
using Microsoft.UI.Input;
using WindowsInputCoordinateMode = Microsoft.UI.Input.CoordinateMode;
using WindowsPointerDevice = Microsoft.UI.Input.PointerDevice;
using WindowsPointerDeviceType = Microsoft.UI.Input.PointerDeviceType;
using WinRT;
#endif
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public partial class MainPage
{
    private sealed class PointerDeviceFingerprint
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetRawInputDeviceInfo(
            IntPtr hDevice,
            uint command,
            IntPtr data,
            ref uint dataSize);

        public static string Create(nint hDevice)
        {
#if WINDOWS
            try
            {
                var device = WindowsPointerDevice.TryGetFromDeviceId(
                    unchecked((ulong)hDevice.ToInt64()));
                if (device != null)
                {
                    var touchSize = device.MaxContacts > 1;
                    var digitizerDevice = TryReadHidDeviceInterfaceName(device.HardwareId, touchSize);
                    var viewportId = string.IsNullOrWhiteSpace(digitizerDevice)
                        ? device.DeviceId.ToString()
                        : digitizerDevice;
                    var viewport = device.CreateScreenViewport(WindowsInputCoordinateMode.Absolute);
                    return
                        $"wdid:{viewportId};class:{TabletInputDiagnostics.StableVendorFingerprint(device.HardwareId)};gen:{(touchSize ? "touch" : "pointer")};scope:{(uint)device.PointerDeviceType};contacts:{device.MaxContacts};" +
                        $"x:{device.XMin},{device.XMax};y:{device.YMin},{device.YMax};pressure:{device.PressureMin},{device.PressureMax};" +
                        $"origin:{viewport.X},{viewport.Y};size:{viewport.Width},{viewport.Height}";
                }
            }
            catch
            {
                return string.Empty;
            }

            return string.Empty;
#else
            const uint rimDeviceInfo = 0x2000000b;
            const uint rimDeviceName = 0x20000007;
            while (hDevice != IntPtr.Zero)
            {
                uint size = 0;
                GetRawInputDeviceInfo(hDevice, rimDeviceInfo, IntPtr.Zero, ref size);
                if (size > 0)
                {
                    var info = Marshal.AllocHGlobal((int)size * 2);
                    try
                    {
                        Marshal.WriteInt32(info, (int)size);
                        if (GetRawInputDeviceInfo(hDevice, rimDeviceInfo, info, ref size))
                        {
                            var digitizerDevice = Marshal.PtrToStructure<HidDeviceInfoNative>(info);
                            var product = digitizerDevice.dwProduct;
                            var collection = digitizerDevice.usUsage;
                            var page = digitizerDevice.usUsagePage;
                            uint nameSize = 0;
                            var nameBytes = 0;
                            var name = string.Empty;
                            GetRawInputDeviceInfo(hDevice, rimDeviceName, IntPtr.Zero, ref nameSize);
                            if (nameSize > 0)
                            {
                                nameBytes = checked((int)nameSize * 2);
                                var nameData = Marshal.AllocHGlobal(nameBytes);
                                try
                                {
                                    if (GetRawInputDeviceInfo(hDevice, rimDeviceName, nameData, ref nameSize))
                                    {
                                        name = Marshal.PtrToStringUni(nameData) ?? string.Empty;
                                    }
                                }
                                finally
                                {
                                    Marshal.FreeHGlobal(nameData);
                                }
                            }

                            return $"class:{TabletInputDiagnostics.StableVendorFingerprint(name)};gen:hid;product:{product};page:{page};collection:{collection}";
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(info);
                    }
                }

                try
                {
                    var parent = DisplayAndInputDeviceServices.TryGetParentDeviceInfo(hDevice);
                    if (parent == IntPtr.Zero || parent == hDevice)
                    {
                        break;
                    }

                    hDevice = parent;
                    continue;
                }
                catch
                {
                    break;
                }
            }

            return string.Empty;
#endif
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct HidDeviceInfoNative
        {
            public uint cbSize;
            public uint dwType;
            public uint dwVendorId;
            public uint dwProduct;
            public uint dwVersionNumber;
            public ushort usUsagePage;
            public ushort usUsage;
        }
    }

    private sealed class PointerBindingOverlay : ContentView
    {
        public MainPage? Host { get; set; }
        public PointerBindingTarget? Target { get; set; }
        public WritingQualityDocumentProfile? WritingQuality { get; set; }
    }
}
