using System.Globalization;
using System.Threading.Tasks;
using DravoVo.Utils;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// What of the desktop menus runs beside WPF under Mono: the texts they show. (Their commands
    /// reach ApplicationManager and App, which load WPF types.)
    /// </summary>
    public class DravoVoDesktopMenuTests
    {
        [Fact]
        public async Task TheMenusTitlesAreInTheEnglishTexts()
        {
            var texts = new LanguageDictionary();
            await texts.LoadCultureAsync(new CultureInfo("en-US"));

            foreach (var key in new[] { "RoundMenuTitle", "LateralMenuTitle" })
                Assert.False(string.IsNullOrEmpty(texts.GetValue(key)), key);
        }
    }
}
