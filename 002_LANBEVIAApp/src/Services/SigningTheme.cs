using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LANBEVIA.App.Services;

internal static class SigningTheme
{
    public static void SetSigningTheme<T>(
        this BindableObject view,
        BindableProperty property,
        T light,
        T dark)
    {
        // The brush path recurses with brushes, which then fail the Color pattern and fall through
        // to the theme setters below.
        if (property.ReturnType == typeof(Brush) &&
            light is Color lightColor && dark is Color darkColor)
        {
            // Brush properties receive solid brushes built from the supplied colours.
            view.SetSigningTheme(
                property,
                new SolidColorBrush(lightColor),
                new SolidColorBrush(darkColor));
            return;
        }

        // Unit-test seams construct isolated fields without MAUI's global application object.
        if (Application.Current is null)
        {
            view.SetValue(property, light);
            return;
        }
        // Without an application object there is no theme to follow, so the light value is used as
        // a fixed value above.
        view.SetAppTheme(property, light, dark);
    }
}
