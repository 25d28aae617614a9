/*
 * Writes a temporary language file into the lang folder and checks that it overrides English
 * values only for known keys that have a non-empty value. The static language code is restored
 * afterwards.
 */
using System;
using System.IO;
using wellevia.Services;
using Xunit;

namespace wellevia.Tests
{
    public class TranslationTests
    {
        [Fact]
        public void LanguageFileOverridesOnlyKnownKeysWithValues()
        {
            var previous = TranslationService.LanguageCode;
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang");
            var file = Path.Combine(folder, "zz-ZZ.ini");
            Directory.CreateDirectory(folder);
            // The file holds a version comment, a blank line, an override, an empty value, a
            // commented-out key, an unknown key and the language name.
            File.WriteAllLines(file, new[] { "; 1.0.0.0", "", "Yes=Ja", "No=", ";Cancel=Abbrechen", "Unknown=Etwas", "LanguageName=Zedish" });

            try
            {
                TranslationService.LanguageCode = "en-US";
                Assert.Equal("_Yes", TranslationService.GetValue("Yes"));

                TranslationService.LanguageCode = "zz-ZZ";
                Assert.Equal("Ja", TranslationService.GetValue("Yes"));
                // An empty value keeps the English value.
                Assert.Equal("_No", TranslationService.GetValue("No"));
                // A line starting with ';' is ignored.
                Assert.Equal("_Cancel", TranslationService.GetValue("Cancel"));
                Assert.Equal("Zedish", TranslationService.GetValue("LanguageName"));
                // Keys missing from the default set return null even when the file defines them.
                Assert.Null(TranslationService.GetValue("Unknown"));
            }
            finally
            {
                File.Delete(file);
                // LanguageCode is static and shared by the tests, which the assembly runs one
                // after another.
                TranslationService.LanguageCode = previous;
            }
        }
    }
}
