using System.Globalization;
using System.Text.Json;

namespace FastEdiMistral.Services;

/// <summary>
/// Съобщение от платформата, запазено локално.
/// </summary>
public sealed class LocalNotice
{
    /// <summary>
    /// The platform's id, unique there, so a notice is never held twice.
    /// </summary>
    public int Id { get; set; }
    public string? Title { get; set; }
    public string? Body { get; set; }
    public string? FromName { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
    /// <summary>
    /// As the platform sent it, e.g. "2026-12-23T10:00:00Z"; blank when the notice does not expire.
    /// </summary>
    public string? ExpiresAtUtc { get; set; }
    public bool IsRead { get; set; }
}

/// <summary>
/// Получените съобщения, в notices.json до settings.json.
/// </summary>
public static class LocalNoticeStore
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string StorePath => Path.Combine(Path.GetDirectoryName(AppSettings.SettingsPath)!, "notices.json");

    /// <summary>
    /// Never throws: a missing or unreadable file gives an empty list, as AppSettings.Load does.
    /// </summary>
    public static List<LocalNotice> Load()
    {
        try
        {
            return File.Exists(StorePath)
                ? JsonSerializer.Deserialize<List<LocalNotice>>(File.ReadAllText(StorePath), JsonOpts) ?? new()
                : new();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// Adds the fetched notices whose Id is not held yet and returns how many were added.
    /// </summary>
    public static int AddNew(IEnumerable<LocalNotice> notices)
    {
        var list = Load();
        var added = notices.Where(n => list.All(x => x.Id != n.Id)).ToList();
        if (added.Count > 0)
            Save(list.Concat(added).ToList());
        return added.Count;
    }

    /// <summary>
    /// Drops notices whose expiry has passed; an expiry that is no date keeps the notice.
    /// </summary>
    public static void PurgeExpired() => Change(list => list.RemoveAll(n =>
        DateTime.TryParse(n.ExpiresAtUtc, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expires)
        && expires < DateTime.UtcNow) > 0);

    public static void MarkRead(int id) => Change(list =>
    {
        var notice = list.Find(n => n.Id == id);
        if (notice == null || notice.IsRead) return false;
        notice.IsRead = true;
        return true;
    });

    public static void Delete(int id) => Change(list => list.RemoveAll(n => n.Id == id) > 0);

    /// <summary>
    /// The file is written only when the change reports that it changed something.
    /// </summary>
    private static void Change(Func<List<LocalNotice>, bool> change)
    {
        var list = Load();
        if (change(list))
            Save(list);
    }

    private static void Save(List<LocalNotice> list)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(list, JsonOpts));
    }
}
