/*
 * Runs every public read of MistralCatalog against a database seeded in the constructor. Location
 * and price list are switched through the shared settings before each catalog is built. The seed
 * rows make each rule show: an inactive material, a material in a second storage, two price lists,
 * zero-padded barcodes, partners with prefixed tax numbers, and companies that break the
 * default-company rules in different ways.
 */
using FastEdiMistral.Services;

namespace FastEdiMistral.Tests;

/// <summary>Every public MistralCatalog read, on a fresh database with rows of the test's own.</summary>
public sealed class MistralCatalogTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own database, which is dropped
    /// in Dispose.
    /// </summary>
    private readonly MistralDatabase _db = new();

    public MistralCatalogTests()
    {
        _db.Execute("INSERT INTO USERS (ID, NUM, NAME, USERNAME, LOCATIONID) VALUES (1, 10, 'Мария', 'zeta', 1)");
        _db.Execute("INSERT INTO USERS (ID, NUM, NAME, USERNAME, LOCATIONID) VALUES (2, 20, 'Иван', 'alfa', 2)");
        _db.Execute("INSERT INTO STORAGE (ID, STORAGEID, NAME) VALUES (1, 1, 'Основен склад')");
        // Material 300 is inactive and 400 sits in storage 2, and the reads below expect neither
        // of them back.
        foreach (var (code, storage, name, category, active) in new[]
                 {
                     (100, 1, "Мляко прясно", "1.2", 1), (200, 1, "Хляб бял", "1", 1),
                     (300, 1, "Мляко старо", "1.2", 0), (400, 2, "Сирене", "1.2", 1),
                 })
            _db.Execute("INSERT INTO MATERIAL (MATERIALCODE, LOCATIONID, STORAGEID, MATERIAL, LASTDELIVERYPRICE, " +
                        "LASTDELIVERYPRICEWOTAX, UOMID, CATEGORY, ACTIVE) VALUES (@p0, 1, @p1, @p2, 1.5, 1.25, 1, @p3, @p4)",
                code, storage, name, category, active);
        // Material 100 has a price in two price lists, so the chosen list decides its sale price.
        _db.Execute("INSERT INTO PRICELIST (MATERIALCODE, LOCATIONID, PRICELISTID, PRICE) VALUES (100, 1, 1, 2.4)");
        _db.Execute("INSERT INTO PRICELIST (MATERIALCODE, LOCATIONID, PRICELISTID, PRICE) VALUES (100, 1, 2, 9.99)");
        _db.Execute("INSERT INTO UOM (ID, LOCATIONID, NAME) VALUES (1, 1, 'бр.')");
        // Material 200 has two barcodes, one padded with leading zeros, so lookups that add or
        // drop zeros can be tested.
        foreach (var (code, storage, barcode) in new[]
                 {
                     (100, 1, "3800000000123"), (200, 1, "0000000012345"), (200, 1, "12345678"),
                     (300, 1, "111"), (400, 2, "222"),
                 })
            _db.Execute("INSERT INTO BARCODE (STORAGEMATERIALCODE, LOCATIONID, STORAGEID, CODE) VALUES (@p0, 1, @p1, @p2)", code, storage, barcode);
        _db.Execute("INSERT INTO CATEGORY (ID, LOCATIONID, NUM, NAME, CATEGORY, FULLNAME) VALUES (1, 1, 1, 'Храни', '1', 'Храни')");
        _db.Execute("INSERT INTO CATEGORY (ID, LOCATIONID, NUM, NAME, CATEGORY, FULLNAME) VALUES (2, 1, 2, 'Млечни', '1.2.', 'Храни / Млечни')");
        _db.Execute("INSERT INTO PARTNER (NUM, LOCATIONID, TAXNUM, VATNUM) VALUES (7, 1, 'bg 111222333', NULL)");
        _db.Execute("INSERT INTO PARTNER (NUM, LOCATIONID, TAXNUM, VATNUM) VALUES (8, 1, NULL, 'BG444555666')");
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Writes location and price list into the shared settings before building, so each catalog
    /// reflects the values given here.
    /// </summary>
    private MistralCatalog Catalog(int location = 1, string priceList = "1")
    {
        _db.Settings.LocationId = location;
        _db.Settings.PriceListId = priceList;
        return new MistralCatalog(_db.Settings);
    }

    [Fact]
    public async Task Users_ForTheLocation_ElseEveryUserByLogin()
    {
        await Catalog().TestConnectionAsync();
        Assert.Equal(["1 — Мария"], (await Catalog().ListUsersAsync()).Select(u => u.ToString()));
        // Location 9 has no users, so the list falls back to every user, shown by login name and
        // ordered by it.
        Assert.Equal(["2 — alfa", "1 — zeta"], (await Catalog(location: 9).ListUsersAsync()).Select(u => u.ToString()));
    }

    [Fact]
    public async Task Storages_NamedFromStorage_ElseFromTheirId()
    {
        // Storage 2 appears only in material rows and is named by its id. Once the STORAGE table
        // is gone, every storage is named Склад plus its id.
        Assert.Equal(["1 — Основен склад", "2 — 2"], (await Catalog().ListStoragesAsync()).Select(s => s.ToString()));
        _db.Execute("DROP TABLE STORAGE");
        Assert.Equal(["1 — Склад 1", "2 — Склад 2"], (await Catalog().ListStoragesAsync()).Select(s => s.ToString()));
    }

    [Fact]
    public async Task SearchMaterials_ByName_Code_OrBarcode_InTheActiveStorage()
    {
        var milk = Assert.Single(await Catalog().SearchMaterialsAsync("мляко"));
        // The sale price 2.4 comes from price list 1 and is expected as 2 without VAT. The last
        // delivery price is read from the material row.
        Assert.Equal((100, "Мляко прясно", "бр.", 2.4m, 2m, 1.5m), (milk.MaterialCode, milk.Name, milk.Measure,
            milk.SalePrice, milk.SalePriceWoVat, milk.LastDeliveryPrice));
        Assert.Equal(9.99m, Assert.Single(await Catalog(priceList: "2").SearchMaterialsAsync("ПРЯСНО")).SalePrice);

        Assert.Equal([200], (await Catalog().SearchMaterialsAsync("20")).Select(m => m.MaterialCode));
        // The dash is dropped, so the input equals material 100's barcode.
        Assert.Equal([100], (await Catalog().SearchMaterialsAsync("380-0000000123")).Select(m => m.MaterialCode));
        Assert.Equal([100, 200], (await Catalog().SearchMaterialsAsync("  ")).Select(m => m.MaterialCode));
        // A blank query lists the active materials, and with a limit of 0 the test expects only
        // the first of them.
        Assert.Equal([100], (await Catalog().SearchMaterialsAsync("", limit: 0)).Select(m => m.MaterialCode));
    }

    [Fact]
    public async Task PickerCatalog_CategoriesAndMaterialsWithBarcodes()
    {
        var picker = await Catalog().LoadPickerCatalogAsync();
        // Category 1 is stored as '1' and read back as '1.', so every path ends with a dot.
        // Material 100's '1.2' likewise becomes '1.2.'.
        Assert.Equal(["1.", "1.2."], picker.Categories.Select(c => c.Path));
        Assert.Equal("Храни / Млечни", picker.Categories[1].FullName);
        Assert.Equal(["Мляко прясно", "Хляб бял"], picker.Materials.Select(m => m.Name));
        Assert.Equal(("1.2.", "3800000000123"), (picker.Materials[0].CategoryPath, picker.Materials[0].Barcode));
        // All barcodes of material 200 are joined by a single space.
        Assert.Equal("0000000012345 12345678", picker.Materials[1].BarcodesBlob);

        Assert.Equal("1.2.", MistralCatalog.ParentCategoryPath("1.2.3"));
        Assert.Equal("", MistralCatalog.ParentCategoryPath("1."));
    }

    [Fact]
    public async Task FindByCodeAndBarcode_TryTheBarcodeVariants()
    {
        Assert.Equal("3800000000123", (await Catalog().FindByMaterialCodeAsync(100))?.Barcode);
        // Material 300 is inactive, so lookups by its code or by its barcode 111 find nothing.
        Assert.Null(await Catalog().FindByMaterialCodeAsync(300));
        Assert.Null(await Catalog().FindByMaterialCodeAsync(0));

        Assert.Equal(100, (await Catalog().FindByBarcodeAsync(" 380-0000000123 "))?.MaterialCode);
        // 12345 matches the stored barcode padded with zeros to 13 digits, and 0012345678 matches
        // 12345678 once its leading zeros are dropped.
        Assert.Equal("0000000012345", (await Catalog().FindByBarcodeAsync("12345"))?.Barcode);
        Assert.Equal("12345678", (await Catalog().FindByBarcodeAsync("0012345678"))?.Barcode);
        Assert.Null(await Catalog().FindByBarcodeAsync("999"));
        Assert.Null(await Catalog().FindByBarcodeAsync("111"));
        // Barcode 222 belongs to the material in storage 2.
        Assert.Null(await Catalog().FindByBarcodeAsync("222"));
        Assert.Null(await Catalog().FindByBarcodeAsync(" "));
    }

    [Fact]
    public async Task FindPartnerByEik_MatchesTaxOrVatNumber()
    {
        // The BG prefix and spaces are ignored on both sides. A plain number matches 'bg
        // 111222333' in TAXNUM, and 'BG 444555666' matches the VAT number.
        Assert.Equal(7, await Catalog().FindPartnerByEikAsync("111222333"));
        Assert.Equal(8, await Catalog().FindPartnerByEikAsync("BG 444555666"));
        Assert.Null(await Catalog().FindPartnerByEikAsync("999888777"));
        Assert.Null(await Catalog().FindPartnerByEikAsync("12345"));
    }

    [Fact]
    public async Task DefaultCompany_NeedsExactlyOneDefaultWithAValidEik()
    {
        Assert.Contains("няма фирми", (await Catalog(location: 2).GetDefaultCompanyAsync()).Error);

        void Company(int id, int location, string? taxNum, string? vatNum, int isDefault) =>
            _db.Execute("INSERT INTO MYCOMPANY (ID, LOCATIONID, COMPANYNAME, TAXNUM, VATNUM, DEFAULTCOMPANY) " +
                        "VALUES (@p0, @p1, 'Фирма', @p2, @p3, @p4)", id, location, taxNum, vatNum, isDefault);
        // Location 1 has one default and one other company, 3 has no default, and 4 has two
        // defaults. Location 5 has only a VAT number with a valid EIK, and 6 has neither number
        // valid.
        Company(1, 1, "BG 123456789", null, 1);
        Company(2, 1, "987654321", null, 0);
        Company(3, 3, "123456789", null, 0);
        Company(4, 4, "123456789", null, 1);
        Company(5, 4, "123456789", null, 1);
        Company(6, 5, "н/а", "BG987654321", 1);
        Company(7, 6, "н/а", null, 1);

        var (company, error) = await Catalog().GetDefaultCompanyAsync();
        Assert.Null(error);
        // The EIK is the tax number with its BG prefix and space removed.
        Assert.Equal((1L, "Фирма", "123456789", true), (company!.Id, company.Name, company.Eik, company.IsDefault));
        Assert.Equal("987654321", (await Catalog(location: 5).GetDefaultCompanyAsync()).Company?.Eik);
        Assert.Contains("Няма фирма по подразбиране", (await Catalog(location: 3).GetDefaultCompanyAsync()).Error);
        Assert.Contains("Има 2 фирми", (await Catalog(location: 4).GetDefaultCompanyAsync()).Error);
        Assert.Contains("няма валиден ЕИК", (await Catalog(location: 6).GetDefaultCompanyAsync()).Error);
    }
}
