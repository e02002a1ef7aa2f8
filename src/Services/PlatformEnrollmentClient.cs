/*
 * Registers this installation as a tenant on the platform and makes later calls to it.
 * RegisterAsync checks the company's EIK and the base URL, gets an enroll key through
 * ResolveEnrollKeyAsync, posts the tenant identity to the partners endpoint and turns the reply
 * into a PlatformEnrollResult. It writes a defaulted base URL and any newly generated install id
 * back into the settings it is given, so callers must persist those settings afterwards. CallAsync
 * and Parse handle later requests made with the tenant's own PlatformApiKey. Every request goes
 * through one static HttpClient, and FormatErr builds the same "HTTP code: message" text for any
 * non-success status.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FastEdiMistral.Services;

/// <summary>
/// Result of RegisterAsync: Ok is true with ApiKey set on success; otherwise Ok is false and only
/// Error is filled, by Fail.
/// </summary>
public sealed class PlatformEnrollResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string? ApiKey { get; init; }
    public string? TenantKey { get; init; }
    public string? Name { get; init; }
    /// <summary>
    /// Copied from the reply's created or Created field, and false when the reply has neither.
    /// </summary>
    public bool Created { get; init; }
}

public sealed class PlatformEnrollmentClient
{
    public const string DefaultPlatformUrl = "https://platform.example";

    /// <summary>
    /// Shared by RegisterAsync, the bootstrap request and CallAsync, so connections are reused; the
    /// 30-second timeout applies to each send.
    /// </summary>
    internal static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    public async Task<PlatformEnrollResult> RegisterAsync(
        AppSettings settings,
        Models.MyCompanyRef company,
        CancellationToken ct = default)
    {
        string eik = EikLicenseClient.NormalizeEik(company.Eik);
        // The normalized EIK must be 9 to 13 characters long; an 8-character value fails here,
        // before any settings are changed.
        if (eik.Length < 9 || eik.Length > 13)
            return Fail("Невалиден ЕИК от фирмата по подразбиране.");

        // Trailing slashes are removed because every path appended below starts with '/', and a
        // base ending in '/' would otherwise produce a double slash.
        string baseUrl = (settings.PlatformBaseUrl ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0)
        {
            baseUrl = DefaultPlatformUrl;
            // An empty base is replaced by the default and stored in settings, and that change
            // remains even if a later step fails.
            settings.PlatformBaseUrl = baseUrl;
        }
        // Only absolute http or https URLs pass, and the parsed Uri then decides whether the
        // bootstrap path for local hosts applies.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return Fail("Невалиден Platform URL. Пример: https://platform.example");

        string key = await ResolveEnrollKeyAsync(settings, baseUrl, IsLocal(uri), ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(key))
            return Fail("Липсва enroll ключ към платформата.");

        string installId = (settings.PlatformInstallId ?? "").Trim();
        if (installId.Length == 0)
        {
            // A new id is generated only when settings hold none, and it is written back so that a
            // retry reuses the same tenant key.
            installId = Guid.NewGuid().ToString("N");
            settings.PlatformInstallId = installId;
        }

        // The tenant key "mistral/" plus the install id is sent as installId in the body and is
        // also the fallback TenantKey when the reply has no key field.
        string tenantKey = "mistral/" + installId;
        string displayName = string.IsNullOrWhiteSpace(company.Name)
            ? $"Mistral {eik}"
            : company.Name.Trim();

        try
        {
            // Non-positive user and location ids are sent as 0; name is "Mistral-" followed by the
            // EIK, and legalId is the bare EIK.
            var body = JsonConvert.SerializeObject(new
            {
                installId = tenantKey,
                name = "Mistral-" + eik,
                displayName,
                legalId = eik,
                mistralUserId = settings.MistralUserId > 0 ? settings.MistralUserId : 0,
                locationId = settings.LocationId > 0 ? settings.LocationId : 0,
            });

            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/partners/ensure");
            req.Headers.TryAddWithoutValidation("X-Api-Key", key);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");

            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            string text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // The body is read before the status check so that FormatErr can include the server's
            // error text.
            if (!resp.IsSuccessStatusCode)
                return Fail(FormatErr(resp.StatusCode, text));

            // An empty body is parsed as {}, so a reply without content reaches the missing-apiKey
            // check instead of throwing; both camelCase and PascalCase field names are accepted.
            var o = JObject.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            string apiKey = (o.Value<string>("apiKey") ?? o.Value<string>("ApiKey") ?? "").Trim();
            if (apiKey.Length == 0)
                return Fail("Платформата не върна apiKey.");

            return new PlatformEnrollResult
            {
                Ok = true,
                ApiKey = apiKey,
                TenantKey = o.Value<string>("key") ?? o.Value<string>("Key") ?? tenantKey,
                Name = o.Value<string>("name") ?? o.Value<string>("Name") ?? displayName,
                Created = o.Value<bool?>("created") ?? o.Value<bool?>("Created") ?? false,
            };
        }
        catch (Exception ex)
        {
            // Any exception, including network errors, timeout, cancellation or malformed JSON,
            // becomes a failed result with its message instead of propagating.
            return Fail(ex.Message);
        }
    }

    /// <summary>
    /// Enroll ключът е вграден компилиран в бинарния файл (забраняваме plain-text ключ в конфигурацията).
    /// Източници: override в AppSettings.PlatformEnrollKey; вграден ключ (EmbeddedEnrollApiKey); /api/install/bootstrap (само localhost).
    /// </summary>
    private const string EmbeddedEnrollApiKey = "REPLACE_WITH_EMBEDDED_ENROLL_API_KEY";

    /// <summary>
    /// The settings override wins if it is at least 16 characters long after trimming. For
    /// non-local hosts the embedded key is used if it is at least 32 characters long. For local
    /// hosts the bootstrap adminApiKey, if it is at least 16 characters long, is tried first, then
    /// the embedded key. An empty string means no key was found, and RegisterAsync reports that as
    /// a missing key.
    /// </summary>
    private static async Task<string> ResolveEnrollKeyAsync(
        AppSettings settings, string baseUrl, bool isLocal, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(settings.PlatformEnrollKey)
            && settings.PlatformEnrollKey.Trim().Length >= 16)
            return settings.PlatformEnrollKey.Trim();

        if (!isLocal && EmbeddedEnrollApiKey.Length >= 32)
            return EmbeddedEnrollApiKey;

        if (isLocal)
        {
            try
            {
                using var bootReq = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/install/bootstrap");
                using var bootResp = await Http.SendAsync(bootReq, ct).ConfigureAwait(false);
                string b = await bootResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (bootResp.IsSuccessStatusCode)
                {
                    var bo = JObject.Parse(string.IsNullOrWhiteSpace(b) ? "{}" : b);
                    string ak = (bo.Value<string>("adminApiKey") ?? bo.Value<string>("AdminApiKey") ?? "").Trim();
                    if (ak.Length >= 16)
                        return ak;
                }
            }
            catch
            {
                // fall through
            }
        }

        // Local hosts reach this fallback when the bootstrap request failed or returned a key that
        // was too short.
        if (EmbeddedEnrollApiKey.Length >= 32)
            return EmbeddedEnrollApiKey;

        return "";
    }

    private static bool IsLocal(Uri uri)
    {
        string h = uri.Host;
        return h == "localhost" || h == "127.0.0.1" || h == "[::1]";
    }

    /// <summary>
    /// Заявка към платформата с API ключа на tenant-а (X-Api-Key); Error е null при успех, иначе
    /// текстът за потребителя ("HTTP 404: ...").
    /// </summary>
    internal static async Task<(HttpStatusCode Status, string Text, string? Error)> CallAsync(
        AppSettings settings, HttpMethod method, string pathAndQuery, object? body, CancellationToken ct)
    {
        // Unlike RegisterAsync, the base URL is neither validated nor defaulted here, and the
        // tenant's PlatformApiKey is sent rather than the enroll key.
        string baseUrl = (settings.PlatformBaseUrl ?? "").Trim().TrimEnd('/');
        using var req = new HttpRequestMessage(method, baseUrl + pathAndQuery);
        req.Headers.TryAddWithoutValidation("X-Api-Key", (settings.PlatformApiKey ?? "").Trim());
        if (body != null)
            req.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        string text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Error is null on success; network exceptions are not caught and reach the caller.
        return (resp.StatusCode, text, resp.IsSuccessStatusCode ? null : FormatErr(resp.StatusCode, text));
    }

    /// <summary>
    /// Датите остават текст, както ги праща платформата (без DateParseHandling на Json.NET).
    /// </summary>
    internal static T? Parse<T>(string text) =>
        JsonConvert.DeserializeObject<T>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

    private static PlatformEnrollResult Fail(string error) =>
        new() { Ok = false, Error = error };

    private static string FormatErr(HttpStatusCode status, string body)
    {
        try
        {
            // An "error" field is preferred over "title". For example, a 404 with {"error":"not
            // found"} gives "HTTP 404: not found".
            var o = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            string? msg = o.Value<string>("error") ?? o.Value<string>("title");
            if (!string.IsNullOrWhiteSpace(msg))
                return $"HTTP {(int)status}: {msg}";
        }
        catch
        {
            // не е JSON
        }

        string t = (body ?? "").Trim();
        // A non-JSON body, or one without a message field, is trimmed and cut to 200 characters
        // plus an ellipsis; an empty body gives just "HTTP 404".
        if (t.Length > 200)
            t = t[..200] + "…";
        return $"HTTP {(int)status}" + (t.Length > 0 ? $": {t}" : "");
    }
}
