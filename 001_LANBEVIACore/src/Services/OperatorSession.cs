namespace LANBEVIA.Core.Services;

/// <summary>Two-step operator replacement. The old name remains authoritative until Change succeeds.</summary>
public sealed class OperatorSession
{
    public string Name { get; private set; } = "";

    public void Change(string name)
    {
        // The length limit applies to the trimmed name, so surrounding spaces neither count nor
        // get stored; when validation fails the current Name stays as it was.
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 120)
            throw new InvalidOperationException("Enter an operator name.");
        Name = name.Trim();
    }

    /// <summary>
    /// The empty string marks that no operator is signed in.
    /// </summary>
    public void End() => Name = "";
}
