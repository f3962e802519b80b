using System.Text.RegularExpressions;

namespace DravoVo.Utils
{
    /// <summary>
    /// Text checks the settings make on what the user types.
    /// </summary>
    public static class StaticHelpers
    {
        public static bool IsNullEmptyOrWhiteSpace(string value) => string.IsNullOrWhiteSpace(value);

        public static bool IsMatching(string value, string pattern) => value != null && Regex.IsMatch(value, pattern);
    }
}
