namespace FastEdiMistral.Models;

/// <summary>
/// Link between a buyer-side good and a seller-side good, with display names
/// and codes of both sides.
/// </summary>
public sealed class ProductLinkRow
{
    /// <summary>
    /// Pairs one good id from each side; the names and codes are for display only and play no part
    /// in the link.
    /// </summary>
    public int BuyerLocalGoodId { get; set; }
    public int SellerLocalGoodId { get; set; }
    public string BuyerName { get; set; } = "";
    public string BuyerCode { get; set; } = "";
    public string SellerName { get; set; } = "";
    public string SellerCode { get; set; } = "";
}
