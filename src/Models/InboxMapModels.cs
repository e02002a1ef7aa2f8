using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FastEdiMistral.Models;

/// <summary>
/// Document pulled from the platform inbox for mapping.
/// </summary>
public sealed class InboxMapDocument
{
    /// <summary>
    /// Defaults to empty rather than null so string comparisons on it never need a null check.
    /// </summary>
    public string PublicId { get; set; } = "";
    public string? SellerBulstat { get; set; }
    public string? SellerTenantKey { get; set; }
    public string SellerName { get; set; } = "";
    public long SellerDocumentNumber { get; set; }
    public List<InboxMapLine> Lines { get; set; } = new();
    public bool RequiresMapping { get; set; }
}

public sealed class InboxMapLine
{
    public int RowNumber { get; set; }
    public string? Barcode { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public string? SellerMeasure { get; set; }
    public decimal Quantity { get; set; }
    public decimal PriceIn { get; set; }
    /// <summary>
    /// Defaults to 0.2, a fraction rather than a percentage, when the incoming line gives no VAT
    /// value.
    /// </summary>
    public decimal VatValue { get; set; } = 0.2m;

    public bool PlatformMapped { get; set; }
    public int? PlatformBuyerGoodId { get; set; }
    public int SellerLocalGoodId { get; set; }
    public string? LotName { get; set; }
    public string? SerialNo { get; set; }
    /// <summary>
    /// Expiry date of the line as text.
    /// </summary>
    public string? EndDate { get; set; }
    /// <summary>
    /// Producer text of the line.
    /// </summary>
    public string? DocumentProducer { get; set; }
}

/// <summary>
/// View-model for one inbox line. Starts unmapped (Selected == null) and is
/// resolved by picking a material or the service-goods row.
/// </summary>
public sealed class MapLineVm : INotifyPropertyChanged
{
    /// <summary>
    /// Seeds the search box with the incoming name so the first search finds likely matches without
    /// typing.
    /// </summary>
    public MapLineVm(InboxMapLine line)
    {
        Source = line;
        SearchText = line.Name ?? "";
    }

    public InboxMapLine Source { get; }
    public int RowNumber => Source.RowNumber;

    public string SellerDisplay
    {
        get
        {
            // The barcode is appended in brackets only when present, so lines without one show
            // just the name.
            return string.IsNullOrWhiteSpace(Source.Barcode) ? Source.Name : Source.Name + "  [" + Source.Barcode + "]";
        }
    }

    public string SellerMeasure => Source.SellerMeasure ?? "";
    public string QuantityDisplay => Source.Quantity.ToString("0.###");
    public string PriceDisplay => Source.PriceIn.ToString("0.000");

    /// <summary>Per-line search text; defaults to the incoming line name.</summary>
    private string _searchText = "";
    public string SearchText
    {
        get { return _searchText; }
        set { if (_searchText != value) { _searchText = value; OnPropertyChanged(); } }
    }

    public ObservableCollection<MaterialRef> SearchResults { get; } = new();

    private MaterialRef? _selected;
    public MaterialRef? Selected
    {
        get { return _selected; }
        set
        {
            // Reference comparison: assigning an equal but different MaterialRef instance still
            // counts as a change.
            if (ReferenceEquals(_selected, value)) return;
            _selected = value;
            if (value != null)
            {
                // Writes the field directly rather than the property, so the UseServiceGood setter
                // does not run and clear Selected again; the change is still announced.
                _useServiceGood = false;
                OnPropertyChanged("UseServiceGood");
            }
            OnPropertyChanged();
            OnPropertyChanged("SelectedDisplay");
            OnPropertyChanged("StatusText");
            OnPropertyChanged("CanConfirm");
        }
    }

    private bool _confirmed;
    public bool Confirmed
    {
        get { return _confirmed; }
        set
        {
            if (_confirmed == value) return;
            _confirmed = value;
            OnPropertyChanged();
            OnPropertyChanged("StatusText");
            OnPropertyChanged("CanConfirm");
        }
    }

    /// <summary>
    /// "Служебна стока" quick action: instead of searching for a material,
    /// route this line through the service-goods row.
    /// Mutually exclusive with Selected — picking a material clears it, and
    /// selecting this clears Selected (see both setters).
    /// </summary>
    private bool _useServiceGood;
    public bool UseServiceGood
    {
        get { return _useServiceGood; }
        set
        {
            if (_useServiceGood == value) return;
            _useServiceGood = value;
            // Clears the field directly for the same reason, then raises Selected so the grid
            // drops the visible choice. Setting false leaves Selected null.
            if (value) _selected = null;
            OnPropertyChanged();
            OnPropertyChanged("Selected");
            OnPropertyChanged("SelectedDisplay");
            OnPropertyChanged("StatusText");
            OnPropertyChanged("CanConfirm");
        }
    }

    /// <summary>
    /// Service-goods wins over Selected; the em dash marks a line with nothing picked.
    /// </summary>
    public string SelectedDisplay => UseServiceGood ? "Служебна стока" : (Selected?.Display ?? "—");

    public string StatusText
    {
        get
        {
            // Confirmed takes priority: a confirmed line reports OK even if its choice changes
            // afterwards.
            if (Confirmed) return UseServiceGood ? "OK · служебна" : "OK · мапнато";
            return (Selected != null || UseServiceGood) ? "избрано" : "чака";
        }
    }

    /// <summary>
    /// False once confirmed, so a line cannot be confirmed twice.
    /// </summary>
    public bool CanConfirm => !Confirmed && (Selected != null || UseServiceGood);
    /// <summary>
    /// Needs both confirmation and a choice; a confirmed line whose choice was later cleared counts
    /// as unresolved again.
    /// </summary>
    public bool IsResolved => Confirmed && (UseServiceGood || Selected != null);

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
