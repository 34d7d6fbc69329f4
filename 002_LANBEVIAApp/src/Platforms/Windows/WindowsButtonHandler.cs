/*
 * Windows button handler that drops property updates while no native view exists, so the base
 * ButtonHandler mapping only runs once PlatformView is set.
 */
using Microsoft.Maui.Handlers;

namespace LANBEVIA.App.Platforms.Windows;

public sealed class WindowsButtonHandler : ButtonHandler
{
    public override void UpdateValue(string property)
    {
        if (!WindowsButtonLifecyclePolicy.ShouldUpdate(this))
            return;
        base.UpdateValue(property);
    }
}

internal static class WindowsButtonLifecyclePolicy
{
    internal static bool ShouldUpdate(Microsoft.Maui.IElementHandler handler) => handler.PlatformView is not null;
}
