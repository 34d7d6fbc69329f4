/*
 * Groups async folder and file pickers, each returning a path or null.
 */
namespace LANBEVIA.App;

public sealed record ReplacementPcFilePickers(
    Func<string, CancellationToken, Task<string?>> Folder,
    Func<CancellationToken, Task<string?>> OpenFile);
