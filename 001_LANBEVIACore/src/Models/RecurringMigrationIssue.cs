/*
 * Record pairing a document's Guid with a free-text reason string.
 */
namespace LANBEVIA.Core.Models;

public sealed record RecurringMigrationIssue(Guid DocumentId, string Reason);
