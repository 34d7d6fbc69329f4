/*
 * Keeps one signing draft per document as a JSON file named by the document id, protected on
 * write. One semaphore serialises reads, saves and deletes on a store instance, and
 * RunExclusiveAsync holds that same lock around caller work. Reads return only drafts matching the
 * document and revision that are under seven days old.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using System.Text.Json;

namespace LANBEVIA.Core.Services;

public sealed record SigningDraft(
    Guid DocumentId,
    string Revision,
    SignatureConfirmation Confirmation,
    DateTimeOffset SavedAt)
{
    /// <summary>
    /// Defaults to true, so a stored draft without this property reads back as approved.
    /// </summary>
    public bool InkQualityApproved { get; init; } = true;
}

public sealed class SigningDraftStore
{
    private readonly string folder;
    private readonly ILocalDataProtector _protector;

    public SigningDraftStore(string folder) : this(folder, NoOpLocalDataProtector.Instance) { }

    public SigningDraftStore(string folder, ILocalDataProtector protector)
    {
        this.folder = folder;
        _protector = protector;
    }

    /// <summary>
    /// The gate is not reentrant: the operation must not call ReadAsync, SaveAsync or DeleteAsync
    /// on this store, or it waits on itself.
    /// </summary>
    public async Task RunExclusiveAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try { await operation(cancellationToken); }
        finally { _gate.Release(); }
    }

    private string PathFor(Guid id) => Path.Combine(folder, $"{id:N}.json");

    public async Task<SigningDraft?> ReadAsync(Guid id, string revision)
    {
        await _gate.WaitAsync();
        try
        {
            string path = PathFor(id);
            if (!File.Exists(path)) return null;
            try
            {
                byte[] data = await File.ReadAllBytesAsync(path);
                // Only protected bytes are unprotected, so plain JSON files are read as they are.
                if (_protector.IsProtected(data)) data = _protector.Unprotect(data);
                SigningDraft? draft = JsonSerializer.Deserialize<SigningDraft>(data);
                // The age check is strict, so a draft saved seven or more days ago returns null.
                return draft is { DocumentId: var documentId } && documentId == id
                    && draft.Revision == revision && draft.SavedAt > DateTimeOffset.UtcNow.AddDays(-7)
                    ? draft : null;
            }
            catch (JsonException) { return null; }
        }
        finally { _gate.Release(); }
    }

    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task SaveAsync(SigningDraft draft)
    {
        await _gate.WaitAsync();
        string path = PathFor(draft.DocumentId);
        string temporary = path + ".tmp";
        try
        {
            Directory.CreateDirectory(folder);
            await File.WriteAllBytesAsync(temporary, _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(draft)));
            // The existing draft is replaced only after the new one is fully written to the
            // temporary file.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Cleanup errors are ignored, so the gate is still released after a failed write or
            // move.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            finally { _gate.Release(); }
        }
    }

    public async Task DeleteAsync(Guid id)
    {
        await _gate.WaitAsync();
        try { File.Delete(PathFor(id)); }
        finally { _gate.Release(); }
    }
}
