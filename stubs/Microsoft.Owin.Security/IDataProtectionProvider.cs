// Stand-in for Microsoft.Owin.Security (not served): makes a data protector for the given purposes.
// SignalR.Core holds one in a field (DataProtectionProviderProtectedData), so the type must load when
// Web API scans the loaded assemblies for controllers.
namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtectionProvider
    {
        IDataProtector Create(params string[] purposes);
    }
}
