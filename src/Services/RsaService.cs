/*
 * Checks a base64 license string against an embedded RSA public key and, on success, records the
 * parsed license in IsLicensed and LicenseData. The string decodes to "payload|signature", and the
 * payload is itself base64 of "id|email|enddate|username". The signature is verified with SHA-512
 * over the UTF-8 bytes of the payload's base64 text, and then the end date is compared with the
 * current local time. Any parsing or crypto exception is logged as a warning, and the call returns
 * the current IsLicensed value.
 */
using System;
using System.Text;
using System.Security.Cryptography;

using wellevia.Data;
using wellevia.Interfaces;
using wellevia.Logging;

namespace wellevia.Services
{
    internal class RsaService : IRsaService
    {
        private readonly ILogger _log;
        /// <summary>
        /// Public key in .NET's XML form (modulus and exponent), used only to verify license
        /// signatures.
        /// </summary>
        private readonly string _publicKey = "<RSAKeyValue><Modulus>qKEPHsQm90h4C+PPanMO3NdG1ViI8pl77VIgKpXrCFGEqcNsR8BAB7URjgnJ1oaQjJTYdtFNG5YmjqfVxXP+roo+Xsr+wYwMojfOcnAZtky8LRgXJzJwYju7drIAQlk83pZTL79mica78DJk25FcXO12G7tvEUe2y96wpyMbIUcvOrFodqGpYoEjv1nJ1fbpRhM+u76y10cNxdwuzasAW5R4lIM/o4ZxpgMkJkVPZ3NCDbBBSHzDCJZQerXeKTflolCxm5QqvOOJJKzdKUgZTGUlUQT2/OKuEz+T1LfyiPUljkQwmclZgQN29Q8hGgj7HoQVQDNPh0FMVUDfa2+FyQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public RsaService(ILogger log)
        {
            _log = log;
        }

        public bool ValidateLicense(string licenseText)
        {
            // Strings shorter than 512 characters are rejected before any decoding is tried.
            if (string.IsNullOrWhiteSpace(licenseText) || licenseText.Length < 512)
            {
                return false;
            }

            try
            {
                var licenseData = GetLicenseData(licenseText);

                using (var signer = new RSACryptoServiceProvider())
                {
                    try
                    {
                        signer.FromXmlString(_publicKey);

                        if (signer.VerifyData(licenseData.UserData, CryptoConfig.MapNameToOID("SHA512"), licenseData.SignatureData))
                        {
                            // The license holds through EndDate inclusive. A date parsed without a
                            // time is midnight, so validity ends at the start of that day.
                            if (DateTime.Now.CompareTo(licenseData.EndDate) <= 0)
                            {
                                IsLicensed = true;
                                LicenseData = licenseData;
                            }
                            else
                            {
                                _log.Warn($"License expired on {licenseData.EndDate.ToShortDateString()}");
                            }
                        }
                        else
                        {
                            _log.Warn("License signature not verified!");
                        }
                    }
                    finally
                    {
                        signer.PersistKeyInCsp = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Warn("License is invalid!", ex);
            }

            // Nothing here sets IsLicensed back to false, so after one successful call a later
            // failing call still returns true.
            return IsLicensed;
        }

        public bool IsLicensed { get; private set; }
        public LicenseData LicenseData { get; private set; }

        private LicenseData GetLicenseData(string input)
        {
            var licenseParts = Encoding.UTF8.GetString(Convert.FromBase64String(input)).Split('|');
            // Too few parts in either split makes the indexing below throw, and the catch in
            // ValidateLicense handles it.
            var licenseData = Encoding.UTF8.GetString(Convert.FromBase64String(licenseParts[0])).Split('|');

            return new LicenseData
            {
                Id = licenseData[0],
                Email = licenseData[1],
                EndDate = DateTime.Parse(licenseData[2]),
                UserName = licenseData[3],
                UserData = Encoding.UTF8.GetBytes(licenseParts[0]),
                SignatureData = Convert.FromBase64String(licenseParts[1])
            };
        }
    }
}
