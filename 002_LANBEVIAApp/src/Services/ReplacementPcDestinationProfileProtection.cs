/*
 * Builds data protectors for destination profiles whose encryption key lives in secure storage
 * under the location's key name. A key may be written once only: a save re-reads the stored value,
 * accepts the same value again, refuses a different one, and writes only when nothing is stored.
 * Secure-storage calls are waited on for at most two seconds.
 */
using System.Collections.Concurrent;
using LANBEVIA.Core.Services;
namespace LANBEVIA.App.Services;

public static class ReplacementPcDestinationProfileProtection
{
    /// <summary>
    /// There is one lock object per key name, shared by every protector this process creates, so
    /// parallel saves of the same key run one at a time. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> KeyGates = new(StringComparer.Ordinal);
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    public static MauiLocalDataProtector Create(ReplacementPcDestinationProfileLocation location) => Create(
        location,
        async key => await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(key),
        (key, value) => Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(key, value));

    public static MauiLocalDataProtector Create(
        ReplacementPcDestinationProfileLocation location,
        Func<string, Task<string?>> readSecure,
        Func<string, string, Task> writeSecure)
    {
        ReplacementPcDestinationProfileService.ValidateLocation(location);
        ArgumentNullException.ThrowIfNull(readSecure);
        ArgumentNullException.ThrowIfNull(writeSecure);
        var name = location.LocalDataKeyName;
        var gate = KeyGates.GetOrAdd(name, _ => new object());
        return new MauiLocalDataProtector(() => MauiLocalDataProtector.ReadKeyValue(
            async () => await readSecure(name),
            () => "",
            Timeout), value =>
        {
            lock (gate)
            {
                // The key is read again inside the lock, so two saves cannot both see an empty
                // slot and write.
                var current = MauiLocalDataProtector.ReadKeyValue(async () => await readSecure(name), () => "", Timeout);
                if (current.Length != 0)
                {
                    if (!string.Equals(current, value, StringComparison.Ordinal)) throw new IOException("A different profile encryption key already exists. It will not be overwritten.");
                    return;
                }
                // The timed-out wait does not cancel the write; it throws while the write may
                // still be running.
                if (!Task.Run(async () => { await writeSecure(name, value).ConfigureAwait(false); }).Wait(Timeout)) throw new IOException("Profile secure storage did not finish saving. Preparation remains incomplete.");
            }
        });
    }
}
