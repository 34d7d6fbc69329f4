/*
 * Carries a department's id and display name as a value-equal record.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.App;

public sealed record DepartmentDestination(int Id, string Name);
