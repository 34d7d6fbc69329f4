/*
 * Controls whether a converted Word document may be imported or published, based on a page-by-page
 * review of its PDF. A review session renders PDF pages one at a time and records which pages were
 * actually displayed. Only displayed pages can be confirmed, and an approval is issued once every
 * page is confirmed and any warnings are acknowledged. Each render and each approval re-hashes the
 * Word source and the PDF while holding read-shared handles to both, so a file that has changed
 * aborts that step. The static gate checks an approval against the prepared document and then runs
 * the caller's import or publish delegate while both files are held open.
 */
using System.IO;
using System.Security.Cryptography;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App.Services;

/// <summary>
/// Tracks one review pass over a prepared document whose quality report already exists; all set
/// state is guarded by _state.
/// </summary>
public sealed class WordPreparationReviewSession
{
    private readonly PreparedWordDocument _prepared;
    private readonly DocumentPreviewService _preview;
    /// <summary>
    /// _rendered holds page numbers whose image was fetched and was not empty; _reviewed holds
    /// confirmed pages and can only gain numbers that are already in _rendered.
    /// </summary>
    private readonly HashSet<int> _rendered = new(), _reviewed = new();
    private readonly object _state = new();
    /// <summary>
    /// Lets only one GetPageAsync run at a time, so the lazily opened _pdfSession is created once
    /// and never used by two renders at the same time.
    /// </summary>
    private readonly SemaphoreSlim _renderGate = new(1, 1);
    /// <summary>
    /// Opened on the first page request and reused for every later page.
    /// </summary>
    private PdfPreviewSession? _pdfSession;
    /// <summary>
    /// Set by Cancel and never reset, so after cancellation every guarded call throws
    /// OperationCanceledException.
    /// </summary>
    private bool _cancelled;

    public WordPreparationReviewSession(
        PreparedWordDocument prepared,
        DocumentPreviewService? preview = null)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        prepared.ThrowIfDisposed();
        // Approval compares against the report's page count and hashes, so a session cannot start
        // before preparation has produced that report.
        if (prepared.QualityReport is null)
            throw new InvalidOperationException("Preparation has not finished.");
        _prepared = prepared;
        _preview = preview ?? new DocumentPreviewService();
    }

    /// <summary>
    /// The null-forgiving operator relies on the null check in the constructor.
    /// </summary>
    public WordPreparationQualityReport Report =>
        _prepared.QualityReport!;

    public int ReviewedPageCount { get { lock (_state) return _reviewed.Count; } }

    public bool IsPageReviewed(int page) { lock (_state) return _reviewed.Contains(page); }

    public async Task<DocumentPreviewPage> GetPageAsync(
        int number,
        CancellationToken token = default)
    {
        // Pages are numbered from 1; with a 3-page report, 0 and 4 are rejected before the gate is
        // awaited.
        if (number < 1 || number > Report.Pages.Count)
            throw new ArgumentOutOfRangeException(nameof(number));
        // The wait sits outside the try, so a wait cancelled by the token never reaches the
        // finally and never releases a slot it did not get.
        await _renderGate.WaitAsync(token);
        try
        {
            ThrowIfCancelled();
            // Re-hashes both files and keeps them open until the page has been rendered, so the
            // displayed page comes from the hashed PDF.
            await using var identity =
                await WordPreparationReviewGate.AcquireIdentityAsync(_prepared, token);
            _pdfSession ??= await _preview.OpenPagedPreviewAsync(
                _prepared.PdfPath, token);
            // Requests the range number..number; Single throws if the preview returns anything
            // other than exactly one page.
            var page = (await _pdfSession.GetPagesAsync(number, number, token))
                .Single();
            // An empty image counts as a failed render, so the page is not added to _rendered and
            // cannot be confirmed.
            if (page.ImageBytes.Length == 0)
                throw new InvalidDataException("The converted PDF page could not be displayed.");
            token.ThrowIfCancellationRequested();
            // Cancellation is checked again under the lock, so a page whose render finishes after
            // Cancel is not recorded as displayed.
            lock (_state)
            {
                ThrowIfCancelled();
                _rendered.Add(number);
            }
            return page;
        }
        finally { _renderGate.Release(); }
    }

    /// <summary>
    /// Confirming a page that is already confirmed has no effect; a page that was never rendered,
    /// including one outside the page range, is rejected.
    /// </summary>
    public void ConfirmPageReviewed(int number)
    {
        lock (_state)
        {
            ThrowIfCancelled();
            if (!_rendered.Contains(number))
            {
                throw new InvalidOperationException(
                    "Display the actual converted page before confirming it.");
            }
            _reviewed.Add(number);
        }
    }

    /// <summary>
    /// Removing a page that was never confirmed does nothing.
    /// </summary>
    public void UnconfirmPageReviewed(int number) { lock (_state) { ThrowIfCancelled(); _reviewed.Remove(number); } }

    public async Task<WordPreparationApproval> ApproveAsync(
        bool acknowledgeWarnings,
        CancellationToken token = default)
    {
        // This first check runs before the file hashing and rejects an incomplete review cheaply.
        lock (_state)
        {
            ThrowIfCancelled();
            // Comparing counts is enough because _reviewed only holds rendered numbers, and those
            // are limited to 1..Pages.Count.
            if (_reviewed.Count != Report.Pages.Count)
                throw new InvalidOperationException(
                    "Review every converted PDF page before approval.");
            // Acknowledgement is needed only when the report lists at least one issue; with no
            // issues, false is accepted.
            if (Report.Issues.Count > 0 && !acknowledgeWarnings)
                throw new InvalidOperationException(
                    "Acknowledge the conversion warnings before approval.");
        }
        // Hashing takes time, and in that time another caller may unconfirm a page or cancel, so
        // both are checked again afterwards.
        await using var identity = await WordPreparationReviewGate
            .AcquireIdentityAsync(_prepared, token);
        token.ThrowIfCancellationRequested();
        // The approval is created inside the same lock as the final check, so no confirmation
        // change or cancellation can come between them.
        lock (_state)
        {
            ThrowIfCancelled();
            if (_reviewed.Count != Report.Pages.Count)
                throw new InvalidOperationException(
                    "Page confirmation changed during approval. Review every page again.");
            return new WordPreparationApproval(_prepared);
        }
    }

    /// <summary>
    /// Only the confirmations are cleared; rendered pages stay recorded, but every later guarded
    /// call throws anyway.
    /// </summary>
    public void Cancel()
    {
        lock (_state) { _cancelled = true; _reviewed.Clear(); }
    }

    /// <summary>
    /// Monitor locks are re-entrant, so this can be called from code that already holds _state.
    /// </summary>
    private void ThrowIfCancelled()
    {
        lock (_state)
        {
            if (_cancelled)
                throw new OperationCanceledException("Word conversion review was cancelled.");
        }
    }
}

public static class WordPreparationReviewGate
{
    /// <summary>
    /// The identity lease stays held across the delegate, so neither file can be opened for writing
    /// while the import or publish runs; it is released whether the delegate completes or throws.
    /// </summary>
    public static async Task<T> RunApprovedAsync<T>(
        PreparedWordDocument prepared,
        WordPreparationApproval? approval,
        Func<PreparedWordDocument, CancellationToken, Task<T>> importOrPublish,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(importOrPublish);
        await using var lease = await AcquireAsync(prepared, approval, token);
        token.ThrowIfCancellationRequested();
        return await importOrPublish(prepared, token);
    }

    internal static Task<WordPreparationIdentityLease> AcquireAsync(
        PreparedWordDocument prepared,
        WordPreparationApproval? approval,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        prepared.ThrowIfDisposed();
        // A null approval fails the same way as a mismatched one: the approval must match the
        // preparation identity, both hashes and the page count.
        if (approval is null ||
            approval.PreparationIdentity != prepared.ReviewIdentity ||
            approval.PdfSha256 != prepared.QualityReport!.PdfSha256 ||
            approval.SourceSha256 != prepared.QualityReport.SourceSha256 ||
            approval.ReviewedPageCount != prepared.QualityReport.Pages.Count)
        {
            throw new InvalidOperationException(
                "Customer approval of this prepared PDF is required before import or publication.");
        }
        return AcquireIdentityAsync(prepared, token);
    }

    /// <summary>
    /// Proves that both files still match the hashes in the report, and returns them held open with
    /// FileShare.Read so other readers may open them but writers cannot.
    /// </summary>
    internal static async Task<WordPreparationIdentityLease> AcquireIdentityAsync(
        PreparedWordDocument prepared,
        CancellationToken token)
    {
        prepared.ThrowIfDisposed();
        token.ThrowIfCancellationRequested();
        // Both paths are passed to RejectReparseAncestors before anything is opened.
        WorkspaceBackupArchive.RejectReparseAncestors(prepared.SourcePath);
        WorkspaceBackupArchive.RejectReparseAncestors(prepared.PdfPath);
        FileStream? sourceLease = null;
        FileStream? pdfLease = null;
        try
        {
            sourceLease = new FileStream(
                prepared.SourcePath, FileMode.Open,
                FileAccess.Read, FileShare.Read,
                65536, FileOptions.Asynchronous);
            pdfLease = new FileStream(
                prepared.PdfPath, FileMode.Open,
                FileAccess.Read, FileShare.Read,
                65536, FileOptions.Asynchronous);
            // Convert.ToHexString produces uppercase hex, and the comparison below is exact and
            // case-sensitive, so the report's hashes must use the same uppercase form.
            var sourceHash = Convert.ToHexString(
                await SHA256.HashDataAsync(sourceLease, token));
            var pdfHash = Convert.ToHexString(
                await SHA256.HashDataAsync(pdfLease, token));
            // The source is compared first; a mismatch in either file throws IOException and runs
            // the catch block.
            if (sourceHash != prepared.QualityReport!.SourceSha256 ||
                pdfHash != prepared.QualityReport!.PdfSha256)
            {
                throw new IOException(
                    "The Word source or converted PDF changed. Prepare and review it again.");
            }
            return new WordPreparationIdentityLease(sourceLease, pdfLease);
        }
        catch
        {
            if (sourceLease is not null) await sourceLease.DisposeAsync();
            if (pdfLease is not null) await pdfLease.DisposeAsync();
            throw;
        }
    }
}

/// <summary>
/// Owns the two hashed streams; keeping it alive keeps both files open, and disposing it closes the
/// PDF first and then the source.
/// </summary>
internal sealed class WordPreparationIdentityLease(FileStream source, FileStream pdf) : IAsyncDisposable
{
    public async ValueTask DisposeAsync()
    {
        await pdf.DisposeAsync();
        await source.DisposeAsync();
    }
}

/// <summary>
/// Stable review and confirmation copy.
/// Warnings are heuristic; they are not proof of clipping.
/// </summary>
internal static class WordPreparationReviewText
{
    /// <summary>
    /// Language 1 picks German, 2 picks Hungarian, and any other value, including 0 or a negative
    /// number, falls back to English.
    /// </summary>
    internal static string Pick(
        int language,
        string english,
        string german,
        string hungarian) =>
        language switch
        {
            1 => german,
            2 => hungarian,
            _ => english
        };
    internal static string Title(int l) => Pick(l, "Word conversion review", "Word-Konvertierung prüfen", "Word-konvertálás ellenőrzése");
    internal static string ConfirmPage(int l) => Pick(l, "I reviewed this page", "Ich habe diese Seite geprüft", "Ellenőriztem ezt az oldalt");
    internal static string Warnings(int l) => Pick(l, "I accept the conversion warnings", "Ich akzeptiere die Konvertierungswarnungen", "Elfogadom a konvertálási figyelmeztetéseket");
    internal static string Approve(int l) => Pick(l, "Approve this PDF", "Diese PDF freigeben", "PDF jóváhagyása");
    internal static string Cancel(int l) => Pick(l, "Cancel", "Abbrechen", "Mégse");
    internal static string Error(int l) => Pick(l, "The prepared PDF changed or could not be displayed. Prepare and review it again.", "Die vorbereitete PDF wurde geändert oder konnte nicht angezeigt werden. Erneut vorbereiten und prüfen.", "Az előkészített PDF megváltozott vagy nem jeleníthető meg. Készítse elő és ellenőrizze újra.");
    /// <summary>
    /// For example, page 2 of 5 with 1 confirmed page yields "Page 2 / 5   Reviewed: 1" in English.
    /// </summary>
    internal static string Page(int l, int n, int total, int reviewed) => Pick(l, $"Page {n} / {total}   Reviewed: {reviewed}", $"Seite {n} / {total}   Geprüft: {reviewed}", $"Oldal: {n} / {total}   Ellenőrizve: {reviewed}");
    /// <summary>
    /// Any evidence value other than HeuristicWarning is labelled as observed evidence.
    /// </summary>
    internal static string Evidence(int l, WordPreparationEvidence evidence) => evidence == WordPreparationEvidence.HeuristicWarning
        ? Pick(l, "Heuristic warning, not proven clipping", "Heuristische Warnung, kein nachgewiesenes Abschneiden", "Heurisztikus figyelmeztetés, nem bizonyított levágás")
        : Pick(l, "Observed evidence", "Beobachteter Befund", "Megfigyelt bizonyíték");

    /// <summary>
    /// Builds a multi-line text: the evidence label, then source part and reference, then the
    /// localized message, then the measurement if present.
    /// </summary>
    internal static string Issue(int l, WordPreparationQualityIssue issue, WordPreparationQualityReport report)
    {
        // Issue kinds without their own entry fall through to the generic text saying that
        // metadata cannot prove layout fidelity.
        var message = issue.Kind switch
        {
            WordPreparationIssueKind.FontUnavailable =>
                Pick(l, "Referenced font '" + issue.Reference + "' is not in the local/bundled catalog or embedded font targets.", "Die referenzierte Schrift '" + issue.Reference + "' fehlt im lokalen/mitgelieferten Katalog und in eingebetteten Schriftzielen.", "A hivatkozott '" + issue.Reference + "' betűtípus nincs a helyi/csomagolt katalógusban vagy a beágyazott betűtípusok között."),
            WordPreparationIssueKind.FontNotObserved =>
                Pick(l, "Font '" + issue.Reference + "' was not observed in PDF text. Possible substitution or unused/outlined text.", "Schrift '" + issue.Reference + "' wurde im PDF-Text nicht beobachtet. Mögliche Ersetzung oder ungenutzter/in Pfade umgewandelter Text.", "A '" + issue.Reference + "' betűtípus nem látható a PDF szövegében. Lehetséges helyettesítés vagy nem használt/körvonalas szöveg."),
            WordPreparationIssueKind.FontSubstitutionEvidence =>
                Pick(l, "Unique source text requests '" + issue.Reference + "'; matching PDF text has different font names. This does not prove layout fidelity.", "Eindeutiger Quelltext verlangt '" + issue.Reference + "'; passender PDF-Text hat andere Schriftnamen. Dies beweist keine Layouttreue.", "Az egyedi forrásszöveg '" + issue.Reference + "' betűtípust kér; az egyező PDF-szöveg más betűtípusneveket használ. Ez nem bizonyítja az elrendezést."),
            WordPreparationIssueKind.EmbeddedImageRelationshipBroken =>
                Pick(l, "The image relationship is missing, duplicated or has the wrong type.", "Die Bildbeziehung fehlt, ist doppelt oder hat den falschen Typ.", "A képkapcsolat hiányzik, ismétlődik vagy hibás típusú."),
            WordPreparationIssueKind.EmbeddedImageTargetMissing =>
                Pick(l, "The referenced image target is invalid, missing or empty.", "Das referenzierte Bildziel ist ungültig, fehlt oder ist leer.", "A hivatkozott képcél érvénytelen, hiányzik vagy üres."),
            WordPreparationIssueKind.CachedPageCountMismatch =>
                Pick(l, $"Cached Word pages: {report.CachedWordPageCount}; PDF pages: {report.Pages.Count}. The cached value may be stale.", $"Gespeicherte Word-Seiten: {report.CachedWordPageCount}; PDF-Seiten: {report.Pages.Count}. Der gespeicherte Wert kann veraltet sein.", $"Tárolt Word-oldalszám: {report.CachedWordPageCount}; PDF-oldalszám: {report.Pages.Count}. A tárolt érték elavult lehet."),
            WordPreparationIssueKind.ExplicitPageBreakRisk =>
                Pick(l, $"Explicit page breaks: {report.ExplicitPageBreakCount}. Review their positions in the PDF.", $"Explizite Seitenumbrüche: {report.ExplicitPageBreakCount}. Positionen in der PDF prüfen.", $"Kifejezett oldaltörések: {report.ExplicitPageBreakCount}. Ellenőrizze a helyüket a PDF-ben."),
            WordPreparationIssueKind.TableWidthRisk =>
                Pick(l, "The declared table/grid width exceeds the section's printable width. Reflow or clipping is possible, not proven.", "Die Tabellen-/Rasterbreite überschreitet die bedruckbare Abschnittsbreite. Umbruch oder Abschneiden ist möglich, nicht nachgewiesen.", "A megadott tábla-/rácsszélesség meghaladja a szakasz nyomtatható szélességét. Áttördelés vagy levágás lehetséges, de nem bizonyított."),
            WordPreparationIssueKind.TableLayoutRisk =>
                Pick(l, "Review table rows, merged cells and page breaks. Clipping has not been measured.", "Tabellenzeilen, verbundene Zellen und Seitenumbrüche prüfen. Abschneiden wurde nicht gemessen.", "Ellenőrizze a táblasorokat, egyesített cellákat és oldaltöréseket. A levágás nincs mérve."),
            WordPreparationIssueKind.LandscapeSection =>
                Pick(l, "Landscape section: review orientation, pagination and tables.", "Querformatabschnitt: Ausrichtung, Seitenumbrüche und Tabellen prüfen.", "Fekvő szakasz: ellenőrizze a tájolást, tördelést és táblákat."),
            WordPreparationIssueKind.PageSizeNotObserved =>
                Pick(l, "The section's page dimensions were not observed in the PDF. A continuous section may share a page.", "Die Seitenmaße des Abschnitts wurden in der PDF nicht beobachtet. Ein fortlaufender Abschnitt kann dieselbe Seite verwenden.", "A szakasz oldalméretei nem láthatók a PDF-ben. A folyamatos szakasz közös oldalon lehet."),
            WordPreparationIssueKind.ThemeFontUnresolved =>
                Pick(l, "The theme font could not be resolved. Review script/language fallback.", "Die Designschrift konnte nicht aufgelöst werden. Sprach-/Schriftfallback prüfen.", "A téma betűtípusa nem feloldható. Ellenőrizze a nyelvi helyettesítést."),
            WordPreparationIssueKind.ImageCountRisk =>
                Pick(l, "Source images were referenced but no PDF raster images were found. Check logos; they may be vector content.", "Quellbilder sind referenziert, aber keine PDF-Rasterbilder gefunden. Logos prüfen; Vektorinhalt ist möglich.", "A forrás képekre hivatkozik, de nincs PDF-raszterkép. Ellenőrizze a logókat; lehetnek vektorosak."),
            WordPreparationIssueKind.TextBoundaryRisk =>
                Pick(l, "Text bounds extend outside the measured page. Review the visible edges; clipping is not proven.", "Textgrenzen liegen außerhalb der gemessenen Seite. Sichtbare Ränder prüfen; Abschneiden ist nicht nachgewiesen.", "A szöveghatárok túllógnak a mért oldalon. Ellenőrizze a széleket; a levágás nem bizonyított."),
            _ =>
                Pick(l, "DOCX metadata cannot prove exact layout fidelity. Approve the actual PDF pages.", "DOCX-Metadaten können keine exakte Layouttreue beweisen. Die tatsächlichen PDF-Seiten freigeben.", "A DOCX-metaadatok nem bizonyítják a pontos elrendezést. A tényleges PDF-oldalakat hagyja jóvá.")
        };
        // A page number of 3 appends " / 3" to the location line; a null page number or a null
        // measurement adds nothing.
        return $"{Evidence(l, issue.Evidence)}\n{issue.SourcePart} / {issue.Reference}" +
               (issue.PageNumber is { } p ? $" / {p}" : "") + "\n" + message +
               (issue.Measurement is null ? "" : "\n" + issue.Measurement);
    }
}
