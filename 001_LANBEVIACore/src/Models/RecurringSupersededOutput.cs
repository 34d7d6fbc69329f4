namespace LANBEVIA.Core.Models;

/// <summary>
/// An output file that was replaced and moved to an archive.
/// </summary>
/// <param name="Path">Path of the replaced output.</param>
/// <param name="Hash">Hash of the replaced output.</param>
/// <param name="ArchiveRoot">Archive root the output was moved to.</param>
public sealed record RecurringSupersededOutput(string Path, string Hash, string ArchiveRoot);
