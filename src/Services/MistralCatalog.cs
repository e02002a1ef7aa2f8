/*
 * Reads users, warehouses, materials, categories, barcodes, partners and the default company from
 * a Firebird database, scoped by the location, storage and price list in the injected settings.
 * Each query method opens its own connection through CreateConnection and disposes it before
 * returning, so no state but the settings is shared and calls may come in any order. Material
 * queries share one column shape: a price from the configured price list, a unit name, and a sale
 * price without VAT computed in code. Fallbacks absorb schema differences: user query variants, an
 * id-only storage list and an optional barcode load. Static helpers normalize dotted category
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using FastEdiMistral.Models;

namespace FastEdiMistral.Services;

/// <summary>
/// Read helpers against Mistral Firebird.
/// </summary>
public sealed class MistralCatalog
{
    /// <summary>
    /// Supplies the connection string plus LocationId, StorageId and PriceListId, which scope the
    /// queries below.
    /// </summary>
    private readonly AppSettings _settings;

    public MistralCatalog(AppSettings settings)
    {
        _settings = settings;
    }

    public async Task TestConnectionAsync(CancellationToken ct = default)
    {
        await using var conn = CreateConnection();
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // RDB$DATABASE is Firebird's one-row system table, so this query works on any reachable
        // database whatever its application schema. A failure to open or to query reaches the
        // caller as an exception, which is this method's only result.
        cmd.CommandText = "SELECT COUNT(*) FROM RDB$DATABASE";
        await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns id and name pairs for a user picker. Names are trimmed, and a NULL name becomes an
    /// empty string. If every variant fails with the handled error or returns no rows, the result
    /// is an empty list.
    /// </summary>
    public async Task<IReadOnlyList<NamedId>> ListUsersAsync(CancellationToken ct = default)
    {
        var list = new List<NamedId>();
        await using var conn = CreateConnection();
        await conn.OpenAsync(ct).ConfigureAwait(false);
        var queries = new[]
        {
            "SELECT ID, NAME FROM USERS WHERE LOCATIONID = @loc ORDER BY NAME",
            "SELECT NUM, NAME FROM USERS WHERE LOCATIONID = @loc ORDER BY NAME",
            // Only use this fallback when no rows match the stand location.
            "SELECT ID, USERNAME FROM USERS ORDER BY 2"
        };
        // Queries are tried in order until one returns rows; a query the schema rejects, e.g. on a
        // missing column, is skipped and the next is tried. Cancellation and connection errors
        // reach the caller.
        foreach (var sql in queries)
        {
            try
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                // The unscoped fallback has no placeholder, so @loc is bound only to the queries
                // whose text contains it.
                if (sql.Contains("@loc", StringComparison.Ordinal))
                    cmd.Parameters.AddWithValue("@loc", _settings.LocationId);
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                // Cleared so that a variant that fails partway through reading cannot leave its
                // rows mixed into the next variant's results.
                list.Clear();
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                {
                    // Column 0 is ID or NUM depending on the variant, so it is read by position
                    // and converted to int.
                    list.Add(new NamedId
                    {
                        Id = Convert.ToInt32(r.GetValue(0)),
                        Name = r.IsDBNull(1) ? "" : r.GetString(1).Trim()
                    });
                }
                // An empty result also falls through. The unscoped query is therefore reached both
                // when columns are missing and when no user matches the location.
                if (list.Count > 0)
                    return list;
            }
            catch (FbException ex) when (ex.ErrorCode == 335544569) // Dynamic SQL Error
            {
                // try next schema variant
            }
        }
        // Reached only when no variant produced rows, so the list is empty here.
        return list;
    }

    /// <summary>Distinct warehouse ids + names (<c>STORAGE</c>) for cashier picker.
    /// Falls back to distinct <c>MATERIAL.STORAGEID</c> when <c>STORAGE</c> is missing.
    /// </summary>
    public async Task<IReadOnlyList<NamedId>> ListStoragesAsync(CancellationToken ct = default)
    {
        var list = new List<NamedId>();
        await using var conn = CreateConnection();
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The name comes from a correlated lookup on either STORAGE.ID or STORAGE.STORAGEID. When
        // no STORAGE row matches, the id cast to text is used instead.
        cmd.CommandText = """
SELECT DISTINCT STORAGEID,
       COALESCE((SELECT FIRST 1 S.NAME FROM STORAGE S WHERE S.ID = M.STORAGEID OR S.STORAGEID = M.STORAGEID), CAST(M.STORAGEID AS VARCHAR(20)))
FROM MATERIAL M
WHERE M.LOCATIONID = @loc
ORDER BY 1
""";
        // Any exception from this query, such as a missing STORAGE table, sends control to the
        // id-only query below on the same open connection.
        try
        {
            cmd.Parameters.AddWithValue("@loc", _settings.LocationId);
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                var id = Convert.ToInt32(r.GetValue(0));
                var name = r.IsDBNull(1) ? (r.GetValue(0).ToString() ?? "") : (r.GetValue(1).ToString() ?? "");
                list.Add(new NamedId { Id = id, Name = name });
            }
            return list;
        }
        catch
        {
            /* fall through to MATERIAL-only list */
        }
        // Cleared because the first query may have added rows before it failed.
        list.Clear();
        await using var cmd2 = conn.CreateCommand();
        cmd2.CommandText = "SELECT DISTINCT STORAGEID FROM MATERIAL WHERE LOCATIONID = @loc ORDER BY 1";
        cmd2.Parameters.AddWithValue("@loc", _settings.LocationId);
        await using var r2 = await cmd2.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r2.ReadAsync(ct).ConfigureAwait(false))
        {
            var sid = Convert.ToInt32(r2.GetValue(0));
            // With no name source available, each entry is labelled with a fixed prefix followed
            // by its id.
            list.Add(new NamedId { Id = sid, Name = $"Склад {sid}" });
        }
        return list;
    }

    public async Task<IReadOnlyList<MaterialRef>> SearchMaterialsAsync(string? query,
        int limit = 80, CancellationToken ct = default)
    {
        var list = new List<MaterialRef>();
        // Input is trimmed and capped at 80 characters. Null or empty input leaves the filter as
        // 1=1, which returns every active material up to the limit.
        var q = (query ?? "").Trim();
        if (q.Length > 80) q = q[..80];
        // Clamped before being interpolated into FIRST, so the SQL text only ever holds an integer
        // from 1 to 500. For example, 0 becomes 1 and 1000 becomes 500.
        limit = Math.Clamp(limit, 1, 500);
        await using var conn = CreateConnection();
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // likeCode requires 1 to 20 characters, all of them digits. likeBarcode requires 8 to 14
        // digits with at most two other characters. For example, "380-012-3456" (12 characters, 10
        // digits) counts as a barcode but not as a code, while "12a" is neither and is searched by
        // name.
        var digits = new string(q.Where(char.IsDigit).ToArray());
        var likeCode = digits.Length >= 1 && digits.Length == q.Length && q.Length <= 20;
        var likeBarcode = digits.Length is >= 8 and <= 14 && digits.Length >= q.Length - 2;
        // Code or barcode mode matches the material code as text, or any barcode of the same
        // material, location and storage, by substring. Name mode compares against the upper-cased
        // name. Only these fixed fragments are interpolated into the SQL; the user text travels in
        // @q.
        var where = string.IsNullOrEmpty(q) ? "1=1" :
            likeCode || likeBarcode
                ? """
(CAST(M.MATERIALCODE AS VARCHAR(20)) CONTAINING @q
 OR EXISTS (SELECT 1 FROM BARCODE B
            WHERE B.STORAGEMATERIALCODE = M.MATERIALCODE
              AND B.LOCATIONID = M.LOCATIONID
              AND B.STORAGEID = M.STORAGEID
              AND B.CODE CONTAINING @q))
"""
                : "UPPER(CAST(M.MATERIAL AS VARCHAR(200))) CONTAINING UPPER(@q)";
        cmd.CommandText = $"""
SELECT FIRST {limit} M.MATERIALCODE, M.MATERIAL, M.STORAGEID, M.LOCATIONID,
       COALESCE(M.LASTDELIVERYPRICE, 0), COALESCE(M.LASTDELIVERYPRICEWOTAX, 0),
       COALESCE((SELECT FIRST 1 P.PRICE FROM PRICELIST P
                 WHERE P.MATERIALCODE = M.MATERIALCODE AND P.LOCATIONID = M.LOCATIONID
                   AND P.PRICELISTID = @pl), 0),
       COALESCE((SELECT FIRST 1 U.NAME FROM UOM U
                 WHERE U.ID = M.UOMID AND U.LOCATIONID = M.LOCATIONID), '')
FROM MATERIAL M
WHERE M.LOCATIONID = @loc AND M.STORAGEID = @st AND M.ACTIVE = 1
  AND ({where})
ORDER BY M.MATERIALCODE
""";
        // A PriceListId that does not parse as an integer falls back to price list 1. A material
        // with no price in that list gets 0.
        cmd.Parameters.AddWithValue("@pl", int.TryParse(_settings.PriceListId, out var pl) ? pl : 1);
        cmd.Parameters.AddWithValue("@loc", _settings.LocationId);
        cmd.Parameters.AddWithValue("@st", _settings.StorageId);
        if (!string.IsNullOrEmpty(q))
            AddUtf8VarChar(cmd, "@q", (likeCode || likeBarcode) && digits.Length > 0 ? digits : q, 255);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // The price-list price is COALESCEd, so it is never NULL. The price without VAT
            // divides it by 1.20 and rounds to three decimals, so 12.00 gives 10.000 and 0 stays
            // 0.
            var price = Convert.ToDecimal(r.GetValue(6));
            // Search results leave Barcode null. The single-material lookups and the picker
            // catalog are the paths that fill it.
            list.Add(new MaterialRef
            {
                MaterialCode = Convert.ToInt32(r.GetValue(0)),
                Name = r.IsDBNull(1) ? "" : r.GetString(1).Trim(),
                StorageId = Convert.ToInt32(r.GetValue(2)),
                LocationId = Convert.ToInt32(r.GetValue(3)),
                LastDeliveryPrice = Convert.ToDecimal(r.GetValue(4)),
                LastDeliveryPriceWoTax = Convert.ToDecimal(r.GetValue(5)),
                SalePrice = price,
                SalePriceWoVat = price > 0 ? Math.Round(price / 1.20m, 3) : 0,
                Measure = r.IsDBNull(7) ? "" : (r.GetValue(7)?.ToString()?.Trim() ?? ""),
                Barcode = null
            });
        }
        return list;
    }

    public async Task<MaterialPickerCatalog> LoadPickerCatalogAsync(
        CancellationToken ct = default)
    {
        // Categories, barcodes and materials are read in that order over one connection. Barcodes
        // must be loaded before materials, because materials are matched to them in memory by
        // material code.
        var cats = new List<CategoryRef>();
        var mats = new List<MaterialRef>();
        await using var conn = CreateConnection();
        await conn.OpenAsync(ct).ConfigureAwait(false);

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
SELECT ID, NUM, NAME, CATEGORY, FULLNAME
FROM CATEGORY
WHERE LOCATIONID = @loc
ORDER BY NUM
""";
            cmd.Parameters.AddWithValue("@loc", _settings.LocationId);
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                cats.Add(new CategoryRef
                {
                    Id = Convert.ToInt32(r.GetValue(0)),
                    Num = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
                    Name = r.IsDBNull(2) ? "" : r.GetString(2).Trim(),
                    Path = NormalizeCategoryPath(r.IsDBNull(3) ? "" : r.GetValue(3)?.ToString()),
                    FullName = r.IsDBNull(4) ? "" : r.GetString(4).Trim()
                });
            }
        }

        // Maps each material code to its barcodes in the order they were read. If the barcode
        // query fails, the dictionary stays empty and materials simply get no barcodes.
        var barcodes = new Dictionary<int, List<string>>();
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
SELECT STORAGEMATERIALCODE, CODE
FROM BARCODE
WHERE LOCATIONID = @loc AND STORAGEID = @st
""";
            // Filtered to the same location and storage as the material query below, so keying by
            // material code alone does not mix rows from other warehouses.
            cmd.Parameters.AddWithValue("@loc", _settings.LocationId);
            cmd.Parameters.AddWithValue("@st", _settings.StorageId);
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                var code = Convert.ToInt32(r.GetValue(0));
                var bc = r.IsDBNull(1) ? "" : r.GetString(1).Trim();
                // Blank codes are skipped, so the joined blob has no empty entries.
                if (bc.Length == 0) continue;
                if (!barcodes.TryGetValue(code, out var list)) { list = new List<string>(); barcodes[code] = list; }
                list.Add(bc);
            }
        }
        catch { /* optional */ }

        await using (var cmd = conn.CreateCommand())
        {
            // Unlike the search, this query has no FIRST limit. Every active material for the
            // location and storage is loaded, ordered by name.
            cmd.CommandText = """
SELECT M.MATERIALCODE, M.MATERIAL, M.STORAGEID, M.LOCATIONID,
       COALESCE(M.LASTDELIVERYPRICE, 0), COALESCE(M.LASTDELIVERYPRICEWOTAX, 0),
       COALESCE((SELECT FIRST 1 P.PRICE FROM PRICELIST P
                 WHERE P.MATERIALCODE = M.MATERIALCODE AND P.LOCATIONID = M.LOCATIONID
                   AND P.PRICELISTID = @pl), 0),
       M.CATEGORY,
       COALESCE((SELECT FIRST 1 U.NAME FROM UOM U
                 WHERE U.ID = M.UOMID AND U.LOCATIONID = M.LOCATIONID), '')
FROM MATERIAL M
WHERE M.LOCATIONID = @loc AND M.STORAGEID = @st AND M.ACTIVE = 1
ORDER BY M.MATERIAL
""";
            cmd.Parameters.AddWithValue("@pl", int.TryParse(_settings.PriceListId, out var pl) ? pl : 1);
            cmd.Parameters.AddWithValue("@loc", _settings.LocationId);
            cmd.Parameters.AddWithValue("@st", _settings.StorageId);
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                var code = Convert.ToInt32(r.GetValue(0));
                var price = Convert.ToDecimal(r.GetValue(6));
                // Barcode takes the first code read for the material, and BarcodesBlob joins all
                // of them with spaces, so ["111","222"] gives "111 222". A material with no codes
                // gets null and "".
                var bcs = barcodes.TryGetValue(code, out var bl) ? bl : null;
                mats.Add(new MaterialRef
                {
                    MaterialCode = code,
                    Name = r.IsDBNull(1) ? "" : r.GetString(1).Trim(),
                    StorageId = Convert.ToInt32(r.GetValue(2)),
                    LocationId = Convert.ToInt32(r.GetValue(3)),
                    LastDeliveryPrice = Convert.ToDecimal(r.GetValue(4)),
                    LastDeliveryPriceWoTax = Convert.ToDecimal(r.GetValue(5)),
                    SalePrice = price,
                    SalePriceWoVat = price > 0 ? Math.Round(price / 1.20m, 3) : 0,
                    CategoryPath = NormalizeCategoryPath(r.IsDBNull(7) ? "" : r.GetValue(7)?.ToString()),
                    Measure = r.IsDBNull(8) ? "" : (r.GetValue(8)?.ToString()?.Trim() ?? ""),
                    Barcode = bcs is { Count: > 0 } ? bcs[0] : null,
                    BarcodesBlob = bcs is { Count: > 0 } ? string.Join(" ", bcs) : ""
                });
            }
        }

        return new MaterialPickerCatalog { Categories = cats, Materials = mats };
    }

    public static string NormalizeCategoryPath(string? raw)
    {
        // Examples: "01.02" becomes "01.02.", "01." stays unchanged, and null or whitespace
        // becomes "".
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return "";
        if (!s.EndsWith('.')) s += ".";
        return s;
    }

    /// <summary>
    /// Returns the path minus its last segment. For example, "01.02.03" normalizes to "01.02.03.",
    /// is trimmed to "01.02.03", and yields "01.02.". A one-segment path such as "01" has no parent
    /// and returns "".
    /// </summary>
    public static string ParentCategoryPath(string path)
    {
        var p = NormalizeCategoryPath(path);
        if (p.Length == 0) return "";
        // Removes every trailing dot, not just one, so "01.02.." is treated like "01.02".
        var trimmed = p.TrimEnd('.');
        var ix = trimmed.LastIndexOf('.');
        if (ix < 0) return "";
        return trimmed[..(ix + 1)];
    }

    private static void AddUtf8VarChar(FbCommand cmd, string name, string value, int size)
    {
        // Declares a typed VarChar parameter with a size of at least 32. Sizes 64 and 255 pass
        // through unchanged, smaller sizes are raised to 32, and null is sent as "".
        cmd.Parameters.Add(name, FbDbType.VarChar, Math.Max(size, 32)).Value = value ?? "";
    }

    public async Task<MaterialRef?> FindByMaterialCodeAsync(int materialCode, CancellationToken ct = default)
    {
        // A non-positive code returns null without opening a connection.
        if (materialCode <= 0) return null;
        await using var conn = CreateConnection();
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Matches only an active material in the configured location and storage. The barcode
        // column is one of the material's codes chosen by FIRST 1 without ordering, and it is NULL
        // when the material has none.
        cmd.CommandText = """
SELECT FIRST 1 M.MATERIALCODE, M.MATERIAL, M.STORAGEID, M.LOCATIONID,
       COALESCE(M.LASTDELIVERYPRICE, 0), COALESCE(M.LASTDELIVERYPRICEWOTAX, 0),
       COALESCE((SELECT FIRST 1 P.PRICE FROM PRICELIST P
                 WHERE P.MATERIALCODE = M.MATERIALCODE AND P.LOCATIONID = M.LOCATIONID
                   AND P.PRICELISTID = @pl), 0),
       COALESCE((SELECT FIRST 1 U.NAME FROM UOM U
                 WHERE U.ID = M.UOMID AND U.LOCATIONID = M.LOCATIONID), ''),
       (SELECT FIRST 1 B.CODE FROM BARCODE B
        WHERE B.STORAGEMATERIALCODE = M.MATERIALCODE AND B.LOCATIONID = M.LOCATIONID
          AND B.STORAGEID = M.STORAGEID)
FROM MATERIAL M
WHERE M.MATERIALCODE = @code AND M.LOCATIONID = @loc AND M.STORAGEID = @st AND M.ACTIVE = 1
""";
        cmd.Parameters.AddWithValue("@pl", int.TryParse(_settings.PriceListId, out var pl) ? pl : 1);
        cmd.Parameters.AddWithValue("@code", materialCode);
        cmd.Parameters.AddWithValue("@loc", _settings.LocationId);
        cmd.Parameters.AddWithValue("@st", _settings.StorageId);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await r.ReadAsync(ct).ConfigureAwait(false)) return null;
        var price = Convert.ToDecimal(r.GetValue(6));
        return new MaterialRef
        {
            MaterialCode = Convert.ToInt32(r.GetValue(0)),
            Name = r.IsDBNull(1) ? "" : r.GetString(1).Trim(),
            StorageId = Convert.ToInt32(r.GetValue(2)),
            LocationId = Convert.ToInt32(r.GetValue(3)),
            LastDeliveryPrice = Convert.ToDecimal(r.GetValue(4)),
            LastDeliveryPriceWoTax = Convert.ToDecimal(r.GetValue(5)),
            SalePrice = price,
            SalePriceWoVat = price > 0 ? Math.Round(price / 1.20m, 3) : 0,
            Measure = r.IsDBNull(7) ? "" : (r.GetValue(7)?.ToString()?.Trim() ?? ""),
            Barcode = r.IsDBNull(8) ? null : r.GetString(8).Trim()
        };
    }

    public async Task<MaterialRef?> FindByBarcodeAsync(string? barcode, CancellationToken ct = default)
    {
        var code = (barcode ?? "").Trim();
        if (code.Length == 0) return null;

        // Builds lookup candidates in order: the trimmed input, its digits only, the digits
        // without leading zeros, and, under 14 digits, the digits left-padded to 13. For example,
        // "12345678" yields "12345678" and "0000012345678", while "0380012345678" yields itself
        // and "380012345678" after duplicates are removed.
        var digitsOnly = new string(code.Where(char.IsDigit).ToArray());
        var tryList = new List<string>();
        foreach (var c in new[] { code, digitsOnly }.Where(s => !string.IsNullOrWhiteSpace(s)))
            tryList.Add(c);
        if (digitsOnly.Length > 0)
        {
            tryList.Add(digitsOnly.TrimStart('0'));
            if (digitsOnly.Length < 14)
                tryList.Add(digitsOnly.PadLeft(13, '0'));
        }

        // The raw input is tried first, and the first hit wins. Each attempt opens its own
        // connection. An all-zero input loses its empty trimmed candidate through the length
        // filter.
        foreach (var c in tryList.Distinct(StringComparer.Ordinal).Where(c => c.Length > 0))
        {
            var m = await FindByBarcodeExactAsync(c, ct).ConfigureAwait(false);
            if (m != null) return m;
        }
        return null;
    }

    private async Task<MaterialRef?> FindByBarcodeExactAsync(string code, CancellationToken ct)
    {
        await using var conn = CreateConnection();
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Requires an exact code match and a joined material that is active in the same location
        // and storage. Ordering by material code picks the lowest code when several materials
        // share one barcode.
        cmd.CommandText = """
SELECT FIRST 1 M.MATERIALCODE, M.MATERIAL, M.STORAGEID, M.LOCATIONID,
       COALESCE(M.LASTDELIVERYPRICE, 0), COALESCE(M.LASTDELIVERYPRICEWOTAX, 0),
       COALESCE((SELECT FIRST 1 P.PRICE FROM PRICELIST P
                 WHERE P.MATERIALCODE = M.MATERIALCODE AND P.LOCATIONID = M.LOCATIONID
                   AND P.PRICELISTID = @pl), 0),
       B.CODE,
       COALESCE((SELECT FIRST 1 U.NAME FROM UOM U
                 WHERE U.ID = M.UOMID AND U.LOCATIONID = M.LOCATIONID), '')
FROM BARCODE B
JOIN MATERIAL M ON M.MATERIALCODE = B.STORAGEMATERIALCODE
                AND M.LOCATIONID = B.LOCATIONID
                AND M.STORAGEID = B.STORAGEID
WHERE B.CODE = @bc AND B.LOCATIONID = @loc AND B.STORAGEID = @st AND M.ACTIVE = 1
ORDER BY M.MATERIALCODE
""";
        cmd.Parameters.AddWithValue("@pl", int.TryParse(_settings.PriceListId, out var pl) ? pl : 1);
        AddUtf8VarChar(cmd, "@bc", code, 64);
        cmd.Parameters.AddWithValue("@loc", _settings.LocationId);
        cmd.Parameters.AddWithValue("@st", _settings.StorageId);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await r.ReadAsync(ct).ConfigureAwait(false)) return null;
        var price = Convert.ToDecimal(r.GetValue(6));
        return new MaterialRef
        {
            MaterialCode = Convert.ToInt32(r.GetValue(0)),
            Name = r.IsDBNull(1) ? "" : r.GetString(1).Trim(),
            StorageId = Convert.ToInt32(r.GetValue(2)),
            LocationId = Convert.ToInt32(r.GetValue(3)),
            LastDeliveryPrice = Convert.ToDecimal(r.GetValue(4)),
            LastDeliveryPriceWoTax = Convert.ToDecimal(r.GetValue(5)),
            SalePrice = price,
            SalePriceWoVat = price > 0 ? Math.Round(price / 1.20m, 3) : 0,
            Barcode = r.IsDBNull(7) ? code : r.GetString(7).Trim(),
            Measure = r.IsDBNull(8) ? "" : (r.GetValue(8)?.ToString()?.Trim() ?? "")
        };
    }

    public async Task<int?> FindPartnerByEikAsync(string? eik, CancellationToken ct = default)
    {
        // Only digits are kept, and fewer than nine of them returns null without querying.
        var digits = new string((eik ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length < 9) return null;
        await using var conn = CreateConnection();
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // TAXNUM and VATNUM are upper-cased, stripped of "BG" and spaces, then substring-matched
        // against the digits. A stored "bg 123 456 789" becomes "123456789" and matches. The
        // lowest NUM wins.
        cmd.CommandText = """
SELECT FIRST 1 NUM FROM PARTNER
WHERE LOCATIONID = @loc AND (
  REPLACE(REPLACE(UPPER(COALESCE(TAXNUM,'')),'BG',''), ' ', '') CONTAINING @eik
  OR REPLACE(REPLACE(UPPER(COALESCE(VATNUM,'')),'BG',''), ' ', '') CONTAINING @eik
)
ORDER BY NUM
""";
        cmd.Parameters.AddWithValue("@loc", _settings.LocationId);
        AddUtf8VarChar(cmd, "@eik", digits, 32);
        var o = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // No matching partner yields null rather than an exception.
        return o == null || o is DBNull ? null : Convert.ToInt32(o);
    }

    public async Task<(MyCompanyRef? Company, string? Error)> GetDefaultCompanyAsync(
        CancellationToken ct = default)
    {
        await using var conn = CreateConnection();
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // All company rows for the location are loaded so the number of defaults can be checked.
        // Exactly one of the returned Company and Error is non-null.
        cmd.CommandText = """
SELECT ID, LOCATIONID, COMPANYNAME, TAXNUM, VATNUM, DEFAULTCOMPANY
FROM MYCOMPANY
WHERE LOCATIONID = @loc
ORDER BY ID
""";
        cmd.Parameters.AddWithValue("@loc", _settings.LocationId);
        var rows = new List<(long id, int loc, string name, string eik, string? vat, bool isDefault)>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // A NULL DEFAULTCOMPANY counts as "0". Only "1", "Y", "y", "T" and "t" mark a default.
            var def = (!r.IsDBNull(5) ? r.GetValue(5).ToString()?.Trim() : "0") ?? "0";
            var isDefault = def == "1" || def == "Y" || def == "y" || def == "T" || def == "t";
            rows.Add((
                Convert.ToInt64(r.GetValue(0)),
                Convert.ToInt32(r.GetValue(1)),
                r.IsDBNull(2) ? "" : r.GetString(2).Trim(),
                r.IsDBNull(3) ? "" : r.GetString(3).Trim(),
                r.IsDBNull(4) ? null : r.GetString(4).Trim(),
                isDefault));
        }

        if (rows.Count == 0)
            return (null,
                "В MYCOMPANY няма фирми за този LocationId. Попълнете фирмата в Mistral.");

        var defaults = rows.Where(x => x.isDefault).ToList();
        // Registration requires exactly one default. Having none or more than one returns a
        // user-facing message instead of choosing a row.
        if (defaults.Count == 0)
            return (null,
                "Няма фирма по подразбиране в Mistral (MYCOMPANY.DEFAULTCOMPANY). " +
                "Задайте точно една фирма по подразбиране преди регистрация в платформата.");
        if (defaults.Count > 1)
            return (null,
                $"Има {defaults.Count} фирми по подразбиране — трябва да е точно една. " +
                "Коригирайте DEFAULTCOMPANY в Mistral.");

        var row = defaults[0];
        // TAXNUM is tried first. VATNUM is used only when the normalized TAXNUM falls outside 9 to
        // 13 characters.
        var eik = EikLicenseClient.NormalizeEik(row.eik);
        if (eik.Length is < 9 or > 13)
            eik = EikLicenseClient.NormalizeEik(row.vat);
        // If neither number gives 9 to 13 characters, the company is rejected with a message
        // naming it.
        if (eik.Length is < 9 or > 13)
            return (null,
                $"Фирмата по подразбиране „{row.name}“ няма валиден ЕИК (TAXNUM/VATNUM).");

        return (new MyCompanyRef
        {
            Id = row.id,
            LocationId = row.loc,
            Name = row.name,
            Eik = eik,
            VatNum = row.vat,
            IsDefault = true
        }, null);
    }

    private FbConnection CreateConnection()
        => new(_settings.BuildConnectionString());
}
