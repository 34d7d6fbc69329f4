/*
 * Defines two immutable records: a title-and-detail entry, and a labelled asynchronous action
 * whose callback returns a Task.
 */
using Microsoft.Maui.Controls.Shapes;

namespace LANBEVIA.App;

public sealed record InfoListItem(string Title, string Detail)
{
    public string Title { get; init; } = Title;
    public string Detail { get; init; } = Detail;
}

public sealed record InfoListAction(string Text, Func<Task> Action, bool Primary = false)
{
    public string Text { get; init; } = Text;
    public Func<Task> Action { get; init; } = Action;
    /// <summary>
    /// Defaults to false, so an action counts as primary only when the caller passes true.
    /// </summary>
    public bool Primary { get; init; } = Primary;
}
