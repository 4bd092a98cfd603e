/*
 * Writes a LicensePayload as compact UTF-8 JSON with a fixed layout, so the same payload always
 * yields the same bytes, which CryptographicValidator then checks against the license's ECDSA
 * signature. Keys at every level are written by hand in alphabetical order. Null strings are
 * replaced by fixed fallbacks, null optional dates are written as JSON null, and dates are
 * converted to UTC at one-second precision. Any change to key names, order, fallbacks or date
 * format changes the bytes, and every license signed before the change would then fail
 * verification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TimetableApp.Services.Licensing
{
    /// <summary>
    /// Pure, self-contained canonical JSON serializer for the LicensePayload.
    /// This serializer enforces deterministic key ordering alphabetically and ensures
    /// standard string escaping and UTC ISO 8601 date conventions, which are critical 
    /// for consistent and verifiable cryptographic signing and verification.
    /// </summary>
    public static class CanonicalJsonSerializer
    {
        /// <summary>
        /// Whole seconds with a literal Z suffix, so fractional seconds are dropped: 10:15:30.750
        /// UTC is written as 10:15:30Z, the same as 10:15:30.000.
        /// </summary>
        private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ssZ";

        public static byte[] SerializePayload(LicensePayload payload)
        {
            using var stream = new System.IO.MemoryStream();
            // Indented stays false because whitespace would become part of the signed bytes.
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false });

            writer.WriteStartObject();

            // 1. binding (Object)
            writer.WriteStartObject("binding");
            // The key is always present, written as null rather than left out, so the set of keys
            // never depends on the data.
            if (payload.Binding.DeviceHash != null)
            {
                writer.WriteString("device_hash", payload.Binding.DeviceHash);
            }
            else
            {
                writer.WriteNull("device_hash");
            }
            // This fallback matches the LicenseBinding default, so an unset Mode and the default
            // Mode sign identically.
            writer.WriteString("mode", payload.Binding.Mode ?? "NamedInstitution");
            writer.WriteEndObject();

            // 2. capacity_limits (Object)
            writer.WriteStartObject("capacity_limits");
            // Integers are written as stored, including -1 for the capacity fields.
            writer.WriteNumber("academic_year", payload.CapacityLimits.AcademicYear);
            writer.WriteNumber("max_sections", payload.CapacityLimits.MaxSections);
            writer.WriteNumber("max_teachers", payload.CapacityLimits.MaxTeachers);
            writer.WriteEndObject();

            // 3. customer (Object)
            writer.WriteStartObject("customer");
            writer.WriteString("branch", payload.Customer.Branch ?? "");
            writer.WriteString("contact_person", payload.Customer.ContactPerson ?? "");
            // Each null customer field gets a fixed fallback, so a null value and that fallback
            // string produce the same bytes.
            writer.WriteString("country", payload.Customer.Country ?? "Ethiopia");
            writer.WriteString("name", payload.Customer.Name ?? "");
            writer.WriteEndObject();

            // 4. edition (String)
            writer.WriteString("edition", payload.Edition ?? "Free");

            // 5. entitlements (Array of Strings sorted alphabetically ordinal)
            writer.WriteStartArray("entitlements");
            // Ordinal sorting, then Distinct, which is also case-sensitive. ["b","A","b"] becomes
            // ["A","b"], and uppercase sorts before lowercase, so "Zeta" precedes "alpha", while
            // "Pro" and "pro" both stay. A null list writes an empty array.
            var sortedEntitlements = (payload.Entitlements ?? new List<string>())
                .OrderBy(e => e, StringComparer.Ordinal)
                .Distinct();
            foreach (var ent in sortedEntitlements)
            {
                writer.WriteStringValue(ent);
            }
            writer.WriteEndArray();

            // 6. license_id (String)
            writer.WriteString("license_id", payload.LicenseId ?? "");

            // 7. license_type (String)
            writer.WriteString("license_type", payload.LicenseType ?? "Perpetual");

            // 8. product (String)
            writer.WriteString("product", payload.Product ?? "TimetableApp");

            // 9. validity (Object)
            writer.WriteStartObject("validity");
            if (payload.Validity.ExpiresAt.HasValue)
            {
                // ToUniversalTime shifts Local and Unspecified values by the machine's UTC offset
                // and leaves Utc values unchanged, so the written text depends on the Kind the
                // value carries.
                writer.WriteString("expires_at", payload.Validity.ExpiresAt.Value.ToUniversalTime().ToString(DateTimeFormat));
            }
            else
            {
                writer.WriteNull("expires_at");
            }

            // IssuedAt is not nullable, so issued_at is never null, unlike the other three dates.
            writer.WriteString("issued_at", payload.Validity.IssuedAt.ToUniversalTime().ToString(DateTimeFormat));

            if (payload.Validity.MaintenanceUntil.HasValue)
            {
                writer.WriteString("maintenance_until", payload.Validity.MaintenanceUntil.Value.ToUniversalTime().ToString(DateTimeFormat));
            }
            else
            {
                writer.WriteNull("maintenance_until");
            }

            if (payload.Validity.NotBefore.HasValue)
            {
                writer.WriteString("not_before", payload.Validity.NotBefore.Value.ToUniversalTime().ToString(DateTimeFormat));
            }
            else
            {
                writer.WriteNull("not_before");
            }
            writer.WriteEndObject();

            writer.WriteEndObject();
            // Flush moves the writer's buffered bytes into the stream; without it ToArray could
            // return incomplete JSON.
            writer.Flush();

            return stream.ToArray();
        }

        /// <summary>
        /// Helper method to serialize a LicensePayload to its canonical JSON string representation.
        /// </summary>
        public static string SerializePayloadToString(LicensePayload payload)
        {
            // Decodes exactly the bytes that verification uses, so this text matches the signed
            // form character for character.
            var bytes = SerializePayload(payload);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
