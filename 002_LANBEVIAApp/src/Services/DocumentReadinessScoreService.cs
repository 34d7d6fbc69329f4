/*
 * Scores a document's readiness by passing it and the dataset to the core analyzer. The options
 * come from the app: today's local date, the tablet-release setting, the output folder state,
 * cloud sync availability and current internet access.
 */
using Microsoft.Maui.Networking;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed class DocumentReadinessScoreService(AppSettingsService settings, CloudSyncService cloudSync)
{
    /// <summary>
    /// The output detail holds the folder path when one is set, otherwise a missing-folder message.
    /// The third option is always true.
    /// </summary>
    public DocumentReadinessResult Analyze(LANBEVIADocument document, LANBEVIADataSet data) =>
        DocumentReadinessAnalyzer.Analyze(document, data, new DocumentReadinessOptions(
            DateOnly.FromDateTime(DateTime.Now),
            settings.RequireTabletRelease, true,
            !string.IsNullOrWhiteSpace(data.SignedRootFolder),
            string.IsNullOrWhiteSpace(data.SignedRootFolder) ? "Output folder is missing." : data.SignedRootFolder,
            AppSyncRoutingPolicy.WorkingCloudEnabled && cloudSync.IsConfigured,
            Connectivity.Current.NetworkAccess == NetworkAccess.Internet));
}
