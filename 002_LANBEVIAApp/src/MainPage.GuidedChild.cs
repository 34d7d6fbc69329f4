/*
 * Helpers for the main page: one shows a modal child page, waits for the task that reports its
 * result, then takes the page down again. Another reads an OAuth client from the first candidate
 * JSON file that has the expected Google shape. The last saves an edited signature area unless the
 * stored copy is locked, takes an undo snapshot first, then refreshes the editor view.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using LANBEVIA.Core.Models;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private async Task<T> ShowGuidedChildPageAsync<T>(ContentPage page, Task<T> completion, Action cancel, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        await Navigation.PushModalAsync(page);
        // If the token is cancelled while the page is open, cancel is queued on the UI dispatcher
        // rather than run on the thread that cancelled.
        using (token.Register(() => Dispatcher.Dispatch(cancel)))
        {
            try
            {
                T result = await completion;
                // A completed result is still discarded if cancellation arrived before this point.
                token.ThrowIfCancellationRequested();
                return result;
            }
            finally
            {
                // Runs on success as well as on failure, so cancel is also called after a normal
                // completion.
                cancel();
                if (Navigation.ModalStack.Contains(page))
                {
                    // The page is popped only if it is the top modal, and an exception thrown here
                    // replaces any result or earlier exception.
                    if ((object)Navigation.ModalStack.LastOrDefault() != page)
                    {
                        throw new InvalidOperationException("A guided child page is still covered by another modal owner.");
                    }
                    await Navigation.PopModalAsync();
                }
            }
        }
    }

    private static async Task<MainPage.GoogleOAuthClient> LoadGoogleOAuthClientAsync()
    {
        // Each path is tried in order, and read, access or parse errors just move on to the next
        // one; null means no file qualified.
        foreach (string path in MainPage.GoogleOAuthClientCandidatePaths())
        {
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }
                await using FileStream stream = File.OpenRead(path);
                using JsonDocument document = await JsonDocument.ParseAsync(stream);
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("installed", out JsonElement installed) || installed.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                string clientId = installed.TryGetProperty("client_id", out JsonElement idElement) ? idElement.GetString() : "";
                // A missing client_secret becomes an empty string, and a JSON null is turned into
                // an empty string when the client is built.
                string clientSecret = installed.TryGetProperty("client_secret", out JsonElement secretElement) ? secretElement.GetString() : "";
                if (!string.IsNullOrWhiteSpace(clientId)
                    && clientId.EndsWith(".apps.googleusercontent.com", StringComparison.Ordinal)
                    && installed.TryGetProperty("auth_uri", out JsonElement authUri)
                    && authUri.GetString() == "https://accounts.google.com/o/oauth2/auth"
                    && installed.TryGetProperty("token_uri", out JsonElement tokenUri)
                    && tokenUri.GetString() == "https://oauth2.googleapis.com/token")
                {
                    return new MainPage.GoogleOAuthClient(clientId, clientSecret ?? "");
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
            }
        }
        return null;
    }

    private async Task UpdateSignatureAreaAsync(SignatureArea area, bool allowLocked)
    {
        LANBEVIADocument selectedDocument = _selectedDocument;
        // The lock check uses the stored area with the same Id, not the incoming copy.
        SignatureArea existingArea = selectedDocument == null ? null : selectedDocument.Areas.FirstOrDefault(item => item.Id == area.Id);
        if (!allowLocked && existingArea?.IsLocked == true)
        {
            MessageLabel.Text = EditorLockedFieldMessageText();
            return;
        }
        // The snapshot is taken before saving so undo returns to the state before the edit.
        PushEditorUndoSnapshot();
        await SaveFieldAsync(_selectedDocument.Id, area);
        _selectedAreaId = area.Id;
        MessageLabel.Text = Texts.AreaUpdatedMessage;
        RedrawSignatureAreas();
        UpdateAreaPageSummary();
        ScheduleEditorSync();
    }
}
