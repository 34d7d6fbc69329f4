/*
 * Shows a full-page notice after a PC selection is saved, asking the user to close and reopen the
 * app. Its one button runs the close callback supplied by the caller. Text picks each string by
 * language: German for 1, Hungarian for 2 and English for any other value. The hardware back
 * button is consumed, so the close button is the only way off the page.
 */
using Colors = Microsoft.Maui.Graphics.Colors;

namespace LANBEVIA.App;

public sealed class TabletPcRestartPage : ContentPage
{
    readonly int _language;

    public TabletPcRestartPage(int language, Func<Task> close)
    {
        _language = language;
        BackgroundColor = Colors.White;
        var button = new Button
        {
            Text = Text("Close app", "App schließen", "Alkalmazás bezárása"),
            AutomationId = "TabletPcRestartClose",
            MinimumHeightRequest = 56,
            CornerRadius = 6,
            BackgroundColor = Color.FromArgb("#146C43"),
            TextColor = Colors.White
        };
        button.Clicked += async (_, _) =>
        {
            // Disabling the button before the await makes extra taps during a running close return
            // early.
            if (!button.IsEnabled)
                return;
            button.IsEnabled = false;
            try
            {
                // When close completes without throwing, the button stays disabled.
                await close();
            }
            catch
            {
                // Any exception from close shows a save-failure alert and then re-enables the
                // button so the user can retry.
                await DisplayAlert(
                    Text("Close app", "App schließen", "Alkalmazás bezárása"),
                    Text("Settings could not be saved. Try again.", "Einstellungen konnten nicht gespeichert werden. Bitte erneut versuchen.", "A beállítások mentése nem sikerült. Próbálja újra."),
                    "OK");
                button.IsEnabled = true;
            }
        };
        Content = new VerticalStackLayout
        {
            Padding = 24,
            Spacing = 24,
            MaximumWidthRequest = 560,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = Text("PC selection saved", "PC-Auswahl gespeichert", "PC-választás mentve"),
                    FontSize = 24,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Colors.Black
                },
                new Label
                {
                    Text = Text(
                        "Your previous work is kept separately. Close and reopen DocGarriLin to use the selected PC workspace.",
                        "Ihre bisherigen Daten bleiben getrennt erhalten. Schließen Sie DocGarriLin und öffnen Sie die App erneut, um den ausgewählten PC-Arbeitsbereich zu verwenden.",
                        "A korábbi munka külön megmarad. Zárja be, majd nyissa meg újra a DocGarriLin alkalmazást a kiválasztott PC-munkaterület használatához."),
                    FontSize = 18,
                    TextColor = Colors.Black,
                    LineBreakMode = LineBreakMode.WordWrap
                },
                button
            }
        };
    }

    /// <summary>
    /// Returning true consumes the back press, so the user cannot navigate back to the previous
    /// page.
    /// </summary>
    protected override bool OnBackButtonPressed() => true;

    /// <summary>
    /// Any language value other than 1 or 2, including 0 or negative values, yields the English
    /// text.
    /// </summary>
    string Text(string en, string de, string hu)
        => _language == 1 ? de : _language == 2 ? hu : en;
}
