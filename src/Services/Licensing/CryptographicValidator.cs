/*
 * Decides whether a deserialized LicenseDocument is genuine and currently in force, always
 * returning a LicenseVerificationResult instead of throwing. Checks run in a fixed order: schema
 * version, key id present, key id not revoked, key id known, payload present, product matches,
 * signature present. The payload is then re-serialized with CanonicalJsonSerializer and the ECDSA
 * P-256/SHA-256 signature is checked with the public key for that id. Finally the not-before and
 * expiry dates are compared with the reference time. The first failing check decides the status,
 * and failures after the key-id check attach the document for display.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace TimetableApp.Services.Licensing
{
    /// <summary>
    /// Dedicated cryptographic verification of TimetableApp Pro licenses.
    /// Uses a compiled-in trusted ECDSA P-256 public key set, verifies the signature
    /// over the canonical serialization, validates schema version, product name
    /// and the validity window.
    /// </summary>
    public static class CryptographicValidator
    {
        // Trusted Public Key Store.
        private static readonly IReadOnlyDictionary<string, string> TrustedPublicKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "key-2026-v1", "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAElp0wNezuneFPdc+AAwD8iBVgFISzgE0chJn8JaP0WF1sGoLU417GOmIvcOa3j14p/j3kgeKNilCj2OAFXBSQhA==" }
        };

        // Revoked registry - block leaked keys.
        private static readonly HashSet<string> RevokedKeyIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null referenceTime means the current UTC time; either way it is converted to UTC
        /// before the date checks.
        /// </summary>
        public static LicenseVerificationResult Verify(LicenseDocument? doc, DateTime? referenceTime = null)
        {
            if (doc == null)
            {
                return LicenseVerificationResult.Failure(LicenseVerificationStatus.InvalidFormat, "License document is null or unreadable.");
            }

            // Only version 1 is accepted. Because LicenseDocument initializes SchemaVersion to 1,
            // a file without that property still passes.
            if (doc.SchemaVersion != 1)
            {
                return LicenseVerificationResult.Failure(LicenseVerificationStatus.InvalidFormat, $"Unsupported license schema version: {doc.SchemaVersion}. Expected version 1.");
            }

            if (doc.Header == null || string.IsNullOrWhiteSpace(doc.Header.Kid))
            {
                return LicenseVerificationResult.Failure(LicenseVerificationStatus.InvalidFormat, "License header is missing key identifier (kid).");
            }

            var keyId = doc.Header.Kid;
            // The revocation check comes before the trust lookup, so a key id that is both revoked
            // and listed as trusted reports RevokedKey. Both lookups ignore case.
            if (RevokedKeyIds.Contains(keyId))
            {
                return LicenseVerificationResult.Failure(LicenseVerificationStatus.RevokedKey, $"Signing key '{keyId}' has been revoked. Please request an updated license.", doc);
            }

            if (!TrustedPublicKeys.TryGetValue(keyId, out var pubBase64) || string.IsNullOrWhiteSpace(pubBase64))
            {
                return LicenseVerificationResult.Failure(LicenseVerificationStatus.UnknownSigningKey, $"Untrusted or unknown signing key identifier: '{keyId}'.", doc);
            }

            if (doc.Payload == null)
            {
                return LicenseVerificationResult.Failure(LicenseVerificationStatus.InvalidFormat, "License payload is missing.", doc);
            }

            // Product matching ignores case here, but the serializer writes Product as stored, so
            // the signature still covers its exact casing.
            if (!string.Equals(doc.Payload.Product, "TimetableApp", StringComparison.OrdinalIgnoreCase))
            {
                return LicenseVerificationResult.Failure(LicenseVerificationStatus.ProductMismatch, $"License is for product '{doc.Payload.Product}', expected 'TimetableApp'.", doc);
            }

            if (string.IsNullOrWhiteSpace(doc.Signature))
            {
                return LicenseVerificationResult.Failure(LicenseVerificationStatus.SignatureMismatch, "License signature is missing.", doc);
            }

            // 2. Decode Base64 signature and Public Key
            byte[] signatureBytes;
            try
            {
                // Malformed Base64 throws FormatException, which becomes a SignatureMismatch
                // result.
                signatureBytes = Convert.FromBase64String(doc.Signature);
            }
            catch (Exception ex)
            {
                return LicenseVerificationResult.Failure(LicenseVerificationStatus.SignatureMismatch, $"Invalid Base64 signature: {ex.Message}", doc);
            }

            byte[] pubBytes = Convert.FromBase64String(pubBase64);

            // 3. Serialize payload to canonical JSON bytes
            var canonicalPayloadBytes = CanonicalJsonSerializer.SerializePayload(doc.Payload);

            // 4. Verify ECDSA P-256 SHA-256 digital signature
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(pubBytes, out _);
                // IeeeP1363FixedFieldConcatenation expects the raw r||s form, 64 bytes for P-256.
                // A DER-encoded signature does not verify and ends in SignatureMismatch either
                // through false or through the catch.
                bool isSigned = ecdsa.VerifyData(
                    canonicalPayloadBytes,
                    signatureBytes,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

                if (!isSigned)
                {
                    return LicenseVerificationResult.Failure(LicenseVerificationStatus.SignatureMismatch, "Cryptographic digital signature verification failed. The license may have been modified or corrupted.", doc);
                }
            }
            catch (Exception ex)
            {
                return LicenseVerificationResult.Failure(LicenseVerificationStatus.SignatureMismatch, $"Cryptographic verification error: {ex.Message}", doc);
            }

            // 5. Validate Time Window / Snooze without breaking offline casual re-use
            DateTime now = (referenceTime ?? DateTime.UtcNow).ToUniversalTime();
            var v = doc.Payload.Validity;

            // Not-before has a five-minute grace. With NotBefore at 09:00, a check at 08:56 passes
            // and one at 08:54 fails.
            if (v.NotBefore.HasValue && now < v.NotBefore.Value.AddMinutes(-5))
            {
                return LicenseVerificationResult.Failure(LicenseVerificationStatus.NotYetValid, $"License is not active yet. Valid starting: {v.NotBefore.Value:yyyy-MM-dd HH:mm} UTC.", doc);
            }

            // Expiry has no grace: any moment after ExpiresAt fails. A null ExpiresAt never
            // expires.
            if (v.ExpiresAt.HasValue && now > v.ExpiresAt.Value)
            {
                return LicenseVerificationResult.Failure(LicenseVerificationStatus.Expired, $"License expired on {v.ExpiresAt.Value:yyyy-MM-dd}. Please renew to access Pro features.", doc);
            }

            // 6. Validation Successful
            return LicenseVerificationResult.Success(doc, "License is authentic, valid, and active.");
        }
    }
}
