// Stand-in for the EDI platform that Fast-EDI-Mistral talks to: a small working replacement with its
// state in memory, following the HTTP contract the program's clients use (src/Services).
//   dotnet run --project stubs/PlatformStub -- --urls http://127.0.0.1:5080 [--updates DIR]
// DIR holds installers whose file names carry the version, e.g. FastEdiMistral-1.2.exe or
// FastEdiMistral-1.1.3.exe (1.1, hotfix build 3). The licence check always refuses.
using System.Net;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();
var adminKey = Guid.NewGuid().ToString("N");
var updatesDir = app.Configuration["updates"];
var tenants = new List<Tenant>();
var mappings = new List<Mapping>();
var gate = new SemaphoreSlim(1, 1);
var nextId = 0;

IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);

Tenant? Caller(HttpContext ctx)
{
    var key = ctx.Request.Headers["X-Api-Key"].ToString();
    return tenants.FirstOrDefault(t => key.Length > 0 && t.ApiKey == key);
}

bool SameKey(string a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
object Peer(Tenant t) => new { key = t.Key, name = t.Name, legalId = t.LegalId };
Tenant Other(Mapping m, Tenant me) => m.A == me ? m.B : m.A;
IEnumerable<Mapping> MappingsOf(Tenant me) => mappings.Where(m => m.A == me || m.B == me);
object Bridge(Mapping m, Tenant me) => new
{
    id = m.Id, sellerName = Other(m, me).Name, sellerTenantKey = Other(m, me).Key, sellerBulstat = Other(m, me).LegalId,
    sellerLocalPartnerId = 0
};

// Every route runs under one lock, so the in-memory state is never seen half changed.
app.Use(async (ctx, next) =>
{
    await gate.WaitAsync();
    try { await next(ctx); }
    finally { gate.Release(); }
});

app.MapGet("/api/install/bootstrap", (HttpContext ctx) =>
    ctx.Connection.RemoteIpAddress is { } ip && IPAddress.IsLoopback(ip)
        ? Results.Json(new { adminApiKey = adminKey })
        : Error(403, "Само от localhost."));

app.MapPost("/api/partners/ensure", (HttpContext ctx, EnsureRequest req) =>
{
    if (ctx.Request.Headers["X-Api-Key"].ToString() != adminKey)
        return Error(401, "Невалиден admin ключ.");
    if (string.IsNullOrWhiteSpace(req.InstallId))
        return Error(400, "Липсва installId.");
    var tenant = tenants.FirstOrDefault(t => SameKey(t.Key, req.InstallId));
    var created = tenant == null;
    if (tenant == null)
    {
        tenant = new Tenant(req.InstallId, req.DisplayName ?? req.Name ?? req.InstallId, req.LegalId ?? "", Guid.NewGuid().ToString("N"));
        tenants.Add(tenant);
    }
    return Results.Json(new { key = tenant.Key, name = tenant.Name, apiKey = tenant.ApiKey, created });
});

app.MapGet("/api/peers", (HttpContext ctx) =>
    Caller(ctx) is { } me ? Results.Json(MappingsOf(me).Select(m => Peer(Other(m, me)))) : Error(401, "Непознат API ключ."));

app.MapGet("/api/peers/lookup", (HttpContext ctx, string? id) =>
{
    if (Caller(ctx) == null)
        return Error(401, "Непознат API ключ.");
    var found = tenants.FirstOrDefault(t => SameKey(t.Key, id)) ?? tenants.FirstOrDefault(t => t.LegalId == id);
    return found == null ? Error(404, "Няма партньор с този ID.") : Results.Json(Peer(found));
});

app.MapPost("/api/messages", (HttpContext ctx, MessageRequest req) =>
{
    if (Caller(ctx) is not { } me)
        return Error(401, "Непознат API ключ.");
    if (string.IsNullOrWhiteSpace(req.Title) || string.IsNullOrWhiteSpace(req.Body))
        return Error(400, "Попълнете заглавие и текст.");
    if (tenants.FirstOrDefault(t => SameKey(t.Key, req.ToKey)) is not { } to)
        return Error(404, "Няма партньор с този ID.");
    var now = DateTime.UtcNow;
    to.Pending.Add(new Notice(++nextId, req.Title, req.Body, me.Name, now, now.AddDays(req.ValidityDays)));
    if (!MappingsOf(me).Any(m => Other(m, me) == to))
        mappings.Add(new Mapping(++nextId, me, to));
    return Results.Json(new { message = $"Съобщението е изпратено до {to.Name}." });
});

app.MapGet("/api/notices", (HttpContext ctx) =>
{
    if (Caller(ctx) is not { } me)
        return Error(401, "Непознат API ключ.");
    var handedOut = me.Pending.ToList();
    me.Pending.Clear();
    return Results.Json(handedOut);
});

app.MapGet("/api/partner-bridges", (HttpContext ctx) =>
    Caller(ctx) is { } me
        ? Results.Json(MappingsOf(me).Select(m => Bridge(m, me)))
        : Error(401, "Непознат API ключ."));

// No deliveries reach this stand-in (nothing in the program sends any), so none are sent back.
app.MapPost("/api/partner-bridges/unlink", (HttpContext ctx, UnlinkRequest req) =>
    Caller(ctx) is { } me
        ? Results.Json(new { unlinked = mappings.RemoveAll(m => (m.A == me || m.B == me) && req.Ids.Contains(m.Id)), fixedDeliveries = 0 })
        : Error(401, "Непознат API ключ."));

// A licence-server stand-in: it never grants a licence.
app.MapGet("/api/license", (HttpContext ctx) =>
    Caller(ctx) == null
        ? Error(401, "Непознат API ключ.")
        : Results.Json(new
        {
            allowed = false, validUntil = (string?)null, token = (string?)null,
            message = "Лицензът не може да бъде потвърден: тестовата платформа не издава лицензи."
        }));

app.MapGet("/api/app-update/latest", (HttpContext ctx) =>
{
    if (Caller(ctx) == null)
        return Error(401, "Непознат API ключ.");
    var newest = (Directory.Exists(updatesDir) ? Directory.GetFiles(updatesDir) : [])
        .Select(path => (Name: Path.GetFileName(path), Match: Regex.Match(Path.GetFileName(path), @"(\d+)\.(\d+)(?:\.(\d+))?")))
        .Where(f => f.Match.Success)
        .Select(f => (f.Name, Major: int.Parse(f.Match.Groups[1].Value), Minor: int.Parse(f.Match.Groups[2].Value),
            Hotfix: f.Match.Groups[3].Success ? int.Parse(f.Match.Groups[3].Value) : 0))
        .OrderByDescending(f => f.Major * 10000 + f.Minor * 100 + f.Hotfix)
        .FirstOrDefault();
    return newest.Name == null
        ? Error(404, "Няма инсталатор.")
        : Results.Json(new
        {
            versionName = $"{newest.Major}.{newest.Minor}", hotfixBuild = newest.Hotfix,
            installerUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/api/app-update/files/{Uri.EscapeDataString(newest.Name)}"
        });
});

app.MapGet("/api/app-update/files/{name}", (string name) =>
{
    var path = Path.Combine(updatesDir ?? "", Path.GetFileName(name));
    return updatesDir != null && File.Exists(path) ? Results.File(path, "application/octet-stream") : Error(404, "Няма такъв файл.");
});

app.Run();

record EnsureRequest(string InstallId, string? Name, string? DisplayName, string? LegalId);
record MessageRequest(string? ToKey, string? Title, string? Body, int ValidityDays);
record UnlinkRequest(List<int> Ids);
record Notice(int Id, string Title, string Body, string FromName, DateTime CreatedAtUtc, DateTime ExpiresAtUtc);
record Mapping(int Id, Tenant A, Tenant B);

sealed class Tenant(string key, string name, string legalId, string apiKey)
{
    public string Key { get; } = key;
    public string Name { get; } = name;
    public string LegalId { get; } = legalId;
    public string ApiKey { get; } = apiKey;
    /// <summary>Notices not handed out yet; each one is handed out once.</summary>
    public List<Notice> Pending { get; } = new();
}
