namespace FastEdiMistral.Models;

/// <summary>
/// One of the user's own companies.
/// </summary>
public sealed class MyCompanyRef
{
    /// <summary>
    /// Id is a long while LocationId is an int; the two are separate keys.
    /// </summary>
    public long Id { get; init; }
    public int LocationId { get; init; }
    public string Name { get; init; } = "";
    public string Eik { get; init; } = "";
    public string? VatNum { get; init; }
    public bool IsDefault { get; init; }
}
