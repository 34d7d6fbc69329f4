namespace LANBEVIA.App.Services;

/// <summary>
/// Focused is the default: the signing column alone, with the preview hidden.
/// </summary>
public enum SigningLayoutMode
{
    Focused,
    Stacked,
    SideBySide
}
