/*
 * Supplies tablet department tile sizes that switch between a compact short-landscape set and a
 * larger default set, notifying bindings when the mode changes.
 */
using System.ComponentModel;
using Microsoft.Maui;

namespace LANBEVIA.App.Services;

internal sealed class TabletDepartmentTileLayout : INotifyPropertyChanged
{
    private bool _shortLandscape;

    public double Height => _shortLandscape ? 132 : 326;
    public double IconSize => _shortLandscape ? 48 : 156;
    public double NameSize => _shortLandscape ? 16 : 22;
    public int NameLines => _shortLandscape ? 1 : 2;
    public LineBreakMode NameLineBreak => _shortLandscape ? LineBreakMode.TailTruncation : LineBreakMode.WordWrap;
    public Thickness Padding => _shortLandscape ? new Thickness(8) : new Thickness(17, 16);
    public double Spacing => _shortLandscape ? 3 : 8;
    public int SummaryLines => _shortLandscape ? 1 : 2;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetShortLandscape(bool value)
    {
        // Returning early when unchanged avoids needless notifications and rebinding.
        if (_shortLandscape == value)
        {
            return;
        }
        _shortLandscape = value;
        // A null property name tells listeners that all properties may have changed, so every
        // derived value refreshes at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
}
