/*
 * Turns a chosen DOCX into a PDF inside a fresh temporary workspace by running an external office
 * renderer headless. First it copies the source while holding a document asset lock. It then
 * rejects packages that are oversized or that carry macros, embedded programs, external fields or
 * external non-hyperlink relationships. A static semaphore lets only one renderer process run at a
 * time across all instances. The PDF is then reopened to check its pages, a quality report is
 * built, and an optional review callback must approve. The returned PreparedWordDocument owns the
 * workspace and deletes it on Dispose, and any failure during preparation disposes it before
 * rethrowing.
 */
using System.Diagnostics;
using System.IO.Compression;
using LANBEVIA.Core.Services;
using System.Text;
using System.Xml.Linq;
using UglyToad.PdfPig;
namespace LANBEVIA.App.Services;
public sealed class OfficeDocumentPreparationService(string? rendererPath = null, TimeSpan? timeout = null, Func<PreparedWordDocument, CancellationToken, Task<WordPreparationApproval>>? reviewBeforeUse = null)
{
    /// <summary>
    /// Shared by every instance because it is static. It is held only around RenderAsync, so
    /// validation and inspection of other documents can still run in parallel.
    /// </summary>
    private static readonly SemaphoreSlim ConversionGate = new(1, 1);
    private readonly string? _rendererPath = rendererPath;
    /// <summary>
    /// Defaults to 90 seconds. A zero or negative timeout throws here, in the constructor, rather
    /// than later when rendering starts.
    /// </summary>
    private readonly TimeSpan _timeout = (timeout ?? TimeSpan.FromSeconds(90)) is var value && value > TimeSpan.Zero ? value : throw new ArgumentOutOfRangeException(nameof(timeout));
    private readonly Func<PreparedWordDocument, CancellationToken, Task<WordPreparationApproval>>? _reviewBeforeUse = reviewBeforeUse;
    /// <summary>
    /// Written as registrymodifications.xcu into the private profile's user folder before
    /// rendering. This makes the headless run start with these scripting-security and link-update
    /// settings.
    /// </summary>
    private const string ProfileSettings = """
<?xml version="1.0" encoding="UTF-8"?>
<oor:items xmlns:oor="http://openoffice.org/2001/registry">
  <item oor:path="/org.openoffice.Office.Common/Security/Scripting"><prop oor:name="MacroSecurityLevel" oor:op="fuse"><value>3</value></prop></item>
  <item oor:path="/org.openoffice.Office.Common/Security/Scripting"><prop oor:name="DisableMacrosExecution" oor:op="fuse"><value>true</value></prop></item>
  <item oor:path="/org.openoffice.Office.Common/Security/Scripting"><prop oor:name="DisableActiveContent" oor:op="fuse"><value>true</value></prop></item>
  <item oor:path="/org.openoffice.Office.Common/Security/Scripting"><prop oor:name="DisableOLEAutomation" oor:op="fuse"><value>true</value></prop></item>
  <item oor:path="/org.openoffice.Office.Writer/Content/Update"><prop oor:name="Link" oor:op="fuse"><value>0</value></prop></item>
</oor:items>
""";
    /// <summary>
    /// Checks only the extension, case-insensitively, so "Plan.DOCX" passes. Whether the content
    /// really is a Word package is checked later by ValidateWordPackage.
    /// </summary>
    public static bool IsWordDocument(string path) => string.Equals(Path.GetExtension(path), ".docx", StringComparison.OrdinalIgnoreCase);
    public async Task<PreparedWordDocument> PrepareAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        if (!IsWordDocument(sourcePath)) throw new NotSupportedException("Choose a DOCX document.");
        // Resolved before the workspace exists, so a missing renderer fails without leaving a
        // temporary folder behind.
        var renderer = ResolveRenderer();
        cancellationToken.ThrowIfCancellationRequested();
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        WorkspaceBackupArchive.RejectReparseAncestors(root);
        Directory.CreateDirectory(root);
        // The expected PDF path is the source file name with a .pdf extension in the pdf folder,
        // for example root/pdf/Plan.pdf for Plan.docx. RenderAsync fails if no file appears at
        // exactly that path.
        var prepared = new PreparedWordDocument(root, Path.Combine(root, "input", Path.GetFileName(sourcePath)), Path.Combine(root, "pdf", Path.ChangeExtension(Path.GetFileName(sourcePath), ".pdf")));
        // From here on, any exception, including cancellation, deletes the whole workspace through
        // Dispose before it propagates.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(prepared.SourcePath)!);
            Directory.CreateDirectory(Path.GetDirectoryName(prepared.PdfPath)!);
            // The asset lock covers only the copy. All later steps read the private copy, so the
            // original can change afterwards without affecting this run.
            await using (var ownership = await LANBEVIA.Core.Storage.DocumentAssetTransaction.AcquireForPathAsync(sourcePath, cancellationToken))
            {
                await using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
                // The 128 MiB limit (134,217,728 bytes) is checked against the source length
                // before any bytes are copied.
                if (input.Length > 128L * 1024 * 1024) throw new InvalidDataException("The Word document is too large.");
                await using var output = new FileStream(prepared.SourcePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true);
                await input.CopyToAsync(output, cancellationToken);
            }
            // Package validation runs on the copy, before any renderer sees the file.
            await Task.Run(() => ValidateWordPackage(prepared.SourcePath), cancellationToken);
            // Source evidence is gathered against the fonts the renderer reports. It is collected
            // before rendering because ReviewOutputAsync compares it with the PDF.
            var sourceEvidence = await Task.Run(() => WordPreparationQualityInspector.InspectSource(prepared.SourcePath, WordPreparationQualityInspector.ReadAvailableFonts(renderer), cancellationToken), cancellationToken);
            var profile = Path.Combine(root, "profile");
            Directory.CreateDirectory(Path.Combine(profile, "user"));
            await File.WriteAllTextAsync(Path.Combine(profile, "user", "registrymodifications.xcu"), ProfileSettings, cancellationToken);
            // If cancellation happens while waiting, the wait throws before the try block, so
            // Release runs only after a successful acquire.
            await ConversionGate.WaitAsync(cancellationToken);
            try { await RenderAsync(renderer, profile, prepared, cancellationToken); }
            finally { ConversionGate.Release(); }
            await Task.Run(() =>
            {
                using var document = PdfDocument.Open(prepared.PdfPath);
                // Accepts 1 to 1000 pages. Each page must also have a positive width and height.
                if (document.NumberOfPages < 1 || document.NumberOfPages > 1000) throw new InvalidDataException("The prepared PDF has an invalid page count.");
                for (var pageNumber = 1; pageNumber <= document.NumberOfPages; pageNumber++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var page = document.GetPage(pageNumber);
                    if (page.Width <= 0 || page.Height <= 0) throw new InvalidDataException("The prepared PDF has invalid page dimensions.");
                }
            }, cancellationToken);
            prepared.QualityReport = await WordPreparationQualityInspector.ReviewOutputAsync(prepared.SourcePath, prepared.PdfPath, sourceEvidence, cancellationToken);
            if (_reviewBeforeUse is not null)
            {
                // A null approval from the callback counts as a refusal and surfaces as
                // cancellation.
                var approval = await _reviewBeforeUse(prepared, cancellationToken) ?? throw new OperationCanceledException("Word conversion review was not approved.", cancellationToken);
                // The approval is stored only after the review gate accepts it, so ReviewApproval
                // is never set to an approval that failed this check.
                await prepared.RequireApprovalAsync(approval, cancellationToken);
                prepared.ReviewApproval = approval;
            }
            return prepared;
        }
        catch { prepared.Dispose(); throw; }
    }
    private string ResolveRenderer()
    {
        // Off Windows the machine's LibreOffice (soffice or libreoffice on PATH) renders.
        var configured = _rendererPath ?? (OperatingSystem.IsWindows() ? Path.Combine(AppContext.BaseDirectory, "office", "program", "soffice.com")
            : new[] { "soffice", "libreoffice" }.SelectMany(name => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Select(dir => Path.Combine(dir, name))).FirstOrDefault(File.Exists));
        if (configured is null || !File.Exists(configured)) throw new FileNotFoundException("The offline Word renderer is missing. Reinstall DocGarriLin.");
        return Path.GetFullPath(configured);
    }
    private async Task RenderAsync(string renderer, string profile, PreparedWordDocument prepared, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(_timeout);
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(renderer)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(renderer)!,
            },
        };
        string[] arguments = ["-env:UserInstallation=" + new Uri(profile + Path.DirectorySeparatorChar).AbsoluteUri,
            "--headless", "--nologo", "--nodefault", "--norestore", "--nofirststartwizard",
            "--convert-to", "pdf:writer_pdf_Export", "--outdir", Path.GetDirectoryName(prepared.PdfPath)!, prepared.SourcePath];
        foreach (var argument in arguments) process.StartInfo.ArgumentList.Add(argument);
        // The font path is two levels above the renderer. For .../office/program/soffice.com, the
        // two directory steps give .../office, so fonts are read from .../office/Fonts.
        process.StartInfo.Environment["SAL_FONTPATH_PRIVATE"] = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(renderer)!)!, "Fonts");
        process.StartInfo.Environment["PYTHONDONTWRITEBYTECODE"] = "1";
        process.Start();
        // Both streams are drained at the same time so that a full output pipe cannot stall the
        // child process before it exits.
        var stdout = process.StandardOutput.ReadToEndAsync(); var stderr = process.StandardError.ReadToEndAsync();
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            // After killing the process tree, the code waits and drains the output. It rethrows
            // the caller's cancellation if that was the cause; otherwise the cause was the
            // timeout.
            await process.WaitForExitAsync(CancellationToken.None); await Task.WhenAll(stdout, stderr); token.ThrowIfCancellationRequested();
            throw new TimeoutException("Word preparation timed out. Try a smaller document.");
        }
        await Task.WhenAll(stdout, stderr); token.ThrowIfCancellationRequested();
        if (process.ExitCode != 0 || !File.Exists(prepared.PdfPath)) throw new InvalidDataException("The Word document could not be prepared as a PDF.");
    }
    private static void ValidateWordPackage(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        // Length is each entry's uncompressed size. The total limit is 512 MiB, with at most
        // 10,000 entries.
        if (archive.Entries.Count > 10000 || archive.Entries.Sum(entry => entry.Length) > 512L * 1024 * 1024) throw new InvalidDataException("The Word document is too large.");
        if (archive.GetEntry("word/document.xml") is null) throw new InvalidDataException("This file is not a DOCX document.");
        // Names differing only in case count as duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            if (!names.Add(entry.FullName)) throw new InvalidDataException("The Word document contains duplicate components.");
            if (entry.Length > 64L * 1024 * 1024) throw new InvalidDataException("A Word document component is too large.");
            if (entry.FullName.Contains("vbaProject", StringComparison.OrdinalIgnoreCase) || entry.FullName.StartsWith("word/activeX/", StringComparison.OrdinalIgnoreCase) || entry.FullName.StartsWith("word/embeddings/", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Remove macros or embedded programs before preparing this document.");
            // Every XML part under word/ is parsed and searched for field instructions, not only
            // document.xml.
            if (entry.FullName.StartsWith("word/", StringComparison.OrdinalIgnoreCase) && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && HasExternalFields(ReadXml(entry))) throw new InvalidDataException("Remove external document fields before preparing this document offline.");
            if (entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
            {
                // Flags any relationship with TargetMode External, except those whose Type ends in
                // /hyperlink. External hyperlinks are therefore allowed, while linked images and
                // other content are rejected.
                var root = ReadXml(entry).Descendants().Select(item => new { Mode = (string?)item.Attribute("TargetMode"), Type = (string?)item.Attribute("Type") ?? "" })
                    .Where(item => string.Equals(item.Mode, "External", StringComparison.OrdinalIgnoreCase) && !item.Type.EndsWith("/hyperlink", StringComparison.Ordinal));
                if (root.Any()) throw new InvalidDataException("Embed linked images and content before preparing this document offline.");
            }
        }
    }
    /// <summary>
    /// A stack tracks nested complex fields. instrText is appended to the innermost open field,
    /// which is tested at its separate and end markers. Fields never closed are tested at the end.
    /// </summary>
    private static bool HasExternalFields(XDocument xml)
    {
        Stack<StringBuilder> pending = [];
        foreach (var element in xml.Descendants())
        {
            var ns = element.Name.Namespace;
            // Both the transitional and the strict WordprocessingML namespaces are matched.
            // Elements in any other namespace are skipped.
            if (ns.NamespaceName is not ("http://schemas.openxmlformats.org/wordprocessingml/2006/main" or "http://purl.oclc.org/ooxml/wordprocessingml/main")) continue;
            if (element.Name == ns + "fldSimple" && IsExternalInstruction((string?)element.Attribute(ns + "instr") ?? "")) return true;
            if (element.Name == ns + "fldChar")
            {
                var type = (string?)element.Attribute(ns + "fldCharType");
                if (type is "begin") pending.Push(new StringBuilder());
                else if (type is "separate" or "end" && pending.TryPeek(out var field))
                {
                    if (IsExternalInstruction(field.ToString())) return true;
                    if (type is "end") pending.Pop();
                }
            }
            else if (element.Name == ns + "instrText")
            {
                // Instruction text outside any open field is tested on its own.
                if (pending.TryPeek(out var field)) field.Append(element.Value); else if (IsExternalInstruction(element.Value)) return true;
            }
        }
        return pending.Any(field => IsExternalInstruction(field.ToString()));
    }
    private static bool IsExternalInstruction(string instruction)
    {
        // Splitting with a null separator breaks on whitespace, so only the first word counts. For
        // example, " INCLUDETEXT \"a.docx\"" yields INCLUDETEXT (external), while "MERGEFIELD
        // Name" yields MERGEFIELD (not external).
        var name = instruction.TrimStart().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return name is not null && new[] { "DDE", "DDEAUTO", "INCLUDETEXT", "INCLUDEPICTURE", "LINK" }.Contains(name, StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Parts are parsed with DTDs prohibited, no resolver, and a cap of 32 million characters.
    /// </summary>
    internal static XDocument ReadXml(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var reader = System.Xml.XmlReader.Create(stream, new()
        {
            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 32L * 1024 * 1024,
        });
        return XDocument.Load(reader);
    }
}
/// <summary>
/// Owns the temporary workspace root. ReviewIdentity is a new GUID for each instance.
/// </summary>
public sealed class PreparedWordDocument : IDisposable
{
    private readonly string _root;
    private bool _disposed;
    internal Guid ReviewIdentity { get; } = Guid.NewGuid();
    internal PreparedWordDocument(string root, string sourcePath, string pdfPath)
    {
        _root = root;
        SourcePath = sourcePath;
        PdfPath = pdfPath;
    }
    public string SourcePath { get; }
    public string PdfPath { get; }
    public WordPreparationQualityReport? QualityReport { get; internal set; }
    public WordPreparationApproval? ReviewApproval { get; internal set; }
    internal void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
    /// <summary>
    /// Completes only if WordPreparationReviewGate.AcquireAsync accepts this document and approval.
    /// The acquired handle is released as soon as this method returns.
    /// </summary>
    public async Task RequireApprovalAsync(WordPreparationApproval approval, CancellationToken cancellationToken = default)
    {
        await using var _ = await WordPreparationReviewGate.AcquireAsync(this, approval, cancellationToken);
    }
    /// <summary>
    /// Safe to call more than once. The flag is set before deletion, so a failed delete is not
    /// retried by a later call.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        WorkspaceBackupArchive.RejectReparseAncestors(_root);
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }
}
public sealed record OperationalQueueRoute(string DeviceId, string DeviceName, string Destination);
/// <summary>
/// Required defaults to true when the argument is omitted.
/// </summary>
public sealed record OperationalDownloadEvidence(Guid DocumentId, string DeviceId, string DeviceName, string RequiredHash, string ReceivedHash, string Detail, bool Required = true);
