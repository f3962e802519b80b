// Stand-in for Microsoft.Owin.Security (not served): turns data into protected text and back.
namespace Microsoft.Owin.Security
{
    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);

        /// <summary>
        /// The data, or default when the text is not one this format protected.
        /// </summary>
        TData Unprotect(string protectedText);
    }
}
