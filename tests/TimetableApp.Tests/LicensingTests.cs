// Licensing as --test-licensing checks it: the canonical payload, the validator's refusals, the free edition and the clock guard. No key or valid licence is made.
using System.Security.Cryptography;
using System.Text.Json;
using TimetableApp.Services.Licensing;

public class LicensingTests
{
    /// <summary>
    /// Entitlements are given out of alphabetical order so the canonical test can show they get
    /// sorted.
    /// </summary>
    private static LicensePayload Payload() => new LicensePayload
    {
        LicenseId = "TEST-001",
        Customer = new LicenseCustomer { Name = "Test School" },
        Edition = "Pro",
        LicenseType = "Annual",
        Entitlements = new List<string> { "PdfExport", "AdvancedOptimization" }
    };

    /// <summary>
    /// A document under the trusted key id, signed with a throwaway key, as a forger would make it.
    /// </summary>
    private static LicenseDocument Forged()
    {
        var payload = Payload();
        // A fresh P-256 key is made on each call, so no signature can ever match a trusted key.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The canonical payload bytes are signed with SHA-256. The signature is in IEEE P1363
        // form, r and s as fixed-length fields joined together, 64 bytes for P-256.
        var signature = ecdsa.SignData(CanonicalJsonSerializer.SerializePayload(payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The key id is one the validator knows, since the unchanged document reaches
        // SignatureMismatch rather than UnknownSigningKey.
        return new LicenseDocument { Header = new LicenseHeader { Kid = "key-2026-v1" }, Payload = payload, Signature = Convert.ToBase64String(signature) };
    }

    private static string TempPath(string extension) => Path.Combine(Path.GetTempPath(), $"timetable-test-{Guid.NewGuid():N}{extension}");

    [Fact]
    public void Canonical_payload_is_the_same_bytes_twice_with_keys_in_fixed_order()
    {
        var first = CanonicalJsonSerializer.SerializePayload(Payload());
        // Serialising two separately built but equal payloads must give identical bytes.
        Assert.Equal(first, CanonicalJsonSerializer.SerializePayload(Payload()));

        using var json = JsonDocument.Parse(first);
        // Keys come out sorted and in snake_case. Binding, capacity_limits, product and validity
        // appear although Payload() never sets them, so members left unset are still written.
        Assert.Equal(new[] { "binding", "capacity_limits", "customer", "edition", "entitlements", "license_id", "license_type", "product", "validity" },
            json.RootElement.EnumerateObject().Select(p => p.Name));
        Assert.Equal(new[] { "expires_at", "issued_at", "maintenance_until", "not_before" },
            json.RootElement.GetProperty("validity").EnumerateObject().Select(p => p.Name));
        // The entitlements come back sorted even though PdfExport was given first.
        Assert.Equal(new[] { "AdvancedOptimization", "PdfExport" },
            json.RootElement.GetProperty("entitlements").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public void Validator_refuses_each_malformed_or_forged_document_with_its_status()
    {
        LicenseVerificationStatus Status(Action<LicenseDocument> change)
        {
            // Each case builds a fresh forged document, so one change never carries into the next
            // case.
            var doc = Forged();
            change(doc);
            return CryptographicValidator.Verify(doc).Status;
        }

        // A null document is treated as bad format, not thrown on.
        Assert.Equal(LicenseVerificationStatus.InvalidFormat, CryptographicValidator.Verify(null).Status);
        Assert.Equal(LicenseVerificationStatus.InvalidFormat, Status(d => d.SchemaVersion = 2));
        Assert.Equal(LicenseVerificationStatus.InvalidFormat, Status(d => d.Header.Kid = ""));
        // A well-formed but unknown key id has its own status, distinct from an empty one.
        Assert.Equal(LicenseVerificationStatus.UnknownSigningKey, Status(d => d.Header.Kid = "unknown-key-9999"));
        // The changed product also breaks the signature, yet ProductMismatch is reported, so
        // product is checked before the signature.
        Assert.Equal(LicenseVerificationStatus.ProductMismatch, Status(d => d.Payload.Product = "OtherApp"));
        Assert.Equal(LicenseVerificationStatus.SignatureMismatch, Status(d => d.Signature = ""));
        // An empty or non-base64 signature yields SignatureMismatch instead of an exception.
        Assert.Equal(LicenseVerificationStatus.SignatureMismatch, Status(d => d.Signature = "not base64 at all!"));
        Assert.Equal(LicenseVerificationStatus.SignatureMismatch, Status(_ => { }));
    }

    [Fact]
    public async Task Entitlements_stay_free_without_a_genuine_license()
    {
        string localLicense = Path.Combine(AppContext.BaseDirectory, "license.lic");
        string appDataLicense = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TimetableApp", "license.lic");
        var service = new EntitlementService(new ClockGuard(TempPath(".db")));

        // Basic generation is granted with no licence at all.
        Assert.True(service.IsEntitled("BasicTimetableGeneration"));
        Assert.False(service.IsEntitled("PdfExport"));
        Assert.Equal("PdfExport", Assert.Throws<EntitlementException>(() => service.DemandEntitlement("PdfExport")).FeatureKey);

        // With no licence file beside the assembly, refresh reports MissingLicense.
        Assert.Equal(LicenseVerificationStatus.MissingLicense, (await service.RefreshLicenseAsync()).Status);

        // The forged file is deleted in finally, so later tests and runs still start free.
        File.WriteAllText(localLicense, JsonSerializer.Serialize(Forged()));
        try
        {
            // A rejected licence leaves the service on the free edition.
            Assert.Equal(LicenseVerificationStatus.SignatureMismatch, (await service.RefreshLicenseAsync()).Status);
            Assert.False(service.IsPro);
            Assert.False(service.IsEntitled("PdfExport"));
        }
        finally
        {
            File.Delete(localLicense);
        }

        // Importing a path that does not exist reports MissingLicense.
        Assert.Equal(LicenseVerificationStatus.MissingLicense, (await service.ImportLicenseFromFileAsync(TempPath(".lic"))).Status);
        string forgedFile = TempPath(".lic");
        File.WriteAllText(forgedFile, JsonSerializer.Serialize(Forged()));
        Assert.Equal(LicenseVerificationStatus.SignatureMismatch, (await service.ImportLicenseFromFileAsync(forgedFile)).Status);
        // A refused import must not be copied into the app-data licence location.
        Assert.False(File.Exists(appDataLicense));
        Assert.False(service.IsPro);
    }

    /// <summary>
    /// Runs in East Africa Time, the school's own zone, where a stored mark read back as local
    /// time would shift the 24-hour margin by three hours.
    /// </summary>
    [Fact]
    public async Task Clock_guard_records_the_time_and_refuses_a_step_back_of_more_than_a_day()
    {
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Africa/Addis_Ababa");
        // Cached zone data is cleared so that .NET rereads the local zone from TZ.
        TimeZoneInfo.ClearCachedData();
        try
        {
            var guard = new ClockGuard(TempPath(".db"));
            var now = DateTime.UtcNow;

            // The first check on a fresh database records now and passes.
            Assert.True((await guard.CheckAndUpdateClockAsync(now)).IsClockClean);
            // 25 hours back exceeds the 24-hour margin and is reported as a rollback.
            var (clean, message) = await guard.CheckAndUpdateClockAsync(now.AddHours(-25));
            Assert.False(clean);
            Assert.StartsWith("System clock rollback detected.", message);

            Assert.True((await guard.CheckAndUpdateClockAsync(now.AddHours(-23))).IsClockClean);
            // Had the 23-hours-back check stored its time, 25 hours back would only be 2 hours
            // earlier than that and would pass. Its refusal shows the stored mark stays at now.
            Assert.False((await guard.CheckAndUpdateClockAsync(now.AddHours(-25))).IsClockClean);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            // TZ is restored and the cache cleared again, so later tests see the machine's own
            // zone.
            TimeZoneInfo.ClearCachedData();
        }
    }
}
