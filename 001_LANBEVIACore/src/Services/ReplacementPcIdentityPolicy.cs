/*
 * Validates, copies and compares a map that must hold exactly five fixed keys, and checks that a
 * target profile holds only empty values for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace LANBEVIA.Core.Services;

/// <summary>Closed LAN identity transfer contract: no cloud or administrator data.</summary>
public static class ReplacementPcIdentityPolicy
{
    public static IReadOnlyList<string> Keys { get; } = Array.AsReadOnly(new[] { "garrilin.device.id", "garrilin.lan.device.key", "garrilin.lan.pairing", "garrilin.lan.pairing.approvalToken", "garrilin.lan.approved.devices" });

    /// <summary>
    /// Throws on any extra, missing or null entry, or when value lengths total more than
    /// 8*1024*1024 characters; otherwise returns a copy with ordinal key matching.
    /// </summary>
    internal static Dictionary<string, string> Copy(IReadOnlyDictionary<string, string> values)
    { if(values.Count!=Keys.Count || values.Keys.Any(key=>!Keys.Contains(key)) || Keys.Any(key=>!values.ContainsKey(key) || values[key]==null) || values.Values.Sum(value=>(long)value.Length)>8*1024*1024)throw new InvalidDataException("Handover identity must contain exactly the LAN identity allowlist. Cloud and administrator credentials are excluded."); return values.ToDictionary(pair=>pair.Key,pair=>pair.Value,StringComparer.Ordinal); }
    internal static bool Equal(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
    {
        // Only allowlisted keys are compared, so other entries are ignored; a key missing from
        // either side returns false.
        foreach (var key in Keys) { if (!left.TryGetValue(key, out var a) || !right.TryGetValue(key, out var b) || a != b) return false; }
        return true;
    }
    /// <summary>
    /// Copy validates first, so malformed input throws InvalidDataException before the emptiness
    /// check; five keys mapped to empty strings pass.
    /// </summary>
    internal static void RequireEmpty(IReadOnlyDictionary<string, string> values) { if (Copy(values).Values.Any(value => value.Length > 0)) throw new InvalidOperationException("Replacement profile already has LAN credentials. Use a fresh profile; credentials will not be overwritten."); }
}
