/*
 * Builds theme-aware MAUI buttons and labels from a light/dark flag, where Foreground and
 * Background give the paired text and page colors and both Tool and Text reuse Foreground for
 * their text.
 */
namespace LANBEVIA.App;
using MauiColor = Microsoft.Maui.Graphics.Color;
internal static class RoadmapControls
{
    public static MauiColor Foreground(bool light) => MauiColor.FromArgb(light ? "#202124" : "#F2F3F4");
    public static MauiColor Background(bool light) => MauiColor.FromArgb(light ? "#FFFFFF" : "#202124");
    /// <summary>
    /// The image name is built from icon and theme, so icon "save" with light false loads
    /// "ui_save_white.png"; setting both requested and minimum sizes keeps the button a fixed
    /// 48-unit square.
    /// </summary>
    public static Microsoft.Maui.Controls.Button Tool(string id, string icon, string tooltip, bool light)
    {
        var button = new Microsoft.Maui.Controls.Button
        {
            AutomationId = id,
            ImageSource = $"ui_{icon}_{(light ? "normal" : "white")}.png",
            WidthRequest = 48,
            HeightRequest = 48,
            MinimumWidthRequest = 48,
            MinimumHeightRequest = 48,
            Padding = 10,
            CornerRadius = 6,
            BackgroundColor = MauiColor.FromArgb(light ? "#EDF0F2" : "#343638"),
            TextColor = Foreground(light)
        };
        // The same tooltip string also serves as the screen reader description.
        Microsoft.Maui.Controls.ToolTipProperties.SetText(button, tooltip);
        Microsoft.Maui.Controls.SemanticProperties.SetDescription(button, tooltip);
        return button;
    }
    /// <summary>
    /// Labels wrap by word and default to size 13.
    /// </summary>
    public static Microsoft.Maui.Controls.Label Text(string text, bool light, double size = 13) =>
        new()
        {
            Text = text,
            TextColor = Foreground(light),
            FontSize = size,
            LineBreakMode = Microsoft.Maui.LineBreakMode.WordWrap,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center
        };
}
