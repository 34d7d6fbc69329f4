/*
 * Shared building blocks for the guided choice pages. Text picks one of three translated strings
 * by a language code, Command builds a styled green button, and Frame lays a page out as a title,
 * a body and a cancel button. Both picker pages call Frame last in their constructors and pass it
 * their own Cancel method. That way the cancel button and the page body share one layout.
 */
namespace LANBEVIA.App;

internal static class GuidedChoiceUi
{
    internal static string Text(
        int language,
        string en,
        string de,
        string hu)
    {
        // Code 2 selects Hungarian and 1 selects German; every other value, including 0 or an
        // out-of-range number such as 7, falls back to English.
        return language switch
        {
            2 => hu,
            1 => de,
            _ => en
        };
    }

    internal static Button Command(
        string text,
        string id,
        bool worksite,
        Action clicked)
    {
        // Worksite mode raises the minimum touch height from 48 to 60 units, the same rule the
        // manual PC page uses for its entries.
        var target = worksite ? 60d : 48d;
        Button button = new()
        {
            Text = text,
            AutomationId = id,
            FontSize = 16,
            FontAutoScalingEnabled = true,
            MinimumHeightRequest = target,
            LineBreakMode = LineBreakMode.CharacterWrap,
            CornerRadius = 4,
            BackgroundColor = Color.FromArgb("#146C43"),
            TextColor = Colors.White,
            Padding = new Thickness(12, 10)
        };
        button.Clicked += (_, _) => clicked();
        return button;
    }

    internal static void Frame(
        ContentPage page,
        string title,
        View body,
        int language,
        bool light,
        bool worksite,
        Action cancel)
    {
        page.Title = title;
        page.BackgroundColor = Color.FromArgb(light ? "#FFFFFF" : "#202124");
        // The three rows hold the title, the body and the cancel button; the star row lets the
        // body fill whatever height the two auto rows leave.
        Grid layout = new()
        {
            Padding = 16d,
            RowSpacing = 16d,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        layout.Add(new Label
        {
            Text = title,
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.WordWrap,
            TextColor = Color.FromArgb(light ? "#202124" : "#F2F3F4")
        });
        layout.Add(body, 0, 1);
        layout.Add(Command(Text(language, "Cancel", "Abbrechen", "Mégse"), "GuidedChildCancel", worksite, cancel), 0, 2);
        page.Content = layout;
    }
}
