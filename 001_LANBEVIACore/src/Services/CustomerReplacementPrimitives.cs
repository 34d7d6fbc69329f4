/*
 * Declares the department-access evidence kinds and the states of a replacement PC hub, each
 * starting at 0.
 */
namespace LANBEVIA.Core.Services;

public enum ReplacementPcDepartmentAccessEvidence
{
    SourceLegacyDefaultAll,
    AuthoritativeRegistry
}

public enum ReplacementPcHubState
{
    Unconfigured,
    DestinationPrepared,
    RetirementPending,
    Retired,
    ImportPending,
    Imported,
    Activated
}
