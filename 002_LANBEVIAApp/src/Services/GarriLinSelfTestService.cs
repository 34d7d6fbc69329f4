/*
 * Runs an on-demand check of the app and packs the results into a pass/fail report. RunAsync takes
 * health and sync-queue snapshots, reads the cloud and LAN sync state directly, and adds one
 * end-to-end check. That check imports a generated PDF into a throwaway store under the temp
 * folder, places signing fields, confirms a signature, verifies the signed copy and compares its
 * page text with the source. Each check becomes a named item with a flag and a detail string, and
 * the report passes only if every item does.
 */
using SkiaSharp;
using UglyToad.PdfPig;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed class GarriLinSelfTestService
{
    private readonly GarriLinHealthService _health;
    private readonly SyncDiagnosticsService _syncDiagnostics;
    private readonly CloudSyncService _cloudSync;
    private readonly LanSyncService _lanSync;
    private readonly SignedDocumentVerificationService _signedDocumentVerification;

    /// <summary>
    /// Draws three joined cubic curves in black 3-pixel antialiased strokes on a transparent 240x80
    /// bitmap and returns the PNG bytes as Base64, the form the confirmation below puts in
    /// SignatureImageBase64.
    /// </summary>
    public static string CreateSampleSignature()
    {
        using var bitmap = new SKBitmap(240, 80);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        using var paint = new SKPaint { Color = SKColors.Black, StrokeWidth = 3, IsAntialias = true, Style = SKPaintStyle.Stroke };
        using var path = new SKPath();
        path.MoveTo(12, 58);
        path.CubicTo(38, 4, 68, 72, 92, 30);
        path.CubicTo(105, 6, 122, 70, 149, 32);
        path.CubicTo(178, 8, 191, 63, 226, 38);
        canvas.DrawPath(path, paint);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return Convert.ToBase64String(data.ToArray());
    }

    public GarriLinSelfTestService(GarriLinHealthService health, SyncDiagnosticsService syncDiagnostics, CloudSyncService cloudSync, LanSyncService lanSync, SignedDocumentVerificationService signedDocumentVerification)
    {
        _health = health;
        _syncDiagnostics = syncDiagnostics;
        _cloudSync = cloudSync;
        _lanSync = lanSync;
        _signedDocumentVerification = signedDocumentVerification;
    }

    /// <summary>
    /// The two snapshots and the field-placement check run one after another with the same token.
    /// The health score is passed through to the report but plays no part in whether it passes.
    /// </summary>
    public async Task<GarriLinSelfTestReport> RunAsync(CancellationToken cancellationToken = default)
    {
        var health = await _health.CreateSnapshotAsync(cancellationToken);
        var sync = await _syncDiagnostics.CreateSnapshotAsync(cancellationToken);
        var fieldPlacement = await RunFieldPlacementCheckAsync(_signedDocumentVerification, cancellationToken);
        // Google Drive passes when working cloud is off by policy or cloud sync is configured. LAN
        // passes on a hub, or on a client whose peer address is set and whose status counts as
        // connected at the current UTC time. The sync queue fails only on failed entries, not
        // pending ones.
        var items = new List<GarriLinSelfTestItem>
        {
            new("Output folder", health.OutputFolderReady, health.OutputFolder),
            new("Google Drive backup", !AppSyncRoutingPolicy.WorkingCloudEnabled || _cloudSync.IsConfigured, health.CloudStatus),
            new("LAN", _lanSync.IsHub || (_lanSync.HasPeerAddress && _lanSync.PeerStatus.IsConnected(DateTimeOffset.UtcNow)), health.LanStatus),
            new("Sync queue", sync.FailedCount == 0, $"{sync.PendingCount} pending, {sync.FailedCount} failed"),
            new("Duplicate uploads", sync.DuplicatePayloadCount == 0, $"{sync.DuplicatePayloadCount} duplicate payloads waiting"),
            fieldPlacement,
            new("App version", !string.IsNullOrWhiteSpace(health.AppVersion), health.AppVersion + " build " + health.AppBuild)
        };
        // CheckedAt uses local time with its offset, unlike the UTC instant used for the LAN
        // check.
        return new GarriLinSelfTestReport(DateTimeOffset.Now, health.Score, items);
    }

    private static async Task<GarriLinSelfTestItem> RunFieldPlacementCheckAsync(SignedDocumentVerificationService signedDocumentVerification, CancellationToken cancellationToken)
    {
        // Each run gets its own folder named by a fresh GUID in "N" form (32 hex digits, no
        // dashes), so repeated or overlapping runs do not share files. The store and path policy
        // built below are rooted in this folder, not in the app's own workflow service.
        var root = Path.Combine(Path.GetTempPath(), "GarriLinSelfTest", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(root);
            var source = Path.Combine(root, "field-placement.pdf");
            CreateFieldPlacementPdf(source);
            var workflow = new DocumentWorkflowService(new JsonDocumentStore(new LANBEVIAPathPolicy(root)), new DocumentFormatRegistry());
            var document = await workflow.ImportDocumentAsync(source, "SelfTest", cancellationToken);
            // The first four boxes stack down one column at X 0.15 without overlapping: signature
            // spans Y 0.30–0.38, name 0.41–0.46, date 0.50–0.55 and note 0.59–0.67. The Done box
            // at X 0.72–0.79 lies right of the widest of them, the note at 0.15–0.70.
            var signature = new SignatureArea { Kind = SignatureAreaKind.Signature, PageNumber = 1, X = 0.15, Y = 0.30, Width = 0.30, Height = 0.08 };
            var name = new SignatureArea { Kind = SignatureAreaKind.Name, PageNumber = 1, X = 0.15, Y = 0.41, Width = 0.30, Height = 0.05 };
            var date = new SignatureArea { Kind = SignatureAreaKind.Date, PageNumber = 1, X = 0.15, Y = 0.50, Width = 0.30, Height = 0.05 };
            var note = new SignatureArea { Kind = SignatureAreaKind.Text, PageNumber = 1, X = 0.15, Y = 0.59, Width = 0.55, Height = 0.08 };
            var done = new SignatureArea { Kind = SignatureAreaKind.Done, PageNumber = 1, X = 0.72, Y = 0.31, Width = 0.07, Height = 0.05 };
            // Each call returns the updated document, so it is reassigned to carry the latest
            // state into the next call and into ConfirmSignatureAsync.
            foreach (var area in new[] { signature, name, date, note, done })
                document = await workflow.AddOrUpdateAreaAsync(document.Id, area, cancellationToken);
            // The confirmation targets the signature area and checks only the Done box. The
            // returned document supplies SignedCopyPath for the text comparison below.
            document = await workflow.ConfirmSignatureAsync(document.Id, new SignatureConfirmation
            {
                AreaId = signature.Id,
                SignerName = "Field Accuracy Tester",
                DateText = "2026-06-20 12:00",
                DisplayText = "Placement check complete.",
                CheckedAreaIds = [done.Id],
                SignatureImageBase64 = CreateSampleSignature()
            }, cancellationToken);
            var result = await signedDocumentVerification.VerifyAsync(document, cancellationToken);
            using var original = PdfDocument.Open(source);
            using var signed = PdfDocument.Open(document.SignedCopyPath);
            var originalText = original.GetPage(1).Text;
            // The source page must have non-blank text, and the signed page text must contain it
            // exactly (ordinal, case-sensitive), so a blank source page counts as not preserved.
            var preserved = !string.IsNullOrWhiteSpace(originalText) && signed.GetPage(1).Text.Contains(originalText, StringComparison.Ordinal);
            // When both checks fail, the detail reports only the lost text. Failed verification
            // items, as "name: detail" joined by " | ", appear only when the text was preserved.
            return new GarriLinSelfTestItem("Field placement", result.Passed && preserved, result.Passed && preserved
                ? "Signature, name, date and checkmark verified. Original PDF text preserved."
                : !preserved ? "Original PDF text was not preserved."
                : string.Join(" | ", result.Items.Where(item => !item.Passed).Select(item => item.Name + ": " + item.Detail)));
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Errors become a failed item carrying the exception message, but the filter lets
            // exceptions propagate once the token is cancelled, so cancellation still reaches the
            // caller.
            return new GarriLinSelfTestItem("Field placement", false, ex.Message);
        }
        finally
        {
            // Cleanup runs on success, failure and cancellation alike. A failed delete is
            // swallowed so it cannot replace the result or an exception already in flight.
            try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch { }
        }
    }

    /// <summary>
    /// Writes a one-page PDF with two lines of text, so page 1 has extractable text for the
    /// preservation comparison.
    /// </summary>
    private static void CreateFieldPlacementPdf(string path)
    {
        using var stream = File.Create(path);
        using var document = SKDocument.CreatePdf(stream);
        // A page size of 595.28 by 841.89 points is A4.
        using var canvas = document.BeginPage(595.28f, 841.89f);
        using var typeface = SKTypeface.FromFamilyName("sans-serif");
        using var font = new SKFont(typeface, 18);
        using var small = new SKFont(typeface, 10);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        canvas.DrawText("DocGarriLin Field Placement Self-Test", 60, 80, font, paint);
        canvas.DrawText("Original PDF text and signing fields.", 60, 110, small, paint);
        document.EndPage();
        document.Close();
    }
}

public sealed record GarriLinSelfTestReport(DateTimeOffset CheckedAt, int HealthScore, IReadOnlyList<GarriLinSelfTestItem> Items)
{
    /// <summary>
    /// Recomputed from the items on every read. RunAsync always supplies seven items.
    /// </summary>
    public bool Passed => Items.All(item => item.Passed);
}

public sealed record GarriLinSelfTestItem(string Name, bool Passed, string Detail);
