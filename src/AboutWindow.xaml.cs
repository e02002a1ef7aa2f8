/*
 * Shows the About dialog with the product version, the platform tenant key, the default company,
 * its EIK and license state, and an update button. Once the window has loaded, it resolves the
 * license and then checks for a newer release. Clicking update downloads the installer and writes
 * a temporary batch script. That script waits for this process to exit and then runs the installer
 * silently into the current app folder. The handler then shuts the application down.
 */
using System.Diagnostics;
using System.Windows;
using FastEdiMistral.Models;
using FastEdiMistral.Services;

namespace FastEdiMistral;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Shared settings object; loading license info overwrites its CompanyEik with the default
    /// company's EIK when a company is found.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly AppUpdateService _updateService = new();
    /// <summary>
    /// Holds the last update found to be newer than the running build, or null; when it is set, the
    /// click handler uses it without checking again.
    /// </summary>
    private AppUpdateInfo? _availableUpdate;

    public AboutWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        TxtVersion.Text = ProductBranding.AboutVersionLine;

        // A null or whitespace-only tenant key shows a dash instead of an empty ID.
        var tk = (_settings.PlatformTenantKey ?? "").Trim();
        TxtTenantId.Text = string.IsNullOrEmpty(tk) ? "ID в платформата: —" : "ID в платформата: " + tk;

        // The two checks run one after the other, license first. ConfigureAwait(true) resumes on
        // the dispatcher thread, which the control updates need.
        Loaded += async (_, _) =>
        {
            await LoadLicenseInfoAsync().ConfigureAwait(true);
            await RefreshUpdateButtonAsync().ConfigureAwait(true);
        };
    }

    private async Task LoadLicenseInfoAsync()
    {
        try
        {
            // Вземи фирмата по подразбиране (ако има активна връзка с Mistral).
            string? companyName = null;
            // Any failure while reading the default company is swallowed, so the EIK already
            // stored in settings is still used below.
            try
            {
                var catalog = new MistralCatalog(_settings);
                var (defCompany, _) = await catalog.GetDefaultCompanyAsync().ConfigureAwait(true);
                if (defCompany != null)
                {
                    companyName = defCompany.Name;
                    _settings.CompanyEik = defCompany.Eik;
                }
            }
            catch
            {
                // фирмата е optional; показваме само ЕИК/lic
            }

            var eik = EikLicenseClient.NormalizeEik(_settings.CompanyEik);
            TxtCompany.Text = "Фирма: " + (string.IsNullOrWhiteSpace(companyName) ? "—" : companyName);
            // Without a plausible EIK, the license lookup is skipped.
            if (!EikLicenseClient.IsPlausibleEik(eik))
            {
                TxtEik.Text = "ЕИК: —";
                TxtLicense.Text = "Лиценз: — (няма фирма по подразбиране)";
                return;
            }
            TxtEik.Text = "ЕИК: " + eik;

            // Three outcomes follow: allowed with an expiry date, allowed without one, or refused.
            // A refusal message is flattened to one line, with newlines turned into spaces, and
            // falls back to a generic word when blank.
            var lic = await LicenseResolver.ResolveAsync(_settings, companyName, forceRefresh: true).ConfigureAwait(true);
            if (lic.Allowed && !string.IsNullOrWhiteSpace(lic.ValidUntil))
            {
                LicenseValidityUi.SetLicenseLine(TxtLicense, "Лиценз: валиден до ", lic.ValidUntil);
                return;
            }
            if (lic.Allowed)
            {
                TxtLicense.Text = "Лиценз: валиден";
                return;
            }
            TxtLicense.Text = "Лиценз: " + (string.IsNullOrWhiteSpace(lic.Message) ? "невалиден" : lic.Message.Replace("\n", " ").Trim());
        }
        catch (Exception ex)
        {
            // Any other failure, including one from the resolver, shows the exception message in
            // the license line.
            TxtLicense.Text = "Лиценз: " + ex.Message;
        }
    }

    private async Task RefreshUpdateButtonAsync()
    {
        try
        {
            var info = await _updateService.CheckForUpdateAsync().ConfigureAwait(true);
            // The property pattern is also false for a null result, so a missing result and one
            // that is not newer both clear the cached update.
            _availableUpdate = info is { IsNewerThanCurrent: true } ? info : null;
            if (_availableUpdate != null)
            {
                BtnAppUpdate.Content = $"⬆ Обнови Fast-EDI-Mistral ({_availableUpdate.VersionName})";
                BtnAppUpdate.Visibility = Visibility.Visible;
            }
            else
            {
                BtnAppUpdate.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            BtnAppUpdate.Visibility = Visibility.Collapsed;
        }
    }

    private async void BtnAppUpdate_Click(object sender, RoutedEventArgs e)
    {
        // With nothing cached, the check is repeated once; if it still finds nothing, the user is
        // told and the handler stops.
        if (_availableUpdate == null)
        {
            await RefreshUpdateButtonAsync().ConfigureAwait(true);
            if (_availableUpdate == null)
            {
                MessageBox.Show(this, "Няма налична по-нова версия.", "Обновяване", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }

        var update = _availableUpdate;
        if (MessageBox.Show(this,
            $"Налична е по-нова версия: {update.VersionName}.\n\nДа изтеглим и стартираме инсталатора сега?",
            "Обновяване", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The button is disabled during the download so it cannot be clicked twice; its previous
        // content is kept for restoring on failure.
        BtnAppUpdate.IsEnabled = false;
        var oldText = BtnAppUpdate.Content;
        BtnAppUpdate.Content = "⬇ Изтегляне…";

        try
        {
            var installer = await _updateService.DownloadInstallerAsync(update).ConfigureAwait(true);
            var currentPid = Process.GetCurrentProcess().Id;
            var appDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? "") ?? "";
            // A fresh GUID in N format (32 hex digits) gives each attempt its own script name in
            // the temp folder.
            var helper = Path.Combine(Path.GetTempPath(), $"fast-edi-mistral-update-{Guid.NewGuid():N}.cmd");
            // The script polls tasklist for this process ID once a second until the process is
            // gone. Only then does it start the installer with the app folder as the target
            // directory, and finally it deletes itself through its own full path.
            var helperBody =
                "@echo off\r\n" +
                $"set \"TARGET_PID={currentPid}\"\r\n" +
                ":waitloop\r\n" +
                "tasklist /FI \"PID eq %TARGET_PID%\" 2>NUL | find \"%TARGET_PID%\" >NUL\r\n" +
                "if not errorlevel 1 (\r\n" +
                "  timeout /t 1 /nobreak >NUL\r\n" +
                "  goto waitloop\r\n" +
                ")\r\n" +
                $"start \"\" \"{installer}\" /DIR=\"{appDir}\" /SILENT /CLOSEAPPLICATIONS /NORESTART\r\n" +
                "del \"%~f0\" >NUL 2>NUL\r\n";
            File.WriteAllText(helper, helperBody);

            Process.Start(new ProcessStartInfo()
            {
                FileName = "cmd.exe",
                Arguments = "/C \"" + helper + "\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });
            // Shutting down ends this process, which releases the script's wait loop.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // On failure the button is enabled again and its earlier label restored, so the user
            // can retry.
            MessageBox.Show(this, "Неуспешно обновяване: " + ex.Message, "Обновяване", MessageBoxButton.OK, MessageBoxImage.Warning);
            BtnAppUpdate.IsEnabled = true;
            BtnAppUpdate.Content = oldText;
        }
    }

    /// <summary>Страница за 12-месечен платен абонамент Fast-EDI-Mistral.</summary>
    private void BtnPaySubscription_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(ProductBranding.SubscriptionProductUrl)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Не може да се отвори страницата: " + ex.Message, "Плати абонамент", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Handled is set so no further navigation is attempted for this link.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e) => Close();
}
