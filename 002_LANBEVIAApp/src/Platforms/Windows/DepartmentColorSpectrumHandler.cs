/*
 * Bridges a DepartmentColorSpectrum view and a WinUI ColorPicker in both directions. The mapper
 * pushes HexColor, theme and orientation into the picker, and the picker's ColorChanged event
 * writes a #RRGGBB string back to the view. Each direction writes only when the value differs, so
 * a change arriving from one side does not bounce back as a fresh update. The event subscription
 * exists only between ConnectHandler and DisconnectHandler.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Maui.Handlers;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App.Platforms.Windows;

public sealed class DepartmentColorSpectrumHandler : ViewHandler<DepartmentColorSpectrum, ColorPicker>
{
    public DepartmentColorSpectrumHandler() : base(Mapper) { }

    public static readonly Microsoft.Maui.IPropertyMapper<DepartmentColorSpectrum, DepartmentColorSpectrumHandler> Mapper = new Microsoft.Maui.PropertyMapper<DepartmentColorSpectrum, DepartmentColorSpectrumHandler>(ViewHandler.ViewMapper)
    {
        ["HexColor"] = (handler, view) => handler.MapColor(view.HexColor),
        ["LightMode"] = (handler, view) => handler.PlatformView.RequestedTheme = view.LightMode ? ElementTheme.Light : ElementTheme.Dark,
        ["WideLayout"] = (handler, view) => handler.PlatformView.Orientation = view.WideLayout ? Orientation.Horizontal : Orientation.Vertical
    };

    protected override ColorPicker CreatePlatformView() => new()
    {
        IsAlphaEnabled = false,
        IsMoreButtonVisible = false,
        IsColorSpectrumVisible = true,
        IsColorSliderVisible = true,
        IsHexInputVisible = true,
        IsColorChannelTextInputVisible = true,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    protected override void ConnectHandler(ColorPicker platformView)
    {
        base.ConnectHandler(platformView);
        platformView.ColorChanged += OnColorChanged;
    }
    protected override void DisconnectHandler(ColorPicker platformView)
    {
        platformView.ColorChanged -= OnColorChanged;
        base.DisconnectHandler(platformView);
    }

    /// <summary>
    /// A value the policy cannot normalize is ignored, and the picker keeps its current color.
    /// Alpha is fixed at 255 because the picker is created with alpha disabled.
    /// </summary>
    private void MapColor(string value)
    {
        var normalized = DepartmentTileColorPolicy.TryNormalize(value);
        if (normalized is null)
            return;

        var color = Microsoft.Maui.Graphics.Color.FromArgb(normalized);
        // MAUI channels are 0..1 doubles, so a channel of 0.5 becomes Math.Round(127.5), which is
        // 128.
        var native = global::Windows.UI.Color.FromArgb(255,
            (byte)Math.Round(color.Red * 255),
            (byte)Math.Round(color.Green * 255),
            (byte)Math.Round(color.Blue * 255));
        if (PlatformView.Color != native)
            PlatformView.Color = native;
    }

    private void OnColorChanged(ColorPicker sender, ColorChangedEventArgs args)
    {
        var native = args.NewColor;
        // Produces uppercase two-digit hex, so RGB (255, 128, 0) gives "#FF8000".
        var hex = $"#{native.R:X2}{native.G:X2}{native.B:X2}";
        if (VirtualView.HexColor != hex)
            VirtualView.HexColor = hex;
    }
}
