/*
 * Holds two delegates that read and compare-exchange the remembered field defaults for a given
 * signature area kind.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

public sealed record SettingsHistoryRememberedFieldPreferences(
    Func<SignatureAreaKind, CancellationToken, Task<SettingsHistoryFieldDefaults>> ReadAsync,
    Func<SignatureAreaKind, SettingsHistoryFieldDefaults, SettingsHistoryFieldDefaults, CancellationToken, Task<bool>> CompareExchangeAsync);
