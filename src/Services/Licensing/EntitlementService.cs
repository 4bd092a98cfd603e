/*
 * Holds the application's current licensing state and answers feature-gate questions from it.
 * RefreshLicenseAsync finds a license file, deserializes it and runs the ClockGuard rollback check
 * and then CryptographicValidator. On success it fills the edition, customer and entitlement
 * fields from the payload; otherwise it resets everything to the Free defaults. Every path raises
 * LicenseStateChanged. IsEntitled and DemandEntitlement read only the in-memory entitlement set,
 * so they reflect the last refresh, not the file on disk. Import verifies a chosen file before
 * copying it into the per-user data folder and refreshing, and removal deletes both known file
 * locations before refreshing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace TimetableApp.Services.Licensing
{
    /// <summary>
    /// Exception thrown when a user tries to use a locked Pro property or module.
    /// Named and descriptive, enforcing strict entitlement gating.
    /// </summary>
    public class EntitlementException : InvalidOperationException
    {
        /// <summary>
        /// Carries the refused key so catch sites can tell which feature was blocked without
        /// parsing the message.
        /// </summary>
        public string FeatureKey { get; }

        public EntitlementException(string featureKey, string message) : base(message)
        {
            FeatureKey = featureKey;
        }
    }

    public interface IEntitlementService
    {
        bool IsPro { get; }
        string Edition { get; }
        string LicensedCustomerName { get; }
        string LicenseId { get; }
        string LicenseType { get; }
        DateTime? ExpirationDate { get; }
        LicenseVerificationStatus Status { get; }
        string StatusMessage { get; }
        bool IsEntitled(string featureKey);
        void DemandEntitlement(string featureKey);
        Task<LicenseVerificationResult> RefreshLicenseAsync();
        Task<LicenseVerificationResult> ImportLicenseFromFileAsync(string sourceFilePath);
        Task RemoveLicenseAsync();
        event EventHandler? LicenseStateChanged;
    }

    /// <summary>
    /// Core commercial entitlement authority.
    /// Reads license data, checks the system clock, verifies cryptography, and gates Pro features.
    /// Defaults to a secure Freeware Fallback on missing, clock-tampered, corrupt, or revoked licenses.
    /// </summary>
    public class EntitlementService : IEntitlementService
    {
        private static EntitlementService? _instance;
        /// <summary>
        /// Creates one shared instance with a default ClockGuard on first access. Instances built
        /// with the public constructor keep separate state.
        /// </summary>
        public static EntitlementService Instance => _instance ??= new EntitlementService();

        private readonly ClockGuard _clockGuard;

        /// <summary>
        /// No file is read here: a new instance is in the Free state with Status MissingLicense
        /// until RefreshLicenseAsync runs.
        /// </summary>
        public EntitlementService(ClockGuard? clockGuard = null)
        {
            _clockGuard = clockGuard ?? new ClockGuard();
            SetFreeDefaults();
        }

        public string Edition { get; private set; } = "Free";
        public string LicensedCustomerName { get; private set; } = "Freeware Community Edition";
        public string LicenseId { get; private set; } = "";
        public string LicenseType { get; private set; } = "Freeware";
        public DateTime? ExpirationDate { get; private set; }
        public LicenseDocument? CurrentLicense { get; private set; }
        public LicenseVerificationStatus Status { get; private set; } = LicenseVerificationStatus.MissingLicense;
        public string StatusMessage { get; private set; } = "Running Free Commercial Edition.";

        public event EventHandler? LicenseStateChanged;

        /// <summary>
        /// Both conditions are required. A valid license whose edition is, say, "Standard" is not
        /// Pro, although its listed entitlements still apply through IsEntitled.
        /// </summary>
        public bool IsPro => Status == LicenseVerificationStatus.Valid && string.Equals(Edition, "Pro", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ignores case, so IsEntitled("basicexcelexport") matches "BasicExcelExport".
        /// </summary>
        private readonly HashSet<string> _activeEntitlements = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Searched before LocalLicensePath, so a file here hides the one beside the executable
        /// even when this one fails verification.
        /// </summary>
        private static readonly string AppDataLicensePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TimetableApp",
            "license.lic");

        private static readonly string LocalLicensePath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "license.lic");

        /// <summary>
        /// Status and StatusMessage are left untouched and no event is raised; every caller sets
        /// both right after and then raises LicenseStateChanged itself.
        /// </summary>
        private void SetFreeDefaults()
        {
            Edition = "Free";
            LicensedCustomerName = "Freeware Community Edition";
            LicenseId = "";
            LicenseType = "Freeware";
            ExpirationDate = null;
            CurrentLicense = null;
            _activeEntitlements.Clear();
            // Fallback defaults to freeware basic capacities
            _activeEntitlements.Add("BasicTimetableGeneration");
            _activeEntitlements.Add("BasicExcelExport");
        }

        /// <summary>
        /// Returns true if the active license grants access to the specified feature key.
        /// </summary>
        public bool IsEntitled(string featureKey)
        {
            // A null or whitespace key is never gated and always returns true.
            if (string.IsNullOrWhiteSpace(featureKey)) return true;
            return _activeEntitlements.Contains(featureKey);
        }

        /// <summary>
        /// Throws EntitlementException if the feature is not licensed.
        /// Call at the entry point of any Pro module or engine.
        /// </summary>
        public void DemandEntitlement(string featureKey)
        {
            if (!IsEntitled(featureKey))
            {
                throw new EntitlementException(
                    featureKey,
                    $"Feature '{featureKey}' is exclusive to the Pro Commercial Edition. Please import a valid Pro license to unlock this capability.");
            }
        }

        public async Task<LicenseVerificationResult> RefreshLicenseAsync()
        {
            string? filePath = null;
            // The first existing file wins; the remaining paths are not tried if that file turns
            // out invalid.
            if (File.Exists(AppDataLicensePath)) filePath = AppDataLicensePath;
            else if (File.Exists(LocalLicensePath)) filePath = LocalLicensePath;

            if (filePath == null)
            {
                SetFreeDefaults();
                Status = LicenseVerificationStatus.MissingLicense;
                StatusMessage = "No Pro license installed. Running Free Commercial Edition.";
                LicenseStateChanged?.Invoke(this, EventArgs.Empty);
                return LicenseVerificationResult.Failure(Status, StatusMessage);
            }

            try
            {
                var json = await File.ReadAllTextAsync(filePath);
                // No naming policy is set, so JSON property names must match the C# names ignoring
                // case. A snake_case key such as "license_id" would not bind and the property
                // would keep its initializer value. Malformed JSON throws JsonException, handled
                // by the catch below.
                var doc = JsonSerializer.Deserialize<LicenseDocument>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (doc == null)
                {
                    SetFreeDefaults();
                    Status = LicenseVerificationStatus.InvalidFormat;
                    StatusMessage = "License file is damaged or not valid JSON.";
                    LicenseStateChanged?.Invoke(this, EventArgs.Empty);
                    return LicenseVerificationResult.Failure(Status, StatusMessage);
                }

                // Stored before the checks, but every failure path's SetFreeDefaults sets it back
                // to null.
                CurrentLicense = doc;

                // Check clock guard sanity and record activity time
                var (clockOk, clockMsg) = await _clockGuard.CheckAndUpdateClockAsync(DateTime.UtcNow);
                if (!clockOk)
                {
                    SetFreeDefaults();
                    Status = LicenseVerificationStatus.ClockTampered;
                    StatusMessage = clockMsg;
                    LicenseStateChanged?.Invoke(this, EventArgs.Empty);
                    return LicenseVerificationResult.Failure(Status, StatusMessage, doc);
                }

                // Verify ECDSA signature and features
                var verifyResult = CryptographicValidator.Verify(doc, DateTime.UtcNow);
                if (!verifyResult.IsValid)
                {
                    SetFreeDefaults();
                    Status = verifyResult.Status;
                    StatusMessage = verifyResult.Message;
                    LicenseStateChanged?.Invoke(this, EventArgs.Empty);
                    return verifyResult;
                }

                // Valid Pro License!
                Status = LicenseVerificationStatus.Valid;
                // Fallbacks apply only when a field deserialized as null, since the initializers
                // otherwise supply values.
                Edition = doc.Payload.Edition ?? "Pro";
                LicensedCustomerName = doc.Payload.Customer?.Name ?? "Licensed Institution";
                LicenseId = doc.Payload.LicenseId ?? "";
                LicenseType = doc.Payload.LicenseType ?? "Perpetual";
                ExpirationDate = doc.Payload.Validity?.ExpiresAt;
                StatusMessage = $"Pro Edition activated for {LicensedCustomerName}.";

                // The set is rebuilt from scratch: the two free keys plus every payload entry.
                // Duplicates and case variants collapse in the case-insensitive set.
                _activeEntitlements.Clear();
                _activeEntitlements.Add("BasicTimetableGeneration");
                _activeEntitlements.Add("BasicExcelExport");
                if (doc.Payload.Entitlements != null)
                {
                    foreach (var ent in doc.Payload.Entitlements)
                    {
                        _activeEntitlements.Add(ent);
                    }
                }

                LicenseStateChanged?.Invoke(this, EventArgs.Empty);
                // The same result object the validator produced, with Status Valid.
                return verifyResult;
            }
            catch (Exception ex)
            {
                // Covers read failures, JSON errors and anything thrown after parsing. The failure
                // result carries no document.
                SetFreeDefaults();
                Status = LicenseVerificationStatus.InvalidFormat;
                StatusMessage = $"Error verifying license: {ex.Message}";
                LicenseStateChanged?.Invoke(this, EventArgs.Empty);
                return LicenseVerificationResult.Failure(Status, StatusMessage);
            }
        }

        /// <summary>
        /// Safely imports, verifies, and loads a new license file into AppData.
        /// </summary>
        public async Task<LicenseVerificationResult> ImportLicenseFromFileAsync(string sourceFilePath)
        {
            if (!File.Exists(sourceFilePath))
            {
                return LicenseVerificationResult.Failure(LicenseVerificationStatus.MissingLicense, $"Selected file does not exist: {sourceFilePath}");
            }

            try
            {
                string json = await File.ReadAllTextAsync(sourceFilePath);
                var doc = JsonSerializer.Deserialize<LicenseDocument>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (doc == null)
                {
                    return LicenseVerificationResult.Failure(LicenseVerificationStatus.InvalidFormat, "File is not a valid timetable license document.");
                }

                // Verify signature before accepting the file
                var verifyResult = CryptographicValidator.Verify(doc, DateTime.UtcNow);
                if (!verifyResult.IsValid)
                {
                    return verifyResult;
                }

                // Write to AppData store safely
                Directory.CreateDirectory(Path.GetDirectoryName(AppDataLicensePath)!);
                // The original text is written unchanged, replacing any earlier license at this
                // path.
                await File.WriteAllTextAsync(AppDataLicensePath, json);

                // The refresh result is returned, which can differ from the verification above,
                // for example ClockTampered.
                return await RefreshLicenseAsync();
            }
            catch (Exception ex)
            {
                return LicenseVerificationResult.Failure(LicenseVerificationStatus.InvalidFormat, $"Failed to import license: {ex.Message}");
            }
        }

        public async Task RemoveLicenseAsync()
        {
            try
            {
                // Deletion errors are ignored; a file that could not be deleted is loaded again by
                // the refresh below.
                if (File.Exists(AppDataLicensePath)) File.Delete(AppDataLicensePath);
                if (File.Exists(LocalLicensePath)) File.Delete(LocalLicensePath);
            }
            catch { }
            
            await RefreshLicenseAsync();
        }
    }
}
