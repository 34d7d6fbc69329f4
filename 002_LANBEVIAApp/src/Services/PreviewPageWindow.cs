namespace LANBEVIA.App.Services;

/// <summary>Inclusive, measured windows for virtualised document rendering.</summary>
public sealed record PreviewPageWindow(int FirstPage, int LastPage)
{
    /// <summary>
    /// Both ends are inclusive; a window 3 to 5 contains pages 3, 4 and 5.
    /// </summary>
    public bool Contains(int page) => page >= FirstPage && page <= LastPage;
}
