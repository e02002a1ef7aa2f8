/*
 * Keeps the platform identity (install id, API key, tenant key and bound EIK) in step with the
 * default company in the Firebird database. SyncAsync reads the company through MistralCatalog,
 * loads the stored identity through FastEdiConfigStore and copies it into settings. It then takes
 * one of three branches: a changed EIK gets a new install id and a new enrollment; a missing API
 * key leads to enrollment under the existing install id when enrollIfMissing allows it; otherwise
 * it only fills gaps. Every branch that ends with an API key writes the identity to the store
 * before calling settings.Save.
 */
using FastEdiMistral.Models;

namespace FastEdiMistral.Services;

/// <summary>
/// Поддържа един Mistral tenant за текущия ЕИК.
/// При смяна на ЕИК — нов installId + enroll + запис в FASTEDI_CONFIG.
/// </summary>
public static class PlatformIdentitySync
{
    /// <summary>
    /// Ok false with a Message explains why sync stopped; RotatedForEik is set only by the
    /// EIK-change branch, and Enrolled by both enrolling branches.
    /// </summary>
    public sealed class SyncResult
    {
        public bool Ok { get; init; }
        public bool RotatedForEik { get; init; }
        public bool Enrolled { get; init; }
        public string? Message { get; init; }
    }

    public static async Task<SyncResult> SyncAsync(AppSettings settings, bool enrollIfMissing, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(settings.FirebirdDatabase))
            return new SyncResult { Message = "Няма път към базата." };

        MyCompanyRef? company;
        try
        {
            var catalog = new MistralCatalog(settings);
            (company, string? err) = await catalog.GetDefaultCompanyAsync(ct).ConfigureAwait(false);
            if (company is null)
                return new SyncResult { Message = err ?? "Няма фирма по подразбиране." };
        }
        catch (Exception ex)
        {
            return new SyncResult { Message = "Firebird: " + ex.Message };
        }

        string eik = EikLicenseClient.NormalizeEik(company.Eik);
        // CompanyEik is overwritten with the current company's normalized EIK before any branch
        // runs.
        settings.CompanyEik = eik;

        var store = new FastEdiConfigStore(settings);
        (string? storeInstallId, string? storeApiKey, string? storeTenantKey, string? storeEik) identity;
        try
        {
            identity = await store.LoadIdentityAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return new SyncResult { Message = "FASTEDI_CONFIG: " + ex.Message };
        }

        // Stored values replace settings only when the store has an API key, and blank stored
        // fields leave the existing settings values in place.
        if (!string.IsNullOrWhiteSpace(identity.storeApiKey))
        {
            settings.PlatformApiKey = identity.storeApiKey;
            if (!string.IsNullOrWhiteSpace(identity.storeTenantKey))
                settings.PlatformTenantKey = identity.storeTenantKey;
            if (!string.IsNullOrWhiteSpace(identity.storeInstallId))
                settings.PlatformInstallId = identity.storeInstallId;
            if (!string.IsNullOrWhiteSpace(identity.storeEik))
                settings.PlatformEikBound = EikLicenseClient.NormalizeEik(identity.storeEik);
        }

        // installId — последно записаният от този екземпляр. Нов екземпляр се прави
        // при смяна на ЕИК (в блока по-долу).
        string installId = (settings.PlatformInstallId ?? "").Trim();
        if (installId.Length == 0)
            installId = (identity.storeInstallId ?? "").Trim();

        // The stored EIK takes precedence over PlatformEikBound and is normalized so that it
        // compares in the same form as the current EIK.
        string boundEik = EikLicenseClient.NormalizeEik(
            !string.IsNullOrWhiteSpace(identity.storeEik) ? identity.storeEik : settings.PlatformEikBound);

        // Смяна на фирма (ЕИК) — нов клиентски акаунт
        if (eik.Length >= 9 && boundEik.Length >= 9
            && !string.Equals(eik, boundEik, StringComparison.OrdinalIgnoreCase))
        {
            installId = Guid.NewGuid().ToString("N");
            settings.PlatformInstallId = installId;
            // If the enrollment below fails, these cleared values stay in the settings object but
            // are neither stored nor saved here.
            settings.PlatformApiKey = "";
            settings.PlatformTenantKey = "";
            settings.PlatformEikBound = eik;

            var enrollClient = new PlatformEnrollmentClient();
            PlatformEnrollResult er = await enrollClient.RegisterAsync(settings, company, ct).ConfigureAwait(false);
            if (!er.Ok || string.IsNullOrWhiteSpace(er.ApiKey))
                return new SyncResult { Message = er.Error ?? "Неуспешен enroll след смяна на ЕИК." };

            settings.PlatformApiKey = er.ApiKey;
            // Falls back to the same tenant key that RegisterAsync sent, for a reply without a key
            // field.
            settings.PlatformTenantKey = er.TenantKey ?? "mistral/" + installId;
            settings.PlatformEikBound = eik;
            settings.PlatformInstallId = installId;

            await store.SaveIdentityAsync(
                installId, settings.PlatformApiKey, settings.PlatformTenantKey, eik, ct).ConfigureAwait(false);
            settings.Save();

            return new SyncResult
            {
                Ok = true,
                RotatedForEik = true,
                Enrolled = true,
                Message = $"Нов номер в платформата заради смяна на ЕИК ({eik}): {settings.PlatformTenantKey}",
            };
        }

        // Нямаме ключ → enroll към текущия installId; само ако няма никакъв запис — нов.
        if (string.IsNullOrWhiteSpace(settings.PlatformApiKey))
        {
            if (!enrollIfMissing)
            {
                // With enrollment disabled, settings are still saved, keeping the EIK and any
                // identity copied from the store, and the result is Ok even though no key exists.
                settings.Save();
                return new SyncResult { Ok = true, Message = "Няма API Key — enroll пропуснат." };
            }

            // The previous install id is reused so the platform receives the same tenant key; a
            // GUID is made only when neither settings nor the store had one.
            if (installId.Length == 0)
                installId = Guid.NewGuid().ToString("N");

            settings.PlatformInstallId = installId;
            var enrollClient = new PlatformEnrollmentClient();
            PlatformEnrollResult er = await enrollClient.RegisterAsync(settings, company, ct).ConfigureAwait(false);
            if (!er.Ok || string.IsNullOrWhiteSpace(er.ApiKey))
                return new SyncResult { Message = er.Error ?? "Неуспешен enroll." };

            settings.PlatformApiKey = er.ApiKey;
            settings.PlatformTenantKey = er.TenantKey ?? "mistral/" + installId;
            settings.PlatformEikBound = eik;

            await store.SaveIdentityAsync(
                installId, settings.PlatformApiKey, settings.PlatformTenantKey, eik, ct).ConfigureAwait(false);
            settings.Save();

            return new SyncResult
            {
                Ok = true,
                Enrolled = true,
                Message = "Регистриран: " + settings.PlatformTenantKey,
            };
        }

        // Reached only when an API key is present; a missing install id becomes "eik/" plus the
        // EIK when the EIK is at least 9 characters long, otherwise a GUID.
        if (installId.Length == 0)
        {
            installId = eik.Length >= 9 ? "eik/" + eik : Guid.NewGuid().ToString("N");
            settings.PlatformInstallId = installId;
        }

        if (string.IsNullOrWhiteSpace(settings.PlatformEikBound) && eik.Length >= 9)
            settings.PlatformEikBound = eik;

        // The identity is written back on every run that reaches here, even with no change, so the
        // store mirrors settings.
        await store.SaveIdentityAsync(
            installId, settings.PlatformApiKey, settings.PlatformTenantKey, settings.PlatformEikBound, ct).ConfigureAwait(false);
        settings.Save();
        return new SyncResult { Ok = true };
    }
}
