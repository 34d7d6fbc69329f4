/*
 * Asks repeatedly for a signer's name until the user cancels or enters at least two non-space
 * characters, prefilling each retry with the rejected entry.
 */
namespace LANBEVIA.App.Services;

internal static class SigningNamePrompt
{
    internal static async Task<string?> RequestAsync(
        Func<string, Task<string?>> prompt,
        Func<Task> showRequired,
        string? restoredName = null)
    {
        while (true)
        {
            var name = await prompt(restoredName ?? "");
            if (name is null || name.Trim().Length >= 2)
                return name?.Trim();
            await showRequired();
            restoredName = name;
        }
    }
}
