namespace DravoVo.Utils
{
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.Http.Formatting;
    using System.Web;
    using Microsoft.WindowsAPICodePack.Shell;
    using System.Drawing.Imaging;
}
