/*
 * Holds one incoming invoice's header data for the inbox lists and builds its one-line list text
 * from the seller, document number and line count.
 */
using System;

namespace FastEdiMistral.Models;

/// <summary>
/// View-model for one incoming invoice in the inbox lists.
/// </summary>
public sealed class InboxItemVm
{
    public string PublicId { get; set; } = "";
    public string SellerName { get; set; } = "";
    public string? SellerBulstat { get; set; }
    public int SellerDocumentNumber { get; set; }
    public int LineCount { get; set; }
    public string Status { get; set; } = "";
    public bool RequiresClaim { get; set; }
    public bool RequiresMapping { get; set; }
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>
    /// Picks one of three formats in a fixed order. A claim requirement wins even for ids with the
    /// checked prefix, which is compared case-insensitively. Only prefixed ids get the cart marker
    /// and a suffix chosen by RequiresMapping. For example, a prefixed id with RequiresClaim false
    /// and RequiresMapping true gets the mapping suffix.
    /// </summary>
    public string Display
    {
        get
        {
            if (RequiresClaim)
                return "⏳ " + SellerName + " · док. " + SellerDocumentNumber + " · редове " + LineCount + " · чака „За мен“";
            if (PublicId.StartsWith("metro:", StringComparison.OrdinalIgnoreCase))
                return "🛒 " + SellerName + " · фактура " + SellerDocumentNumber + " · редове " + LineCount +
                       (RequiresMapping ? " · нуждае се от мапване" : " · готова");
            return SellerName + " · док. " + SellerDocumentNumber + " · редове " + LineCount;
        }
    }
}
