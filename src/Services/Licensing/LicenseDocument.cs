/*
 * Data shapes for a license file and for a verification outcome. LicenseDocument groups a header
 * naming the algorithm and key id, the payload and a Base64 signature. Only the payload is signed,
 * through CanonicalJsonSerializer, whose null fallbacks mirror the initializers here. Those
 * initializers supply values for properties missing from the JSON when a file is deserialized.
 */
using System;
using System.Collections.Generic;

namespace TimetableApp.Services.Licensing
{
    /// <summary>
    /// Corporate Commercial Licensing Document.
    /// Uses asymmetric ECDSA key pairing and offline binding tiers.
    /// </summary>
    public class LicenseDocument
    {
        /// <summary>
        /// CryptographicValidator accepts only 1, and this initializer applies when the file omits
        /// the property.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public LicenseHeader Header { get; set; } = new LicenseHeader();
        public LicensePayload Payload { get; set; } = new LicensePayload();
        /// <summary>
        /// Base64 of the raw r||s signature; empty fails as a missing signature.
        /// </summary>
        public string Signature { get; set; } = "";
    }

    public class LicenseHeader
    {
        public string Alg { get; set; } = "ES256"; // ECDSA using curve P-256 and SHA-256
        /// <summary>
        /// Looked up case-insensitively in the validator's trusted and revoked key lists.
        /// </summary>
        public string Kid { get; set; } = "key-2026-v1"; // Key identifier for rotatability
    }

    public class LicensePayload
    {
        public string LicenseId { get; set; } = "";
        /// <summary>
        /// Must equal "TimetableApp", ignoring case, to pass verification.
        /// </summary>
        public string Product { get; set; } = "TimetableApp";
        public string Edition { get; set; } = "Pro";
        public string LicenseType { get; set; } = "Perpetual"; // Perpetual, Subscription, Trial
        public LicenseCustomer Customer { get; set; } = new LicenseCustomer();
        public LicenseValidity Validity { get; set; } = new LicenseValidity();
        public LicenseCapacity CapacityLimits { get; set; } = new LicenseCapacity();
        /// <summary>
        /// Sorted and de-duplicated only in the signed form; EntitlementService adds the entries as
        /// given to its active set.
        /// </summary>
        public List<string> Entitlements { get; set; } = new List<string>();
        public LicenseBinding Binding { get; set; } = new LicenseBinding();
    }

    public class LicenseCustomer
    {
        public string Name { get; set; } = "";
        public string Branch { get; set; } = "";
        public string ContactPerson { get; set; } = "";
        public string Country { get; set; } = "Ethiopia";
    }

    public class LicenseValidity
    {
        public DateTime? NotBefore { get; set; }
        public DateTime? ExpiresAt { get; set; }
        /// <summary>
        /// The initializer is the object's creation time, so a file lacking this property gets its
        /// load time, and the serializer signs that value.
        /// </summary>
        public DateTime IssuedAt { get; set; } = DateTime.UtcNow;
        public DateTime? MaintenanceUntil { get; set; } // Free upgrade updates window
    }

    public class LicenseCapacity
    {
        public int MaxTeachers { get; set; } = -1; // -1 = unlimited
        public int MaxSections { get; set; } = -1;
        public int AcademicYear { get; set; } = 2019; // e.g. 2019 EC / 2026-2027 AD
    }

    public class LicenseBinding
    {
        /// <summary>
        /// Null is serialized as an explicit JSON null, not omitted.
        /// </summary>
        public string? DeviceHash { get; set; } // null = floating institutional license
        public string Mode { get; set; } = "NamedInstitution"; // DeviceBound, NamedInstitution, FloatingSession
    }

    /// <summary>
    /// Structured verification results for user feedback.
    /// </summary>
    public class LicenseVerificationResult
    {
        /// <summary>
        /// Derived only from Status, so Success results are the only ones that report valid.
        /// </summary>
        public bool IsValid => Status == LicenseVerificationStatus.Valid;
        public LicenseVerificationStatus Status { get; set; }
        public string Message { get; set; } = "";
        public LicenseDocument? Document { get; set; }
        /// <summary>
        /// Set when the result object is created, not taken from the reference time used for the
        /// date checks.
        /// </summary>
        public DateTime VerifiedAt { get; set; } = DateTime.UtcNow;

        public static LicenseVerificationResult Success(LicenseDocument doc, string msg = "License verified successfully.") =>
            new() { Status = LicenseVerificationStatus.Valid, Message = msg, Document = doc };

        /// <summary>
        /// The document is optional; callers pass it once a document has been parsed far enough to
        /// show its details.
        /// </summary>
        public static LicenseVerificationResult Failure(LicenseVerificationStatus status, string msg, LicenseDocument? doc = null) =>
            new() { Status = status, Message = msg, Document = doc };
    }
}
