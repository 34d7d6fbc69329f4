/*
 * Builds a password dialog that either sets a new backup password (creating, with a repeat field
 * and a 12-character minimum) or asks for an existing one to restore. The caller awaits Result,
 * which yields the accepted password, or null when the user cancels or the page disappears first.
 * Confirm, Cancel and OnDisappearing share the _completed flag, so only the first of them settles
 * the result. Each of them also clears the entry text. The close callback runs before the result
 * is set, so a failing close shows up as a faulted Result task.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LANBEVIA.Views;

public sealed class BackupPasswordPage : ContentPage
{
    /// <summary>
    /// Built with RunContinuationsAsynchronously, so whatever awaits Result resumes outside the
    /// button handler or OnDisappearing that completes it.
    /// </summary>
    private readonly TaskCompletionSource<string?> _result;
    private readonly Entry _password;
    private readonly Entry? _confirmation;
    /// <summary>
    /// Set once, by CompleteAsync or OnDisappearing, and never reset; later attempts to complete
    /// return without effect.
    /// </summary>
    private bool _completed;

    public Task<string?> Result => _result.Task;

    public BackupPasswordPage(int language, bool light, bool creating, Func<Task> close)
    {
        _result = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Language 1 selects German, 2 selects Hungarian, and any other value, including 0 or
        // negatives, falls back to English.
        string T(string english, string german, string hungarian) =>
            language == 1 ? german : language == 2 ? hungarian : english;

        Title = creating ? T("Backup protection", "Backup-Schutz", "Biztonsagi mentes vedelme")
                         : T("Restore backup", "Backup wiederherstellen", "Biztonsagi mentes visszaallitasa");
        BackgroundColor = Color.FromArgb(light ? "#F5F7FA" : "#20252B");
        var foreground = Color.FromArgb(light ? "#182230" : "#F1F5F9");
        var surface = Color.FromArgb(light ? "#FFFFFF" : "#2C323A");

        // Every entry is masked and capped at 128 characters, so a pasted longer password is
        // truncated by the control.
        Entry Field(string id, string placeholder)
        {
            return new Entry
            {
                AutomationId = id,
                IsPassword = true,
                MaxLength = 128,
                Placeholder = placeholder,
                BackgroundColor = surface,
                TextColor = foreground,
                PlaceholderColor = Color.FromArgb(light ? "#667085" : "#A0A8B3"),
                HeightRequest = 48
            };
        }

        _password = Field("BackupPassword", T("Password", "Passwort", "Jelszo"));
        // Only the creating mode has a repeat field; the confirm handler dereferences it only
        // after checking creating.
        _confirmation = creating
            ? Field("BackupPasswordRepeat", T("Repeat password", "Passwort wiederholen", "Jelszo megismetlese"))
            : null;
        var error = new Label
        {
            AutomationId = "BackupPasswordError",
            TextColor = Color.FromArgb("#D92D20"),
            FontSize = 13,
            IsVisible = false,
            LineBreakMode = LineBreakMode.WordWrap
        };
        var confirm = new Button
        {
            AutomationId = "BackupPasswordConfirm",
            Text = creating ? T("Create backup", "Backup erstellen", "Mentes letrehozasa") : T("Restore", "Wiederherstellen", "Visszaallitas"),
            BackgroundColor = Color.FromArgb("#116A9B"),
            TextColor = Colors.White,
            HeightRequest = 44,
            CornerRadius = 6
        };
        var cancel = new Button
        {
            AutomationId = "BackupPasswordCancel",
            Text = T("Cancel", "Abbrechen", "Megse"),
            BackgroundColor = surface,
            TextColor = foreground,
            HeightRequest = 44,
            CornerRadius = 6
        };

        // The flag is set before close is awaited, so a second click during that await returns
        // early. The result is set only after close succeeds. If close throws, the exception
        // faults Result instead of a value.
        async Task CompleteAsync(string? value)
        {
            if (_completed) return;
            _completed = true;
            ClearEntries();
            try { await close(); _result.TrySetResult(value); }
            catch (Exception ex) { _result.TrySetException(ex); }
        }

        confirm.Clicked += async (_, _) =>
        {
            if (_completed) return;
            var value = _password.Text ?? "";
            // Restoring accepts any non-empty text. Creating rejects "abcdefghijk" (11 characters)
            // and accepts "abcdefghijkl" (12). Whitespace counts toward the length.
            if (value.Length == 0 || (creating && value.Length < 12))
            {
                error.Text = creating ? T("Use at least 12 characters.", "Mindestens 12 Zeichen verwenden.", "Legalabb 12 karakter szukseges.")
                                      : T("Enter the backup password.", "Backup-Passwort eingeben.", "Adja meg a mentes jelszavat.");
                error.IsVisible = true;
                return;
            }
            // The comparison is ordinal, so "Secret" and "secret" do not match.
            if (creating && !string.Equals(value, _confirmation!.Text, StringComparison.Ordinal))
            {
                error.Text = T("Passwords do not match.", "Die Passworter stimmen nicht uberein.", "A jelszavak nem egyeznek.");
                error.IsVisible = true;
                return;
            }
            await CompleteAsync(value);
        };
        // Cancel reports null, the same value a dismissed page produces.
        cancel.Clicked += async (_, _) => await CompleteAsync(null);

        var content = new VerticalStackLayout { Spacing = 16 };
        content.Children.Add(new Label
        {
            Text = Title,
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            TextColor = foreground
        });
        content.Children.Add(new Label
        {
            Text = creating
                ? T("Keep this password safe. It is required to restore on another device.",
                    "Dieses Passwort sicher aufbewahren. Es wird zur Wiederherstellung auf einem anderen Gerat benotigt.",
                    "Orizze meg a jelszot. Masik eszkozre valo visszaallitashoz szukseges.")
                : T("Enter the password used for this backup.", "Das Passwort dieses Backups eingeben.", "Adja meg a menteshez hasznalt jelszot."),
            FontSize = 14,
            TextColor = foreground,
            LineBreakMode = LineBreakMode.WordWrap
        });
        content.Children.Add(_password);
        if (_confirmation is not null)
            content.Children.Add(_confirmation);
        content.Children.Add(error);
        var buttons = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12
        };
        buttons.Add(cancel, 0, 0);
        buttons.Add(confirm, 1, 0);
        content.Children.Add(buttons);
        Content = new ScrollView
        {
            Padding = 24,
            MaximumWidthRequest = 580,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = content
        };
    }

    private void ClearEntries()
    {
        _password.Text = "";
        if (_confirmation is not null) _confirmation.Text = "";
    }

    /// <summary>
    /// When CompleteAsync's close removes the page, _completed is already true, so the chosen
    /// password is not replaced with null. Any other way of leaving the page settles the result as
    /// null.
    /// </summary>
    protected override void OnDisappearing()
    {
        ClearEntries();
        if (!_completed)
        {
            _completed = true;
            _result.TrySetResult(null);
        }
        base.OnDisappearing();
    }
}
