using System.Net;
using System.Net.Http;

namespace FastEdiMistral.Services;

/// <summary>
/// Най-новият инсталатор, който платформата предлага.
/// </summary>
public sealed class AppUpdateInfo
{
    public string VersionName { get; init; } = "";
    public int HotfixBuild { get; init; }
    public string InstallerUrl { get; init; } = "";

    public bool IsNewerThanCurrent =>
        ProductBranding.ComputeVersionCode(VersionName, HotfixBuild) > ProductBranding.AppVersionCode;
}

/// <summary>
/// Проверка за нова версия в платформата (PlatformBaseUrl от запазените настройки) и изтегляне на
/// инсталатора.
/// </summary>
public sealed class AppUpdateService
{
    /// <summary>
    /// Null when the platform holds no installer; any other failure throws.
    /// </summary>
    public async Task<AppUpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        var (status, text, err) = await PlatformEnrollmentClient.CallAsync(
            AppSettings.Load(), HttpMethod.Get, "/api/app-update/latest", null, ct).ConfigureAwait(false);
        if (status == HttpStatusCode.NotFound)
            return null;
        if (err != null)
            throw new InvalidOperationException(err);
        return PlatformEnrollmentClient.Parse<AppUpdateInfo>(text);
    }

    /// <summary>
    /// Downloads the installer into the temp folder under its own file name and returns its path.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(AppUpdateInfo update, CancellationToken ct = default)
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(update.InstallerUrl).LocalPath));
        await using var source = await PlatformEnrollmentClient.Http.GetStreamAsync(update.InstallerUrl, ct).ConfigureAwait(false);
        await using var target = File.Create(path);
        await source.CopyToAsync(target, ct).ConfigureAwait(false);
        return path;
    }
}
