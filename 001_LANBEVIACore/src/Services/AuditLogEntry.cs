/*
 * Two immutable records carry audit data: an entry describes one signing event with its file and
 * hash fields, and a summary holds per-department and per-signer counts and the latest signing
 * time.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

public sealed record AuditLogEntry(
    string Event,
    string OriginalFileName,
    string Department,
    string SignerName,
    DateTimeOffset SignedAt,
    string SignedFileName,
    string SignedFileSha256,
    string AuditHash);

public sealed record AuditLogSummary(
    int EntryCount,
    IReadOnlyDictionary<string, int> ByDepartment,
    IReadOnlyDictionary<string, int> BySigner,
    DateTimeOffset LatestSignedAt);
