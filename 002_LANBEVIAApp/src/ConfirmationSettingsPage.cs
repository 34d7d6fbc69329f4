/*
 * Builds a page for editing two confirmation sentences, one for signing and one for checkboxes,
 * and hands the result to caller-supplied save and close callbacks. Each editor starts with either
 * the localized default from DocumentStatementPolicy or the stored custom text. A flag per editor
 * tracks whether its value still counts as the default, and on save a flagged editor yields null
 * instead of its text. The local helpers add every editor and button to one shared list so a
 * running save can disable all input at once. The busy and closed flags stop clicks from
 * overlapping or acting after the page has closed.
 */
using Microsoft.Maui.Graphics;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App;

public sealed class ConfirmationSettingsPage : ContentPage
{
    /// <summary>
    /// language picks the UI strings (1 German, 2 Hungarian, anything else English) and light picks
    /// the palette. signing and checkbox are the stored texts, where null means none, and save
    /// receives each text or null for one left at its default.
    /// </summary>
    public ConfirmationSettingsPage(int language, bool light, string signing, string checkbox, Func<string, string, Task> save, Func<Task> close)
    {
        Title = Text("Confirmation texts", "Bestätigungstexte", "Megerősítő szövegek");
        var background = Color.FromArgb(light ? "#F5F7FA" : "#20252B");
        var surface = Color.FromArgb(light ? "#FFFFFF" : "#2C323A");
        var foreground = Color.FromArgb(light ? "#182230" : "#F1F5F9");
        BackgroundColor = background;
        var controls = new List<View>();
        // The same language index gives the policy's language code, so language 2 becomes "hu" and
        // both defaults are fetched in Hungarian.
        var lang = Text("en", "de", "hu");
        var signingDefaultText = DocumentStatementPolicy.SigningText(null, lang);
        var checkboxDefaultText = DocumentStatementPolicy.CheckboxText(null, lang);
        // A stored value counts as the default when it is null or equals this German sentence
        // exactly under ordinal comparison. In that case the editor shows the localized default,
        // so a stored German default appears in the page's own language.
        var signingDefault = signing is null || string.Equals(signing, "Ich bestätige mit meiner Unterschrift, dass die Reinigung und Desinfektion entsprechend den Vorgaben der Arbeitsanweisung durchgeführt und abgeschlossen wurde.", StringComparison.Ordinal);
        var checkboxDefault = checkbox is null || string.Equals(checkbox, "Ich bestätige, dass die markierten Punkte durchgeführt und abgeschlossen wurden.", StringComparison.Ordinal);
        var signingEditor = Editor("SigningConfirmationEditor", signingDefault ? signingDefaultText : signing);
        var checkboxEditor = Editor("CheckboxConfirmationEditor", checkboxDefault ? checkboxDefaultText : checkbox);
        // Typing re-derives the flag only by comparing with the German sentence, so text equal to
        // the English or Hungarian default counts as custom unless the reset button is used.
        signingEditor.TextChanged += (_, _) => signingDefault = string.Equals(signingEditor.Text, "Ich bestätige mit meiner Unterschrift, dass die Reinigung und Desinfektion entsprechend den Vorgaben der Arbeitsanweisung durchgeführt und abgeschlossen wurde.", StringComparison.Ordinal);
        checkboxEditor.TextChanged += (_, _) => checkboxDefault = string.Equals(checkboxEditor.Text, "Ich bestätige, dass die markierten Punkte durchgeführt und abgeschlossen wurden.", StringComparison.Ordinal);
        var error = new Label
        {
            AutomationId = "ConfirmationSettingsError",
            TextColor = Color.FromArgb("#D92D20"),
            FontSize = 13,
            IsVisible = false,
            LineBreakMode = LineBreakMode.WordWrap
        };
        // busy is true while a save is being awaited, and closed is true once either button has
        // closed the page; both button handlers check them.
        var busy = false;
        var closed = false;
        var cancel = new Button
        {
            AutomationId = "ConfirmationSettingsCancel",
            Text = Text("Cancel", "Abbrechen", "Mégse"),
            BackgroundColor = surface,
            TextColor = foreground,
            HeightRequest = 44,
            CornerRadius = 6
        };
        var saveButton = new Button
        {
            AutomationId = "ConfirmationSettingsSave",
            Text = Text("Save", "Speichern", "Mentés"),
            ImageSource = "ui_save_white.png",
            BackgroundColor = Color.FromArgb("#116A9B"),
            TextColor = Colors.White,
            HeightRequest = 44,
            CornerRadius = 6
        };
        controls.Add(cancel);
        controls.Add(saveButton);
        cancel.Clicked += async (_, _) =>
        {
            // closed is set before awaiting close, so a second Cancel or Save click while closing
            // is ignored.
            if (busy || closed) return;
            closed = true;
            await close();
        };
        saveButton.Clicked += async (_, _) =>
        {
            if (busy || closed) return;
            busy = true;
            // controls holds both editors, the four icon buttons, Cancel and Save, so nothing can
            // be edited or clicked during the save.
            foreach (var control in controls) control.IsEnabled = false;
            error.IsVisible = false;
            try
            {
                // A null editor text becomes an empty string, so save gets null only when the flag
                // says default.
                await save(signingDefault ? null : signingEditor.Text ?? "", checkboxDefault ? null : checkboxEditor.Text ?? "");
                await close();
                // closed is set only after close completes. If save or close throws, the message
                // is shown, closed stays false, and finally re-enables the controls so the user
                // can retry.
                closed = true;
            }
            catch (Exception ex) { error.Text = ex.Message; error.IsVisible = true; }
            finally { busy = false; foreach (var control in controls) control.IsEnabled = true; }
        };
        // Clear empties the editor and marks it custom, so saving then sends "" rather than null.
        // Reset writes the default text and only then sets the flag to true, so the result of the
        // TextChanged comparison for non-German defaults does not decide it.
        var fields = new VerticalStackLayout { Spacing = 28, Children = { Field(Text("Signing", "Unterschrift", "Aláírás"), "SigningConfirmation", signingEditor, () => { signingEditor.Text = ""; signingDefault = false; }, () => { signingEditor.Text = signingDefaultText; signingDefault = true; }), Field(Text("Checkboxes", "Kontrollkästchen", "Jelölőnégyzetek"), "CheckboxConfirmation", checkboxEditor, () => { checkboxEditor.Text = ""; checkboxDefault = false; }, () => { checkboxEditor.Text = checkboxDefaultText; checkboxDefault = true; }) } };
        // The error label takes the star column, so it wraps in whatever width remains while both
        // buttons keep their natural size.
        var footer = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 12 };
        footer.Add(error, 0, 0);
        footer.Add(cancel, 1, 0);
        footer.Add(saveButton, 2, 0);
        // The middle row is star-sized, so the scroll view takes the remaining height and the
        // footer stays at the bottom.
        var root = new Grid
        {
            Padding = 24,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
            RowSpacing = 20,
            MaximumWidthRequest = 960,
            HorizontalOptions = LayoutOptions.Fill
        };
        root.Add(new Label { Text = Title, FontSize = 22, FontAttributes = FontAttributes.Bold, TextColor = foreground }, 0, 0);
        root.Add(new ScrollView { AutomationId = "ConfirmationSettingsScroll", Content = fields }, 0, 1);
        root.Add(footer, 0, 2);
        Content = root;

        string Text(string english, string german, string hungarian) => language switch
        {
            1 => german,
            2 => hungarian,
            _ => english
        };
        // Each editor has a fixed height and a 4000-character cap, and adding it to controls is
        // what lets a save disable it.
        Editor Editor(string id, string? value)
        {
            var editor = new Editor { AutomationId = id, Text = value, FontSize = 16, HeightRequest = 180, MaxLength = 4_000, BackgroundColor = surface, TextColor = foreground, AutoSize = EditorAutoSizeOption.Disabled };
            controls.Add(editor);
            return editor;
        }
        View Field(string title, string id, Editor editor, Action clear, Action reset)
        {
            var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
            header.Add(new Label { Text = title, FontSize = 16, FontAttributes = FontAttributes.Bold, VerticalTextAlignment = TextAlignment.Center, TextColor = foreground }, 0, 0);
            header.Add(Icon(id + "Delete", "ui_trash2_normal.png", Text("Remove text", "Text entfernen", "Szöveg törlése"), clear), 1, 0);
            header.Add(Icon(id + "Reset", "ui_undo2_normal.png", Text("Restore default", "Standard wiederherstellen", "Alapértelmezés visszaállítása"), reset), 2, 0);
            // The counter shows the current length against the cap, for example "12 / 4000", and
            // the handler falls back to 0 if Text is null.
            var count = new Label { Text = $"{editor.Text.Length} / {4_000}", FontSize = 12, TextColor = foreground, HorizontalTextAlignment = TextAlignment.End };
            editor.TextChanged += (_, _) => count.Text = $"{editor.Text?.Length ?? 0} / {4_000}";
            return new VerticalStackLayout { Spacing = 8, Children = { header, editor, count } };
        }
        // Icon buttons carry no text, so the caption serves as both tooltip and semantic
        // description for screen readers.
        Button Icon(string id, string icon, string caption, Action action)
        {
            var button = new Button { AutomationId = id, ImageSource = icon, WidthRequest = 44, HeightRequest = 44, Padding = 10, CornerRadius = 6, BackgroundColor = surface };
            ToolTipProperties.SetText(button, caption);
            SemanticProperties.SetDescription(button, caption);
            button.Clicked += (_, _) => action();
            controls.Add(button);
            return button;
        }
    }
}
