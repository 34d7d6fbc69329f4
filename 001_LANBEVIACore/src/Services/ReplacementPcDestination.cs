namespace LANBEVIA.Core.Services;

/// <summary>
/// A prepared replacement computer: its stable installation identity and its
/// separate output root.
/// </summary>
public sealed record ReplacementPcDestination(Guid InstallationId, string OutputRoot);
