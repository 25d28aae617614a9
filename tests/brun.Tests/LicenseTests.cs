/*
 * Checks that RsaService rejects empty text, text of the wrong length or alphabet, and text that
 * is shaped like a licence, and that each rejection leaves the service unlicensed with no licence
 * data.
 */
using System;
using System.IO;
using System.Text;
using wellevia.Logging;
using wellevia.Services;
using Xunit;

namespace wellevia.Tests
{
    public class LicenseTests
    {
        private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void OnlyASignedLicenceIsAccepted()
        {
            var userData = Base64("42|user@example.com|2099-12-31|" + new string('N', 300));
            // The user fields are Base64-encoded, joined to a Base64 signature with '|', and the
            // whole string is encoded again.
            var wellFormed = Base64(userData + "|" + Convert.ToBase64String(new byte[256]));

            foreach (var text in new[] { "", new string('A', 511), new string('*', 600), wellFormed })
            {
                // A fresh service for each case keeps state from an earlier case out of the next
                // one.
                var rsaService = new RsaService(new Logger(Path.GetTempFileName()));

                Assert.False(rsaService.ValidateLicense(text));
                Assert.False(rsaService.IsLicensed);
                Assert.Null(rsaService.LicenseData);
            }
        }
    }
}
