/*
 * Immutable record naming diagnostics package sections and whether customer files are included.
 */
using System.Text.Json;

namespace LANBEVIA.App.Services;

public sealed record DiagnosticsPackagePlan(IReadOnlyList<string> IncludedSections, bool IncludesCustomerFiles);
