/*
 * Shows the assigned documents as a list of buttons and reports the tapped one, or null on cancel,
 * through a task the caller can await. A tap, the Cancel button and the hardware back button all
 * end in one completion source, so only the first of them decides the result.
 */
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

public sealed class GuidedDocumentPickerPage : ContentPage
{
    private readonly LanGuidedDocumentTarget[] _targets;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inside the
    /// button's click handler.
    /// </summary>
    private readonly TaskCompletionSource<LanGuidedDocumentTarget?> _completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    public GuidedDocumentPickerPage(
        IReadOnlyList<LanGuidedDocumentTarget> targets,
        int language = 0,
        bool light = true,
        bool worksite = false)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // The list is copied, so later changes to the caller's collection affect neither the
        // displayed items nor the lookup in Select.
        _targets = [.. targets];
        CollectionView collection = new()
        {
            ItemsSource = _targets,
            SelectionMode = SelectionMode.None,
            EmptyView = new Label
            {
                Text = GuidedChoiceUi.Text(
                    language,
                    "No assigned documents",
                    "Keine zugewiesenen Dokumente",
                    "Nincs hozzárendelt dokumentum"),
                FontSize = 16,
                LineBreakMode = LineBreakMode.WordWrap,
                TextColor = Color.FromArgb(light ? "#202124" : "#F2F3F4")
            },
            ItemTemplate = new DataTemplate(() =>
            {
                // The button's own action is empty; selection is wired below because the bound
                // target is only known from the button's BindingContext at click time.
                Button button = GuidedChoiceUi.Command(
                    "",
                    "GuidedDocumentChoice",
                    worksite,
                    () => { });
                button.SetBinding(Button.TextProperty, nameof(LanGuidedDocumentTarget.DisplayName));
                button.Clicked += (_, _) =>
                {
                    if (button.BindingContext is LanGuidedDocumentTarget target)
                    {
                        Select(target);
                    }
                };
                return button;
            })
        };
        GuidedChoiceUi.Frame(
            this,
            GuidedChoiceUi.Text(language, "Document", "Dokument", "Dokumentum"),
            collection,
            language,
            light,
            worksite,
            Cancel);
    }

    public Task<LanGuidedDocumentTarget?> Completion => _completion.Task;

    public void Select(LanGuidedDocumentTarget target)
    {
        // The target is matched by Binding against the page's own copy, so a target not in the
        // list is ignored; if two entries share a Binding, SingleOrDefault throws.
        LanGuidedDocumentTarget? selected = _targets.SingleOrDefault(item =>
            item.Binding == target.Binding);
        if (selected is not null)
        {
            _completion.TrySetResult(selected);
        }
    }

    public void Cancel()
    {
        _completion.TrySetResult(null);
    }

    protected override bool OnBackButtonPressed()
    {
        Cancel();
        return true;
    }
}
