/*
 * Small round button that shows drive connection state through its border and glyph color, and
 * opens settings when tapped.
 */
namespace LANBEVIA.App;

public sealed class DriveConnectionIndicatorView : ContentView
{
    private readonly Button _button;
    public DriveConnectionIndicatorView(Action openSettings)
    {
        WidthRequest = HeightRequest = 24;
        _button = new Button
        {
            AutomationId = "DriveConnectionIndicator", Text = "\uE73E", FontFamily = "Segoe MDL2 Assets",
            FontSize = 13, Padding = 0, WidthRequest = 24, HeightRequest = 24,
            MinimumWidthRequest = 24, MinimumHeightRequest = 24, CornerRadius = 12, BorderWidth = 2,
            BackgroundColor = Colors.Transparent
        };
        _button.Clicked += (_, _) => openSettings();
        Content = _button;
    }

    public void Update(bool connected, string caption, bool lightMode)
    {
        // The connected flag picks the color family and lightMode picks the shade within it,
        // giving four possible colors.
        var color = Color.FromArgb(connected ? lightMode ? "#136F38" : "#7CE0A6" : lightMode ? "#B42318" : "#F8B4A7");
        _button.BorderColor = _button.TextColor = color;
        // The same caption serves as both the screen reader description and the tooltip.
        SemanticProperties.SetDescription(_button, caption);
        ToolTipProperties.SetText(_button, caption);
    }
}
