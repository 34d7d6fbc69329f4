/*
 * Helpers for area confirmation and department names, plus two routines that close the current
 * modal and reopen the workflow test or diagnostics page.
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
    /// <summary>
    /// False when the document has no confirmations; true if any one covers the area.
    /// </summary>
    private static bool AreaIsConfirmed(LANBEVIADocument selected, SignatureArea area) =>
        selected.Confirmations.Any(confirmation => ConfirmationCoversArea(selected, confirmation, area.Id));

    private bool IsOutsideDefaultDepartment(string name) =>
        !DepartmentName(name).StartsWith(DefaultDepartmentPrefix(), StringComparison.OrdinalIgnoreCase);

    private async Task ReturnToWorkflowTestAsync()
    {
        // Changes are flushed and the list refreshed, keeping the selected document, before the
        // modal closes.
        await FlushWhenOnlineAsync(true, true, default);
        await RefreshAsync(_selectedDocument?.Id, false);
        await Navigation.PopModalAsync();
        await OpenWorkflowTestAsync();
    }

    private async Task ReturnToDiagnosticsAsync()
    {
        await Navigation.PopModalAsync();
        await OpenDiagnosticsAsync();
    }
}
