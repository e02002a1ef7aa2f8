/*
 * Checks how settings survive saving and loading, their defaults and clamps, the version figures,
 * and the state rules of the mapping and display view models.
 */
using FastEdiMistral.Models;

namespace FastEdiMistral.Tests;

public class SettingsAndModelsTests
{
    [Fact]
    public void Settings_SurviveSaveAndLoad_WithSecretsProtectedOnDisk()
    {
        // Each secret holds the word secret, so the check on the saved JSON shows that none of
        // them is written as given.
        new AppSettings
        {
            FirebirdDatabase = "/data/mistral.fdb",
            FirebirdPassword = "fb-secret-1",
            PlatformBaseUrl = "http://127.0.0.1:5080",
            PlatformApiKey = "api-secret-2",
            EikToken = "eik-secret-3",
            CompanyEik = "123456789",
            PollIntervalMinutes = 15,
            NotifyOnNewInbox = false,
        }.Save();

        var json = File.ReadAllText(AppSettings.SettingsPath);
        Assert.DoesNotContain("secret", json);

        // Loading gives each secret back, so the protected form stored on disk turns back into the
        // value.
        var loaded = AppSettings.Load();
        Assert.Equal("/data/mistral.fdb", loaded.FirebirdDatabase);
        Assert.Equal("fb-secret-1", loaded.FirebirdPassword);
        Assert.Equal("http://127.0.0.1:5080", loaded.PlatformBaseUrl);
        Assert.Equal("api-secret-2", loaded.PlatformApiKey);
        Assert.Equal("eik-secret-3", loaded.EikToken);
        Assert.Equal("123456789", loaded.CompanyEik);
        Assert.Equal(15, loaded.PollIntervalMinutes);
        Assert.False(loaded.NotifyOnNewInbox);
    }

    [Fact]
    public void Settings_MissingOrBadValuesTakeTheDefaults()
    {
        // The stored key value does not unprotect under this user's key, so the API key loads
        // empty. Fields missing from the file take their defaults.
        File.WriteAllText(AppSettings.SettingsPath, """
            {"firebirdDatabase": "C:\\_CursorProject_\\Fast-EDI-Mistral\\X.FDB", "pollIntervalMinutes": 500,
             "platformApiKeyProtected": "bm15OCTsc6ZoE2CeHR=="}
            """);
        var loaded = AppSettings.Load();
        Assert.Equal("", loaded.FirebirdDatabase);
        // 500 minutes is above the limit and comes back as 120.
        Assert.Equal(120, loaded.PollIntervalMinutes);
        Assert.Equal("", loaded.PlatformApiKey);
        Assert.Equal("masterkey", loaded.FirebirdPassword);
        Assert.Equal(3050, loaded.FirebirdPort);
        Assert.Equal("https://edi-platform.example", loaded.PlatformBaseUrl);
        Assert.True(loaded.NotifyOnNewInbox);
        Assert.True(loaded.PlatformInboxEnabled);
        Assert.True(loaded.AutoSendPurchaseOrders);

        File.WriteAllText(AppSettings.SettingsPath, "not json");
        // Text that is not JSON gives defaults throughout, with a poll interval of 10 minutes.
        Assert.Equal(10, AppSettings.Load().PollIntervalMinutes);
        // Clamping raises -3 to the lower bound of 1.
        Assert.Equal(1, AppSettings.ClampPollMinutes(-3));
    }

    [Fact]
    public void Branding_VersionFigures()
    {
        Assert.Equal(10100, ProductBranding.AppVersionCode);
        // 1.1 with hotfix 2 gives 1·10000 + 1·100 + 2 = 10102, while the current 1.1 gives 10100.
        Assert.Equal(10102, ProductBranding.ComputeVersionCode("1.1", 2));
        // An unreadable minor part and a negative hotfix both count as 0, which gives 20000.
        Assert.Equal(20000, ProductBranding.ComputeVersionCode("2.x", -1));
        Assert.Equal("1.1 (build 3)", ProductBranding.FormatVersionLabel("1.1", 3));
        Assert.Equal("Версия 1.1  (27.09.2026)", ProductBranding.AboutVersionLine);
    }

    [Fact]
    public void MapLine_MaterialAndServiceGoodExcludeEachOther_UntilConfirmed()
    {
        var line = new MapLineVm(new InboxMapLine { Name = "Мляко", Barcode = "380123" });
        Assert.Equal("Мляко", line.SearchText);
        Assert.Equal("Мляко  [380123]", line.SellerDisplay);
        Assert.Equal(("чака", "—", false), (line.StatusText, line.SelectedDisplay, line.CanConfirm));

        line.Selected = new MaterialRef { MaterialCode = 5, Name = "Мляко 3%" };
        Assert.Equal(("избрано", "5 — Мляко 3%", true), (line.StatusText, line.SelectedDisplay, line.CanConfirm));

        // Choosing the service good clears the material, and picking a material again clears the
        // service good.
        line.UseServiceGood = true;
        Assert.Null(line.Selected);
        Assert.Equal("Служебна стока", line.SelectedDisplay);

        line.Selected = new MaterialRef { MaterialCode = 6 };
        Assert.False(line.UseServiceGood);

        // A confirmed line can't be confirmed again, and it stays resolved only while a selection
        // exists.
        line.Confirmed = true;
        Assert.Equal(("OK · мапнато", false, true), (line.StatusText, line.CanConfirm, line.IsResolved));
        line.Selected = null;
        Assert.False(line.IsResolved);
    }

    [Fact]
    public void Displays_FollowTheirBranches()
    {
        var inbox = new InboxItemVm { PublicId = "METRO:1", SellerName = "Метро", SellerDocumentNumber = 7, LineCount = 2 };
        Assert.Equal("🛒 Метро · фактура 7 · редове 2 · готова", inbox.Display);
        inbox.RequiresMapping = true;
        Assert.EndsWith("нуждае се от мапване", inbox.Display);
        inbox.RequiresClaim = true;
        // Needing a claim changes the icon, the document wording and the status, and it takes
        // priority over mapping.
        Assert.Equal("⏳ Метро · док. 7 · редове 2 · чака „За мен“", inbox.Display);
        // Without a public id the line shows no icon and no status part.
        Assert.Equal("А · док. 1 · редове 0", new InboxItemVm { SellerName = "А", SellerDocumentNumber = 1 }.Display);

        // Display shows the bulstat in brackets when it is set, else the name alone, else the
        // tenant key.
        Assert.Equal("Фирма (123)", new PartnerBridgeRow { SellerName = "Фирма", SellerBulstat = "123" }.Display);
        Assert.Equal("Фирма", new PartnerBridgeRow { SellerName = "Фирма" }.Display);
        Assert.Equal("mistral/x", new PartnerBridgeRow { SellerTenantKey = "mistral/x" }.Display);

        Assert.Equal("4 — Склад", new NamedId { Id = 4, Name = "Склад" }.ToString());
        Assert.Equal("4", new NamedId { Id = 4 }.ToString());
        Assert.Equal("9 — Хляб", new MaterialRef { MaterialCode = 9, Name = "Хляб" }.ToString());
    }
}
