/*
 * Imports a prepared Word-and-PDF pair, exposes the retained Word source for editing, and
 * regenerates a stored document's PDF from that source. Each store access first acquires asset
 * ownership from JsonDocumentStore and builds a workflow bound to it. The Word source is kept at
 * the path LocalWordSourcePolicy gives for the document and is bound to the PDF.
 * PrepareExistingAsync reads under one ownership, renders without it, then takes ownership again
 * and rechecks revision and source bytes before replacing content, throwing if anything moved.
 */
using System.IO;
using System.Security.Cryptography;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

/// <summary>Imports, refreshes and saves the editable Word original.</summary>
public sealed class WordSigningDocumentService
{
    private readonly JsonDocumentStore _store;
    private readonly OfficeDocumentPreparationService _renderer;

    public WordSigningDocumentService(
        JsonDocumentStore store,
        OfficeDocumentPreparationService renderer)
    {
        _store = store;
        _renderer = renderer;
    }

    public async Task<LANBEVIADocument> ImportAsync(
        PreparedWordDocument prepared,
        string department,
        CancellationToken cancellationToken = default)
    {
        // Ownership is held through import, source retention and binding, and is released when the
        // method exits.
        await using var ownership=await _store.AcquireAssetOwnershipAsync(cancellationToken);
        var workflow=Workflow(ownership);
        var document=await Task.Run(
            () => workflow.ImportDocumentAsync(prepared.PdfPath,department,cancellationToken),
            cancellationToken);
        try
        {
            await RetainSourceAsync(prepared.SourcePath,document,cancellationToken);
            await LocalWordSourcePolicy.BindPdfAsync(document,cancellationToken);
            return document;
        }
        catch
        {
            // Rollback uses CancellationToken.None so the half-imported document is still deleted
            // when the caller's token caused the failure; the original exception is then rethrown.
            await workflow.DeleteDocumentAsync(document.Id,CancellationToken.None);
            throw;
        }
    }

    public async Task<LANBEVIADocument> EditorDocumentAsync(LANBEVIADocument document,CancellationToken token=default)
    {
        // Ownership is disposed in the finally block, and only when it is not null.
        var ownership=await _store.AcquireAssetOwnershipAsync(token);
        try
        {
            await LocalWordSourcePolicy.CompleteBindingAsync(document,token);
            var path=LocalWordSourcePolicy.PathFor(document);
            // The .docx is offered only while it still matches the PDF. For example,
            // "contract.pdf" yields a copy named "contract.docx" pointing at the retained source.
            // Otherwise the document is returned unchanged.
            return await LocalWordSourcePolicy.MatchesPdfAsync(document,token)
                ? document with
                {
                    WorkingCopyPath=path,
                    OriginalExtension=".docx",
                    OriginalFileName=Path.ChangeExtension(document.OriginalFileName,".docx")
                }
                : document;
        }
        finally
        {
            if(ownership is not null)await ownership.DisposeAsync();
        }
    }

    public async Task<LANBEVIADocument> PrepareExistingAsync(
        Guid documentId,
        bool keepFields,
        CancellationToken cancellationToken=default)
    {
        LANBEVIADocument document;
        string baseRevision;
        // This first ownership scope only loads, validates and records a base revision. It is
        // released before rendering, so the store is not held during the render.
        await using(var ownership=await _store.AcquireAssetOwnershipAsync(cancellationToken))
        {
            var loaded=await _store.WithAssetOwnership(ownership).LoadAsync(cancellationToken);
            document=loaded.Documents.Single(item=>item.Id==documentId);
            await LocalWordSourcePolicy.CompleteBindingAsync(document,cancellationToken);
            // Throws only when the working copy is not Word and the retained source no longer
            // matches the PDF.
            if(!OfficeDocumentPreparationService.IsWordDocument(document.WorkingCopyPath)
                && !await LocalWordSourcePolicy.MatchesPdfAsync(document,cancellationToken))
            {
                throw new InvalidOperationException(
                    "The Word source no longer matches this PDF. Edit the PDF or import the Word document again.");
            }
            baseRevision=await DocumentSigningRevision.CreateAsync(document,cancellationToken);
        }
        // A Word working copy is rendered directly. Otherwise the retained source at the policy
        // path is rendered.
        var source=OfficeDocumentPreparationService.IsWordDocument(document.WorkingCopyPath)
            ?document.WorkingCopyPath
            :LocalWordSourcePolicy.PathFor(document);
        using var prepared=await _renderer.PrepareAsync(source,cancellationToken);
        // Renames the rendered PDF to the document's original name within the renderer's
        // directory, so "Report.docx" becomes "Report.pdf". The case-insensitive comparison skips
        // a move that would only change letter case.
        var pdfPath=Path.Combine(
            Path.GetDirectoryName(prepared.PdfPath)!,
            Path.ChangeExtension(Path.GetFileName(document.OriginalFileName),".pdf"));
        if(!string.Equals(prepared.PdfPath,pdfPath,StringComparison.OrdinalIgnoreCase))
            File.Move(prepared.PdfPath,pdfPath);
        // A second ownership covers validation and replacement, so the checks and writes see the
        // same store state.
        await using var replacementOwnership=await _store.AcquireAssetOwnershipAsync(cancellationToken);
        var replacementWorkflow=Workflow(replacementOwnership);
        var loadedReplacement=await replacementWorkflow.LoadAsync(cancellationToken);
        var current=loadedReplacement.Documents.Single(item=>item.Id==documentId);
        var currentRevision=await DocumentSigningRevision.CreateAsync(current,cancellationToken);
        // Any change to the signing revision or the source file since the first scope aborts the
        // replacement. The source file is compared with the renderer's copy.
        if(baseRevision!=currentRevision
            || !await SameBytesAsync(source,prepared.SourcePath,cancellationToken))
        {
            throw new IOException("The document changed during preparation. Open it again.");
        }
        // Existing fields are kept only if their page layout fits the new PDF. With no areas, the
        // layout check is skipped.
        if(keepFields
            && current.Areas.Count>0
            && !DocumentWorkflowService.FieldLayoutMatches(
                current.WorkingCopyPath,
                pdfPath))
        {
            throw new InvalidOperationException(
                "Page layout changed. Replace without fields, then place them on the new document.");
        }
        // Private drafts are edited in place, as are documents that have neither tablet-release
        // approval nor confirmations. Any other document gets a new private draft, and that draft
        // is replaced instead.
        var target=current.IsPrivateDraft
                  ||(!current.TabletReleaseApproved && current.Confirmations.Count<=0)
            ? current
            : await replacementWorkflow.CreatePrivateDraftAsync(
                current.Id,cancellationToken);
        await RetainSourceAsync(prepared.SourcePath,target,cancellationToken);
        await LocalWordSourcePolicy.PrepareBindingAsync(
            target,pdfPath,cancellationToken);
        // This is the last cancellation point. The steps after it pass CancellationToken.None, so
        // a replacement is not abandoned halfway.
        cancellationToken.ThrowIfCancellationRequested();
        LANBEVIADocument replaced;
        if(OfficeDocumentPreparationService.IsWordDocument(target.WorkingCopyPath))
        {
            replaced=await Task.Run(()=>replacementWorkflow.ReplaceDocumentContentAsync(
                target.Id,pdfPath,keepFields,CancellationToken.None,
                preservePreviousWorkingCopy:false,preserveExistingAssetPaths:false));
        }
        else
        {
            // For a PDF working copy, the transaction writes the rendered PDF over the working
            // copy. It also writes the unsigned copy, or the working copy path plus ".template"
            // when no unsigned copy exists. The existing asset paths are then preserved.
            await using var transaction=await DocumentAssetTransaction.BeginAsync(
                _store.WithAssetOwnership(replacementOwnership),target);
            string[] paths=
            [
                target.WorkingCopyPath,
                File.Exists(target.UnsignedCopyPath)
                    ?target.UnsignedCopyPath
                    :target.WorkingCopyPath+".template"
            ];
            foreach(var path in paths)
            {
                // A fresh stream is opened for each destination because each write consumes the
                // stream to its end.
                await using var sourceStream=new FileStream(
                    pdfPath,FileMode.Open,FileAccess.Read,FileShare.Read,65536,useAsync:true);
                await transaction.WriteAsync(
                    sourceStream,path,
                    (stream,destination,token)=>SyncedFileWriter.WriteAsync(
                        stream,destination,token,replacementOwnership));
            }
            replaced=await Task.Run(()=>replacementWorkflow.ReplaceDocumentContentAsync(
                target.Id,pdfPath,keepFields,CancellationToken.None,
                preservePreviousWorkingCopy:false,preserveExistingAssetPaths:true));
        }
        // Binding is finished on the returned document, which may be a new draft rather than the
        // one requested.
        await LocalWordSourcePolicy.CompleteBindingAsync(
            replaced,CancellationToken.None);
        return replaced;
    }

    private DocumentWorkflowService Workflow(DocumentAssetTransaction.Ownership ownership)
        => new(_store.WithAssetOwnership(ownership),new DocumentFormatRegistry());

    /// <summary>
    /// Writes the source to a uniquely named temporary file and forces it to disk with Flush(true).
    /// It is then moved over the destination, so the destination never holds a partial copy. The
    /// finally block removes the temporary file if the move did not happen.
    /// </summary>
    private static async Task RetainSourceAsync(
        string source,LANBEVIADocument document,CancellationToken token)
    {
        var destination=LocalWordSourcePolicy.PathFor(document);
        // Rejects a destination under a reparse-point ancestor before any file is created.
        WorkspaceBackupArchive.RejectReparseAncestors(destination);
        var temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            await using(var input=new FileStream(
                            source,FileMode.Open,FileAccess.Read,FileShare.Read,65536,useAsync:true))
            await using(var output=new FileStream(
                            temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,useAsync:true))
            {
                await input.CopyToAsync(output,token);
                await output.FlushAsync(token);
                output.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            File.Move(temporary,destination,overwrite:true);
        }
        finally
        {
            if(File.Exists(temporary))File.Delete(temporary);
        }
    }

    private static async Task<bool> SameBytesAsync(
        string first,string second,CancellationToken token)
    {
        await using var one=new FileStream(
            first,FileMode.Open,FileAccess.Read,FileShare.Read,65536,useAsync:true);
        await using var two=new FileStream(
            second,FileMode.Open,FileAccess.Read,FileShare.Read,65536,useAsync:true);
        // Unequal lengths return false without hashing. Otherwise the two SHA-256 digests are
        // compared.
        return one.Length==two.Length
            && Enumerable.SequenceEqual(await SHA256.HashDataAsync(one,token),
                await SHA256.HashDataAsync(two,token));
    }
}
