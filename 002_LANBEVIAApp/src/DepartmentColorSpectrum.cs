/*
 * Declares a view whose state is exposed as bindable properties: a hex color string kept in
 * normalized form, which raises ColorChanged on each change, plus light-mode and wide-layout flags
 * that default to true.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public sealed class DepartmentColorSpectrum : View
{
    /// <summary>
    /// Defaults to white and binds two-way; a value that DepartmentTileColorPolicy.TryNormalize
    /// returns null for fails validation and is rejected.
    /// </summary>
    public static readonly BindableProperty HexColorProperty = BindableProperty.Create(
        nameof(HexColor),
        typeof(string),
        typeof(DepartmentColorSpectrum),
        "#FFFFFF",
        BindingMode.TwoWay,
        validateValue: (_, value) => DepartmentTileColorPolicy.TryNormalize(value as string) != null,
        propertyChanged: (view, _, _) => ((DepartmentColorSpectrum)view).ColorChanged?.Invoke(view, EventArgs.Empty));
    public static readonly BindableProperty LightModeProperty = BindableProperty.Create(
        nameof(LightMode), typeof(bool), typeof(DepartmentColorSpectrum), true, BindingMode.OneWay);
    public static readonly BindableProperty WideLayoutProperty = BindableProperty.Create(
        nameof(WideLayout), typeof(bool), typeof(DepartmentColorSpectrum), true, BindingMode.OneWay);

    public string HexColor
    {
        get => (string)GetValue(HexColorProperty);
        // Normalizes before storing, so reading back can give a different string than the one
        // assigned.
        set => SetValue(HexColorProperty, DepartmentTileColorPolicy.Normalize(value));
    }

    public bool LightMode
    {
        get => (bool)GetValue(LightModeProperty);
        set => SetValue(LightModeProperty, value);
    }

    public bool WideLayout
    {
        get => (bool)GetValue(WideLayoutProperty);
        set => SetValue(WideLayoutProperty, value);
    }

    public event EventHandler? ColorChanged;
}
