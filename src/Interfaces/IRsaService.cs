/*
 * Contract for validating license text and exposing the licensed state and its data.
 */
using wellevia.Data;

namespace wellevia.Interfaces
{
    interface IRsaService
    {
        bool ValidateLicense(string licenseText);
        bool IsLicensed { get; }
        LicenseData LicenseData { get; }
    }
}
