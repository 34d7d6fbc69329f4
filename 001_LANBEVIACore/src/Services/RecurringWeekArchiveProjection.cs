/*
 * Builds the signed weekly archive document for one recurring week output from the snapshot
 * template stored for that week. First it checks that the output's submissions are distinct, all
 * present, all accepted, all made against the week's template revision and all tied to occurrences
 * of that same week. Then it records which template areas each submission's confirmation covers,
 * and stamps the template with the output's path, hash, revision and week.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

public static class RecurringWeekArchiveProjection
{
    public static LANBEVIADocument Document(
        LANBEVIADataSet data,
        RecurringWeekOutput output)
    {
        // Single throws when the week has no snapshot or more than one.
        var snapshot = data.RecurringWeekSnapshots.Single(item => item.Key == output.Key);
        var accepted = data.RecurringSubmissionDecisions
            .Where(item => item.Disposition == RecurringAdmissionDisposition.Accepted)
            .Select(item => item.SubmissionId)
            .ToHashSet();
        var ids = output.IncludedSubmissionIds.ToHashSet();
        var submissions = data.RecurringTaskSubmissions.Where(item => ids.Contains(item.Id))
            .OrderBy(item => item.Confirmation.ConfirmedAt).ThenBy(item => item.Id).ToArray();
        // The set and list counts differ when an id repeats: [a, a] gives a set of 1 against a
        // count of 2, so the output is rejected.
        if (ids.Count == 0 || ids.Count != output.IncludedSubmissionIds.Count ||
            submissions.Length != ids.Count || output.Revision <= 0L ||
            submissions.Any(item => !accepted.Contains(item.Id) || item.TemplateRevision != output.Key.TemplateRevision))
        {
            throw new InvalidOperationException("The weekly signed record needs review before backup.");
        }
        // ToDictionary throws if two occurrences in this week share an id.
        var tasks = data.RecurringTaskOccurrences.Where(item => item.WeekKey == output.Key)
            .ToDictionary(item => item.Id);
        if (submissions.Any(item => !tasks.ContainsKey(item.OccurrenceId)))
        {
            throw new InvalidOperationException("The weekly signing records belong to another week.");
        }
        var template = snapshot.Template;
        var bindings = submissions.ToDictionary(item => item.Id, item =>
        {
            // Each submission is checked only against the areas its occurrence requires, with
            // recurrence turned off on that narrowed template, and only the ids of the areas
            // returned are kept.
            var fields = SignatureFieldCoverage.Areas(
                template with
                {
                    RecurrenceEnabled = false,
                    Areas = template.Areas.Where(field => tasks[item.OccurrenceId].RequiredAreaIds.Contains(field.Id)).ToArray()
                },
                item.Confirmation);
            return fields.Select(field => field.Id).ToArray() as IReadOnlyList<Guid>;
        });
        // Submissions are sorted by confirmation time, so [^1] is the latest confirmation and
        // supplies the signed and updated times.
        return template with
        {
            Id = output.Id,
            Sector = data.SectorNames.GetValueOrDefault(
                output.Key.DepartmentId,
                template.Sector),
            SignedCopyPath = output.Path,
            SignedPayloadHash = output.Hash,
            SignedPayloadSizeBytes = 0,
            WorkingCopyPath = output.Path,
            SignedAt = submissions[^1].Confirmation.ConfirmedAt,
            UpdatedAt = submissions[^1].Confirmation.ConfirmedAt,
            RecurrenceEnabled = true,
            RecurringOutputWeek = output.Key,
            RecurringOutputRevision = output.Revision,
            RecurrenceWorkDate = System.Globalization.ISOWeek.ToDateTime(
                output.Key.IsoYear,
                output.Key.IsoWeek,
                DayOfWeek.Monday).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            Confirmations = submissions.Select(item => item.Confirmation).ToArray(),
            ConfirmationAreaBindings = bindings,
            Status = DocumentStatus.Signed
        };
    }
}
