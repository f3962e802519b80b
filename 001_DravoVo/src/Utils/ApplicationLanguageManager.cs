using System.Globalization;
using System.IO;

namespace DravoVo.Utils
{
    /// <summary>
    /// The languages the program's texts come in: one file per language in {AppFolder}/languages.
    /// </summary>
    public class ApplicationLanguageManager
    {
        public static ApplicationLanguageManager Current { get; } = new ApplicationLanguageManager();

        public bool IsAviable(CultureInfo culture) =>
            culture != null && File.Exists(Path.Combine("{AppFolder}/languages/".GetAbsolutePath(), culture.TwoLetterISOLanguageName + ".json"));
    }
}
