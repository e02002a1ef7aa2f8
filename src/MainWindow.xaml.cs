/*
 * Runs the program's start window. The constructor sets up the tray icon and a notice timer, and
 * leaves the platform work to the Loaded event. StartAsync syncs the identity with the platform,
 * enrolling it when missing, and shows the outcome and the tenant key. It then fetches notices
 * once and only after that starts the timer, so later fetches come from ticks. Closing asks
 * whether to hide, exit or cancel, and only Exit lets OnClosed stop the timer and remove the tray
 * icon.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using FastEdiMistral.Services;

namespace FastEdiMistral;

/// <summary>
/// Стартовият прозорец: иконата в tray, синхронизацията с платформата, новите съобщения на всеки
/// PollIntervalMinutes и бутоните към останалите прозорци.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once and the same instance is used for the sync, the peer calls and the dialogs that
    /// take settings.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly PlatformPeerClient _peers = new();
    private readonly DispatcherTimer _noticeTimer = new();
    private readonly System.Windows.Forms.NotifyIcon _trayIcon = new();

    public MainWindow()
    {
        InitializeComponent();

        _trayIcon.Icon = AppIcons.TryLoadWinFormsIcon();
        _trayIcon.Text = ProductBranding.AppName;
        _trayIcon.Visible = true;
        // After OnClosing has hidden the window, this is how it comes back: Show makes it visible
        // again, Normal undoes a minimized state, and Activate brings it to the front.
        _trayIcon.DoubleClick += (_, _) =>
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        };

        // The interval is set only here, so a changed PollIntervalMinutes takes effect at the next
        // start.
        _noticeTimer.Interval = TimeSpan.FromMinutes(AppSettings.ClampPollMinutes(_settings.PollIntervalMinutes));
        // FetchNoticesAsync catches and logs fetch failures itself, so this async handler does not
        // pass them on.
        _noticeTimer.Tick += async (_, _) => await FetchNoticesAsync().ConfigureAwait(true);
        Loaded += async (_, _) => await StartAsync().ConfigureAwait(true);
    }

    private async Task StartAsync()
    {
        AppLog.Write("Старт: " + ProductBranding.AboutVersionLine);
        try
        {
            var sync = await PlatformIdentitySync.SyncAsync(_settings, enrollIfMissing: true).ConfigureAwait(true);
            // A missing message falls back to a text chosen by Ok.
            var message = sync.Message ?? (sync.Ok ? "Връзката с платформата е наред." : "Неуспешна синхронизация.");
            AppLog.Write("Синхронизация с платформата: " + message);
            TxtStatus.Text = message;
        }
        catch (Exception ex)
        {
            AppLog.Write("Грешка при синхронизация: " + ex.Message);
            TxtStatus.Text = ex.Message;
        }

        // A null or blank key shows as a dash.
        var tenantKey = (_settings.PlatformTenantKey ?? "").Trim();
        TxtTenantId.Text = "ID в платформата: " + (tenantKey.Length == 0 ? "—" : tenantKey);

        // The timer starts only after this first fetch has finished, so no tick runs before it.
        await FetchNoticesAsync().ConfigureAwait(true);
        _noticeTimer.Start();
    }

    /// <summary>
    /// Brings the platform's new notices into LocalNoticeStore; skipped while the platform is not
    /// configured.
    /// </summary>
    private async Task FetchNoticesAsync()
    {
        // Returns without logging, so an unconfigured platform leaves no line in the log on each
        // tick.
        if (!_peers.IsConfigured(_settings))
            return;
        try
        {
            var notices = await _peers.FetchNoticesAsync(_settings).ConfigureAwait(true);
            // The count is only of notices whose Id was not stored yet.
            AppLog.Write($"Съобщения от платформата: нови {LocalNoticeStore.AddNew(notices)}.");
        }
        catch (Exception ex)
        {
            AppLog.Write("Грешка при съобщенията: " + ex.Message);
        }
    }

    private void BtnMessages_Click(object sender, RoutedEventArgs e) =>
        new MessagesWindow(_settings) { Owner = this }.ShowDialog();

    private void BtnPartnerMappings_Click(object sender, RoutedEventArgs e) =>
        new RemovePartnerMappingsWindow(_settings) { Owner = this }.ShowDialog();

    private void BtnLog_Click(object sender, RoutedEventArgs e) =>
        new LogWindow { Owner = this }.ShowDialog();

    private void BtnAbout_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow(_settings) { Owner = this }.ShowDialog();

    /// <summary>
    /// Asks Hide / Exit / Cancel: Hide keeps the program in the tray, Cancel keeps the window open.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        var ask = new HideOrExitWindow { Owner = this, Title = ProductBranding.AppName };
        ask.ShowDialog();
        if (ask.ResultChoice == HideOrExitWindow.Choice.Hide)
            Hide();
        // Any choice other than Exit cancels the close, so the program keeps running (hidden or
        // visible), and OnClosed runs only after Exit.
        e.Cancel = ask.ResultChoice != HideOrExitWindow.Choice.Exit;
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The icon is disposed so it does not stay in the notification area after exit.
        _noticeTimer.Stop();
        _trayIcon.Dispose();
        AppLog.Write("Изход.");
        base.OnClosed(e);
    }
}
