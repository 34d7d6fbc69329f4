using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

/// <summary>Validates durable parent links separately from physical folder paths.</summary>
public static class DepartmentHierarchy
{
    /// <summary>Restores one missing standard department name before relationship retargeting.</summary>
    /// <returns>The original or repaired data set.</returns>
    public static LANBEVIADataSet RequireDepartment(LANBEVIADataSet data, int id)
    {
        // Zero is reserved for "no parent", so it and any tombstoned identifier are rejected
        // before any repair is attempted.
        if (id <= 0 || data.DeletedSectorIds.Contains(id))
            throw new InvalidOperationException("The department no longer exists. Refresh and try again.");
        if (data.SectorNames.ContainsKey(id))
            return data;
        // Only the fifty predefined identifiers can be recreated with a generated name; any other
        // missing identifier is a real deletion.
        if (id is >= 1 and <= 50)
        {
            // The dictionary is copied so the caller's data set is left unchanged and a new record
            // is returned with the repaired name.
            var names = data.SectorNames.ToDictionary(pair => pair.Key, pair => pair.Value);
            names[id] = $"Department {id}";
            return data with { SectorNames = names };
        }
        throw new InvalidOperationException("The department no longer exists. Refresh and try again.");
    }

    /// <summary>Returns whether a folder path is a department or a descendant.</summary>
    public static bool IsWithin(string path, string parent) =>
        string.Equals(path, parent, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Gets the final department path segment.</summary>
    /// <returns>The final portion of <paramref name="path"/>.</returns>
    public static string LeafName(string path) => path.Split('/').Last();

    /// <summary>Returns a department parent, or zero for a top-level department.</summary>
    public static int Parent(LANBEVIADataSet data, int id) => data.SectorParents.GetValueOrDefault(id);

    /// <summary>Returns whether a logical parent currently has room for a child level.</summary>
    /// <returns><see langword="true"/> when children may be added.</returns>
    public static bool CanAddChildren(LANBEVIADataSet data, int id) =>
        id == 0 || (!data.DeletedSectorIds.Contains(id) && Parent(data, id) == 0);

    /// <summary>Finds a department's opaque top-level parent.</summary>
    public static int Root(LANBEVIADataSet data, int id)
    {
        var visited = new HashSet<int>();
        // A missing parent entry reads as zero, so the walk stops at the first node without a
        // stored parent.
        while (Parent(data, id) is var parent && parent != 0)
        {
            // An identifier met twice means the parent links loop, which would otherwise spin
            // forever.
            if (!visited.Add(id))
                throw new InvalidOperationException("The department hierarchy contains a cycle.");
            id = parent;
        }
        return id;
    }

    /// <summary>Returns direct subdepartments in the dynamic, persisted selection order.</summary>
    /// <remarks><paramref name="legacySlots"/> is only used for top-level departments.</remarks>
    /// <returns>Displayed child identifiers in order.</returns>
    public static IReadOnlyList<int> DisplayedChildren(LANBEVIADataSet data, int parent, int legacySlots = 0) =>
        parent == 0 ? Children(data, 0, legacySlots)
            : CanAddChildren(data, parent) ? Subtree(data, parent).Skip(1).ToArray() : [];

    /// <summary>Checks browser-visible length before a durable cycle-safe placement transaction.</summary>
    /// <returns><see langword="true"/> when the subtree stays within the administration depth limit.</returns>
    public static bool CanPlace(LANBEVIADataSet data, int id, int parent)
    {
        // Only the top level or an undeleted top-level department may take children, which caps
        // the tree at two levels.
        if (!CanAddChildren(data, parent))
            return false;
        var subtree = Subtree(data, id);
        // Placing a node under its own descendant would create a cycle.
        if (subtree.Contains(parent))
            return false;
        // Depth is counted relative to the moved node; Subtree yields parents before children, so
        // each parent's depth is already known.
        var depths = new Dictionary<int, int> { [id] = 1 };
        foreach (var descendant in subtree.Skip(1))
            depths[descendant] = depths[Parent(data, descendant)] + 1;
        // For example, a root with one child has a depth of 2, so it fits only at the top level,
        // since 2 + 1 under a parent exceeds 2.
        return depths.Values.Max() + (parent == 0 ? 0 : 1) <= 2;
    }

    /// <summary>Returns the root-relative department display name.</summary>
    /// <returns>Nested names joined with spaces and slashes.</returns>
    /// <remarks>Custom legacy departments may omit their root record, so their stored nested paths remain displayable.</remarks>
    public static string DisplayName(LANBEVIADataSet data, int id, string path)
    {
        var rootId = Root(data, id);
        // A path is shortened only when it really starts with the stored root name; otherwise only
        // its last segment is shown.
        return rootId != id && data.SectorNames.TryGetValue(rootId, out var root) &&
            path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase) ?
            path[(root.Length + 1)..].Replace("/", " / ", StringComparison.Ordinal) : LeafName(path);
    }

    /// <summary>Returns a dynamic child department's clicked/display number within a parent.</summary>
    /// <returns>The one-based position using the same order as <see cref="DisplayedChildren"/>.</returns>
    public static int DisplayNumber(LANBEVIADataSet data, int id, int parent)
    {
        if (parent == 0)
        {
            // Top-level standard departments retain their fifty predefined browser
            // positions. The first custom root can therefore safely use visible index 51,
            // even when stable custom root identifiers are not sequential.
            return id <= 50 ? id : 50 + Children(data, 0).Count(root => root is > 50 && root <= id);
        }
        // The position is one-based and follows the same order as DisplayedChildren, so numbers
        // match what is shown.
        var children = DisplayedChildren(data, parent);
        for (var index = 0; index < children.Count; index++) if (children[index] == id) return index + 1;
        throw new ArgumentException("The subdepartment is not in this department.", nameof(id));
    }

    /// <summary>Checks a department and all ancestors for administrator visibility.</summary>
    public static bool IsVisible(LANBEVIADataSet data, int id)
    {
        var visited = new HashSet<int>();
        for (var current = id; current > 0; current = Parent(data, current))
        {
            // A revisited node, a deleted node or a hidden node makes the department invisible;
            // missing visibility defaults to shown.
            if (!visited.Add(current) || data.DeletedSectorIds.Contains(current) ||
                !data.SectorVisibility.GetValueOrDefault(current, true))
                return false;
        }
        return true;
    }

    /// <summary>Returns direct children ordered as hidden predefined shortcuts followed by dynamic records.</summary>
    public static IReadOnlyList<int> Children(LANBEVIADataSet data, int parent, int legacySlots = 0) =>
        data.SectorNames.Keys.Concat(Enumerable.Range(1, legacySlots)).Distinct()
            .Where(id => !data.DeletedSectorIds.Contains(id) && Parent(data, id) == parent)
            .Order().ToArray();

    /// <summary>Returns a node and all descendants deterministically.</summary>
    /// <returns>Identifiers with the requested node first.</returns>
    public static IReadOnlyList<int> Subtree(LANBEVIADataSet data, int id)
    {
        var result = new List<int>();
        var pending = new Stack<int>();
        pending.Push(id);
        while (pending.TryPop(out var current))
        {
            // Seeing a node again means the parent links contain a cycle, so the method throws
            // instead of looping.
            if (result.Contains(current))
                throw new InvalidOperationException("The department hierarchy contains a cycle.");
            result.Add(current);
            // Children are pushed in reverse so they pop in ascending order, giving a
            // deterministic pre-order.
            foreach (var child in Children(data, current).Reverse()) pending.Push(child);
        }
        return result;
    }

    /// <summary>Validates one new department path segment.</summary>
    /// <returns>The trimmed valid segment.</returns>
    public static string ValidateName(string name)
    {
        name = name.Trim();
        // The name must survive path sanitising unchanged, so characters the path policy would
        // alter are refused rather than silently rewritten.
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(['/', '\\']) >= 0 ||
            !string.Equals(LANBEVIAPathPolicy.SanitizePathSegment(name), name, StringComparison.Ordinal))
            throw new ArgumentException("Enter a folder-safe department name without slashes.");
        return name;
    }
}
