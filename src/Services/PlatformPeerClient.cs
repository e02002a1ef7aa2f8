using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace FastEdiMistral.Services;

/// <summary>
/// Партньор (tenant) в платформата.
/// </summary>
public sealed class PeerPartnerInfo
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string LegalId { get; init; } = "";

    /// <summary>
    /// As the window shows a partner, e.g. "Фирма ООД · ЕИК 123456789 · mistral/ab12".
    /// </summary>
    public override string ToString() => $"{Name} · ЕИК {LegalId} · {Key}";
}

/// <summary>
/// Мапнати партньори, търсене по ID, изпращане на съобщения и новите съобщения от платформата.
/// </summary>
public sealed class PlatformPeerClient
{
    public bool IsConfigured(AppSettings settings) =>
        !string.IsNullOrWhiteSpace(settings.PlatformBaseUrl) && !string.IsNullOrWhiteSpace(settings.PlatformApiKey);

    /// <summary>
    /// Throws with a readable message when the platform refuses.
    /// </summary>
    public async Task<IReadOnlyList<PeerPartnerInfo>> ListPeersAsync(AppSettings settings, CancellationToken ct = default) =>
        PlatformEnrollmentClient.Parse<List<PeerPartnerInfo>>(await GetAsync(settings, "/api/peers", ct).ConfigureAwait(false))
        ?? new List<PeerPartnerInfo>();

    /// <summary>
    /// By tenant key (case ignored) or EIK; null when the platform knows no such partner.
    /// </summary>
    public async Task<PeerPartnerInfo?> LookupAsync(AppSettings settings, string? id, CancellationToken ct = default)
    {
        var (status, text, err) = await PlatformEnrollmentClient.CallAsync(settings, HttpMethod.Get,
            "/api/peers/lookup?id=" + Uri.EscapeDataString((id ?? "").Trim()), null, ct).ConfigureAwait(false);
        if (status == HttpStatusCode.NotFound)
            return null;
        if (err != null)
            throw new InvalidOperationException(err);
        return PlatformEnrollmentClient.Parse<PeerPartnerInfo>(text);
    }

    /// <summary>
    /// Never throws: a failure comes back as (false, message) for the window to show.
    /// </summary>
    public async Task<(bool Ok, string Text)> SendAsync(AppSettings settings, string toKey, string title, string body,
        int validityDays, CancellationToken ct = default)
    {
        try
        {
            var (_, text, err) = await PlatformEnrollmentClient.CallAsync(settings, HttpMethod.Post, "/api/messages",
                new { toKey, title, body, validityDays }, ct).ConfigureAwait(false);
            if (err != null)
                return (false, err);
            return (true, JObject.Parse(text).Value<string>("message") ?? "Изпратено.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// The notices not handed out before; the platform hands each one out once.
    /// </summary>
    public async Task<IReadOnlyList<LocalNotice>> FetchNoticesAsync(AppSettings settings, CancellationToken ct = default)
    {
        var notices = PlatformEnrollmentClient.Parse<List<NoticeDto>>(
            await GetAsync(settings, "/api/notices", ct).ConfigureAwait(false)) ?? new List<NoticeDto>();
        return notices.Select(n => new LocalNotice
        {
            Id = n.Id,
            Title = n.Title,
            Body = n.Body,
            FromName = n.FromName,
            ReceivedAtUtc = n.CreatedAtUtc.ToUniversalTime(),
            ExpiresAtUtc = n.ExpiresAtUtc,
        }).ToList();
    }

    private static async Task<string> GetAsync(AppSettings settings, string path, CancellationToken ct)
    {
        var (_, text, err) = await PlatformEnrollmentClient.CallAsync(settings, HttpMethod.Get, path, null, ct).ConfigureAwait(false);
        return err == null ? text : throw new InvalidOperationException(err);
    }

    private sealed class NoticeDto
    {
        public int Id { get; set; }
        public string? Title { get; set; }
        public string? Body { get; set; }
        public string? FromName { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public string? ExpiresAtUtc { get; set; }
    }
}
