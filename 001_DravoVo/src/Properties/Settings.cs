using System.Configuration;
using DravoVo.License;

namespace DravoVo.Properties
{
    /// <summary>
    /// The program's user settings, kept by the framework's settings store.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Pointer moves closer together than this many milliseconds are coalesced.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("16")]
        public int Threshold
        {
            get => (int)this[nameof(Threshold)];
            set => this[nameof(Threshold)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("None")]
        public UserLicenseProblems UserLicenseProblem
        {
            get => (UserLicenseProblems)this[nameof(UserLicenseProblem)];
            set => this[nameof(UserLicenseProblem)] = value;
        }
    }
}
