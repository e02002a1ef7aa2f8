using System.Globalization;

namespace FastEdiMistral.Services;

/// <summary>
/// Лиценз за ЕИК на фирмата от настройките: кеширан отговор или проверка в платформата.
/// </summary>
public static class LicenseResolver
{
    public static async Task<EikLicenseResult> ResolveAsync(
        AppSettings settings, string? companyName, bool forceRefresh, CancellationToken ct = default)
    {
        var eik = EikLicenseClient.NormalizeEik(settings.CompanyEik);

        // Without forceRefresh a cached answer stands while it is for this EIK and its date has not
        // passed.
        if (!forceRefresh && eik.Length > 0 && settings.CachedEikBulstat == eik
            && DateTime.TryParse(settings.CachedEikValidUntil, CultureInfo.InvariantCulture, DateTimeStyles.None, out var until)
            && until.Date >= DateTime.Today)
            return new EikLicenseResult { Allowed = true, ValidUntil = settings.CachedEikValidUntil };

        var result = await EikLicenseClient.CheckAsync(settings, eik, ct).ConfigureAwait(false);
        if (!result.Allowed)
            return result;

        // Only an allowed answer from the server fills the cache and the token.
        settings.CachedEikBulstat = eik;
        settings.CachedEikValidUntil = result.ValidUntil ?? "";
        if (!string.IsNullOrWhiteSpace(result.Token))
            settings.EikToken = result.Token;
        settings.Save();
        return result;
    }
}
