/*
 * Returns true only when steps 1, 2, 4, 5 and 7 are marked ready; null or missing counts as not
 * ready.
 */
namespace LANBEVIA.App.Services;

public static class SetupWizardReadiness
{
    public static bool RequiredStepsReady(IReadOnlyDictionary<int, bool> status)
        => status is not null && new[] { 1, 2, 4, 5, 7 }
            .All(step => status.TryGetValue(step, out var ready) && ready);
}
