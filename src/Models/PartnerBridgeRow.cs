/*
 * Holds one partner's seller identifiers and builds its list text from them.
 */
namespace FastEdiMistral.Models;

/// <summary>
/// One partner row with its bridge state.
/// </summary>
public sealed class PartnerBridgeRow
{
    public int Id { get; set; }
    public string SellerName { get; set; } = "";
    public string SellerTenantKey { get; set; } = "";
    public string SellerBulstat { get; set; } = "";
    public int SellerLocalPartnerId { get; set; }

    /// <summary>
    /// Falls back in order: name plus bulstat, then name, then tenant key. Whitespace counts as
    /// missing, so an empty name with a blank bulstat shows the key.
    /// </summary>
    public string Display
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SellerBulstat)) return SellerName + " (" + SellerBulstat + ")";
            if (!string.IsNullOrWhiteSpace(SellerName)) return SellerName;
            return SellerTenantKey;
        }
    }
}
