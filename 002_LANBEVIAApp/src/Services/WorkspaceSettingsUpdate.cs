/*
 * Copies the shared workspace settings (sector metadata, company texts, logo) from one data set
 * onto another, and compares two data sets on those settings alone. Apply takes remote values for
 * every copied field except the deleted-sector and folder-rename lists, which it merges. Snapshot
 * applies onto an empty data set, so Matches ignores all other fields.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

internal static class WorkspaceSettingsUpdate
{
    internal static LANBEVIADataSet Snapshot(LANBEVIADataSet data) => Apply(new LANBEVIADataSet(), data);

    internal static bool Matches(LANBEVIADataSet left, LANBEVIADataSet right)
    {
        if (!string.Equals(left.LogoImageBase64, right.LogoImageBase64, StringComparison.Ordinal))
            return false;

        // The logo was already compared by ordinal equality, so it is blanked to keep it out of
        // the JSON comparison.
        var leftState = Snapshot(left) with { LogoImageBase64 = "" };
        var rightState = Snapshot(right) with { LogoImageBase64 = "" };
        return JsonNode.DeepEquals(JsonSerializer.SerializeToNode(leftState), JsonSerializer.SerializeToNode(rightState));
    }

    internal static LANBEVIADataSet Apply(LANBEVIADataSet local, LANBEVIADataSet remote) => local with
    {
        SectorNames = remote.SectorNames,
        SectorVisibility = remote.SectorVisibility,
        SectorParents = remote.SectorParents,
        SectorIcons = remote.SectorIcons,
        SectorTileColors = DepartmentTileColorPolicy.NormalizeMap(remote.SectorTileColors),
        DeletedSectorIds = local.DeletedSectorIds.Concat(remote.DeletedSectorIds).Distinct().ToArray(),
        DepartmentFolderRenames = local.DepartmentFolderRenames.Concat(remote.DepartmentFolderRenames).DistinctBy(item => item.Id).ToArray(),
        CompanyName = remote.CompanyName,
        SigningConfirmationText = remote.SigningConfirmationText,
        CheckboxConfirmationText = remote.CheckboxConfirmationText,
        TabletHeaderText = remote.TabletHeaderText,
        LogoFileName = remote.LogoFileName,
        LogoImageBase64 = remote.LogoImageBase64
    };
}
