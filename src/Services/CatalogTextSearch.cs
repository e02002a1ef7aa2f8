namespace FastEdiMistral.Services;

/// <summary>
/// Търсене по думи в текстовите полета на списъците.
/// </summary>
public static class CatalogTextSearch
{
    /// <summary>
    /// The text split on white space, e.g. "  ООД  123 " gives "ООД" and "123"; none for blank text.
    /// </summary>
    public static IReadOnlyList<string> Tokens(string? text) =>
        (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// True when some field holds the token, case ignored; null fields hold nothing.
    /// </summary>
    public static bool AnyContains(IEnumerable<string?> fields, string token) =>
        fields.Any(f => f != null && f.Contains(token, StringComparison.CurrentCultureIgnoreCase));
}
