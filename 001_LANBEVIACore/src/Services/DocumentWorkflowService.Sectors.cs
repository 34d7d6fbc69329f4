/*
 * Manages departments and document setup on the workflow service: signed-path previews,
 * required-field checks, field recalibration, PDF alignment reports, department renames and
 * visibility, and document import. Nearly every method follows the same cycle: load the whole data
 * set from `_store`, find the document or names it needs, build a changed copy with `with`, and
 * save it back. The department rename also moves the matching department folders on disk and
 * rewrites stored paths. It queues sync items for documents whose resolved department id changes,
 * and it runs one rename at a time for each database path.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using UglyToad.PdfPig;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Desktop workflow service that keeps uploaded sources separate from disposable working copies.
/// </summary>
public sealed partial class DocumentWorkflowService
{
    /// <summary>Derives the deterministic signed destination path without writing or mutating the signed file.</summary>
    public async Task<string> PreviewSignedOutputPathAsync(
        Guid documentId,
        DateTimeOffset? signedAt = null,
        CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        var document = data.Documents.FirstOrDefault(candidate => candidate.Id == documentId)
            ?? throw new InvalidOperationException("Document was not found.");
        // Without an explicit time the local clock is read on each call, so two previews can give
        // different paths; nothing is saved here.
        var timestamp = signedAt ?? DateTimeOffset.Now;
        var folder = _store.Paths.GetSignedFolder(data.SignedRootFolder, document, timestamp);
        return CreateSignedPath(folder, document, timestamp, receivedFileName: null);
    }

    public async Task<RequiredFieldValidationResult> ValidateRequiredFieldsAsync(
        Guid documentId,
        IReadOnlyCollection<Guid> completedAreaIds,
        CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        var document = data.Documents.FirstOrDefault(candidate => candidate.Id == documentId);
        if (document is null)
        {
            throw new InvalidOperationException("Document was not found.");
        }

        // Duplicate or unknown ids in the completed list have no effect. Only the listed kinds
        // are required, and all other kinds are optional.
        var completed = completedAreaIds.ToHashSet();
        // A document with no Signature or Done areas yields a count of 0 and no missing ids. An
        // empty completed list reports every such area as missing.
        var required = document.Areas.Where(area => area.Kind is
            SignatureAreaKind.Signature or
            SignatureAreaKind.Done).ToArray();
        var missing = required.Where(area => !completed.Contains(area.Id)).Select(area => area.Id).ToArray();

        return new RequiredFieldValidationResult(required.Length, missing);
    }

    public async Task<int> RecalibrateFieldsAsync(
        Guid documentId,
        double xOffset,
        double yOffset,
        double xScale,
        double yScale,
        CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        var document = data.Documents.FirstOrDefault(candidate => candidate.Id == documentId)
            ?? throw new InvalidOperationException("Document was not found.");
        var changed = 0;

        // Each replacement is computed from the areas loaded above, not from areas already updated
        // in this loop. Each changed area is written with its own AddOrUpdateAreaAsync call.
        foreach (var area in document.Areas)
        {
            // Both scales are clamped to 0.5..1.5 before use. For example, xScale 2 with Width 0.3
            // gives 0.45, and X 0.2 becomes 0.3 plus xOffset before ClampRatio. The offsets
            // themselves are not clamped; the second ClampRatio argument for X and Y is 1 minus
            // the already-clamped size.
            var width = ClampRatio(area.Width * Math.Clamp(xScale, 0.5, 1.5), 1.0);
            var height = ClampRatio(area.Height * Math.Clamp(yScale, 0.5, 1.5), 1.0);
            var replacement = area with
            {
                X = ClampRatio(area.X * Math.Clamp(xScale, 0.5, 1.5) + xOffset, 1.0 - width),
                Y = ClampRatio(area.Y * Math.Clamp(yScale, 0.5, 1.5) + yOffset, 1.0 - height),
                Width = width,
                Height = height
            };

            // Differences of 0.0001 or less in all four values count as unchanged and are neither
            // saved nor counted.
            if (Math.Abs(replacement.X - area.X) > 0.0001 ||
                Math.Abs(replacement.Y - area.Y) > 0.0001 ||
                Math.Abs(replacement.Width - area.Width) > 0.0001 ||
                Math.Abs(replacement.Height - area.Height) > 0.0001)
            {
                await AddOrUpdateAreaAsync(document.Id, replacement, cancellationToken);
                changed++;
            }
        }

        return changed;
    }

    public async Task<string> CreateAlignmentReportAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        var document = data.Documents.FirstOrDefault(candidate => candidate.Id == documentId)
            ?? throw new InvalidOperationException("Document was not found.");
        var reportFolder = Path.Combine(_store.Paths.RootFolder, "reports");
        Directory.CreateDirectory(reportFolder);
        // The name uses the id without hyphens and the local time to the second, so it is unique
        // per document per second.
        var reportPath = Path.Combine(reportFolder, $"DocGarriLin-alignment-{document.Id:N}-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.pdf");

        using var report = new PdfSharp.Pdf.PdfDocument();
        var page = report.AddPage();
        // A single A4 page; the report never adds a second page.
        page.Width = XUnit.FromMillimeter(210);
        page.Height = XUnit.FromMillimeter(297);
        using var graphics = XGraphics.FromPdfPage(page);
        var title = new XFont("Helvetica", 18, XFontStyleEx.Bold);
        var label = new XFont("Helvetica", 10, XFontStyleEx.Regular);
        var value = new XFont("Helvetica", 10, XFontStyleEx.Bold);
        var top = 42d;
        graphics.DrawString("DocGarriLin Field Alignment Report", title, XBrushes.Black, new XRect(40, top, 520, 24), XStringFormats.TopLeft);
        top += 34;
        // DrawReportLine takes `top` by ref and moves it down past each line it draws.
        DrawReportLine(graphics, value, label, "Document", document.OriginalFileName, ref top);
        DrawReportLine(graphics, value, label, "Department", DisplayDepartmentName(document.Sector), ref top);
        DrawReportLine(graphics, value, label, "Fields", document.Areas.Count.ToString(CultureInfo.InvariantCulture), ref top);
        DrawReportLine(graphics, value, label, "Created", DateTimeOffset.Now.ToString("g", CultureInfo.CurrentCulture), ref top);
        top += 12;

        graphics.DrawString("Page | Type | X | Y | Width | Height", value, XBrushes.Black, new XRect(40, top, 520, 16), XStringFormats.TopLeft);
        top += 18;
        // Rows are ordered by page, then top to bottom, then left to right.
        foreach (var area in document.Areas.OrderBy(area => area.PageNumber).ThenBy(area => area.Y).ThenBy(area => area.X))
        {
            // Once the next row would start within 42 points of the page bottom, a notice replaces
            // the rest of the rows.
            if (top > page.Height.Point - 42)
            {
                graphics.DrawString("More fields are present. Open the document editor for the full list.", label, XBrushes.Black, new XRect(40, top, 520, 16), XStringFormats.TopLeft);
                break;
            }
            graphics.DrawString(
                $"{area.PageNumber} | {area.Kind} | {area.X:P2} | {area.Y:P2} | {area.Width:P2} | {area.Height:P2}",
                label,
                XBrushes.Black,
                new XRect(40, top, 520, 16),
                XStringFormats.TopLeft);
            top += 16;
        }

        report.Save(reportPath);
        return reportPath;
    }

    /// <summary>Renames a root department through the Core atomically, including signed folders and nested path prefixes.</summary>
    public async Task RenameSectorAsync(
        string oldSector,
        string newSector,
        CancellationToken cancellationToken = default,
        int? sectorIndex = null)
    {
        // Without asset ownership, the whole call is run again through WithAssetOwnershipAsync on
        // the service it passes in, and this instance does nothing more.
        if (!_store.HasAssetOwnership)
        {
            await WithAssetOwnershipAsync(
                service => service.RenameSectorAsync(oldSector, newSector, cancellationToken, sectorIndex),
                cancellationToken);
            return;
        }
        // The semaphore is keyed by the full database path, so renames against the same database
        // wait for each other. It is released in finally, even on failure or cancellation.
        var gate = SigningGates.GetOrAdd(
            Path.GetFullPath(_store.Paths.DatabasePath),
            static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            await RenameSectorCoreAsync(oldSector, newSector, cancellationToken, sectorIndex);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task RenameSectorCoreAsync(
        string oldSector,
        string newSector,
        CancellationToken cancellationToken,
        int? sectorIndex,
        int? newParentIndex = null,
        LANBEVIADataSet? departmentSnapshot = null)
    {
        // Blank names, or names that are equal after trimming under an ordinal, case-sensitive
        // comparison, are a no-op. A case-only change such as "sales" to "Sales" still goes on.
        if (string.IsNullOrWhiteSpace(oldSector) || string.IsNullOrWhiteSpace(newSector) ||
            string.Equals(oldSector.Trim(), newSector.Trim(), StringComparison.Ordinal))
        {
            return;
        }

        // A snapshot passed in by the caller replaces a fresh load.
        var data = departmentSnapshot ?? await _store.LoadAsync(cancellationToken);
        var oldName = oldSector.Trim();
        var newName = newSector.Trim();
        // The department with the given index is excluded, so it may take a new casing of its own
        // name. With no index, every name is compared, and a case-only rename throws.
        if (DepartmentNamesIncludingDefaults(data).Any(pair => pair.Key != sectorIndex &&
            string.Equals(pair.Value, newName, StringComparison.CurrentCultureIgnoreCase)))
        {
            throw new InvalidOperationException("A department with that name already exists at this location.");
        }
        var signedRoot = _store.Paths.GetSignedRootFolder(data.SignedRootFolder);
        var archiveRoot = _store.Paths.GetDepartmentArchiveRoot(data.SignedRootFolder);
        var oldSignedRoots = PlanSignedSectorFolders(signedRoot, archiveRoot, oldName, newName);
        // Commit runs only after the save succeeds. An exception before it leaves the move
        // uncommitted when the using block disposes it.
        using var folderMove = new DepartmentFolderMove(signedRoot, oldSignedRoots);
        var documents = data.Documents
            .Select(document => RenameDocumentSector(document, oldName, newName))
            .ToArray();
        // Guid.Empty makes the lookup go by name alone. Because the lookup uses the old name
        // table, a new name not yet listed resolves to "" and differs from the old id, so that
        // document is queued. The original is found by id, which RenameDocumentSector keeps.
        var affectedDocuments = documents.Where(document => !string.Equals(
            AssignedSectorIndex(data, Guid.Empty, data.Documents.First(original => original.Id == document.Id).Sector),
            AssignedSectorIndex(data, Guid.Empty, document.Sector),
            StringComparison.Ordinal));
        // The lazy affectedDocuments query runs here, appending one "sector-rename" item per
        // affected document after the rewritten existing items.
        var queue = data.SyncQueue
            .Select(item => RenameQueueItemSector(item, oldName, newName))
            .Concat(affectedDocuments.Select(document => CreateQueueItem(document.Id, "sector-rename", document.WorkingCopyPath)))
            .ToArray();
        var sectorNames = data.SectorNames.ToDictionary(pair => pair.Key, pair => pair.Value);
        // The old name and every nested name under it are rewritten, case-insensitively, keeping
        // the tail. For example, "Sales/North" becomes "Vertrieb/North".
        foreach (var id in sectorNames.Where(pair => pair.Value.Equals(oldName, StringComparison.CurrentCultureIgnoreCase) || pair.Value.StartsWith(oldName + "/", StringComparison.CurrentCultureIgnoreCase)).Select(pair => pair.Key).ToArray())
        {
            sectorNames[id] = newName + sectorNames[id][oldName.Length..];
        }
        // When an index above 0 is given, it gets the new name even if its stored name did not
        // match oldName.
        if (sectorIndex.HasValue && sectorIndex.Value > 0)
        {
            sectorNames[sectorIndex.Value] = newName;
        }

        var sectorParents = data.SectorParents.ToDictionary(pair => pair.Key, pair => pair.Value);
        // The parent is moved only when both a positive index and a new parent index are supplied.
        if (sectorIndex.HasValue && sectorIndex.Value > 0 && newParentIndex is { } parentIndex)
        {
            sectorParents[sectorIndex.Value] = parentIndex;
        }

        // Names, documents, queue, recurring outputs, parents and the rename record are written
        // together in one save.
        await _store.SaveAsync(data with
        {
            Documents = documents,
            SyncQueue = queue,
            SectorNames = sectorNames,
            RecurringWeekOutputs = data.RecurringWeekOutputs.Select(o => o with
            {
                Path = RenameSectorFolderPath(o.Path, oldName, newName)
            }).ToArray(),
            SectorParents = sectorParents,
            DepartmentFolderRenames = data.DepartmentFolderRenames.Append(
                new DepartmentFolderRename { OldName = oldName, NewName = newName }).ToArray()
        }, cancellationToken);
        folderMove.Commit();
    }

    /// <summary>
    /// Moves a document of the renamed department, or of one nested under it, to the new name with
    /// the same prefix rule as the department names. A signed copy under the old department folder
    /// follows the folder move whatever the document's sector.
    /// </summary>
    private static LANBEVIADocument RenameDocumentSector(LANBEVIADocument document, string oldName, string newName)
    {
        // For example, with oldName "Sales", both "sales" and "Sales/North" match, but "Sales2"
        // does not.
        var renamed = document.Sector.Equals(oldName, StringComparison.CurrentCultureIgnoreCase) ||
            document.Sector.StartsWith(oldName + "/", StringComparison.CurrentCultureIgnoreCase);
        var signedCopyPath = RenameSectorFolderPath(document.SignedCopyPath, oldName, newName);
        // The same instance is returned so that unaffected documents keep their UpdatedAt.
        if (!renamed && string.Equals(signedCopyPath, document.SignedCopyPath, StringComparison.Ordinal))
        {
            return document;
        }

        return document with
        {
            Sector = renamed ? newName + document.Sector[oldName.Length..] : document.Sector,
            SignedCopyPath = signedCopyPath,
            UpdatedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// The department id whose name (default names included) matches the sector ignoring case, as
    /// invariant text, or "" when none does. A document given by id that carries its own
    /// department id keeps that one.
    /// </summary>
    private static string AssignedSectorIndex(LANBEVIADataSet data, Guid documentId, string sector)
    {
        if (data.Documents.FirstOrDefault(document => document.Id == documentId) is { RecurrenceDepartmentId: > 0 } assigned)
        {
            return assigned.RecurrenceDepartmentId.ToString(CultureInfo.InvariantCulture);
        }

        // When several ids share the name, the first in the sequence from
        // DepartmentNamesIncludingDefaults wins.
        return DepartmentNamesIncludingDefaults(data)
            .Where(pair => string.Equals(pair.Value, sector, StringComparison.CurrentCultureIgnoreCase))
            .Select(pair => pair.Key.ToString(CultureInfo.InvariantCulture))
            .FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Queue items carry no department, only a payload path; a payload that lies in the moved
    /// department folder is pointed at its new place.
    /// </summary>
    private static SyncQueueItem RenameQueueItemSector(SyncQueueItem item, string oldName, string newName)
    {
        var payloadPath = RenameSectorFolderPath(item.PayloadPath, oldName, newName);
        return string.Equals(payloadPath, item.PayloadPath, StringComparison.Ordinal)
            ? item
            : item with { PayloadPath = payloadPath };
    }

    /// <summary>
    /// Department folders sit directly under the "LANBEVIA" archive root, so "…/LANBEVIA/Sales/2024/…"
    /// becomes "…/LANBEVIA/Vertrieb/2024/…". The trailing separator keeps "Sales2" unchanged.
    /// </summary>
    private static string RenameSectorFolderPath(string path, string oldName, string newName)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        var separator = Path.DirectorySeparatorChar.ToString();
        var oldFolder = separator + Path.Combine("LANBEVIA", LANBEVIAPathPolicy.DepartmentPath(oldName)) + separator;
        // Matching ignores case. Only the first occurrence is replaced, and a path that ends at
        // the folder with no trailing separator is left unchanged.
        var index = path.IndexOf(oldFolder, StringComparison.OrdinalIgnoreCase);
        return index < 0
            ? path
            : path[..index] + separator + Path.Combine("LANBEVIA", LANBEVIAPathPolicy.DepartmentPath(newName)) + separator +
              path[(index + oldFolder.Length)..];
    }

    /// <summary>Applies a department rename inside this process.</summary>
    public async Task SetSectorNameAsync(int index, string name, CancellationToken cancellationToken = default)
    {
        // Index 0 and negative indexes are ignored.
        if (index <= 0)
        {
            return;
        }
        var data = await _store.LoadAsync(cancellationToken);
        var names = data.SectorNames.ToDictionary(pair => pair.Key, pair => pair.Value);
        // Unlike RenameSectorAsync, this changes only the name entry. It has no duplicate check
        // and rewrites no documents, folders or queue items.
        names[index] = name.Trim();
        // Folders are created from the updated names before the save. A folder that cannot be
        // created is skipped and does not block the save.
        EnsureDepartmentOutputFolders(data with { SectorNames = names });
        await _store.SaveAsync(data with { SectorNames = names }, cancellationToken);
    }

    private void EnsureDepartmentOutputFolders(LANBEVIADataSet data)
    {
        var archiveRoot = _store.Paths.GetDepartmentArchiveRoot(data.SignedRootFolder);
        // Names differing only by case share one folder attempt.
        foreach (var name in data.SectorNames.Values.Concat(data.Documents.Select(document => document.Sector))
            .Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try { Directory.CreateDirectory(Path.Combine(archiveRoot, LANBEVIAPathPolicy.DepartmentPath(name))); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Adds directory names not already known, without replacing any newer in-process edit, using compare and swap.</summary>
    public async Task ImportMissingSectorNamesAsync(
        IReadOnlyDictionary<int, string> additions,
        CancellationToken cancellationToken = default)
    {
        // A StoreConflictException causes a fresh load and another try. After three conflicts the
        // method returns without saving and without an error.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var data = await _store.LoadAsync(cancellationToken);
            var names = data.SectorNames.ToDictionary(pair => pair.Key, pair => pair.Value);
            var changed = false;
            foreach (var addition in additions)
            {
                // Directory discovery may be laggy or hostile. A name that this same
                // root has tombstoned since the scan began must not be resurrected.
                if (addition.Key <= 0 || data.DeletedSectorIds.Contains(addition.Key) || string.IsNullOrWhiteSpace(addition.Value))
                {
                    continue;
                }
                // TryAdd keeps any name already stored under that key, so only new ids are added.
                changed |= names.TryAdd(addition.Key, addition.Value.Trim());
            }
            if (!changed)
            {
                return;
            }
            try
            {
                await _store.SaveAsync(data with { SectorNames = names }, cancellationToken);
                return;
            }
            catch (StoreConflictException)
            {
            }
        }
    }
    /// <summary>Shows or hides a department in the selector for all users; existing documents are not changed.</summary>
    public async Task SetSectorVisibilityAsync(
        int index, bool isVisible, CancellationToken cancellationToken = default)
    {
        if (index <= 0)
        {
            return;
        }
        var data = await _store.LoadAsync(cancellationToken);
        var visibility = data.SectorVisibility.ToDictionary(pair => pair.Key, pair => pair.Value);
        // Only the visibility map is saved; names, documents and folders are left as they are.
        visibility[index] = isVisible;
        await _store.SaveAsync(data with { SectorVisibility = visibility }, cancellationToken);
    }

    public async Task<LANBEVIADocument> ImportDocumentAsync(
        string sourcePath,
        string sector,
        CancellationToken cancellationToken = default)
    {
        // Same ownership hand-off as RenameSectorAsync.
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                service => service.ImportDocumentAsync(sourcePath, sector, cancellationToken),
                cancellationToken);
        }
        // The format is checked before existence, so a missing file with an unsupported extension
        // reports the format error.
        if (!_formats.IsSupported(sourcePath))
        {
            throw new NotSupportedException("Unsupported document format: " + Path.GetExtension(sourcePath));
        }
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Document file was not found.", sourcePath);
        }

        var data = await _store.LoadAsync(cancellationToken);
        var documentId = Guid.NewGuid();
        // The new id is part of the working-copy path, so each import gets its own copy.
        var workingPath = _store.Paths.CreateWorkingCopyPath(documentId, Path.GetFileName(sourcePath));
        Directory.CreateDirectory(Path.GetDirectoryName(workingPath)!);
        // Two copies of the source are made: the working copy and an unsigned ".template" copy
        // beside it. Existing files at either path are overwritten, and the source itself is never
        // changed.
        File.Copy(sourcePath, workingPath, overwrite: true);
        var unsignedPath = workingPath + ".template";
        File.Copy(sourcePath, unsignedPath, overwrite: true);

        var document = new LANBEVIADocument
        {
            Id = documentId,
            OriginalFileName = Path.GetFileName(sourcePath),
            OriginalExtension = Path.GetExtension(sourcePath),
            Sector = string.IsNullOrWhiteSpace(sector) ? "Allgemein" : sector.Trim(),
            WorkingCopyPath = workingPath,
            UnsignedCopyPath = unsignedPath,
            Status = DocumentStatus.Draft,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow
        };

        var documents = data.Documents.Append(document).ToArray();
        // An "import" sync item pointing at the working copy is queued in the same save as the new
        // document.
        var queue = data.SyncQueue.Append(CreateQueueItem(document.Id, "import", workingPath)).ToArray();

        await _store.SaveAsync(data with { Documents = documents, SyncQueue = queue }, cancellationToken);
        return document;
    }
}
