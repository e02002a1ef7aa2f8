/*
 * Init-only drafts for two outbound documents, an order and a sales invoice. Each has a header
 * with partner number, name and bulstat, and a list of lines carrying material code, name,
 * measure, quantity, a price and a VAT percent.
 */
using System;
using System.Collections.Generic;

namespace FastEdiMistral.Models;

/// <summary>
/// Outbound order to a supplier.
/// </summary>
public sealed class OutboundOrderDraft
{
    public int RequestNum { get; init; }
    public DateTime RequestDate { get; init; }
    /// <summary>
    /// Nullable, unlike RequestDate, so an order draft can leave the delivery date unset.
    /// </summary>
    public DateTime? DeliveryDate { get; init; }
    public int PartnerNum { get; init; }
    public string PartnerName { get; init; } = "";
    public string PartnerBulstat { get; init; } = "";
    /// <summary>
    /// Each draft gets its own list. Init-only stops the list from being replaced after
    /// construction, but lines can still be added to it.
    /// </summary>
    public List<OutboundOrderLine> Lines { get; init; } = new();
}

public sealed class OutboundOrderLine
{
    public int MaterialCode { get; init; }
    public string Name { get; init; } = "";
    public string Measure { get; init; } = "";
    public decimal Qty { get; init; }
    public decimal Price { get; init; }
    public string? Barcode { get; init; }
    public decimal VatPercent { get; init; }
}

/// <summary>
/// Outbound sales invoice.
/// </summary>
public sealed class OutboundSaleDraft
{
    /// <summary>
    /// InvoiceId and InvoiceNum are separate values, and nothing in this type keeps them related.
    /// </summary>
    public int InvoiceId { get; init; }
    public int InvoiceNum { get; init; }
    public DateTime InvoiceDate { get; init; }
    public int PartnerNum { get; init; }
    public string PartnerName { get; init; } = "";
    public string PartnerBulstat { get; init; } = "";
    public List<OutboundSaleLine> Lines { get; init; } = new();
}

public sealed class OutboundSaleLine
{
    public int MaterialCode { get; init; }
    public string Name { get; init; } = "";
    public string Measure { get; init; } = "";
    public decimal Qty { get; init; }
    /// <summary>
    /// Net price and VAT percent are stored apart, and no gross amount is computed here. A consumer
    /// would derive it, so 10.00 at 20 gives 12.00.
    /// </summary>
    public decimal SalePriceNet { get; init; }
    public decimal VatPercent { get; init; }
    public string? Barcode { get; init; }
}
