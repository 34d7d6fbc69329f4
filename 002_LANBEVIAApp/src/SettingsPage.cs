/*
 * Builds a settings row for editing and saving a company name: a wrapped caption across the top,
 * with a text entry and an icon-only save button beneath it. The button is disabled while the
 * caller's async save callback runs. It is re-enabled afterward even if the callback throws.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
namespace LANBEVIA.App
{
    public sealed partial class SettingsPage : ContentPage
    {
        private readonly string _dropboxText;
        private readonly string _googleDriveText;

        // Buttons
        private readonly Button _dropboxButton;
        private readonly Button _googleDriveButton;

        // Status cards/titles
        private Border _dropboxStatusCard;
        private string _dropboxStatusTitle;
        private Border _googleDriveStatusCard;
        private string _googleDriveStatusTitle;
        private Label _desktopDropboxStatus;
        private Label _desktopGoogleDriveStatus;
        private Label _desktopLanStatus;
        private Border _lanStatusCard;
        private readonly bool _signedBackupAvailable;
        private readonly Label _actionStatusLabel;
        private readonly ActivityIndicator _actionIndicator;
        private readonly string _readyStatus;
        private Button _disconnectGoogle, _disconnectDropbox;
        private Button _lightButton = null!, _darkButton = null!;
        private int _interfaceLanguage;
        private bool _interfaceIsLight;
        private bool _replacementPcAttached;
        private readonly VerticalStackLayout _tabletPcActions;
        
        internal static Grid CreateCompanyNameRow(
            string caption, string saveCaption, string name,
            Func<string, Task<bool>> save)
        {
            var input = new Entry { Text = name, MaxLength = 120, FontSize = 14, HeightRequest = 44,
                TextColor = TextColor, BackgroundColor = SoftPanelBackground, AutomationId = "SettingsCompanyName" };
            // Passes a no-op action, so the save logic lives only in the Clicked handler below.
            var button = CreateButton(saveCaption, () => Task.CompletedTask, false);
            button.Clicked += async (_, _) =>
            {
                // Ignores clicks that arrive while an earlier save is still awaiting, because the
                // button stays disabled for that span.
                if (!button.IsEnabled) { return; }
                // Captures the text before awaiting so a later edit can be detected; null becomes
                // an empty string.
                var value = input.Text ?? "";
                button.IsEnabled = false;
                // Re-enabling sits in finally, so a failing save cannot leave the button disabled.
                try
                {
                    // Trims only when the save reports success and the entry still holds the saved
                    // text. For example, " Main Office " saved unchanged becomes "Main Office",
                    // but an edit typed during the save is kept.
                    if (await save(value) && input.Text == value) { input.Text = value.Trim(); }
                }
                finally { button.IsEnabled = true; }
            };
            button.AutomationId = "SettingsCompanyNameSave";
            // Clears the text so only the icon shows; the save caption reaches screen readers and
            // the tooltip instead.
            button.Text = "";
            button.ImageSource = "ui_save_normal.png";
            // Makes the button a 44-unit square, matching the entry's height.
            button.WidthRequest = button.HeightRequest = 44;
            button.MinimumWidthRequest = 0; button.Padding = 10;
            SemanticProperties.SetDescription(button, saveCaption); ToolTipProperties.SetText(button, saveCaption);
            var row = new Grid { ColumnSpacing = 12, RowSpacing = 8, Padding = new Thickness(0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            row.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var caption_label = new Label { Text = caption, TextColor = TextColor, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap };
            row.Add(caption_label);
            // The caption sits at row 0 and spans both columns; the entry and button share row 1,
            // with the button in the auto-width column.
            Grid.SetColumnSpan(caption_label, 2);
            row.Add(input, 0, 1);
            row.Add(button, 1, 1);
            SemanticProperties.SetDescription(input, caption);
            return row;
        }
    }
}
