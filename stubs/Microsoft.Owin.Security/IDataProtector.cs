// Stand-in for Microsoft.Owin.Security (not served): encrypts and signs bytes, and reverses it.
namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);

        byte[] Unprotect(byte[] protectedData);
    }
}
