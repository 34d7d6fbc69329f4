/*
 * Shows two labelled switches whose starting states come from the stored comfort settings. Every
 * toggle writes both states back, resizes the controls and then raises OptionsChanged. Labels sit
 * in a stretching first column and switches in an auto-sized second column, one row per option.
 */
namespace LANBEVIA.App;

public sealed class SigningComfortSettingsView : Grid
{
    public event EventHandler<Services.SigningComfortOptions>? OptionsChanged;

    public SigningComfortSettingsView(
        Services.SigningComfortSettings settings,
        string languageCode = "en")
    {
        Services.SigningInterfaceText labels =
            Services.SigningInterfaceText.For(languageCode);
        // Read once at construction; the switches take their starting states from it.
        Services.SigningComfortOptions initial = settings.Read();
        Switch worksite = new()
        {
            AutomationId = "SigningWorksiteTouch",
            IsToggled = initial.WorksiteTouch
        };
        Switch haptics = new()
        {
            AutomationId = "SigningSaveHaptics",
            IsToggled = initial.DurableSaveHaptics
        };
        ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        ColumnSpacing = 12;
        Label worksiteLabel = CreateLabel(labels.Worksite);
        Label hapticsLabel = CreateLabel(labels.Haptics);
        Services.SigningTheme.SetSigningTheme(
            worksiteLabel,
            Label.TextColorProperty,
            Color.FromArgb("#20282E"),
            Color.FromArgb("#F3F6F8"));
        Services.SigningTheme.SetSigningTheme(
            hapticsLabel,
            Label.TextColorProperty,
            Color.FromArgb("#20282E"),
            Color.FromArgb("#F3F6F8"));
        SemanticProperties.SetDescription(worksite, labels.Worksite);
        SemanticProperties.SetDescription(haptics, labels.Haptics);
        // Larger touch targets follow the worksite switch. When it is on, the minimum size is 60
        // and row spacing 12; when off, 48 and 8. Both switches and both labels get the same
        // minimum so each label stays level with its switch.
        void ApplyResponsiveLayout()
        {
            int control = worksite.IsToggled ? 60 : 48;
            RowSpacing = worksite.IsToggled ? 12 : 8;
            foreach (Switch nativeToggle in new[] { worksite, haptics })
            {
                nativeToggle.MinimumHeightRequest =
                    nativeToggle.MinimumWidthRequest = control;
            }
            worksiteLabel.MinimumHeightRequest =
                hapticsLabel.MinimumHeightRequest = control;
        }
        // Both switches share this handler. It rebuilds the options from both current states, so
        // flipping one still saves the pair. Settings are written before the event fires, so
        // handlers that read the settings see the new values.
        void Notify(object? sender, ToggledEventArgs args)
        {
            Services.SigningComfortOptions current = new(
                worksite.IsToggled, haptics.IsToggled);
            settings.Write(current);
            ApplyResponsiveLayout();
            OptionsChanged?.Invoke(this, current);
        }
        // With no position given, the label goes to column 0, row 0.
        Add(worksiteLabel);
        this.Add(worksite, 1, 0);
        this.Add(hapticsLabel, 0, 1);
        this.Add(haptics, 1, 1);
        // Handlers are attached only after IsToggled was set in the initializers, so building the
        // view neither writes settings nor raises OptionsChanged.
        worksite.Toggled += Notify;
        haptics.Toggled += Notify;
        // Sizes the controls to match the stored worksite state before any toggle happens.
        ApplyResponsiveLayout();
    }

    internal static Label CreateLabel(string value) => new()
    {
        Text = value,
        FontSize = 14,
        FontAutoScalingEnabled = true,
        LineBreakMode = LineBreakMode.WordWrap,
        VerticalTextAlignment = TextAlignment.Center
    };
}
