/*
 * Builds a customer setup checklist from the dataset, the LAN and cloud sync services, the current
 * UI culture and the update settings. It turns six checks into named steps and one overall pass
 * flag. Nothing is stored, so each call reads the live state again.
 */
using Microsoft.Maui.Networking;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed class CustomerSetupModeService(AppSettingsService settings,
    CloudSyncService cloudSync, LanSyncService lanSync)
{
    public CustomerSetupStatus CreateStatus(LANBEVIADataSet data, bool samplePdfSigned)
    {
        var sectorsReady = data.SectorNames.Count > 0;
        var outputReady = !string.IsNullOrWhiteSpace(data.SignedRootFolder);
        // Sync counts as ready in three cases: the device is the LAN hub, a peer address is set
        // and the peer is connected at the current UTC time, or working cloud routing is enabled
        // and cloud sync is configured. The step's detail says "LAN ready" even when only the
        // cloud branch passed.
        var syncReady = lanSync.IsHub ||
            (lanSync.HasPeerAddress && lanSync.PeerStatus.IsConnected(DateTimeOffset.UtcNow)) ||
            (AppSyncRoutingPolicy.WorkingCloudEnabled && cloudSync.IsConfigured);
        var languageReady = !string.IsNullOrWhiteSpace(Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
        // The update step shows the effective endpoint as its detail, even when that endpoint is
        // blank.
        var updateReady = !string.IsNullOrWhiteSpace(settings.EffectiveUpdateEndpoint);
        var steps = new[]
        {
            new CustomerSetupStep("Output folder", outputReady,
                outputReady ? data.SignedRootFolder : "Choose where signed PDFs are saved."),
            new CustomerSetupStep("Departments", sectorsReady,
                sectorsReady ? $"{data.SectorNames.Count} configured" : "Create at least one department."),
            new CustomerSetupStep("Sync", syncReady, syncReady ? "LAN ready" : "Pair tablets with the PC through LAN."),
            new CustomerSetupStep("Language", languageReady,
                languageReady ? Thread.CurrentThread.CurrentUICulture.DisplayName : "Choose English, Deutsch, or Magyar."),
            new CustomerSetupStep("Update source", updateReady, settings.EffectiveUpdateEndpoint),
            new CustomerSetupStep("Test signature", samplePdfSigned,
                samplePdfSigned ? "Sample PDF signed" : "Sign one sample PDF before production use.")
        };
        // Setup counts as complete only when all six steps pass, so one failed step keeps the flag
        // false.
        return new CustomerSetupStatus(steps, steps.All(step => step.Passed));
    }
}
