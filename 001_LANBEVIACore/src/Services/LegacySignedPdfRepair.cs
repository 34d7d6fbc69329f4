/*
 * Regenerates a signed PDF from the working copy when both files hold identical bytes, for a
 * non-recurring PDF document whose latest confirmation has no expected revision. It stamps a
 * temporary copy through DocumentWorkflowService.TryStampSignedPdf and then replaces the signed
 * file. It returns false, touching no files, when any precondition fails.
 */
using System.Security.Cryptography;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

public static class LegacySignedPdfRepair
{
    public static bool TryRepair(
        string signedPath,
        string workingPath,
        LANBEVIADocument document,
        DateTimeOffset signedAt)
    {
        // Picks the confirmation with the latest ConfirmedAt, or null when there are none.
        var latest = document.Confirmations.OrderBy(item => item.ConfirmedAt).LastOrDefault();
        if (latest is null || document.RecurrenceEnabled || !string.IsNullOrWhiteSpace(latest.ExpectedDocumentRevision)
            || !string.Equals(document.OriginalExtension, ".pdf", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(signedPath) || !File.Exists(workingPath)) return false;
        using (var signedStream = File.OpenRead(signedPath))
        using (var workingStream = File.OpenRead(workingPath))
        {
            // Comparing lengths first rejects differing files before hashing both streams.
            if (signedStream.Length != workingStream.Length
                || !SHA256.HashData(signedStream).AsSpan().SequenceEqual(SHA256.HashData(workingStream))) return false;
        }

        var repairPath = signedPath + ".repair-" + Guid.NewGuid().ToString("N") + ".pdf";
        try
        {
            File.Copy(workingPath, repairPath);
            if (!DocumentWorkflowService.TryStampSignedPdf(repairPath, document, latest, signedAt, false, false))
                throw new InvalidOperationException("The downloaded PDF could not be repaired. Retry sync.");
            // The signed file is overwritten only after stamping succeeds, so a throw leaves it
            // unchanged.
            File.Move(repairPath, signedPath, true);
            return true;
        }
        finally
        {
            // Removes the temporary copy after a failed or thrown stamp.
            if (File.Exists(repairPath)) File.Delete(repairPath);
        }
    }
}
