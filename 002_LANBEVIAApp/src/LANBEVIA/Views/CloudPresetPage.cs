/*
 * Shows a scrollable list of six fixed cloud preset names plus a Close button, with the current
 * selection displayed only as text. Tapping a preset passes its exact name to the choose callback.
 * This page neither closes itself nor marks a selection, so the caller's choose decides what
 * follows. The Close button only awaits the close callback.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LANBEVIA.Views;

public sealed class CloudPresetPage : ContentPage
{
    public CloudPresetPage(string current, Func<string, Task> choose, Func<Task> close)
    {
        Title = "Cloud provider presets";
        BackgroundColor = Color.FromArgb("#E8EDF4");
        var stack = new VerticalStackLayout { Padding = 16, Spacing = 10 };
        stack.Children.Add(new Label
        {
            Text = "Cloud provider presets",
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#101828")
        });
        stack.Children.Add(new Label
        {
            Text = "Current: " + current,
            FontSize = 13,
            TextColor = Color.FromArgb("#667085")
        });
        // Each lambda captures its own iteration's preset, because foreach gives every pass a
        // fresh variable, so each button reports its own name.
        foreach (var preset in new[]
        {
            "Google Drive",
            "Dropbox",
            "Cloud/WebDAV",
            "OneDrive folder via WebDAV",
            "SFTP/NAS gateway",
            "LAN only"
        })
        {
            var button = new Button
            {
                Text = preset,
                CornerRadius = 6,
                BackgroundColor = Color.FromArgb("#F8FAFC"),
                TextColor = Color.FromArgb("#182230"),
                BorderColor = Color.FromArgb("#C9D3E1"),
                BorderWidth = 1
            };
            button.Clicked += async (_, _) => await choose(preset);
            stack.Children.Add(button);
        }
        var cancel = new Button
        {
            Text = "Close",
            CornerRadius = 6,
            BackgroundColor = Color.FromArgb("#0F5E8C"),
            TextColor = Colors.White
        };
        cancel.Clicked += async (_, _) => await close();
        stack.Children.Add(cancel);
        Content = new ScrollView { Content = stack };
    }
}
