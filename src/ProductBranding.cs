using System.Reflection;

namespace FastEdiMistral;

/// <summary>Единен изглед на приложението, версия и уебсайт (за бъдещи продукти).</summary>
public static class ProductBranding
{
    public const string AppName = "Fast-EDI-Mistral";
    public const string AppSubtitle = "за Mistral (електронни доставки)";

    /// <summary>Версия за потребителя в UI. Пример: "1.0" или "1.0 (build 1)" при hotfix.</summary>
    public const string AppVersionLabel = "1.1";

    /// <summary>Hotfix инкремент — без промяна на основната версия.</summary>
    public const int AppHotfixBuild = 0;

    /// <summary>Дата на издаване за потребителя (dd.MM.yyyy).</summary>
    public const string AppReleaseDateDisplay = "27.09.2026";

    /// <summary>Продуктова страница и абонамент.</summary>
    public const string SubscriptionProductUrl =
        "https://vendor.example/prilozheniya/fast-edi-godishen-abonament/";

    /// <summary>Вътрешен код на версията — 10100 = 1.1</summary>
    public static int AppVersionCode => ComputeVersionCode(AppVersionLabel, AppHotfixBuild);

    public static string AboutVersionLine =>
        $"Версия {FormatVersionLabel(AppVersionLabel, AppHotfixBuild)}  ({AppReleaseDateDisplay})";

    /// <summary>
    /// Code is major*10000 + minor*100 + hotfix, e.g. "1.1" with build 2 gives 10102; unparsable
    /// parts count as 0 and a negative hotfix as 0.
    /// </summary>
    public static int ComputeVersionCode(string displayVersion, int hotfixBuild)
    {
        var parts = displayVersion.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var major = parts.Length > 0 && int.TryParse(parts[0], out var m) ? m : 0;
        var minor = parts.Length > 1 && int.TryParse(parts[1], out var n) ? n : 0;
        // Minor and hotfix values of 100 or more spill into the next field, so codes stay ordered
        // only while both are below 100.
        return major * 10000 + minor * 100 + Math.Max(0, hotfixBuild);
    }

    /// <summary>
    /// Build 0 or less shows the plain label, e.g. "1.1"; build 3 shows "1.1 (build 3)".
    /// </summary>
    public static string FormatVersionLabel(string displayVersion, int hotfixBuild) =>
        hotfixBuild > 0 ? $"{displayVersion} (build {hotfixBuild})" : displayVersion;

    /// <summary>Информационна версия от сглобката (ако е зададена).</summary>
    public static string InformationalVersion
    {
        get
        {
            var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Falls back to the display label when the assembly sets no informational version.
            return string.IsNullOrWhiteSpace(info) ? AppVersionLabel : info;
        }
    }
}
