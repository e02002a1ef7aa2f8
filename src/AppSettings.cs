/*
 * Holds the application's configuration. It loads the configuration from a JSON file in the
 * current user's local application data folder, saves it back there, and builds a Firebird
 * connection string from it. Load reads the file into a private DTO and maps each value onto an
 * AppSettings, putting defaults in place of missing or invalid values; Save maps the other way.
 * Secret values pass through Protect and Unprotect, so the file holds them only as Base64 of
 * Windows DPAPI output tied to the current user. Load swallows any failure and returns defaults,
 * while exceptions in Save reach the caller.
 */
using System;
using System.Text.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FirebirdSql.Data.FirebirdClient;

namespace FastEdiMistral;

/// <summary>
/// The initial property values match the fallbacks Load uses, so a missing settings file and a
/// freshly constructed instance start out alike.
/// </summary>
public sealed class AppSettings
{
    public string FirebirdDataSource { get; set; } = "localhost";
    public int FirebirdPort { get; set; } = 3050;
    public string FirebirdDatabase { get; set; } = "";
    public string FirebirdUser { get; set; } = "SYSDBA";
    public string FirebirdPassword { get; set; } = "masterkey";
    public string FirebirdCharset { get; set; } = "UTF8";
    public string FirebirdClientLibrary { get; set; } = "";
    public int LocationId { get; set; } = 1;
    public int StorageId { get; set; } = 1;
    public int MistralUserId { get; set; } = 1;
    public int ServiceMaterialCode { get; set; }
    public string PlatformBaseUrl { get; set; } = "https://edi-platform.example";
    public string PlatformApiKey { get; set; } = "";
    public string PlatformEnrollKey { get; set; } = "";
    public bool PlatformInboxEnabled { get; set; } = true;
    public string CompanyEik { get; set; } = "";
    public string EikToken { get; set; } = "";
    public string PlatformTenantKey { get; set; } = "";
    public string PlatformInstallId { get; set; } = "";
    public string PlatformEikBound { get; set; } = "";
    public string CachedEikBulstat { get; set; } = "";
    public string CachedEikValidUntil { get; set; } = "";
    public string PriceListId { get; set; } = "1";
    /// <summary>
    /// Kept within 1 to 120 by ClampPollMinutes whenever settings are loaded or saved; a value
    /// assigned in memory between those calls is not clamped.
    /// </summary>
    public int PollIntervalMinutes { get; set; } = 10;
    public bool NotifyOnNewInbox { get; set; } = true;
    public bool NotifyWithSound { get; set; }
    public bool AutoImportFullyMappedDeliveries { get; set; }
    public bool AutoSendPurchaseOrders { get; set; } = true;
    public bool AutoSendSalesInvoices { get; set; }

    /// <summary>metro-bg.com B2C вход (cdmaccount).</summary>
    public bool MetroImportEnabled { get; set; }
    public string MetroEmail { get; set; } = "";
    public string MetroPassword { get; set; } = "";
    public string MetroAccessToken { get; set; } = "";
    public string MetroIdToken { get; set; } = "";
    /// <summary>
    /// DateTime.MinValue is the default, and Load also uses it when the file has no expiry stored.
    /// </summary>
    public DateTime MetroTokenExpiresUtc { get; set; } = DateTime.MinValue;
    public string MetroCdmAccountId { get; set; } = "";

    /// <summary>
    /// Pins a value into the range 1 to 120: 0 or -5 gives 1, 500 gives 120, and 45 stays 45.
    /// </summary>
    public static int ClampPollMinutes(int minutes) =>
        minutes is >= 1 and <= 120 ? minutes : (minutes < 1 ? 1 : 120);

    /// <summary>
    /// Trims the stored database path and turns null, empty, or either of two specific path
    /// patterns (compared case-insensitively) into an empty string. Load therefore drops those
    /// paths rather than using them.
    /// </summary>
    private static string SanitizeDatabasePath(string? path)
    {
        var p = (path ?? "").Trim();
        if (p.Length == 0)
            return "";
        if (p.Contains(@"\_CursorProject_\Fast-EDI-Mistral\", StringComparison.OrdinalIgnoreCase))
            return "";
        if (p.EndsWith(@"\Fast-EDI-Mistral\BRAVANIA3.FDB", StringComparison.OrdinalIgnoreCase))
            return "";
        return p;
    }

    /// <summary>
    /// Shared by Load and Save. With camelCase naming, a DTO property such as FirebirdPort appears
    /// as firebirdPort in the file. Both directions must use the same options, because
    /// deserialization matches names exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// The on-disk shape of the settings. Secrets appear only as Base64 strings in the properties
    /// ending in Protected. NotifyOnNewInbox, AutoSendPurchaseOrders and MetroTokenExpiresUtc are
    /// nullable, so Load can tell an absent key from false or a real value and apply its default.
    /// </summary>
    private sealed class SettingsDto
    {
        public string? FirebirdDataSource { get; set; }
        public int FirebirdPort { get; set; }
        public string? FirebirdDatabase { get; set; }
        public string? FirebirdUser { get; set; }
        public string? FirebirdPasswordProtected { get; set; }
        public string? FirebirdCharset { get; set; }
        public string? FirebirdClientLibrary { get; set; }
        public int LocationId { get; set; }
        public int StorageId { get; set; }
        public int MistralUserId { get; set; }
        public int ServiceMaterialCode { get; set; }
        public string? PlatformBaseUrl { get; set; }
        public string? PlatformApiKeyProtected { get; set; }
        public string? PlatformEnrollKeyProtected { get; set; }
        public string? CompanyEik { get; set; }
        public string? EikTokenProtected { get; set; }
        public string? PlatformTenantKey { get; set; }
        public string? PlatformInstallId { get; set; }
        public string? PlatformEikBound { get; set; }
        public string? CachedEikBulstat { get; set; }
        public string? CachedEikValidUntil { get; set; }
        public string? PriceListId { get; set; }
        public int PollIntervalMinutes { get; set; }
        public bool? NotifyOnNewInbox { get; set; }
        public bool NotifyWithSound { get; set; }
        public bool AutoImportFullyMappedDeliveries { get; set; }
        public bool? AutoSendPurchaseOrders { get; set; }
        public bool AutoSendSalesInvoices { get; set; }
        public bool MetroImportEnabled { get; set; }
        /// <summary>
        /// Initialized to true so that a file without this key loads with the inbox enabled. The
        /// other non-nullable bools read as false when absent.
        /// </summary>
        public bool PlatformInboxEnabled { get; set; } = true;
        public string? MetroEmail { get; set; }
        public string? MetroPasswordProtected { get; set; }
        public string? MetroAccessTokenProtected { get; set; }
        public string? MetroIdTokenProtected { get; set; }
        public DateTime? MetroTokenExpiresUtc { get; set; }
        public string? MetroCdmAccountId { get; set; }
    }

    /// <summary>
    /// A per-user path under local application data; Save creates the FastEdiMistral folder if it
    /// does not exist.
    /// </summary>
    public static string SettingsPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FastEdiMistral",
            "settings.json");

    public static AppSettings Load()
    {
        try
        {
            var path = SettingsPath;
            // A first run with no file yields defaults without touching the disk further.
            if (!File.Exists(path))
                return new AppSettings();

            var json = File.ReadAllText(path);
            // A file containing just JSON null deserializes to null, which is replaced by an empty
            // DTO so that every field falls back to its default.
            var dto = JsonSerializer.Deserialize<SettingsDto>(json, JsonOpts) ?? new SettingsDto();
            // The port and the numeric IDs accept only positive values, and 0 is also what an
            // absent key gives. So StorageId 0 becomes 1, and a missing poll interval becomes 10
            // before clamping rather than 1. ServiceMaterialCode is taken as stored, so an absent
            // key reads as 0.
            return new AppSettings
            {
                FirebirdDataSource = dto.FirebirdDataSource ?? "localhost",
                FirebirdPort = dto.FirebirdPort > 0 ? dto.FirebirdPort : 3050,
                FirebirdDatabase = SanitizeDatabasePath(dto.FirebirdDatabase),
                FirebirdUser = dto.FirebirdUser ?? "SYSDBA",
                FirebirdCharset = dto.FirebirdCharset ?? "UTF8",
                FirebirdClientLibrary = dto.FirebirdClientLibrary ?? "",
                LocationId = dto.LocationId > 0 ? dto.LocationId : 1,
                StorageId = dto.StorageId > 0 ? dto.StorageId : 1,
                MistralUserId = dto.MistralUserId > 0 ? dto.MistralUserId : 1,
                ServiceMaterialCode = dto.ServiceMaterialCode,
                PlatformBaseUrl = string.IsNullOrWhiteSpace(dto.PlatformBaseUrl)
                    ? "https://edi-platform.example"
                    : dto.PlatformBaseUrl,
                PlatformApiKey = Unprotect(dto.PlatformApiKeyProtected) ?? "",
                PlatformEnrollKey = Unprotect(dto.PlatformEnrollKeyProtected) ?? "",
                PlatformInboxEnabled = dto.PlatformInboxEnabled,
                CompanyEik = dto.CompanyEik ?? "",
                EikToken = Unprotect(dto.EikTokenProtected) ?? "",
                PlatformTenantKey = dto.PlatformTenantKey ?? "",
                PlatformInstallId = dto.PlatformInstallId ?? "",
                PlatformEikBound = dto.PlatformEikBound ?? "",
                CachedEikBulstat = dto.CachedEikBulstat ?? "",
                CachedEikValidUntil = dto.CachedEikValidUntil ?? "",
                PriceListId = string.IsNullOrWhiteSpace(dto.PriceListId) ? "1" : dto.PriceListId,
                PollIntervalMinutes = ClampPollMinutes(dto.PollIntervalMinutes > 0
                    ? dto.PollIntervalMinutes
                    : 10),
                NotifyOnNewInbox = dto.NotifyOnNewInbox ?? true,
                NotifyWithSound = dto.NotifyWithSound,
                AutoImportFullyMappedDeliveries = dto.AutoImportFullyMappedDeliveries,
                AutoSendPurchaseOrders = dto.AutoSendPurchaseOrders ?? true,
                AutoSendSalesInvoices = dto.AutoSendSalesInvoices,
                MetroImportEnabled = dto.MetroImportEnabled,
                MetroEmail = dto.MetroEmail ?? "",
                MetroPassword = Unprotect(dto.MetroPasswordProtected) ?? "",
                MetroAccessToken = Unprotect(dto.MetroAccessTokenProtected) ?? "",
                MetroIdToken = Unprotect(dto.MetroIdTokenProtected) ?? "",
                MetroTokenExpiresUtc = dto.MetroTokenExpiresUtc ?? DateTime.MinValue,
                MetroCdmAccountId = dto.MetroCdmAccountId ?? "",
                FirebirdPassword = Unprotect(dto.FirebirdPasswordProtected) ?? "masterkey"
            };
        }
        catch
        {
            // Any failure, such as an unreadable file or malformed JSON, yields full defaults; no
            // values from a partly valid file are kept.
            return new AppSettings();
        }
    }

    public void Save()
    {
        // The null-forgiving operator holds because SettingsPath is always built with a parent
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // The poll interval is clamped again here so out-of-range values never reach the file.
        // Empty secrets go out as null through Protect.
        var dto = new SettingsDto
        {
            FirebirdDataSource = FirebirdDataSource,
            FirebirdPort = FirebirdPort,
            FirebirdDatabase = FirebirdDatabase,
            FirebirdUser = FirebirdUser,
            FirebirdPasswordProtected = Protect(FirebirdPassword),
            FirebirdCharset = FirebirdCharset,
            FirebirdClientLibrary = FirebirdClientLibrary,
            LocationId = LocationId,
            StorageId = StorageId,
            MistralUserId = MistralUserId,
            ServiceMaterialCode = ServiceMaterialCode,
            PlatformBaseUrl = PlatformBaseUrl,
            PlatformApiKeyProtected = Protect(PlatformApiKey),
            PlatformEnrollKeyProtected = Protect(PlatformEnrollKey),
            PlatformInboxEnabled = PlatformInboxEnabled,
            CompanyEik = CompanyEik,
            EikTokenProtected = Protect(EikToken),
            PlatformTenantKey = PlatformTenantKey,
            PlatformInstallId = PlatformInstallId,
            PlatformEikBound = PlatformEikBound,
            CachedEikBulstat = CachedEikBulstat,
            CachedEikValidUntil = CachedEikValidUntil,
            PriceListId = PriceListId,
            PollIntervalMinutes = ClampPollMinutes(PollIntervalMinutes),
            NotifyOnNewInbox = NotifyOnNewInbox,
            NotifyWithSound = NotifyWithSound,
            AutoImportFullyMappedDeliveries = AutoImportFullyMappedDeliveries,
            AutoSendPurchaseOrders = AutoSendPurchaseOrders,
            AutoSendSalesInvoices = AutoSendSalesInvoices,
            MetroImportEnabled = MetroImportEnabled,
            MetroEmail = MetroEmail,
            MetroPasswordProtected = Protect(MetroPassword),
            MetroAccessTokenProtected = Protect(MetroAccessToken),
            MetroIdTokenProtected = Protect(MetroIdToken),
            MetroTokenExpiresUtc = MetroTokenExpiresUtc,
            MetroCdmAccountId = MetroCdmAccountId
        };
        // Overwrites the whole file. Exceptions from encryption, serialization or the write reach
        // the caller.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(dto, JsonOpts));
    }

    /// <summary>
    /// Host, database and user are trimmed, but the password is passed untrimmed. A blank charset
    /// falls back to UTF8. Dialect 3 and disabled pooling are fixed, so each opened connection
    /// creates its own server attachment.
    /// </summary>
    public string BuildConnectionString()
    {
        var csb = new FbConnectionStringBuilder
        {
            DataSource = FirebirdDataSource.Trim(),
            Port = FirebirdPort,
            Database = FirebirdDatabase.Trim(),
            UserID = FirebirdUser.Trim(),
            Password = FirebirdPassword,
            Charset = string.IsNullOrWhiteSpace(FirebirdCharset) ? "UTF8" : FirebirdCharset.Trim(),
            Dialect = 3,
            Pooling = false
        };
        // The client library is set only when the file exists on disk; otherwise the provider's
        // own default library loading applies.
        if (!string.IsNullOrWhiteSpace(FirebirdClientLibrary) && File.Exists(FirebirdClientLibrary))
            csb.ClientLibrary = FirebirdClientLibrary.Trim();
        return csb.ToString();
    }

    /// <summary>
    /// Encrypts with DPAPI in CurrentUser scope without extra entropy and Base64-encodes the
    /// result, so only the same Windows user can decrypt it. Null or empty input gives null, which
    /// Save writes as an absent secret.
    /// </summary>
    private static string? Protect(string? plain)
    {
        if (string.IsNullOrEmpty(plain))
            return null;
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Reverses Protect. Blank input, invalid Base64, or data that cannot be decrypted under the
    /// current user all return null, so Load substitutes its default instead of failing.
    /// </summary>
    private static string? Unprotect(string? protectedB64)
    {
        if (string.IsNullOrWhiteSpace(protectedB64))
            return null;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedB64), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return null;
        }
    }
}
