/*
 * Shows a modal page where the user picks one destination from a searchable list, and hands the
 * choice back as an awaitable result. Each row is a button bound to an option's Name. Clicking a
 * row completes Result with that option's Id, and the cancel button completes it with null. If the
 * page disappears without a choice, Result also gets null. Callers push the page modally and await
 * Result, and CloseAsync pops the modal itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LANBEVIA.App;

public sealed class DepartmentDestinationPage : ContentPage
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Result does not resume inline inside a
    /// click handler or inside OnDisappearing.
    /// </summary>
    private readonly TaskCompletionSource<int?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _chosen;

    public DepartmentDestinationPage(
        string title, IReadOnlyList<DepartmentDestination> options, string cancelText)
    {
        Title = title;
        BackgroundColor = Color.FromArgb("#EEF3F8");

        var header = new Label
        {
            Text = title, FontSize = 22,
            TextColor = Color.FromArgb("#101828"),
        };
        var search = new SearchBar();

        var list = new CollectionView
        {
            ItemsSource = options,
            SelectionMode = SelectionMode.None,
            ItemTemplate = new DataTemplate(() =>
            {
                var row = new Button
                {
                    FontSize = 16,
                    Padding = new Thickness(12, 16),
                    TextColor = Color.FromArgb("#101828"),
                    BackgroundColor = Colors.Transparent,
                    CornerRadius = 0
                };
                // Binds the row's text to the option's Name.
                row.SetBinding(Button.TextProperty, nameof(DepartmentDestination.Name));
                row.Clicked += async (_, _) =>
                {
                    // The row's BindingContext is the option the template bound it to.
                    if (row.BindingContext is DepartmentDestination o) await CloseAsync(o.Id);
                };
                return row;
            })
        };

        search.TextChanged += (_, args) =>
        {
            // Matching is a case-insensitive substring test in the current culture. Null text
            // counts as empty, which matches every option, so the full list comes back.
            list.ItemsSource = options
                .Where(option => option.Name.Contains(
                    args.NewTextValue ?? "", System.StringComparison.CurrentCultureIgnoreCase))
                .ToArray();
        };

        var cancel = new Button
        {
            Text = cancelText, BackgroundColor = Color.FromArgb("#0F5E8C"),
            TextColor = Colors.White, CornerRadius = 6
        };
        cancel.Clicked += async (_, _) => await CloseAsync(null);

        var grid = new Grid
        {
            Padding = 16, RowSpacing = 8,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto)
            }
        };
        grid.Add(header, 0, 0);
        grid.Add(search, 0, 1);
        grid.Add(list, 0, 2);
        grid.Add(cancel, 0, 3);
        Content = grid;
    }

    public Task<int?> Result => _completion.Task;

    private async Task CloseAsync(int? destination)
    {
        if (_chosen) return;
        // This is set before awaiting the pop, so the OnDisappearing that the pop raises cannot
        // complete Result with null first. A second click is ignored.
        _chosen = true;
        try
        {
            await Navigation.PopModalAsync();
            // Result is completed only after the pop finishes, so awaiting code resumes once the
            // page is gone.
            _completion.TrySetResult(destination);
        }
        catch (System.Exception ex)
        {
            // A failed pop reaches the caller as an exception from Result.
            _completion.TrySetException(ex);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // This covers any dismissal that did not go through CloseAsync.
        if (!_chosen) _completion.TrySetResult(null);
    }
}
