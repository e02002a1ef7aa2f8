/*
 * Shows the notices kept by LocalNoticeStore, newest first, and lets the user send a titled
 * message with a validity in days to a platform peer. The constructor binds the notice list and
 * the peer combo to observable collections and loads notices at once. Peers load asynchronously
 * after the window is shown. Selecting a notice fills the detail pane and marks it read.
 * `_lookupTarget` holds the peer last resolved by the combo or by a lookup, and sending reuses it
 * only when its key matches the target ID. A successful send clears the body and reloads the
 * peers.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using FastEdiMistral.Services;

namespace FastEdiMistral;

public partial class MessagesWindow : Window
{
    /// <summary>
    /// Passed to every PlatformPeerClient call, which uses it for the platform connection and to
    /// check whether that connection is configured.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly PlatformPeerClient _peers = new();
    private readonly ObservableCollection<NoticeVm> _items = new();
    private readonly ObservableCollection<PeerRow> _peerRows = new();
    /// <summary>
    /// Set by a combo selection or a successful lookup. Lookup_Click clears it before its request,
    /// so a failed lookup leaves no earlier peer behind.
    /// </summary>
    private PeerPartnerInfo? _lookupTarget;

    public MessagesWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        LstMessages.ItemsSource = _items;
        CmbPeers.ItemsSource = _peerRows;
        Reload();
        // ConfigureAwait(true) keeps the continuation on the UI thread, so LoadPeersAsync can
        // write to controls after awaiting.
        Loaded += async (_, _) => await LoadPeersAsync().ConfigureAwait(true);
    }

    private void Reload()
    {
        // Expired notices are purged before loading, so they never reach the list.
        LocalNoticeStore.PurgeExpired();
        _items.Clear();
        // Newest received comes first, and ties go to the higher Id. Two notices received at the
        // same moment with Id 5 and Id 7 list as 7, then 5.
        foreach (var n in LocalNoticeStore.Load()
                     .OrderByDescending(x => x.ReceivedAtUtc)
                     .ThenByDescending(x => x.Id))
            _items.Add(NoticeVm.From(n));

        // Setting SelectedIndex raises LstMessages_SelectionChanged, so the top notice is shown
        // and marked read. An empty store shows placeholder text instead.
        if (_items.Count > 0 && LstMessages.SelectedItem == null)
            LstMessages.SelectedIndex = 0;
        else if (_items.Count == 0)
        {
            TxtMeta.Text = "";
            TxtBody.Text = "Няма запазени съобщения.";
        }
    }

    private async Task LoadPeersAsync()
    {
        // Rows are cleared before the configuration check, so an unconfigured client shows no
        // stale peers.
        _peerRows.Clear();
        if (!_peers.IsConfigured(_settings))
        {
            TxtSendStatus.Text = "Конфигурирайте URL и API ключ към платформата в Настройки.";
            return;
        }

        try
        {
            var list = await _peers.ListPeersAsync(_settings).ConfigureAwait(true);
            foreach (var p in list)
                _peerRows.Add(PeerRow.From(p));
            // With zero peers the status asks the user to enter an ID and check it. Otherwise it
            // shows the peer count.
            TxtSendStatus.Text = list.Count == 0
                ? "Няма мапнати партньори — въведете ID и натиснете „Провери“."
                : $"Мапнати партньори: {list.Count}";
        }
        catch (Exception ex)
        {
            // Any failure from the client ends up only as status text and does not propagate out
            // of the Loaded handler.
            TxtSendStatus.Text = ex.Message;
        }
    }

    private void LstMessages_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // No selection, for example after Reload clears the items, empties the detail pane.
        if (LstMessages.SelectedItem is not NoticeVm vm)
        {
            TxtMeta.Text = "";
            TxtBody.Text = "";
            return;
        }

        // The read flag is stored first, then set on the view model. Its PropertyChanged event
        // updates the bound list row.
        LocalNoticeStore.MarkRead(vm.Id);
        vm.IsRead = true;

        // A blank sender gets a fallback label. The expiry part is appended only when the notice
        // has one.
        var from = string.IsNullOrWhiteSpace(vm.FromName) ? "Платформа / админ" : vm.FromName;
        TxtMeta.Text = $"От: {from}  ·  Получено: {vm.ReceivedLabel}"
                     + (string.IsNullOrWhiteSpace(vm.ExpiresAtUtc) ? "" : $"  ·  Валидно до: {vm.ExpiresAtUtc}");
        TxtBody.Text = vm.Body;
    }

    private void CmbPeers_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbPeers.SelectedItem is not PeerRow row)
            return;
        // A combo pick fills the ID box and the lookup target straight from the cached row, with
        // no network call.
        TxtPeerId.Text = row.Key;
        _lookupTarget = row.Info;
        TxtLookupResult.Text = row.Display;
    }

    private async void Lookup_Click(object sender, RoutedEventArgs e)
    {
        TxtLookupResult.Text = "Проверка…";
        _lookupTarget = null;
        try
        {
            // On success the ID box is replaced with the key returned by the platform, so
            // Send_Click's comparison matches this peer.
            var p = await _peers.LookupAsync(_settings, TxtPeerId.Text).ConfigureAwait(true);
            if (p == null)
            {
                TxtLookupResult.Text = "Няма партньор с този ID.";
                return;
            }

            _lookupTarget = p;
            TxtLookupResult.Text = p.ToString();
            TxtPeerId.Text = p.Key;
        }
        catch (Exception ex)
        {
            TxtLookupResult.Text = ex.Message;
        }
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // The typed ID is the target; a combo selection is used only when the ID box is blank.
        var targetKey = TxtPeerId.Text.Trim();
        if (CmbPeers.SelectedItem is PeerRow row && string.IsNullOrWhiteSpace(TxtPeerId.Text))
            targetKey = row.Key;

        if (string.IsNullOrWhiteSpace(targetKey))
        {
            TxtSendStatus.Text = "Изберете партньор или въведете ID.";
            return;
        }

        // The cached peer is reused only when its key equals the target ignoring case; typing "ab"
        // after looking up "AB" needs no new request. Any other key triggers a fresh lookup, which
        // overwrites `_lookupTarget` even when it returns null.
        if (_lookupTarget == null
            || !string.Equals(_lookupTarget.Key, targetKey, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                _lookupTarget = await _peers.LookupAsync(_settings, targetKey).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                TxtSendStatus.Text = ex.Message;
                return;
            }

            if (_lookupTarget == null)
            {
                TxtSendStatus.Text = "Няма партньор с този ID.";
                return;
            }

            TxtLookupResult.Text = _lookupTarget.ToString();
        }

        var title = TxtSendTitle.Text.Trim();
        var msg = TxtSendBody.Text.Trim();
        if (title.Length == 0 || msg.Length == 0)
        {
            TxtSendStatus.Text = "Попълнете заглавие и текст.";
            return;
        }

        // A non-numeric value or one below 1 falls back to 10. For example, "0" or "x" both send
        // 10 days.
        if (!int.TryParse(TxtValidityDays.Text.Trim(), out var days) || days < 1)
            days = 10;

        var confirm = MessageBox.Show(this,
            $"Изпращане към:\n{_lookupTarget}\n\nАко не е мапнат, ще бъде мапнат автоматично.",
            "Изпрати съобщение",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
            return;

        TxtSendStatus.Text = "Изпращане…";
        // The returned text is shown whether the send succeeded or not. On success only the body
        // is cleared, keeping the title, and the peer list is fetched again.
        var (ok, text) = await _peers.SendAsync(_settings, _lookupTarget.Key, title, msg, days).ConfigureAwait(true);
        TxtSendStatus.Text = text;
        if (ok)
        {
            TxtSendBody.Text = "";
            await LoadPeersAsync().ConfigureAwait(true);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (LstMessages.SelectedItem is not NoticeVm vm)
            return;

        var confirm = MessageBox.Show(this,
            $"Изтриване на „{vm.Title}“?",
            "Съобщения",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
            return;

        // The whole list is rebuilt from the store rather than removing the one item.
        LocalNoticeStore.Delete(vm.Id);
        Reload();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Wraps a PeerPartnerInfo so the combo can bind to Key and Display. Both are derived from Info
    /// on every read.
    /// </summary>
    private sealed class PeerRow
    {
        public PeerPartnerInfo Info { get; init; } = new();

        public string Key => Info.Key;
        public string Display => Info.ToString();

        public static PeerRow From(PeerPartnerInfo p) => new() { Info = p };
    }

    /// <summary>
    /// Only IsRead raises change notification, because it is the only property that changes after
    /// creation.
    /// </summary>
    private sealed class NoticeVm : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isRead;

        public int Id { get; init; }
        public string Title { get; init; } = "";
        public string Body { get; init; } = "";
        public string Subtitle { get; init; } = "";
        public string ReceivedLabel { get; init; } = "";
        public string? ExpiresAtUtc { get; init; }
        public string? FromName { get; init; }

        public bool IsRead
        {
            get => _isRead;
            set
            {
                if (_isRead == value) return;
                _isRead = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsRead)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// A blank title becomes a placeholder and a null body becomes "". The received time is
        /// converted to local time and formatted as day.month.year hours:minutes. The subtitle uses
        /// its own admin fallback for a blank sender, separate from the detail pane's label.
        /// </summary>
        public static NoticeVm From(LocalNotice n)
        {
            var from = string.IsNullOrWhiteSpace(n.FromName) ? "Админ" : n.FromName;
            var when = n.ReceivedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            return new NoticeVm
            {
                Id = n.Id,
                Title = string.IsNullOrWhiteSpace(n.Title) ? "(без заглавие)" : n.Title,
                Body = n.Body ?? "",
                ExpiresAtUtc = n.ExpiresAtUtc,
                FromName = n.FromName,
                ReceivedLabel = when,
                Subtitle = $"{from} · {when}",
                IsRead = n.IsRead,
            };
        }
    }
}
