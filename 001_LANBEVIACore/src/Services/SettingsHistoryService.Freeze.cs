using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

public sealed partial class SettingsHistoryService
{
    /// <summary>
    /// Keeps only the member the target's kind uses and copies the schedule's date list into a
    /// read-only array, so a stored or compared value cannot change through the caller's list and
    /// an unrelated member never affects equality. An unknown kind throws ArgumentException, which
    /// loading reports as unreadable history.
    /// </summary>
    private static SettingsHistoryValue Freeze(SettingsHistoryTarget target, SettingsHistoryValue value)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(value);
        return target.Kind switch
        {
            SettingsHistoryKind.CompanyName or SettingsHistoryKind.DepartmentName or SettingsHistoryKind.OutputLocation => new() { Text = value.Text },
            SettingsHistoryKind.CompanyLogo => new() { Logo = value.Logo },
            SettingsHistoryKind.DepartmentVisibility => new() { Visible = value.Visible },
            SettingsHistoryKind.FieldDefaults => new() { FieldDefaults = value.FieldDefaults },
            SettingsHistoryKind.Schedule => new()
            {
                Schedule = value.Schedule is null ? null : value.Schedule with
                {
                    ExactDates = Array.AsReadOnly((value.Schedule.ExactDates ?? []).ToArray())
                }
            },
            _ => throw new ArgumentException("Unknown settings history target.", nameof(target))
        };
    }
}
