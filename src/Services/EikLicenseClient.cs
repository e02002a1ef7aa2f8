using System.Net.Http;

namespace FastEdiMistral.Services;

/// <summary>
/// Отговор на лицензната проверка по ЕИК.
/// </summary>
public sealed class EikLicenseResult
{
    public bool Allowed { get; init; }
    public string? ValidUntil { get; init; }
    public string? Token { get; init; }
    public string? Message { get; init; }
}

/// <summary>
/// ЕИК помощни функции и лицензната проверка по ЕИК в платформата.
/// </summary>
public static class EikLicenseClient
{
    /// <summary>
    /// The bare EIK as the catalog's SQL compares it: upper case with "BG" and spaces removed, e.g.
    /// " bg 123 456 789" gives "123456789"; null gives "".
    /// </summary>
    public static string NormalizeEik(string? eik) =>
        (eik ?? "").Trim().ToUpperInvariant().Replace("BG", "").Replace(" ", "");

    /// <summary>
    /// 9 to 13 digits, the length GetDefaultCompanyAsync accepts.
    /// </summary>
    public static bool IsPlausibleEik(string eik) => eik.Length is >= 9 and <= 13 && eik.All(char.IsDigit);

    /// <summary>
    /// Asks the platform's licence check for the EIK with the stored token; a refusal or a failed
    /// call comes back not allowed with its message, never as an exception.
    /// </summary>
    public static async Task<EikLicenseResult> CheckAsync(AppSettings settings, string eik, CancellationToken ct = default)
    {
        try
        {
            var (_, text, err) = await PlatformEnrollmentClient.CallAsync(settings, HttpMethod.Get,
                $"/api/license?eik={Uri.EscapeDataString(eik)}&token={Uri.EscapeDataString(settings.EikToken ?? "")}",
                null, ct).ConfigureAwait(false);
            if (err != null)
                return new EikLicenseResult { Message = err };
            return PlatformEnrollmentClient.Parse<EikLicenseResult>(text) ?? new EikLicenseResult { Message = "Празен отговор." };
        }
        catch (Exception ex)
        {
            return new EikLicenseResult { Message = ex.Message };
        }
    }
}
