/*
 * Init-only catalog records for a material picker: materials with prices, storage and location ids
 * and barcodes, and categories with id, number, name and path. A container pairs both lists. The
 * records hold no logic beyond derived display text.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace FastEdiMistral.Models;

public sealed class MaterialRef
{
    public int MaterialCode { get; init; }
    public string Name { get; init; } = "";
    public string Measure { get; init; } = "";
    public string CategoryPath { get; init; } = "";
    public int StorageId { get; init; }
    public int LocationId { get; init; }
    public decimal LastDeliveryPrice { get; init; }
    public decimal LastDeliveryPriceWoTax { get; init; }
    public decimal SalePrice { get; init; }
    public decimal SalePriceWoVat { get; init; }
    public string? Barcode { get; init; }
    public string BarcodesBlob { get; init; } = "";

    // DataGrid-friendly.
    public string Display => $"{MaterialCode} — {Name}";
    /// <summary>
    /// Uses two fixed decimals in the current culture, so 12.5 shows as "12.50" or "12,50"
    /// depending on the culture.
    /// </summary>
    public string SalePriceDisplay => SalePrice.ToString("0.00");
    public string CodeDisplay => MaterialCode.ToString();

    /// <summary>
    /// Returns Display so that controls rendering the object as text show "code — name".
    /// </summary>
    public override string ToString() => Display;
}

public sealed class CategoryRef
{
    public int Id { get; init; }
    public int Num { get; init; }
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public string FullName { get; init; } = "";
}

/// <summary>
/// Snapshot of categories and materials for the material picker's search + filter UI.
/// </summary>
public sealed class MaterialPickerCatalog
{
    /// <summary>
    /// Both lists default to empty arrays, so a catalog built without them enumerates as empty
    /// instead of null.
    /// </summary>
    public IReadOnlyList<CategoryRef> Categories { get; init; } = System.Array.Empty<CategoryRef>();
    public IReadOnlyList<MaterialRef> Materials { get; init; } = System.Array.Empty<MaterialRef>();
}
