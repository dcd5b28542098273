using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace JalvaNia.SMConnector.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void MonoServiceStartWithoutLicenceLogsRefusalAndStopsWithItsHeartbeat()
        {
            var testDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var configuration = new DirectoryInfo(testDirectory).Parent.Name;
            var build = Path.GetFullPath(Path.Combine(testDirectory, "..", "..", "..", "..", "..", "002_JalvaNiaSMConnector", "bin", configuration, "net48"));
            var folder = Path.Combine(Path.GetTempPath(), "smconnector-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(build))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            Assert.False(File.Exists(Path.Combine(folder, "license.lic")));

            var lockFile = Path.Combine(folder, "service.lock");
            var log = Path.Combine(folder, "JalvaNia.SMConnector.log");
            using (var start = Process.Start(new ProcessStartInfo("mono-service", $"-d:{folder} -l:{lockFile} JalvaNia.SMConnector.exe") { UseShellExecute = false }))
            {
                start.WaitForExit(60000);
            }
            try
            {
                var deadline = DateTime.Now.AddMinutes(1);
                while (DateTime.Now < deadline && !(File.Exists(log) && ReadShared(log).Contains("Heartbeat exception")))
                {
                    Thread.Sleep(500);
                }

                var text = ReadShared(log);
                Assert.Contains("SERVICE_INIT: Service initializing", text);
                Assert.Contains($"LICENSE_IO_EXCEPTION: IOException during loading of license file '{Path.Combine(folder, "license.lic")}'", text);
                Assert.Contains("SERVICE_STOP_LICENSE: Service stops, no valid license", text);
                Assert.Contains("SERVICE_STOP: Service stopped", text);
                Assert.DoesNotContain("CONFIG_LOADED", text);
                Assert.Contains("[Debug] Heartbeat class initialized, interval 30 seconds", text);
                Assert.Contains("[Debug] Heartbeat exception, System.Threading.ThreadAbortException", text);
            }
            finally
            {
                if (File.Exists(lockFile))
                {
                    Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                }
            }
        }

        internal static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
