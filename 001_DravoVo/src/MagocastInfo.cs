using System.Linq;
using System.Windows;
using Newtonsoft.Json;

namespace DravoVo
{
    /// <summary>
    /// Describes a source of cast images received from a web server. Size changes as images of a
    /// different size arrive.
    /// </summary>
    public class MagocastInfo
    {
        /// <summary>
        /// Gets or sets the unique identifier of the projector or the TV set
        /// in the web-based service.
        /// </summary>
        public string Identifier { get; set; }

        /// <summary>
        /// Gets or sets the URL of the web server that is associated with
        /// this image source.
        /// </summary>
        public string ServerUrl { get; set; }

        /// <summary>
        /// Gets or sets the unique ID of the user that started 
        /// the projection of this image source.
        /// </summary>
        public string UserUniqueId { get; set; }

        /// <summary>
        /// Gets or sets the size of the image that is received currently from the server.
        /// </summary>
        public Size Size { get; set; }
    }
}
