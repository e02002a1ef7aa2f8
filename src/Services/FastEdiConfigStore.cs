/*
 * Keeps four identity values as key/value rows of one Firebird table in the Mistral database. Each
 * call opens its own connection through OpenAsync, which first creates the table when it is
 * missing, so loading from a fresh database returns all nulls. Saving writes the four values one
 * after another on one connection, each as its own upsert with no explicit transaction, so a
 * failure partway leaves the earlier values written.
 */
using FirebirdSql.Data.FirebirdClient;

namespace FastEdiMistral.Services;

/// <summary>
/// Самоличността в платформата (installId, API ключ, tenant, ЕИК) в таблица FASTEDI_CONFIG на
/// базата на Mistral, по един ред за стойност.
/// </summary>
public sealed class FastEdiConfigStore
{
    /// <summary>
    /// These strings are the CFG_KEY values of the rows.
    /// </summary>
    private const string InstallIdKey = "INSTALL_ID";
    private const string ApiKeyKey = "API_KEY";
    private const string TenantKeyKey = "TENANT_KEY";
    private const string EikKey = "EIK";

    private readonly AppSettings _settings;

    public FastEdiConfigStore(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Values never saved come back null.
    /// </summary>
    public async Task<(string? InstallId, string? ApiKey, string? TenantKey, string? Eik)> LoadIdentityAsync(
        CancellationToken ct = default)
    {
        var values = new Dictionary<string, string?>();
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT CFG_KEY, CFG_VALUE FROM FASTEDI_CONFIG";
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Keys are trimmed before lookup, a null CFG_VALUE stays null, and if two keys trim to the
        // same text the later row wins.
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            values[r.GetString(0).Trim()] = r.IsDBNull(1) ? null : r.GetString(1);
        // A key with no row gives null.
        return (values.GetValueOrDefault(InstallIdKey), values.GetValueOrDefault(ApiKeyKey),
            values.GetValueOrDefault(TenantKeyKey), values.GetValueOrDefault(EikKey));
    }

    public async Task SaveIdentityAsync(string installId, string apiKey, string tenantKey, string eik,
        CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        foreach (var (key, value) in new[] { (InstallIdKey, installId), (ApiKeyKey, apiKey), (TenantKeyKey, tenantKey), (EikKey, eik) })
        {
            await using var cmd = conn.CreateCommand();
            // UPDATE OR INSERT ... MATCHING (CFG_KEY) updates the row with that key or inserts
            // one, so saving again keeps one row per key.
            cmd.CommandText = "UPDATE OR INSERT INTO FASTEDI_CONFIG (CFG_KEY, CFG_VALUE) VALUES (@key, @value) MATCHING (CFG_KEY)";
            cmd.Parameters.AddWithValue("@key", key);
            cmd.Parameters.AddWithValue("@value", value);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Opens the Mistral database and creates FASTEDI_CONFIG there when it is missing.
    /// </summary>
    private async Task<FbConnection> OpenAsync(CancellationToken ct)
    {
        // The caller owns the returned connection and disposes it with await using.
        var conn = new FbConnection(_settings.BuildConnectionString());
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var check = conn.CreateCommand();
        // Unquoted names are stored in upper case in Firebird's system table, so this upper-case
        // name finds a table created by the statement below.
        check.CommandText = "SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = 'FASTEDI_CONFIG'";
        if (Convert.ToInt32(await check.ExecuteScalarAsync(ct).ConfigureAwait(false)) == 0)
        {
            await using var create = conn.CreateCommand();
            create.CommandText = "CREATE TABLE FASTEDI_CONFIG (CFG_KEY VARCHAR(64) NOT NULL PRIMARY KEY, CFG_VALUE VARCHAR(1000))";
            await create.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        return conn;
    }
}
