/*
 * Names every outcome of reading and verifying a license, from a valid license to each reason the
 * validator, the entitlement service or the clock guard refuses one.
 */
namespace TimetableApp.Services.Licensing
{
    /// <summary>
    /// Only Valid unlocks Pro features; every other value leaves the Free edition in force.
    /// </summary>
    public enum LicenseVerificationStatus
    {
        Valid,
        MissingLicense,
        InvalidFormat,
        UnknownSigningKey,
        RevokedKey,
        ProductMismatch,
        SignatureMismatch,
        NotYetValid,
        Expired,
        ClockTampered
    }
}
