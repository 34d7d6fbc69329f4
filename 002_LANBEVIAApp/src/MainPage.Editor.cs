/*
 * Rebuilds a document's signature areas from a snapshot: it awaits pending field work, deletes
 * every current area through the workflow, saves the snapshot, then redraws and schedules an
 * editor sync.
 */
using LANBEVIA.Core.Models;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public partial class MainPage
{
    // Replaces the selected document's areas with a saved snapshot and keeps
    // the selected area when the snapshot still holds it.
    private async Task RestoreAreaSnapshotAsync(IReadOnlyList<SignatureArea> snapshot)
    {
        await WaitForFieldSavesAsync();
        await PrepareFieldDeletionAsync();
        if (_selectedDocument is null)
            return;

        var documentId = _selectedDocument.Id;
        // ToArray copies the list first, since each DeleteAreaAsync call replaces
        // _selectedDocument with the updated document.
        foreach (var area in _selectedDocument.Areas.ToArray())
            _selectedDocument = await _workflow.DeleteAreaAsync(documentId, area.Id, default);
        await SaveFieldsAsync(documentId, snapshot);
        // An id not found in the snapshot falls back to the document's preferred area.
        _selectedAreaId = snapshot.FirstOrDefault(area => area.Id == _selectedAreaId)?.Id
            ?? PreferredAreaIdForDocument(_selectedDocument);
        RedrawSignatureAreas();
        UpdateAreaPageSummary();
        ScheduleEditorSync();
    }
}
