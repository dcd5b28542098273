/*
 * Checks the licence round trip and its failures. Terms are built with expiry dates counted from
 * today, saved to a temporary file with a fresh key pair's private key, and read back with the
 * matching public key. Other tests cover three failures: terms edited inside the saved file, a
 * missing file, and saving with the public key. They also check which day counts each licence type
 * accepts, and that a licence helper pointed at an empty folder reports no valid licence.
 */
using System;
using System.IO;
using JalvaNia.Common.Licensing;
using JalvaNia.Common.Licensing.Exceptions;
using JalvaNia.SMConnector.Licensing;
using Xunit;

namespace JalvaNia.SMConnector.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// Both dates are written as yyyy-MM-dd strings from UtcNow, so the time of day is lost;
        /// the expiry checks that follow allow for that with ranges.
        /// </summary>
        private static LicenseTerms Terms(LicenseType type, int productDays, int supportDays)
        {
            return new LicenseTerms
            {
                Organization = "Example BV",
                LicenseType = type,
                ProductExpirationDate = DateTime.UtcNow.AddDays(productDays).ToString("yyyy-MM-dd"),
                SupportExpirationDate = DateTime.UtcNow.AddDays(supportDays).ToString("yyyy-MM-dd")
            };
        }

        [Fact]
        public void IssuedLicenceLoadsBackWithTermsFlagAndHours()
        {
            var keys = new KeyGenerator();
            var file = Path.GetTempFileName();
            var terms = Terms(LicenseType.Subscription, 100, 50);
            terms.SetFlag("Hostname", "host-1");
            new License { Terms = terms }.SaveToFile(file, keys.GetPrivateKey());

            var license = License.LoadFromFile(file, keys.GetPublicKey());

            Assert.Equal("Example BV", license.Terms.Organization);
            Assert.Equal(LicenseType.Subscription, license.Terms.LicenseType);
            Assert.Equal("host-1", license.Terms.GetFlag("Hostname"));
            // With productDays 100, the hours left land between 99 and 101 whole days, which
            // leaves a day's margin for the date-only format and the current time.
            Assert.InRange(license.GetHoursTillProductExpiration(), 99 * 24, 101 * 24);
            Assert.InRange(license.GetHoursTillSupportExpiration(), 49 * 24, 51 * 24);
            Assert.Throws<LicenseTermsFlagException>(() => license.Terms.GetFlag("Missing"));
        }

        [Fact]
        public void ChangedOrForeignLicenceIsRefused()
        {
            var keys = new KeyGenerator();
            var file = Path.GetTempFileName();
            var terms = Terms(LicenseType.Trial, 30, 30);
            new License { Terms = terms }.SaveToFile(file, keys.GetPrivateKey());

            // Serializes the terms again to find their Base64 text in the saved file, so that only
            // that text is swapped for the Base64 of the edited terms.
            var original = Convert.ToBase64String(terms.ToByteArray());
            terms.Organization = "Other BV";
            // Only the terms text changes while the rest of the file stays as saved, so the load
            // below must refuse the file as invalid.
            File.WriteAllText(file, File.ReadAllText(file).Replace(original, Convert.ToBase64String(terms.ToByteArray())));

            Assert.Throws<LicenseInvalidException>(() => License.LoadFromFile(file, keys.GetPublicKey()));
            Assert.Throws<LicenseIOException>(() => License.LoadFromFile(file + ".missing", keys.GetPublicKey()));
            // Passing the public key where SaveToFile takes the private key must raise an
            // encryption exception rather than write a file.
            Assert.Throws<LicenseEncryptionException>(() => new License { Terms = Terms(LicenseType.Trial, 30, 30) }.SaveToFile(file, keys.GetPublicKey()));
        }

        [Fact]
        public void TermsValidityFollowsTheLicenceType()
        {
            // Each pair of day counts sits on one side of what the licence type accepts: a
            // perpetual licence is refused once the product date has passed, and a trial passes at
            // 80/80 but fails when either date moves to 100.
            Assert.True(Terms(LicenseType.Perpetual, 3650, 3650).IsValid());
            Assert.False(Terms(LicenseType.Perpetual, -2, 10).IsValid());
            Assert.True(Terms(LicenseType.Subscription, 300, 300).IsValid());
            Assert.False(Terms(LicenseType.Subscription, 400, 300).IsValid());
            Assert.False(Terms(LicenseType.NotForResale, 300, 400).IsValid());
            Assert.True(Terms(LicenseType.Trial, 80, 80).IsValid());
            Assert.False(Terms(LicenseType.Trial, 100, 80).IsValid());
            Assert.False(Terms(LicenseType.Trial, 80, 100).IsValid());
            var noOrganization = Terms(LicenseType.Perpetual, 10, 10);
            noOrganization.Organization = null;
            Assert.False(noOrganization.IsValid());
        }

        [Fact]
        public void LicenseHelperWithoutLicenceFileIsInvalid()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            // A folder named by a new GUID holds no licence file, so the helper, built with null
            // as its second argument, must report LicenseValid false.
            Assert.False(new LicenseHelper(folder, null).LicenseValid);
        }
    }
}
