/*
 * Two severity levels: Warning as 0 and Blocker as 1.
 */
namespace LANBEVIA.App;

public enum QualitySeverity
{
    Warning = 0,
    Blocker = 1,
}
