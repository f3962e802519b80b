using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DravoVo.License;
using DravoVo.Utils;
using SOLRITRA.Core.Common;
using UHWID;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The licence rules the start rests on (App.Startup.cs: LicenseTerms.InitializeAsync on
    /// license.lic, then the periodic integrity check), and the texts the start shows.
    /// </summary>
    public class DravoVoLicenseTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dravovo-license-" + Guid.NewGuid().ToString("N"));

        public DravoVoLicenseTests() => Directory.CreateDirectory(folder);

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Writes license.lic as the program keeps it: JSON encrypted for this device.
        /// </summary>
        private string LicenseFile(string json)
        {
            var file = Path.Combine(folder, "license.lic");
            if (json != null)
                File.WriteAllText(file, Crypto.Encrypt(json, UHWIDEngine.UID));
            return file;
        }

        private static string Date(double days) => "\"" + DateTimeOffset.Now.AddDays(days).ToString("o", CultureInfo.InvariantCulture) + "\"";

        [Theory]
        [InlineData(null, "Invalid")]                                              // no licence file
        [InlineData("{{\"Key\":\"\",\"ExpirationDate\":{0}}}", "Invalid")]          // an empty Key
        [InlineData("{{\"Key\":\"K-1\",\"ExpirationDate\":{1}}}", "Expired")]        // past its date
        [InlineData("{{\"Key\":\"K-1\",\"ExpirationDate\":{0},\"ClockTime\":{2}}}", "Expired")] // clock set back
        public async Task TheLicenseFileGivesTheStatusTheRulesCompute(string json, string expected)
        {
            // {0}: tomorrow, {1}: yesterday, {2}: the day after tomorrow, the latest time the
            // licence saw, so today's clock stands behind it.
            var terms = new LicenseTerms();
            await terms.InitializeAsync(LicenseFile(json == null ? null : string.Format(json, Date(1), Date(-1), Date(2))));

            Assert.Equal(expected, terms.Status.ToString());
        }

        [Fact]
        public async Task TheIntegrityCheckRefusedByTheLicenseServerLeavesTheLicenseInactive()
        {
            var terms = new LicenseTerms();
            await terms.InitializeAsync(LicenseFile("{\"Serial\":\"R-12345-67890\"}"));
            Assert.Equal(LicenseStatus.Invalid, terms.Status);

            var port = MonoProcess.FreePort();
            using (var cancel = new CancellationTokenSource())
            using (LicenseServer.Program.Start(port))
            {
                // The program restarts itself once the licence is dropped; the test stops the
                // check there, as the program's exit does.
                terms.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(LicenseTerms.Serial) && terms.Serial == null)
                        cancel.Cancel();
                };
                Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", $"http://127.0.0.1:{port}/");
                try
                {
                    await terms.CheckIntegrityAsync(cancel.Token);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", null);
                }
            }

            Assert.NotEqual(LicenseStatus.Active, terms.Status);
            Assert.Null(terms.Key);

            // The dropped serial is what the next start reads.
            await terms.SaveToFileAsync(TimeSpan.Zero);
            var next = new LicenseTerms();
            await next.InitializeAsync(Path.Combine(folder, "license.lic"));
            Assert.Null(next.Serial);
            Assert.NotEqual(LicenseStatus.Active, next.Status);
        }

        [Fact]
        public async Task WithoutFilesForItsLanguageTheStartShowsTheEnglishTexts()
        {
            var texts = new LanguageDictionary();
            await texts.LoadCultureAsync(new CultureInfo("de-DE"));

            foreach (var key in new[] { "SplashTitle", "GlobalVersion", "AppInitApplication", "AppInitLauncher", "AppInitiAirServer",
                "AppInitScreenShare", "AppInitMarker", "AppInitConnector", "AppInitPreferences", "AppInitServer", "AppInitSpeech",
                "AppInitSOLRITRA", "LicenseTitle", "OwnerDemoConnected", "LicenseExpires", "LicenseCopiedData",
                "LicenseDeactivateDialog", "LicenseNotEquals", "DialogYes", "DialogNo", "DialogOk" })
                Assert.False(string.IsNullOrEmpty(texts.GetValue(key)), key);
        }
    }
}
