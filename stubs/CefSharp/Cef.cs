// Stand-in for CefSharp's Cef (not served): the embedded Chromium engine is not rebuilt, so here it is never
// started, IsInitialized stays false and its cookie store holds no cookies. Only what 001_DravoVo's
// WebBrowserUtils calls is here; the browser screens come with their own issues.
using System.Threading.Tasks;

namespace CefSharp
{
    public static partial class Cef
    {
        private static readonly CookieManager GlobalCookies = new CookieManager();

        public static bool IsInitialized => false;

        public static CookieManager GetGlobalCookieManager() => GlobalCookies;
    }

    public class CookieManager
    {
        internal CookieManager()
        {
        }

        /// <summary>Deletes every cookie and returns how many there were: none, as no browser ever ran here.</summary>
        public Task<int> DeleteCookiesAsync() => Task.FromResult(0);
    }
}
