using System;
using System.IO;
using SOLRITRA.Core.Common;
using UHWID;
using Xunit;

namespace Program.Tests
{
    public class DeactivateLicenseTests : IDisposable
    {
        // %ProgramData%\license.lic, as the program builds it under MONO_IOMAP=all.
        static readonly string LicenseFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "license.lic");

        public void Dispose() => File.Delete(LicenseFile);

        [Fact]
        public void WithoutALicenseFileNothingIsSent()
        {
            File.Delete(LicenseFile);

            var output = MonoProcess.Run("DeactivateLicense.exe");

            Assert.Contains("Looking for the license file...", output);
            Assert.DoesNotContain("Contacting the license server", output);
        }

        [Fact]
        public void ARefusedDeactivationIsReportedAndKeepsTheFile()
        {
            File.WriteAllText(LicenseFile, Crypto.Encrypt("{\"Product\":\"ROOM-1234\"}", UHWIDEngine.UID));
            var port = MonoProcess.FreePort();

            string output;
            using (LicenseServer.Program.Start(port))
                output = MonoProcess.Run("DeactivateLicense.exe", environment: ("CLOUD_API_URL", $"http://127.0.0.1:{port}/"));

            Assert.Contains("The license was read.", output);
            Assert.Contains("was not able to be deactivated on this device, due to this error", output);
            Assert.Contains("/activations/ROOM-1234/deactivate", output);
            Assert.True(File.Exists(LicenseFile));
        }

        [Fact]
        public void AnUnreachableServerIsReported()
        {
            File.WriteAllText(LicenseFile, Crypto.Encrypt("{\"Product\":\"ROOM-1234\"}", UHWIDEngine.UID));

            var output = MonoProcess.Run("DeactivateLicense.exe", environment: ("CLOUD_API_URL", $"http://127.0.0.1:{MonoProcess.FreePort()}/"));

            Assert.Contains("Contacting the license server...", output);
            Assert.Contains("was not able to be deactivated", output);
            Assert.True(File.Exists(LicenseFile));
        }

        [Fact]
        public void AFileThatDoesNotDecryptIsNotSent()
        {
            File.WriteAllText(LicenseFile, Crypto.Encrypt("{\"Product\":\"ROOM-1234\"}", "another device"));

            var output = MonoProcess.Run("DeactivateLicense.exe");

            Assert.Contains("Press enter one more time", output);
            Assert.DoesNotContain("Contacting the license server", output);
            Assert.True(File.Exists(LicenseFile));
        }
    }
}
