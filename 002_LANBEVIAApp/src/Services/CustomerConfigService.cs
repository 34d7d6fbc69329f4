using System.Collections.Concurrent;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed class CustomerConfigService
{
    private const int SectorOptionCount = 50;
    private const string SectorPreferencePrefix = "lanbevia.sector.";
    private const string LanguagePreferenceKey = "lanbevia.language";

    private readonly JsonDocumentStore _store;
    private readonly LanSyncService _lanSync;
    private readonly CloudSyncService _cloudSync;
    private readonly AppSettingsService _settings;
    private readonly TemplateService _templates;

    public CustomerConfigService(
        JsonDocumentStore store,
        LanSyncService lanSync,
        CloudSyncService cloudSync,
        AppSettingsService settings,
        TemplateService templates)
    {
        _store = store;
        _lanSync = lanSync;
        _cloudSync = cloudSync;
        _settings = settings;
        _templates = templates;
    }

    /// <summary>
    /// Default export leaves secrets out: pairing code becomes "" and the cloud access token null,
    /// and SecretsRemoved is written as true.
    /// </summary>
    public async Task<string> ExportAsync(CancellationToken cancellationToken = default)
        => await ExportAsync(includeSecrets: false, cancellationToken);

    public async Task<string> ExportAsync(bool includeSecrets, CancellationToken cancellationToken = default)
    {
        var config = await BuildConfigAsync(includeSecrets, cancellationToken);
        var path = Path.Combine(
            FileSystem.CacheDirectory,
            $"DocGarriLin-config-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.json");
        await File.WriteAllTextAsync(
            path,
            JsonSerializer.Serialize(config, new JsonSerializerOptions(JsonOptions) { WriteIndented = true }),
            cancellationToken);
        return path;
    }

    public async Task<string> CreateSetupPayloadAsync(
        bool includeSecrets = false,
        CancellationToken cancellationToken = default)
    {
        var config = await BuildConfigAsync(includeSecrets, cancellationToken);
        return JsonSerializer.Serialize(config, JsonOptions);
    }

    public async Task ImportAsync(string path, CancellationToken cancellationToken = default)
    {
        // Any missing-sectors or malformed JSON failure from ReadConfigAsync throws here, before
        // any preference, setting or store value has been touched.
        await using var stream = File.OpenRead(path);
        var payload = await ReadConfigAsync(stream, cancellationToken);

        // Sector names are also mirrored into per-id preferences; ids present on the device but
        // absent from the payload keep their old preference entry.
        foreach (var (id, name) in payload.Sectors)
        {
            Preferences.Default.Set(SectorPreferencePrefix + id, name);
        }

        // On WinUI the peer address is always cleared rather than taken from the payload.
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            _lanSync.PeerAddress = "";
        }
        else
        {
            _lanSync.PeerAddress = payload.LanPeerAddress;
        }

        _lanSync.PairingCode = payload.SecretsRemoved ? _lanSync.PairingCode : payload.LanPairingCode;
        // Cloud values are applied only while working cloud is enabled; otherwise the device keeps
        // its current endpoint, token, provider and app key.
        if (AppSyncRoutingPolicy.WorkingCloudEnabled)
        {
            _cloudSync.Endpoint = payload.CloudEndpoint;
            // A payload exported without secrets has a null token, so this import keeps any token
            // the device already held.
            _cloudSync.AccessToken = payload.SecretsRemoved
                ? _cloudSync.AccessToken
                : payload.CloudAccessToken ?? "";
            _settings.CloudProvider = payload.CloudProvider;
            _settings.DropboxAppKey = payload.DropboxAppKey ?? "";
        }

        // Unlike the guarded fields below, these settings are overwritten unconditionally from the
        // payload.
        _settings.AppearanceMode = payload.AppearanceMode;
        _settings.Role = payload.Role;
        _settings.AutomaticBackupEnabled = payload.AutomaticBackupEnabled;
        _settings.KioskModeEnabled = payload.KioskModeEnabled;
        // CRITICAL: older payloads omit LanguageCode. Do not let that
        // lossy payload erase the configured user interface language.
        if (!string.IsNullOrWhiteSpace(payload.LanguageCode))
        {
            Preferences.Default.Set(LanguagePreferenceKey, payload.LanguageCode);
        }
        // CRITICAL: older QR codes have no update endpoint. Do not erase
        // a previously configured endpoint in that case.
        if (!string.IsNullOrWhiteSpace(payload.UpdateEndpoint))
        {
            _settings.UpdateEndpoint = payload.UpdateEndpoint;
        }
        // CRITICAL: older QR codes have no channel. The update endpoint is
        // the durable signal used to restore the channel.
        _settings.ReleaseChannel = AppSettingsService.RestoreReleaseChannel(
            payload.ReleaseChannel, payload.UpdateEndpoint);
        // CRITICAL DATA RETENTION: never overwrite an explicit setting with
        // zero or a negative number.
        if (payload.CloudRetentionDays > 0)
        {
            _settings.CloudRetentionDays = payload.CloudRetentionDays;
        }

        // The stored set is loaded first so that every field the payload leaves null can fall back
        // to the value already on the device.
        var current = await _store.LoadAsync(cancellationToken);
        await _store.SaveAsync(current with
        {
            SignedRootFolder = payload.SignedRootFolder,
            LogoFileName = payload.LogoFileName,
            // LOGO CRITICAL: every import path must transport the image bytes.
            // File names are only labels.
            LogoImageBase64 = payload.LogoImageBase64,
            TabletHeaderText = payload.TabletHeaderText,
            // CRITICAL: company details are restored only when the exported
            // payload contains them. SigningConfirmationText deliberately has
            // no fallback to CompanyName.
            CompanyName = payload.CompanyName ?? current.CompanyName,
            // Untrusted import values still get the normal validation.
            SigningConfirmationText = payload.SigningConfirmationText is null
                ? current.SigningConfirmationText
                : DocumentStatementPolicy.ValidateSetting(payload.SigningConfirmationText),
            CheckboxConfirmationText = payload.CheckboxConfirmationText is null
                ? current.CheckboxConfirmationText
                : DocumentStatementPolicy.ValidateSetting(payload.CheckboxConfirmationText),
            // `??`: files exported by older builds carry no visibility,
            // color, parent, icon, or deletion data. Keep the existing value
            // instead; names/templates are still restored from them.
            SectorVisibility = payload.SectorVisibility ?? current.SectorVisibility,
            SectorNames = payload.Sectors,
            SectorParents = payload.SectorParents ?? current.SectorParents,
            SectorIcons = payload.SectorIcons ?? current.SectorIcons,
            // Normalize imported color strings.
            SectorTileColors = DepartmentTileColorPolicy.NormalizeMap(
                payload.SectorTileColors ?? current.SectorTileColors),
            DeletedSectorIds = payload.DeletedSectorIds ?? current.DeletedSectorIds
        }, cancellationToken);
        // Templates are replaced only after the store save succeeds, so a failed save leaves the
        // old templates in place.
        _templates.ReplaceTemplates(payload.Templates);
        // A payload without department templates replaces them with an empty list, which removes
        // any the device held.
        _templates.ReplaceDepartmentTemplates(payload.DepartmentTemplates ?? []);
    }

    /// <summary>
    /// Reads the store once per export, so the payload reflects a single snapshot of the stored
    /// set.
    /// </summary>
    private async Task<CustomerConfig> BuildConfigAsync(
        bool includeSecrets,
        CancellationToken cancellationToken)
    {
        var set = await _store.LoadAsync(cancellationToken);

        // LanPeerAddress and DropboxAppKey are always exported, independent of includeSecrets.
        return new CustomerConfig(
            ExportedAt: DateTimeOffset.Now,
            Sectors: set.SectorNames,
            SectorVisibility: set.SectorVisibility,
            SignedRootFolder: set.SignedRootFolder,
            LogoFileName: set.LogoFileName,
            LogoImageBase64: set.LogoImageBase64,
            TabletHeaderText: set.TabletHeaderText,
            LanguageCode: Preferences.Default.Get(LanguagePreferenceKey, "en"),
            AppearanceMode: _settings.AppearanceMode,
            LanPeerAddress: _lanSync.PeerAddress,
            LanPairingCode: includeSecrets ? _lanSync.PairingCode : "",
            // LICENSING: never export an inactive credential.
            CloudEndpoint: AppSyncRoutingPolicy.WorkingCloudEnabled ? _cloudSync.Endpoint : "",
            CloudAccessToken: AppSyncRoutingPolicy.WorkingCloudEnabled && includeSecrets
                ? _cloudSync.AccessToken
                : null,
            CloudProvider: _settings.CloudProvider,
            DropboxAppKey: _settings.DropboxAppKey,
            Role: _settings.Role,
            AutomaticBackupEnabled: _settings.AutomaticBackupEnabled,
            Templates: _templates.LoadTemplates(),
            DepartmentTemplates: _templates.LoadDepartmentTemplates(),
            KioskModeEnabled: _settings.KioskModeEnabled,
            CloudRetentionDays: _settings.CloudRetentionDays,
            UpdateEndpoint: _settings.UpdateEndpoint,
            SecretsRemoved: !includeSecrets,
            ReleaseChannel: _settings.ReleaseChannel,
            SectorParents: set.SectorParents,
            DeletedSectorIds: set.DeletedSectorIds,
            SectorIcons: set.SectorIcons,
            CompanyName: set.CompanyName,
            SigningConfirmationText: set.SigningConfirmationText,
            CheckboxConfirmationText: set.CheckboxConfirmationText,
            SectorTileColors: set.SectorTileColors);
    }

    /// <summary>
    /// Parameters without defaults must be present in every payload; those with defaults may be
    /// absent, and the defaults decide what import keeps or overwrites.
    /// </summary>
    internal sealed record CustomerConfig(
        DateTimeOffset ExportedAt,
        IReadOnlyDictionary<int, string> Sectors,
        IReadOnlyDictionary<int, bool> SectorVisibility,
        string SignedRootFolder,
        string LogoFileName,
        string LogoImageBase64,
        string TabletHeaderText,
        string LanguageCode,
        string AppearanceMode,
        string LanPeerAddress,
        string LanPairingCode,
        string CloudEndpoint,
        string? CloudAccessToken,
        string CloudProvider,
        string DropboxAppKey,
        string Role,
        bool AutomaticBackupEnabled,
        IReadOnlyList<DocumentAreaTemplate> Templates,
        IReadOnlyList<DepartmentTemplate>? DepartmentTemplates = null,
        bool KioskModeEnabled = false,
        int CloudRetentionDays = 90,
        string UpdateEndpoint = "",
        bool SecretsRemoved = false,
        string? ReleaseChannel = null,
        // `= null` defaults (matching DepartmentTemplates above) keep
        // pre-hierarchy call sites and payloads compiling/deserializing.
        IReadOnlyDictionary<int, int>? SectorParents = null,
        IReadOnlyList<int>? DeletedSectorIds = null,
        IReadOnlyDictionary<int, DepartmentIconKind>? SectorIcons = null,
        // `= null` defaults: legacy payloads carry no company/statement
        // fields.
        string? CompanyName = null,
        string? SigningConfirmationText = null,
        string? CheckboxConfirmationText = null,
        // `= null` default: legacy/stale payloads carry no color
        // data; keep the existing local colors rather than wiping them
        // (null means "unknown", not "no color for everyone").
        IReadOnlyDictionary<int, string>? SectorTileColors = null);

    /// <summary>
    /// Shared by ImportAsync and any other reader of a payload; a null document or one without
    /// Sectors is rejected with InvalidOperationException.
    /// </summary>
    internal static async Task<CustomerConfig> ReadConfigAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        var config = await JsonSerializer.DeserializeAsync<CustomerConfig>(
            stream, JsonOptions, cancellationToken);
        if (config?.Sectors is null)
            throw new InvalidOperationException("Invalid DocGarriLin configuration: department settings are missing.");
        return config;
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so exported files
    /// and setup payloads round-trip through the same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
