/*
 * Drives the platform clients against the platform server that the class fixture starts once for
 * these tests. The tests cover enrollment, identity sync with the database, peer messages and
 * notices, partner mappings, licences and installer updates. Most tests enroll fresh tenants with
 * random EIKs, so they do not see each other's data.
 */
using System.Globalization;
using System.Security.Cryptography;
using FastEdiMistral.Models;
using FastEdiMistral.Services;

namespace FastEdiMistral.Tests;

/// <summary>The platform clients against the stand-in on a loopback port.</summary>
public class PlatformTests(PlatformStubFixture platform) : IClassFixture<PlatformStubFixture>
{
    [Fact]
    public async Task Register_ThroughBootstrap_SameInstallIdGivesTheSameTenant()
    {
        // The trailing slash checks that a base URL ending in / still works.
        var settings = new AppSettings { PlatformBaseUrl = platform.BaseUrl + "/" };
        var company = new MyCompanyRef { Name = "Фирма ООД", Eik = "BG" + TestEnvironment.NewEik() };
        // Both calls share the same settings object. The first fills PlatformInstallId in it, and
        // the second, with that install id, gets the same tenant back.
        var first = await new PlatformEnrollmentClient().RegisterAsync(settings, company);
        var again = await new PlatformEnrollmentClient().RegisterAsync(settings, company);

        Assert.True(first.Ok, first.Error);
        Assert.Equal("mistral/" + settings.PlatformInstallId, first.TenantKey);
        Assert.Equal((true, false), (first.Created, again.Created));
        Assert.Equal((first.TenantKey, first.ApiKey, "Фирма ООД"), (again.TenantKey, again.ApiKey, again.Name));
    }

    [Fact]
    public async Task Register_RefusesABadEik_UrlOrAdminKey()
    {
        var client = new PlatformEnrollmentClient();
        var company = new MyCompanyRef { Eik = TestEnvironment.NewEik() };
        // A five-digit EIK is refused with the invalid default-company EIK message.
        Assert.Equal("Невалиден ЕИК от фирмата по подразбиране.",
            (await client.RegisterAsync(new AppSettings { PlatformBaseUrl = platform.BaseUrl }, new MyCompanyRef { Eik = "12345" })).Error);
        Assert.StartsWith("Невалиден Platform URL",
            (await client.RegisterAsync(new AppSettings { PlatformBaseUrl = "ftp://127.0.0.1" }, company)).Error);
        // A wrong enroll key reaches the server, and its 401 comes back as the error text with the
        // status in front.
        Assert.StartsWith("HTTP 401: ", (await client.RegisterAsync(
            new AppSettings { PlatformBaseUrl = platform.BaseUrl, PlatformEnrollKey = "wrong-admin-key-000" }, company)).Error);
    }

    [Fact]
    public async Task IdentitySync_EnrolsOnce_ReusesFastEdiConfig_AndTakesANewTenantForANewEik()
    {
        // Empty settings have no database path, so sync stops with this message.
        Assert.Equal("Няма път към базата.", (await PlatformIdentitySync.SyncAsync(new AppSettings(), true)).Message);

        using var db = new MistralDatabase();
        var eik = TestEnvironment.NewEik();
        db.Execute("INSERT INTO MYCOMPANY (ID, LOCATIONID, COMPANYNAME, TAXNUM, DEFAULTCOMPANY) VALUES (1, 1, 'Фирма', @p0, 1)", eik);
        // Each call builds new settings that share only the database and the URL, so any reused
        // identity must come from what the first sync stored.
        AppSettings Fresh() => new()
        {
            FirebirdDataSource = db.Settings.FirebirdDataSource,
            FirebirdDatabase = db.Settings.FirebirdDatabase,
            PlatformBaseUrl = platform.BaseUrl,
        };

        var first = Fresh();
        var enrolled = await PlatformIdentitySync.SyncAsync(first, enrollIfMissing: true);
        Assert.True(enrolled.Enrolled, enrolled.Message);
        // The first sync writes the install id, API key, tenant key and EIK into the store that
        // LoadIdentityAsync reads back.
        Assert.Equal((first.PlatformInstallId, first.PlatformApiKey, first.PlatformTenantKey, eik),
            await new FastEdiConfigStore(first).LoadIdentityAsync());

        var second = Fresh();
        var reused = await PlatformIdentitySync.SyncAsync(second, enrollIfMissing: true);
        Assert.Equal((true, false), (reused.Ok, reused.Enrolled));
        Assert.Equal((first.PlatformTenantKey, first.PlatformApiKey), (second.PlatformTenantKey, second.PlatformApiKey));

        var newEik = TestEnvironment.NewEik();
        // A changed tax number makes the stored identity stale, so sync enrolls a new tenant and
        // stores it with the new EIK.
        db.Execute("UPDATE MYCOMPANY SET TAXNUM = @p0", newEik);
        var third = Fresh();
        var rotated = await PlatformIdentitySync.SyncAsync(third, enrollIfMissing: true);
        Assert.True(rotated.RotatedForEik, rotated.Message);
        Assert.NotEqual(first.PlatformTenantKey, third.PlatformTenantKey);
        var stored = await new FastEdiConfigStore(third).LoadIdentityAsync();
        Assert.Equal((third.PlatformTenantKey, newEik), (stored.TenantKey, stored.Eik));
    }

    [Fact]
    public async Task Messages_LookUpAndSend_TheNoticeIsFetchedOnce()
    {
        var a = await platform.EnrollAsync("Фирма А");
        var b = await platform.EnrollAsync("Фирма Б");
        var peers = new PlatformPeerClient();

        // Lookup finds a tenant by its key in upper case or by its EIK, and gives null for an
        // unknown key.
        var target = await peers.LookupAsync(a, b.PlatformTenantKey.ToUpperInvariant());
        Assert.Equal((b.PlatformTenantKey, "Фирма Б", b.CompanyEik), (target!.Key, target.Name, target.LegalId));
        Assert.Equal(b.PlatformTenantKey, (await peers.LookupAsync(a, b.CompanyEik))?.Key);
        Assert.Null(await peers.LookupAsync(a, "mistral/none"));

        // The last argument is the notice lifetime in days, checked below as the gap between
        // receipt and expiry.
        var (blankOk, blankText) = await peers.SendAsync(a, target.Key, " ", "Текст", 5);
        Assert.False(blankOk);
        Assert.StartsWith("HTTP 400: ", blankText);
        var (ok, text) = await peers.SendAsync(a, target.Key, "Здравей", "Текст", 5);
        Assert.True(ok, text);

        File.Delete(LocalNoticeStore.StorePath);
        // The store was emptied just before, so the single notice added is the one sent above, and
        // a second fetch returns nothing.
        Assert.Equal(1, LocalNoticeStore.AddNew(await peers.FetchNoticesAsync(b)));
        Assert.Empty(await peers.FetchNoticesAsync(b));
        var notice = Assert.Single(LocalNoticeStore.Load());
        Assert.Equal(("Здравей", "Текст", "Фирма А", false), (notice.Title, notice.Body, notice.FromName, notice.IsRead));
        var expires = DateTime.Parse(notice.ExpiresAtUtc!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        Assert.Equal(TimeSpan.FromDays(5), expires - notice.ReceivedAtUtc);

        // After the message, each side lists the other as its only peer.
        Assert.Equal([b.PlatformTenantKey], (await peers.ListPeersAsync(a)).Select(p => p.Key));
        Assert.Equal([a.PlatformTenantKey], (await peers.ListPeersAsync(b)).Select(p => p.Key));
    }

    [Fact]
    public async Task Mappings_TheMappedPartnerIsListedAndUnlinked()
    {
        var a = await platform.EnrollAsync("Фирма А");
        var b = await platform.EnrollAsync("Фирма Б");
        Assert.True((await new PlatformPeerClient().SendAsync(a, b.PlatformTenantKey, "Т", "Т", 1)).Ok);
        var mappings = new PlatformMappingClient();

        // The message from a to b leaves one mapping row in a's list, with b as the seller.
        var row = Assert.Single((await mappings.FetchPartnerBridgesAsync(a)).Rows);
        Assert.Equal(("Фирма Б", b.PlatformTenantKey, b.CompanyEik), (row.SellerName, row.SellerTenantKey, row.SellerBulstat));

        // Unlink is expected to return ok, no error and the counts 1 and 0. Afterwards a has
        // neither the mapping nor the peer.
        Assert.Equal((true, null, 1, 0), await mappings.UnlinkPartnerBridgesAsync(a, [row.Id]));
        Assert.Empty((await mappings.FetchPartnerBridgesAsync(a)).Rows);
        Assert.Empty(await new PlatformPeerClient().ListPeersAsync(a));

        var wrongKey = new AppSettings { PlatformBaseUrl = platform.BaseUrl, PlatformApiKey = "wrong" };
        // A wrong API key gets a 401 for the fetch and fails the unlink as well.
        var (ok, error, _) = await mappings.FetchPartnerBridgesAsync(wrongKey);
        Assert.False(ok);
        Assert.StartsWith("HTTP 401: ", error);
        Assert.False((await mappings.UnlinkPartnerBridgesAsync(wrongKey, [row.Id])).Ok);
    }

    [Fact]
    public async Task Licence_TheStandInRefuses_AndAnUnreachablePlatformIsNotAllowed()
    {
        var a = await platform.EnrollAsync("Фирма А");
        // The server refuses licences, and the refusal leaves the cached EIK fields empty.
        var refused = await LicenseResolver.ResolveAsync(a, "Фирма А", forceRefresh: false);
        Assert.False(refused.Allowed);
        Assert.Contains("не издава лицензи", refused.Message);
        Assert.Equal(("", ""), (a.CachedEikBulstat, a.CachedEikValidUntil));

        // Nothing is expected to listen on port 1, so the forced refresh fails and the result is
        // not allowed, with a message.
        var unreachable = new AppSettings { PlatformBaseUrl = "http://127.0.0.1:1", CompanyEik = "123456789" };
        var failed = await LicenseResolver.ResolveAsync(unreachable, null, forceRefresh: true);
        Assert.False(failed.Allowed);
        Assert.False(string.IsNullOrWhiteSpace(failed.Message));
    }

    [Fact]
    public async Task Update_ANewerInstallerIsOfferedAndDownloaded_TheCurrentOneIsNot()
    {
        (await platform.EnrollAsync("Фирма А")).Save();
        // The service is built without settings, so the enrolled settings are saved just before
        // it.
        var updates = new AppUpdateService();
        Assert.Null(await updates.CheckForUpdateAsync());

        // An installer for 1.1, the current version, is found but not offered as newer.
        File.WriteAllText(Path.Combine(platform.UpdatesDir, "FastEdiMistral-1.1.exe"), "current");
        Assert.False((await updates.CheckForUpdateAsync())!.IsNewerThanCurrent);

        var installer = RandomNumberGenerator.GetBytes(100_000);
        // Version 1.1 and hotfix 2 are read from the file name, and the download must match the
        // written bytes exactly.
        File.WriteAllBytes(Path.Combine(platform.UpdatesDir, "FastEdiMistral-1.1.2.exe"), installer);
        var newer = await updates.CheckForUpdateAsync();
        Assert.Equal(("1.1", 2, true), (newer!.VersionName, newer.HotfixBuild, newer.IsNewerThanCurrent));
        var path = await updates.DownloadInstallerAsync(newer);
        Assert.Equal(installer, File.ReadAllBytes(path));
        File.Delete(path);
    }
}
