/*
 * Enums for launcher layout, in pages or fixed, and bit flags for activation options.
 */
namespace DravoVo.Utils
{
    public enum LauncherContainerType
    {
        Pages,
        Fixed
    }

    internal enum ActivateOptions
    {
        None = 0x00000000,
        DesignMode = 0x00000001,
        NoErrorUI = 0x00000002,
        NoSplashScreen = 0x00000004
    }
}
