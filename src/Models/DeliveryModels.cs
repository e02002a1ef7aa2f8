using System;
using System.Collections.Generic;

namespace FastEdiMistral.Models;

/// <summary>
/// One delivery line going up to the platform.
/// </summary>
public sealed class DeliveryLineDraft
{
    /// <summary>
    /// Null when the line does not point at a catalog material, for example a service-goods line.
    /// </summary>
    public int? MaterialCode { get; set; }
    public string? Barcode { get; set; }
    public string? Name { get; set; }
    public decimal Qty { get; set; }
    public decimal PriceWithVat { get; set; }
    public decimal PriceWoVat { get; set; }

    /// <summary>
    /// True when the line goes through the service-goods row instead of a catalog material.
    /// </summary>
    public bool UseServiceGood { get; set; }

    /// <summary>Free-text note for the line.</summary>
    public string? RowNote { get; set; }

    /// <summary>Batch / best-before / serial number of the line.</summary>
    public string? Batch { get; set; }
    public DateTime? BestBefore { get; set; }
    public string? SerialNum { get; set; }

    /// <summary>
    /// Producer text for the line.
    /// </summary>
    public string? DocumentProducer { get; set; }
}

/// <summary>
/// Header of a delivery going up to the platform; every field but Lines may be null until filled,
/// and Lines starts empty, never null.
/// </summary>
public sealed class DeliveryHeaderDraft
{
    public string? PublicId { get; set; }
    public long? DocumentNum { get; set; }
    public DateTime? DocumentDate { get; set; }
    public int? PartnerNum { get; set; }
    public string? Note { get; set; }
    public List<DeliveryLineDraft> Lines { get; set; } = new();
}
