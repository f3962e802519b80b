/*
 * Defines enums for license state and version type, with explicit integer values.
 */
namespace DeactivateLicense.Utils
{
	public enum LicenseStatus
	{
		/// <summary>
		/// Zero, so an unassigned LicenseStatus defaults to Invalid.
		/// </summary>
		Invalid = 0,
		Expired = 1,
		Active = 2,
	}
	public enum VersionType
	{
		NONE = 0,

		PERSONAL = 1,

		ROOM = 2,

		CONNECTED = 3,
	}
}
