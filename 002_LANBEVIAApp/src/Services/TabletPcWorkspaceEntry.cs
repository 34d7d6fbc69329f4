/*
 * Immutable record pairing a workspace identifier with its display name.
 */
using System;

namespace LANBEVIA.App.Services
{
    public sealed record TabletPcWorkspaceEntry(
        Guid Id,
        string Name);
}
