/*
 * Keeps the department tree in the stored dataset (create, move, delete) and stamps signature
 * overlays onto PDF pages. Each department change first re-runs itself through
 * WithAssetOwnershipAsync when the store lacks asset ownership. It then waits on the per-database
 * semaphore in SigningGates, loads the dataset, validates, and saves a modified copy built with a
 * record `with` expression. Stamping draws each page's overlay with SkiaSharp into an in-memory
 * PDF, places each overlay page onto the matching source page with PdfSharp, optionally appends an
 * audit page, and saves to the output path.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Rendering.Skia;
using SkiaSharp;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf.IO;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
    /// <summary>
    /// Returns the new ids in the same order as the labels. If any label fails, nothing is saved,
    /// because saving happens only after the loop.
    /// </summary>
    public async Task<IReadOnlyList<int>> CreateDepartmentsAsync(int parent, IReadOnlyList<string> labels, CancellationToken token = default)
    {
        if (labels.Count is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(labels));
        // Without asset ownership, the whole call is repeated on the service that
        // WithAssetOwnershipAsync supplies, and that call's ids are returned unchanged.
        if (!_store.HasAssetOwnership) return await WithAssetOwnershipAsync(service => service.CreateDepartmentsAsync(parent, labels, token), token);
        // The gate is keyed by the full database path, so different relative spellings of one
        // database share a single semaphore, also used by the other methods here.
        var gate = SigningGates.GetOrAdd(Path.GetFullPath(_store.Paths.DatabasePath), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        try
        {
            var data = await _store.LoadAsync(token);
            // RequireDepartment returns a dataset, so the result is reassigned rather than only
            // checked.
            if (parent != 0) data = RequireDepartment(data, parent);
            if (!DepartmentHierarchy.CanAddChildren(data, parent))
                throw new InvalidOperationException("Subdepartments cannot contain other subdepartments.");
            // Copies are edited so the loaded dataset stays untouched until the `with` copy is
            // saved.
            var names = data.SectorNames.ToDictionary(pair => pair.Key, pair => pair.Value);
            // Includes default department names, so a new label cannot clash with a default
            // department that has no stored name.
            var allNames = DepartmentNamesIncludingDefaults(data);
            var parents = data.SectorParents.ToDictionary(pair => pair.Key, pair => pair.Value);
            var ids = new List<int>();
            // New ids start above 50 and above every live or deleted id, so deleted ids are never
            // reused. For example, keys {3, 51, 60} and deleted {72} give a maximum of 72, so the
            // first new id is 73; with no ids, Max(50, 0) gives 50 and the first id is 51.
            var nextId = Math.Max(50, (names.Keys.Concat(data.DeletedSectorIds)).DefaultIfEmpty(0).Max());
            foreach (var label in labels)
            {
                var cleanName = DepartmentHierarchy.ValidateName(label);
                // The stored name is the parent's full path plus "/" plus the leaf, for example
                // "Sales" + "/" + "North"; a top-level department has no prefix.
                var fullName = (parent == 0 ? "" : data.SectorNames[parent] + "/") + cleanName;
                // Names added earlier in this loop are checked too, so two labels that are equal
                // apart from case in one call throw.
                RequireUniquePath(allNames, fullName);
                var id = ++nextId;
                names[id] = fullName;
                allNames[id] = fullName;
                parents[id] = parent;
                ids.Add(id);
            }
            var updated = data with { SectorNames = names, SectorParents = parents };
            await _store.SaveAsync(updated, token);
            // Output folders are created only after the save succeeds.
            EnsureDepartmentOutputFolders(updated);
            return ids;
        }
        finally { gate.Release(); }
    }

    public async Task MoveDepartmentAsync(int id, int parent, CancellationToken token = default)
    {
        if (!_store.HasAssetOwnership) { await WithAssetOwnershipAsync(service => service.MoveDepartmentAsync(id, parent, token), token); return; }
        var gate = SigningGates.GetOrAdd(Path.GetFullPath(_store.Paths.DatabasePath), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        try
        {
            var data = await _store.LoadAsync(token);
            data = RequireDepartment(data, id);
            if (parent != 0) data = RequireDepartment(data, parent);
            // Rejects any destination inside the subtree of the department being moved, which
            // would create a cycle.
            if (DepartmentHierarchy.Subtree(data, id).Contains(parent)) throw new InvalidOperationException("A department cannot be moved inside itself.");
            if (!DepartmentHierarchy.CanPlace(data, id, parent)) throw new InvalidOperationException("Use only departments and subdepartments. Choose a top-level destination.");
            var oldName = data.SectorNames[id];
            // Keeps the leaf name and re-prefixes it. For example, "A/B" moved under "C" becomes
            // "C/B", and moved to the top level (parent 0) becomes "B".
            var newName = (parent == 0 ? "" : data.SectorNames[parent] + "/") + DepartmentHierarchy.LeafName(oldName);
            // The rename runs while the gate is still held and reuses the dataset already
            // validated here.
            await RenameSectorCoreAsync(oldName, newName, token, id, parent, data);
        }
        finally { gate.Release(); }
    }

    public async Task DeleteDepartmentAsync(int id, int? moveActiveDocumentsTo = default, CancellationToken token = default)
    {
        if (!_store.HasAssetOwnership) { await WithAssetOwnershipAsync(service => service.DeleteDepartmentAsync(id, moveActiveDocumentsTo, token), token); return; }
        var gate = SigningGates.GetOrAdd(Path.GetFullPath(_store.Paths.DatabasePath), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        try
        {
            var data = await _store.LoadAsync(token);
            data = RequireDepartment(data, id);
            // The whole subtree is deleted together, not just the named department.
            var ids = DepartmentHierarchy.Subtree(data, id).ToHashSet();
            if (moveActiveDocumentsTo is { } destination)
            {
                data = RequireDepartment(data, destination);
                // The destination must survive the deletion, so it may not lie in the deleted
                // subtree.
                if (ids.Contains(destination)) throw new InvalidOperationException("Choose a department outside the deleted group.");
            }
            var path = data.SectorNames[id];
            // A document counts as active if it lies under the deleted path and has no
            // confirmations, has recurrence enabled, or is ReadyToSign. Other documents keep their
            // old Sector text.
            var active = data.Documents.Where(document => DepartmentHierarchy.IsWithin(document.Sector, path) &&
                (document.Confirmations.Count == 0 || document.RecurrenceEnabled || document.Status == DocumentStatus.ReadyToSign)).Select(document => document.Id).ToHashSet();
            // Active documents need a destination; without active documents, no destination is
            // required.
            if (active.Count > 0 && moveActiveDocumentsTo is null) throw new InvalidOperationException("Choose where to move the active documents before deleting this department.");
            // The `!.Value` is reached only for active documents, and the check above guarantees a
            // destination exists whenever there are any.
            var documents = data.Documents.Select(document => !active.Contains(document.Id) ? document : document with { Sector = data.SectorNames[moveActiveDocumentsTo!.Value], UpdatedAt = DateTimeOffset.UtcNow }).ToArray();
            // Every subtree id is removed from each per-department map. Tile colours are
            // normalised before filtering. The ids are added to DeletedSectorIds so later new ids
            // stay above them. Each moved document gets a "department-reassign" sync queue item.
            await _store.SaveAsync(data with
            {
                SectorNames = data.SectorNames.Where(pair => !ids.Contains(pair.Key)).ToDictionary(),
                SectorParents = data.SectorParents.Where(pair => !ids.Contains(pair.Key)).ToDictionary(),
                SectorVisibility = data.SectorVisibility.Where(pair => !ids.Contains(pair.Key)).ToDictionary(),
                SectorIcons = data.SectorIcons.Where(pair => !ids.Contains(pair.Key)).ToDictionary(),
                SectorTileColors = DepartmentTileColorPolicy.NormalizeMap(data.SectorTileColors).Where(pair => !ids.Contains(pair.Key)).ToDictionary(),
                DeletedSectorIds = data.DeletedSectorIds.Concat(ids).Distinct().ToArray(),
                Documents = documents,
                SyncQueue = data.SyncQueue.Concat(documents.Where(document => active.Contains(document.Id)).Select(document => CreateQueueItem(document.Id, "department-reassign", document.WorkingCopyPath))).ToArray()
            }, token);
        }
        finally { gate.Release(); }
    }

    private static LANBEVIADataSet RequireDepartment(LANBEVIADataSet data, int id) => DepartmentHierarchy.RequireDepartment(data, id);
    /// <summary>
    /// Paths are compared case-insensitively after both are mapped through CloudDepartmentPath, so
    /// names that differ only in case or in that mapping count as duplicates.
    /// </summary>
    private static void RequireUniquePath(IReadOnlyDictionary<int, string> names, string path)
    {
        if (names.Values.Any(value => string.Equals(LANBEVIAPathPolicy.CloudDepartmentPath(value), LANBEVIAPathPolicy.CloudDepartmentPath(path), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("A department with that name already exists at this location.");
    }

    /// <summary>
    /// Builds id-to-name pairs from stored names, leaving out deleted ids. Root-level ids from
    /// DepartmentHierarchy.Children(data, 0, 50) are added as "Department N"; TryAdd keeps any real
    /// name already present.
    /// </summary>
    private static Dictionary<int, string> DepartmentNamesIncludingDefaults(LANBEVIADataSet data)
    {
        var map = data.SectorNames.Where(pair => !data.DeletedSectorIds.Contains(pair.Key)).ToDictionary();
        foreach (var id in DepartmentHierarchy.Children(data, 0, 50))
            map.TryAdd(id, "Department " + id.ToString());
        return map;
    }

private static void StampOriginalPdfWithOverlay(
        string sourcePath,
        string outputPath,
        LANBEVIADocument document,
        SignatureConfirmation confirmation,
        DateTimeOffset signedAt,
        bool appendAuditPage)
    {
        // Validation runs once without a page count and again below once the PDF's page count is
        // known.
        var confirmations = ConfirmationsToStamp(document, confirmation).ToArray();
        SignatureOutputValidation.Validate(document, confirmations);

        // PDFPig is the authoritative paginated-content inventory.
        using var inspectionDocument = PdfDocument.Open(
            sourcePath,
            SkiaRenderingParsingOptions.Instance);
        SignatureOutputValidation.Validate(
            document,
            confirmations,
            inspectionDocument.NumberOfPages);

                // PdfSharp edits the file, while PdfPig supplies the page count and the page sizes
                // for the overlay.
                using var signedDocument = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Modify);
        using var pdfStampTypeface = CreatePdfStampTypeface()
            ?? throw new InvalidOperationException("The signing font could not be loaded.");
        using var overlayStream = new MemoryStream();
        // The overlay PDF gets one page per source page, with the same width and height, so
        // overlay page N lines up with source page N.
        using (var overlay = SKDocument.CreatePdf(overlayStream))
        {
            for (var pageNumber = 1; pageNumber <= inspectionDocument.NumberOfPages; pageNumber++)
            {
                var page = inspectionDocument.GetPage(pageNumber);
                using var canvas = overlay.BeginPage(
                    (float)page.Width,
                    (float)page.Height);
                DrawPageConfirmationsSkia(
                    canvas,
                    (float)page.Width,
                    (float)page.Height,
                    document,
                    confirmations,
                    pageNumber,
                    signedAt,
                    pdfStampTypeface);
                DrawSignedFooterSkia(
                    canvas,
                    (float)page.Width,
                    (float)page.Height,
                    document,
                    confirmation,
                    signedAt,
                    pdfStampTypeface,
                    pageNumber);
                overlay.EndPage();
            }

            // Closing finalises the overlay PDF into the stream before it is rewound and read.
            overlay.Close();
        }
        overlayStream.Position = 0;
        using var overlayPdf = XPdfForm.FromStream(overlayStream);
        for (var pageNumber = 1; pageNumber <= inspectionDocument.NumberOfPages; pageNumber++)
        {
            var page = inspectionDocument.GetPage(pageNumber);
            var targetPage = signedDocument.Pages[pageNumber - 1];
            var mediaBox = targetPage.MediaBox;
            // The visible area is where the crop box and media box overlap; without a /CropBox
            // entry, the media box is used.
            var visibleBox = targetPage.Elements.ContainsKey("/CropBox")
                ? targetPage.CropBox
                : mediaBox;
            var left = Math.Max(visibleBox.X1, mediaBox.X1);
            var bottom = Math.Max(visibleBox.Y1, mediaBox.Y1);
            var right = Math.Min(visibleBox.X2, mediaBox.X2);
            var top = Math.Min(visibleBox.Y2, mediaBox.Y2);
            var height = targetPage.Height.Point;
            // Brings the rotation into 0 to 359, so -90 becomes 270.
            var rotation = ((targetPage.Rotate % 360) + 360) % 360;

            // Moves the overlay's origin to the matching corner of the visible area and turns it
            // to match the page rotation. For example, at rotation 0 with height 792 and visible
            // top 780, the overlay is shifted down 12 points. Rotations that are not multiples of
            // 90 throw.
            var normalisationTransform = rotation switch
            {
                0 => new XMatrix(1, 0, 0, 1, left, height - top),
                90 => new XMatrix(0, -1, 1, 0, left, height - bottom),
                180 => new XMatrix(-1, 0, 0, -1, right, height - bottom),
                270 => new XMatrix(0, 1, -1, 0, right, height - top),
                _ => throw new InvalidOperationException("The PDF page rotation is not supported.")
            };
            // Append draws the overlay on top of the page's existing content.
            using var graphics = XGraphics.FromPdfPage(targetPage, XGraphicsPdfPageOptions.Append);
            graphics.MultiplyTransform(normalisationTransform);
            // Picks the overlay page that matches this source page before it is drawn.
            overlayPdf.PageNumber = pageNumber;
            graphics.DrawImage(overlayPdf, 0, 0, page.Width, page.Height);
        }
        if (appendAuditPage)
        {
            // The font resolver is set up before the audit page is drawn.
            EnsurePdfSharpFontResolver();
            AppendAuditPage(signedDocument, sourcePath, document, confirmation, signedAt);
        }
        // The stamped result goes to outputPath.
        signedDocument.Save(outputPath);
    }

    /// <summary>
    /// Returns a new typeface loaded from the default typeface's font stream and face index, and
    /// throws if either step fails. The caller disposes it.
    /// </summary>
    private static SKTypeface CreatePdfStampTypeface()
    {
        using var fontStream = SKTypeface.Default.OpenStream(out var fontIndex)
            ?? throw new InvalidOperationException("The signing font could not be loaded.");
        return SKTypeface.FromStream(fontStream, fontIndex)
            ?? throw new InvalidOperationException("The signing font could not be loaded.");
    }

}
