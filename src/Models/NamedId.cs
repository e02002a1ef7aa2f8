namespace FastEdiMistral.Models;

/// <summary>
/// Generic id + name pair for dropdowns.
/// </summary>
public sealed class NamedId
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// Shows only the id when the name is blank, so an entry never renders as an empty line.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Name) ? Id.ToString() : $"{Id} — {Name}";
}
