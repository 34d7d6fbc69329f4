/*
 * Checks a handover's portable policy and its optional department-access files, and throws
 * InvalidDataException on any mismatch. Validate checks the policy record first, then hands the
 * files to ValidateAccess, then requires that files exist exactly when the mode is
 * AuthoritativeRegistry. ValidateAccess parses access.json twice: first as a raw document to
 * reject duplicate property names, then into typed records under strict options.
 */
using System.IO.Compression;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
namespace LANBEVIA.Core.Services
{
    internal static class ReplacementPcPortablePolicyValidation
    {
        /// <summary>
        /// Web defaults make property matching case-insensitive, and Disallow rejects any JSON
        /// property that the records do not declare.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 32, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
        internal static void Validate(ReplacementPcPortablePolicy? policy, Dictionary<string, byte[]> access)
        {
            // Requires version 1, new reservation claims turned on, a defined access mode and no
            // unknown extra members.
            if (policy is not { Version: 1, RequireNewReservationClaims: true, DepartmentAccess: var mode } || !Enum.IsDefined(mode) || policy.Unknown is { Count: > 0 }) throw new InvalidDataException("Handover has no supported authoritative portable policy. Re-export from the source; existing evidence was not removed.");
            ValidateAccess(access);
            // For example, AuthoritativeRegistry with an empty dictionary throws, and so does any
            // other mode with two files.
            if ((mode == ReplacementPcDepartmentAccessEvidence.AuthoritativeRegistry) != (access.Count != 0)) throw new InvalidDataException("Department-access evidence does not match its captured source policy.");
        }
        internal static void ValidateAccess(Dictionary<string, byte[]>? files)
        {
            // Only two sets pass: an empty one, or exactly access.json plus configured.bin holding
            // the single byte 1. Each file may be at most 8 MiB.
            if (files is null || files.Keys.Any(name => name is not ("access.json" or "configured.bin")) || files.Values.Any(bytes => bytes is null || bytes.Length > 8 * 1024 * 1024) || (files.Count != 0 && (files.Count != 2 || !files.TryGetValue("configured.bin", out var marker) || !marker.SequenceEqual(new byte[] { 1 })))) throw new InvalidDataException("Authoritative device-access registry/marker is missing or unsupported. Handover is blocked, not default-all.");
            // An empty set means there is no registry, so parsing is skipped.
            if (files.Count == 0) return;
            // Device ids must be unique under ordinal comparison, start with an ASCII letter or
            // digit, and use only letters, digits, '.', '_' or '-'. Department ids must be
            // positive and distinct, and AllowAll cannot be combined with any listed department. A
            // JsonException from either parse is rethrown as InvalidDataException.
            try
            { using var document = JsonDocument.Parse(files["access.json"], new() { MaxDepth = 32 }); RejectDuplicates(document.RootElement); var registry = JsonSerializer.Deserialize<Registry>(files["access.json"], Json) ?? throw new InvalidDataException("Empty ACL."); if (registry is not { Version: 1, Devices.Length: <= 256 } || registry.Devices.Any(p => p is null) || registry.Devices.Select(p => p.DeviceId).Distinct(StringComparer.Ordinal).Count() != registry.Devices.Length) throw new InvalidDataException("Invalid device-access registry scope."); foreach (var permission in registry.Devices) { if (string.IsNullOrEmpty(permission.DeviceId) || permission.DeviceId.Length > 128 || !char.IsAsciiLetterOrDigit(permission.DeviceId[0]) || permission.DeviceId.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('.' or '_' or '-')) || permission.DepartmentIds is not { Length: <= 4096 } || permission.DepartmentIds.Any(id => id <= 0) || permission.DepartmentIds.Distinct().Count() != permission.DepartmentIds.Length || (permission.AllowAll && permission.DepartmentIds.Length != 0) || permission.Revision <= 0 || permission.UpdatedAt is null) throw new InvalidDataException("Invalid authoritative device department policy."); }
            }
            catch (JsonException ex) { throw new InvalidDataException("Unsupported or corrupt authoritative device ACL. Existing ACL was retained.", ex); }
        }
        internal static void RejectDuplicates(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                // Names are compared case-insensitively to match the web-default binding, so
                // "deviceId" and "DeviceId" in one object count as duplicates.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in element.EnumerateObject()) { if (!names.Add(property.Name)) throw new InvalidDataException("Duplicate portable policy JSON fields."); RejectDuplicates(property.Value); }
            }
            else if (element.ValueKind == JsonValueKind.Array)
                foreach (var item in element.EnumerateArray()) RejectDuplicates(item);
        }
        private sealed record Registry(int Version, Access[] Devices);
        /// <summary>
        /// When a member is omitted, AllowAll defaults to true, Revision to 0 and UpdatedAt to
        /// null. The last two then fail validation.
        /// </summary>
        private sealed record Access { public string DeviceId { get; init; } = ""; public bool AllowAll { get; init; } = true; public int[] DepartmentIds { get; init; } = []; public long Revision { get; init; } public DateTimeOffset? UpdatedAt { get; init; } }
    }
}
