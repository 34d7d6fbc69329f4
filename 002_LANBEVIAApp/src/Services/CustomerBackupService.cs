/*
 * Immutable records describing a planned customer backup export and a retention-based cleanup
 * target list.
 */
using System.Text.Json;

namespace LANBEVIA.App.Services;

public sealed record CustomerBackupExportPlan(
    int DocumentCount,
    int DepartmentCount,
    bool IncludesLogo,
    bool IncludesSecrets,
    string Summary);

public sealed record CleanupPlan(int RetentionDays, IReadOnlyList<string> Targets);
