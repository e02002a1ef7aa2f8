/*
 * Loads the partner mappings for the current receiving site from the platform, lets the user
 * filter and mark rows, and unlinks the marked ones in one request. LoadAsync fills `_allRows`
 * sorted by seller name. ApplyPartnerFilter copies the matching subset into the grid-bound
 * `_rows`, and both lists share the same row objects, so marks survive filtering. `_busy` blocks
 * refresh and removal while an unlink runs. A successful unlink reports its counts and reloads,
 * which creates new rows with no marks.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using FastEdiMistral.Models;
using FastEdiMistral.Services;

namespace FastEdiMistral;

/// <summary>
/// Премахва мапнати партньори за текущия приемащ обект.
/// </summary>
public partial class RemovePartnerMappingsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly PlatformMappingClient _api = new();
    /// <summary>
    /// The full fetched list. `_rows` holds only the filtered view the grid shows.
    /// </summary>
    private readonly List<SelectableBridgeRow> _allRows = new();
    private readonly ObservableCollection<SelectableBridgeRow> _rows = new();
    /// <summary>
    /// Set only during Remove_Click. LoadAsync itself does not check or set it.
    /// </summary>
    private bool _busy;

    public RemovePartnerMappingsWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        BridgesGrid.ItemsSource = _rows;
        Loaded += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    private async Task LoadAsync()
    {
        StatusText.Text = "Зареждане…";
        var (ok, err, list) = await _api.FetchPartnerBridgesAsync(_settings).ConfigureAwait(true);

        // The rows are cleared before checking `ok`, so a failed fetch leaves an empty grid rather
        // than stale mappings.
        _allRows.Clear();
        if (!ok)
        {
            // The filter runs first to empty the grid, and the error text then overwrites the
            // status it writes.
            ApplyPartnerFilter();
            StatusText.Text = err ?? "Грешка.";
            MessageBox.Show(this, err ?? "Неуспешно зареждане.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        foreach (var b in list.OrderBy(x => x.SellerName, StringComparer.CurrentCultureIgnoreCase))
            _allRows.Add(new SelectableBridgeRow(b));

        ApplyPartnerFilter();
    }

    private void PartnerSearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyPartnerFilter();

    private void ApplyPartnerFilter()
    {
        // Every token must match at least one field, as decided by CatalogTextSearch.AnyContains:
        // AND across tokens, OR across fields. The local partner ID takes part only when it is
        // positive. An empty search shows all rows.
        var tokens = CatalogTextSearch.Tokens(PartnerSearchBox.Text?.Trim() ?? "");
        IEnumerable<SelectableBridgeRow> q = _allRows;

        if (tokens.Count > 0)
        {
            q = _allRows.Where(r =>
            {
                var fields = new[]
                {
                    r.SellerName,
                    r.SellerBulstat,
                    r.SellerTenantKey,
                    r.SellerLocalPartnerId > 0 ? r.SellerLocalPartnerId.ToString() : "",
                };
                return tokens.All(t => CatalogTextSearch.AnyContains(fields, t));
            });
        }

        var view = q.ToList();
        _rows.Clear();
        foreach (var v in view)
            _rows.Add(v);

        // The count covers all rows, including those hidden by the filter. Remove_Click also
        // collects from `_allRows`, so hidden marked rows are removed too.
        var markedTotal = _allRows.Count(r => r.IsSelected);
        if (_allRows.Count == 0)
        {
            StatusText.Text = "Няма мапнати партньори за този обект.";
            return;
        }

        StatusText.Text = tokens.Count == 0
            ? $"Мапнати партньори: {_allRows.Count}." + (markedTotal > 0 ? $" Маркирани: {markedTotal}." : "")
            : $"Показани: {_rows.Count} от {_allRows.Count}." + (markedTotal > 0 ? $" Маркирани: {markedTotal}." : "");
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        await LoadAsync().ConfigureAwait(true);
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        // Distinct guards against a repeated Id being sent twice.
        var selectedIds = _allRows.Where(r => r.IsSelected).Select(r => r.Id).Distinct().ToList();
        if (selectedIds.Count == 0)
        {
            MessageBox.Show(this, "Маркирайте поне един партньор.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The default button is No, so pressing Enter cancels.
        var confirm = MessageBox.Show(
            this,
            $"Да се премахне ли мапването за {selectedIds.Count} партньор(а)?\n\n"
            + "Неприети доставки към този обект ще се върнат за избор при всички копия със същия ЕИК.",
            Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
            return;

        // The finally block resets the flag on failure, on an early return and on success alike.
        _busy = true;
        StatusText.Text = "Премахване…";
        try
        {
            var (ok, err, unlinked, fixedCount) =
                await _api.UnlinkPartnerBridgesAsync(_settings, selectedIds).ConfigureAwait(true);
            if (!ok)
            {
                StatusText.Text = err ?? "Грешка.";
                MessageBox.Show(this, err ?? "Неуспешно премахване.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show(
                this,
                $"Премахнати връзки: {unlinked}. Върнати за избор доставки: {fixedCount}.",
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Reloading builds new row objects, so all marks are cleared after a removal.
            await LoadAsync().ConfigureAwait(true);
        }
        finally
        {
            _busy = false;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Copies the mapping fields once. Only IsSelected changes afterwards, and it raises
    /// PropertyChanged so the grid checkbox and the marked count stay consistent.
    /// </summary>
    private sealed class SelectableBridgeRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public SelectableBridgeRow(PartnerBridgeRow b)
        {
            Id = b.Id;
            SellerName = b.SellerName;
            SellerBulstat = b.SellerBulstat;
            SellerTenantKey = b.SellerTenantKey;
            SellerLocalPartnerId = b.SellerLocalPartnerId;
        }

        public int Id { get; }
        public string SellerName { get; }
        public string SellerBulstat { get; }
        public string SellerTenantKey { get; }
        public int SellerLocalPartnerId { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
