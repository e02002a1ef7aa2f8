using System.Globalization;
using System.Windows.Controls;

namespace FastEdiMistral;

/// <summary>Редът за лиценза в прозорците.</summary>
public static class LicenseValidityUi
{
    /// <summary>
    /// Prefix plus the date as dd.MM.yyyy, e.g. "2027-03-31" gives "… 31.03.2027"; text that is no
    /// date is shown as it came.
    /// </summary>
    public static void SetLicenseLine(TextBlock target, string prefix, string validUntil) =>
        target.Text = prefix + (DateTime.TryParse(validUntil, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("dd.MM.yyyy")
            : validUntil);
}
