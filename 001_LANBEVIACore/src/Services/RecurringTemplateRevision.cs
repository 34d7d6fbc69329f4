/*
 * Derives a revision fingerprint for a recurring signing setup by hashing the unsigned original
 * file with SHA-256, then hashing a JSON record that combines that file digest with the ink color,
 * the document's areas and each task's day-to-area bindings. Areas, tasks, days and area ids are
 * sorted by key before serializing, so the same content listed in a different order yields the
 * same bytes and the same result.
 */
using System.Text.Json;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

public static class RecurringTemplateRevision
{
    public static async Task<string> CreateAsync(
        LANBEVIADocument document,
        IReadOnlyList<RecurringTaskDefinition> definitions,
        CancellationToken token = default)
    {
        // Without a readable unsigned file there is nothing to anchor the fingerprint to, so the
        // call fails instead of hashing only metadata.
        if (string.IsNullOrWhiteSpace(document.UnsignedCopyPath) || !File.Exists(document.UnsignedCopyPath))
        {
            throw new InvalidOperationException("The unsigned original is required for recurring signing.");
        }

        await using var source = new FileStream(
            document.UnsignedCopyPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            65536,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var sourceHash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(source, token));
        var canonical = JsonSerializer.SerializeToUtf8Bytes(new
        {
            UnsignedOriginalSHA256 = sourceHash,
            SignatureInkColor = document.SignatureInkColor,
            Areas = document.Areas.Select(area => area with { IsLocked = false }).OrderBy(area => area.Id),
            Tasks = definitions.OrderBy(task => task.Id).Select(task => new
            {
                task.Id,
                Bindings = task.DayAreaBindings.OrderBy(pair => pair.Key).Select(pair => new
                {
                    Day = pair.Key,
                    AreaIds = pair.Value.Order()
                })
            })
        });
        // The result is a 64-character uppercase hex string, since SHA-256 yields 32 bytes.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(canonical));
    }
}
