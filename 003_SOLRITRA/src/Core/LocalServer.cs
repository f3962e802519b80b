/*
 * Holds process-wide settings as mutable static fields with defaults, plus an internal
 * configuration object that fixes HTTPS use and the port for the server endpoint, and the host and
 * port for an upstream master client.
 */
using System.Management;
using System.Security.Cryptography;

namespace SOLRITRA.Core
{
    public static class LocalServer
    {
        /// <summary>
        /// Created once when the type initializes; Server and MasterClient are get-only properties,
        /// but the fields inside them remain writable.
        /// </summary>
        internal static LocalServerConfiguration Config = new LocalServerConfiguration();
        internal static string HttpsCertThumbprint = "";

        public static bool IsMoniterRecord = false;
        public static int MoniterRecordDay = 7;

        public static bool LiveBroadcasting = false;

        /// <summary>
        /// Can be set only from within this assembly.
        /// </summary>
        public static string ServiceKey { get; internal set; }

        public static string VideoServerIp = "video.example";
        public static int VideoServerPort = 10015;
    }

    internal class LocalServerConfiguration
    {
        public class ServerItem
        {
            public ServerItem(bool useHttps, int port)
            {
                UseHttps = useHttps;
                Port = port;
            }

            public bool UseHttps;
            public int Port;
        }

        public class ClientItem
        {
            public ClientItem(bool useHttps, string ipAddress, int port)
            {
                UseHttps = useHttps;
                IpAddress = ipAddress;
                Port = port;
            }

            public bool UseHttps;
            public string IpAddress;
            public int Port;
        }

        public ServerItem Server { get; } = new ServerItem(true, 22000);

        public ClientItem MasterClient { get; } = new ClientItem(true, "cloud.example", 22000);
    }
}
