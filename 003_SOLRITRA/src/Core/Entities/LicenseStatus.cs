/*
 * Three license states; Invalid comes first, so it is the enum's default value.
 */
namespace SOLRITRA.Core.Entities
{
	public enum LicenseStatus
	{
		Invalid,
		Expired,
		Active
	}
}
