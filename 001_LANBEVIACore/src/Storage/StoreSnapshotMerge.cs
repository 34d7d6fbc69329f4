/*
 * Performs a three-way JSON merge of a caller's edit against the store's current state, using the
 * snapshot the caller started from as the common base. Objects are merged key by key and arrays
 * item by item, recursing with a path string that tracks position. The root sectorVisibility
 * object and timestamp fields have special handling. Any other change made on both sides throws
 * StoreConflictException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace LANBEVIA.Core.Storage;

public static class StoreSnapshotMerge
{
    /// <summary>
    /// A null result means the value is absent; callers drop it rather than writing a JSON null.
    /// </summary>
    public static JsonNode? Merge(JsonNode? baseline, JsonNode? incoming, JsonNode? latest, string path = "")
    {
        // If the caller changed nothing here, the store's current value wins.
        if (JsonNode.DeepEquals(baseline, incoming))
            return latest?.DeepClone();
        // If only the caller changed this value, or both made the same change, the caller's value
        // wins. This also covers deletions: a null incoming that the other side left alone returns
        // null and is removed.
        if (JsonNode.DeepEquals(baseline, latest) || JsonNode.DeepEquals(incoming, latest))
            return incoming?.DeepClone();

        if (baseline is JsonObject baseObject && incoming is JsonObject incomingObject && latest is JsonObject latestObject)
        {
            var merged = new JsonObject();
            var keys = baseObject.Select(p => p.Key)
                .Concat(incomingObject.Select(p => p.Key))
                .Concat(latestObject.Select(p => p.Key))
                .Distinct();
            foreach (var key in keys)
            {
                JsonNode? value;
                // The path is empty only at the top level, so only a root sectorVisibility object
                // gets the visibility rules.
                if (path.Length == 0 && key == "sectorVisibility"
                    && baseObject[key] is JsonObject baseVisibility
                    && incomingObject[key] is JsonObject incomingVisibility
                    && latestObject[key] is JsonObject latestVisibility)
                    value = MergeVisibility(baseVisibility, incomingVisibility, latestVisibility);
                else
                    value = Merge(baseObject[key], incomingObject[key], latestObject[key], path + "." + key);
                if (value is not null)
                    merged[key] = value;
            }
            return merged;
        }

        // Arrays merge by item identity only when every item in all three has a key; otherwise a
        // conflicting array falls through to the conflict throw.
        if (baseline is JsonArray baseArray && incoming is JsonArray incomingArray && latest is JsonArray latestArray
            && baseArray.Concat(incomingArray).Concat(latestArray).All(n => ItemKey(n) is not null))
        {
            // If two items share a key, the last one is kept.
            static Dictionary<string, JsonNode?> ByKey(JsonArray items) =>
                items.GroupBy(n => ItemKey(n)!).ToDictionary(g => g.Key, g => g.Last());

            var baseItems = ByKey(baseArray);
            var incomingItems = ByKey(incomingArray);
            var latestItems = ByKey(latestArray);
            var merged = new JsonArray();
            // Items present in latest keep their order, then new incoming items follow, then items
            // that only the baseline still has.
            foreach (var key in latestItems.Keys.Concat(incomingItems.Keys).Concat(baseItems.Keys).Distinct())
            {
                baseItems.TryGetValue(key, out var baseItem);
                incomingItems.TryGetValue(key, out var incomingItem);
                latestItems.TryGetValue(key, out var latestItem);
                var value = Merge(baseItem, incomingItem, latestItem, path + "[" + key + "]");
                if (value is not null)
                    merged.Add(value);
            }
            return merged;
        }

        // For these timestamp fields a conflict is settled by taking the later time, provided both
        // sides parse as dates.
        if (path.EndsWith(".updatedAt", StringComparison.Ordinal)
            || path.EndsWith(".receivedAt", StringComparison.Ordinal)
            || path.EndsWith(".outputSavedAt", StringComparison.Ordinal))
        {
            if (DateTimeOffset.TryParse(incoming?.ToString(), out var incomingTime)
                && DateTimeOffset.TryParse(latest?.ToString(), out var latestTime))
                return (incomingTime > latestTime ? incoming : latest)?.DeepClone();
        }

        throw new StoreConflictException("The document changed while saving (" + path + "). Reload and retry.");
    }

    private static JsonObject MergeVisibility(JsonObject baseline, JsonObject incoming, JsonObject latest)
    {
        var merged = new JsonObject();
        var keys = baseline.Select(p => p.Key)
            .Concat(incoming.Select(p => p.Key))
            .Concat(latest.Select(p => p.Key))
            .Distinct();
        foreach (var key in keys)
        {
            // The default applies only to canonical positive integer keys, so "3" qualifies but
            // "03", "0" and "-3" do not, and only when no side holds a non-boolean value there.
            var useDefault = int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                && number > 0
                && key == number.ToString(CultureInfo.InvariantCulture)
                && IsBooleanOrAbsent(baseline, key)
                && IsBooleanOrAbsent(incoming, key)
                && IsBooleanOrAbsent(latest, key);

            // An absent flag counts as true. If the base lacks "3", incoming sets it to true and
            // latest lacks it, all three read true and no conflict arises.
            JsonNode? ValueOf(JsonObject values) =>
                !useDefault || values.ContainsKey(key) ? values[key] : JsonValue.Create(true);

            var value = Merge(ValueOf(baseline), ValueOf(incoming), ValueOf(latest), ".sectorVisibility." + key);
            if (value is not null)
                merged[key] = value;
        }
        return merged;
    }

    private static bool IsBooleanOrAbsent(JsonObject values, string key)
    {
        if (!values.ContainsKey(key))
            return true;
        return values[key] is JsonValue value && value.TryGetValue<bool>(out _);
    }

    internal static string? ItemKey(JsonNode? node)
    {
        // A non-object item is keyed by its JSON text, so equal primitives collapse into one item;
        // a null item yields null, which disables keyed merging.
        if (node is not JsonObject item)
            return node?.ToJsonString();
        var key = item["id"]?.ToString();
        if (key is null)
        {
            // Without id or queueItemId an object has no key. Otherwise the queue item,
            // destination and payload hash together identify the item.
            if (item["queueItemId"] is null)
                return null;
            key = item["queueItemId"]?.ToString() + "|" + item["destination"]?.ToString() + "|" + item["payloadHash"]?.ToString();
        }
        return key;
    }
}

/// <summary>
/// Deriving from IOException lets callers that already handle save I/O failures also catch
/// conflicts.
/// </summary>
public sealed class StoreConflictException : IOException
{
    public StoreConflictException(string message) : base(message)
    {
    }
}
