/*
 * Reads a line-per-record JSON audit file through the path policy, turns the newest lines into
 * entries, and either exports them to timestamped CSV or JSON files or counts them per department
 * and signer. Every public method starts from ReadRecentAsync, so all of them share its
 * newest-first order and its 1000-entry cap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

public sealed class AuditLogService
{
    /// <summary>
    /// Shared by every JSON export so output is camelCase and indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly LANBEVIAPathPolicy _paths;

    public AuditLogService(LANBEVIAPathPolicy paths)
    {
        _paths = paths;
    }

    public async Task<IReadOnlyList<AuditLogEntry>> ReadRecentAsync(int count = 100, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.AuditLogPath))
            return Array.Empty<AuditLogEntry>();

        // The whole file is loaded into memory even when only a few entries are wanted.
        var lines = await File.ReadAllLinesAsync(_paths.AuditLogPath, cancellationToken);
        // Reversing puts the last written line first, so the result runs newest to oldest.
        return lines.Reverse()
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Take(Math.Clamp(count, 1, 1000))
            .Select(TryParse)
            .Where(entry => entry is not null)
            .Select(entry => entry!)
            .ToArray();
    }

    public async Task<string> ExportCsvAsync(string folder, CancellationToken cancellationToken = default)
    {
        var entries = await ReadRecentAsync(1000, cancellationToken);
        Directory.CreateDirectory(folder);
        // The name has one-second resolution, so two exports in the same second go to the same
        // path and the later one overwrites the earlier.
        var path = Path.Combine(folder, $"DocGarriLin-audit-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.csv");
        // The hash column holds AuditHash, not the signed file's SHA-256.
        var lines = new List<string> { "signed_at,document,department,signer,file,hash" };
        lines.AddRange(entries.Select(entry => string.Join(",",
            Csv(entry.SignedAt.ToString("O")),
            Csv(entry.OriginalFileName),
            Csv(entry.Department),
            Csv(entry.SignerName),
            Csv(entry.SignedFileName),
            Csv(entry.AuditHash))));
        await File.WriteAllLinesAsync(path, lines, cancellationToken);
        return path;
    }

    public async Task<string> ExportJsonAsync(string folder, int count = 1000, CancellationToken cancellationToken = default)
    {
        var entries = await ReadRecentAsync(count, cancellationToken);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"DocGarriLin-audit-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.json");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(entries, JsonOptions), cancellationToken);
        return path;
    }

    public async Task<AuditLogSummary> CreateSummaryAsync(int count = 1000, CancellationToken cancellationToken = default)
    {
        // When entries is empty, both dictionaries are empty and the count is zero.
        var entries = await ReadRecentAsync(count, cancellationToken);
        // Grouping and the dictionary are both case-insensitive, so names differing only in case
        // are counted together.
        var byDepartment = entries
            .GroupBy(entry => string.IsNullOrWhiteSpace(entry.Department) ? "Unassigned" : entry.Department, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        var bySigner = entries
            .GroupBy(entry => string.IsNullOrWhiteSpace(entry.SignerName) ? "Unknown" : entry.SignerName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        // DefaultIfEmpty keeps Max from throwing on an empty list, which yields MinValue; entries
        // whose signedAt failed to parse also carry MinValue.
        var lastSignedAt = entries.Select(entry => entry.SignedAt).DefaultIfEmpty(DateTimeOffset.MinValue).Max();
        return new AuditLogSummary(entries.Count, byDepartment, bySigner, lastSignedAt);
    }

    /// <summary>
    /// Returns null instead of throwing, so one damaged line only drops itself from the results.
    /// </summary>
    private static AuditLogEntry? TryParse(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;

            // A missing property gives an empty string, but a present non-string value makes
            // GetString throw, which the catch turns into null.
            string Text(string name) =>
                root.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";

            var eventName = Text("event");
            var originalFileName = Text("originalFileName");
            var sector = Text("sector");
            var signerName = Text("signerName");
            // A missing or non-date signedAt becomes MinValue rather than failing the whole entry.
            var signedAt = root.TryGetProperty("signedAt", out var signedAtValue) && signedAtValue.TryGetDateTimeOffset(out var parsed)
                ? parsed
                : DateTimeOffset.MinValue;
            var signedFileName = Text("signedFileName");
            var signedFileSha256 = Text("signedFileSha256");
            var auditHash = Text("auditHash");
            return new AuditLogEntry(eventName, originalFileName, sector, signerName, signedAt, signedFileName, signedFileSha256, auditHash);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Applies CSV quoting: a value with a quote, comma, CR or LF is wrapped in quotes with inner
    /// quotes doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Csv(string? value)
    {
        value ??= "";
        if (!value.Contains('"') && !value.Contains(',') && !value.Contains('\n') && !value.Contains('\r'))
            return value;
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
