using System.Net.Http;
using FastEdiMistral.Models;
using Newtonsoft.Json.Linq;

namespace FastEdiMistral.Services;

/// <summary>
/// Мапнатите партньори на обекта в платформата и премахването им. Грешките се връщат като
/// (false, съобщение), не като изключения: прозорецът показва съобщението.
/// </summary>
public sealed class PlatformMappingClient
{
    public async Task<(bool Ok, string? Error, List<PartnerBridgeRow> Rows)> FetchPartnerBridgesAsync(
        AppSettings settings, CancellationToken ct = default)
    {
        try
        {
            var (_, text, err) = await PlatformEnrollmentClient.CallAsync(
                settings, HttpMethod.Get, "/api/partner-bridges", null, ct).ConfigureAwait(false);
            if (err != null)
                return (false, err, new List<PartnerBridgeRow>());
            return (true, null, PlatformEnrollmentClient.Parse<List<PartnerBridgeRow>>(text) ?? new List<PartnerBridgeRow>());
        }
        catch (Exception ex)
        {
            return (false, ex.Message, new List<PartnerBridgeRow>());
        }
    }

    /// <summary>
    /// FixedCount is how many unaccepted deliveries from those sellers went back for selection.
    /// </summary>
    public async Task<(bool Ok, string? Error, int Unlinked, int FixedCount)> UnlinkPartnerBridgesAsync(
        AppSettings settings, IReadOnlyCollection<int> ids, CancellationToken ct = default)
    {
        try
        {
            var (_, text, err) = await PlatformEnrollmentClient.CallAsync(
                settings, HttpMethod.Post, "/api/partner-bridges/unlink", new { ids }, ct).ConfigureAwait(false);
            if (err != null)
                return (false, err, 0, 0);
            var o = JObject.Parse(text);
            return (true, null, o.Value<int?>("unlinked") ?? 0, o.Value<int?>("fixedDeliveries") ?? 0);
        }
        catch (Exception ex)
        {
            return (false, ex.Message, 0, 0);
        }
    }
}
