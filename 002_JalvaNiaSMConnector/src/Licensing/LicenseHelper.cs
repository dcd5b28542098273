/*
 * Loads a license file from the service's folder, checking it against the embedded public key,
 * then validates it once at construction and again every hour on a timer. It stops the owning
 * service whenever a check fails. Each check resets the valid flag and requires an unexpired
 * product and a matching hostname flag. Support expiry is then only logged. Load failures are
 * logged and leave no license, so every later check fails and asks the service to stop.
 */
using System;
using System.IO;
using System.Timers;
using JalvaNia.Common.Licensing;
using JalvaNia.Common.Licensing.Exceptions;

namespace JalvaNia.SMConnector.Licensing
{
    public class LicenseHelper
    {
        private readonly string localPath;
        private readonly Service runningService;
        private License license;
        private bool licenseValid;
        private Timer validationTimer;

        private readonly string publicKey = @"<RSAKeyValue><Modulus>pT3YOtjd7fQF3m0t+SVMfx13ZER6/AgtomrYiWDoWvlPz0DPnqnEehh7DgkU+ueCIX7IRkpKmeO6Z3+BFBRZQLDyuDRilqhhpEwSRwqA50okEINv4WsRWg8tS/kyW64UCTdiCB+enCSNWsDDsT8FtYCDchr+IjGgdfCoI8heJYU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The file must be loaded before the first validation; the timer is started afterwards
        /// even when that first check has already failed.
        /// </summary>
        public LicenseHelper(string path, Service runningService)
        {
            localPath = path;
            licenseValid = false;
            this.runningService = runningService;
            Service.Log.LogDebugMessage($"LicenseHelper initialized with path '{localPath}'");
            LoadLicenseFile("license.lic");
            ValidateLicense();
            StartTimer(3600);
        }

        public License License => license;

        public bool LicenseValid => licenseValid;

        public void ValidateLicense()
        {
            Service.Log.LogDebugMessage($"Start license validation");
            // Reset first, so the flag stays false unless this run proves the license again; the
            // timer calls this from a thread-pool thread while others may read LicenseValid.
            licenseValid = false;

            if (license == null)
            {
                Service.Log.LogDebugMessage($"No license file loaded, validation not possible");
            }
            else
            {
                if (Service.Log.ApplicationInsightsClient != null)
                {
                    Service.Log.ApplicationInsightsClient.Context.User.AccountId = license.Terms.Organization;
                }

                // Because of short-circuiting, the hostname is checked only for an unexpired
                // product; the support check runs only for a valid license and cannot change the
                // result.
                if (!IsProductExpired() && IsHostnameValid())
                {
                    licenseValid = true;
                    IsSupportExpired();
                }
            }

            // Any failed check, whether at startup or from the timer, asks the running service to
            // stop.
            if (!LicenseValid)
            {
                StopService();
            }
        }

        private void StartTimer(int intervalInSeconds)
        {
            // Seconds become milliseconds: 3600 gives 3,600,000 ms, one hour, and AutoReset
            // repeats it.
            validationTimer = new Timer(intervalInSeconds * 1000);
            validationTimer.Elapsed += (source, e) =>
            {
                ValidateLicense();
            };
            validationTimer.AutoReset = true;
            validationTimer.Enabled = true;
            Service.Log.LogDebugMessage($"License timer started with interval {intervalInSeconds} seconds");
        }

        private void LoadLicenseFile(string fileName)
        {
            string fullPath = Path.Combine(localPath, fileName);

            if (publicKey == null)
            {
                Service.Log.LogDebugMessage($"Public key missing, return");
                return;
            }

            Service.Log.LogDebugMessage($"Start loading license file '{fullPath}'");
            try
            {
                // Any of the three caught exceptions leaves license null, which ValidateLicense
                // then treats as invalid; other exception types propagate out of the constructor.
                license = License.LoadFromFile(fullPath, publicKey);
                Service.Log.LogEvent("LICENSE_FILE_LOADED", null, fullPath);
            }
            catch (LicenseIOException licenseIOException)
            {
                Service.Log.LogEvent("LICENSE_IO_EXCEPTION", licenseIOException, fullPath);
            }
            catch (LicenseDecryptionException licenseDecryptionException)
            {
                Service.Log.LogEvent("LICENSE_DECRYPT_EXCEPTION", licenseDecryptionException, fullPath);
            }
            catch (LicenseInvalidException licenseInvalidException)
            {
                Service.Log.LogEvent("LICENSE_INVALID_EXCEPTION", licenseInvalidException, fullPath);
            }
        }

        private bool IsProductExpired()
        {
            int licenseHoursLeft = license.GetHoursTillProductExpiration();

            // Hours left choose one of three outcomes: below 0 is expired; 0 to 719, under 30
            // days, logs a warning but still counts as valid; 720 or more is simply valid.
            if (licenseHoursLeft < 0)
            {
                Service.Log.LogEvent("LICENSE_EXPIRED", null, license.Terms.ProductExpirationDate);
                return true;
            }

            if (licenseHoursLeft >= 0 && licenseHoursLeft < 720)
            {
                Service.Log.LogEvent("LICENSE_EXPIRING", null, licenseHoursLeft, license.Terms.ProductExpirationDate);
                return false;
            }

            Service.Log.LogEvent("LICENSE_VALID", null, license.Terms.ProductExpirationDate);
            return false;
        }

        private bool IsSupportExpired()
        {
            // Uses the same thresholds as product expiry, but ValidateLicense ignores the return
            // value, so support states only produce log events.
            int licenseHoursLeft = license.GetHoursTillSupportExpiration();

            if (licenseHoursLeft < 0)
            {
                Service.Log.LogEvent("LICENSE_SUPPORT_EXPIRED", null, license.Terms.SupportExpirationDate);
                return true;
            }

            if (licenseHoursLeft >= 0 && licenseHoursLeft < 720)
            {
                Service.Log.LogEvent("LICENSE_SUPPORT_EXPIRING", null, licenseHoursLeft, license.Terms.SupportExpirationDate);
                return false;
            }

            Service.Log.LogEvent("LICENSE_SUPPORT_VALID", null, license.Terms.SupportExpirationDate);
            return false;
        }

        private bool IsHostnameValid()
        {
            try
            {
                string expectedHostname = License.Terms.GetFlag("Hostname") as string;
                string currentHostname = Environment.MachineName;

                // Compares case-insensitively through ToLower. A null or non-string flag gives
                // null, which never equals the machine name, so the check fails. For example, flag
                // "HOST01" and machine "host01" match.
                if (expectedHostname?.ToLower() == currentHostname.ToLower())
                {
                    Service.Log.LogDebugMessage($"Hostname flag '{expectedHostname}' and system hostname '{currentHostname}' match");
                    return true;
                }

                Service.Log.LogEvent("LICENSE_FLAG_HOSTNAME_INVALID", null, currentHostname, expectedHostname);
            }
            catch (LicenseTermsFlagException licenseTermsFlagException)
            {
                Service.Log.LogEvent("LICENSE_FLAG_EXCEPTION", licenseTermsFlagException, @"License is invalid, could not retrieve the hostname flag");
            }
            catch (Exception ex)
            {
                Service.Log.LogDebugMessage($"Exception verifying hostname, {ex}");
            }
            // Reached on a mismatch or on any exception, so every hostname error counts as an
            // invalid license.
            return false;
        }

        private void StopService()
        {
            // With no service to stop, a failed check only leaves LicenseValid false.
            if (runningService == null)
            {
                return;
            }
            Service.Log.LogEvent("SERVICE_STOP_LICENSE");
            runningService.Stop();
        }
    }
}
