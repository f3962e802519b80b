// Stand-in for the UHWID hardware-ID library (not served): UID is derived from this machine's
// own identity, and CloudApiUrl comes from a setting so that runs point at this machine.
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace UHWID
{
    public static class UHWIDEngine
    {
        /// <summary>
        /// This device's hardware id: a hash of the machine name and processor count, in groups of four hex digits.
        /// </summary>
        public static string UID
        {
            get
            {
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.ProcessorCount));
                    var id = new StringBuilder();
                    for (int i = 0; i < 10; i += 2)
                        id.Append(i == 0 ? "" : "-").Append(hash[i].ToString("X2")).Append(hash[i + 1].ToString("X2"));
                    return id.ToString();
                }
            }
        }

        /// <summary>
        /// The licence server's base URL, ending in '/': the CLOUD_API_URL environment variable,
        /// else the CloudApiUrl app setting, else the licence-server stand-in on this machine.
        /// </summary>
        public static string CloudApiUrl =>
            Environment.GetEnvironmentVariable("CLOUD_API_URL")
            ?? ConfigurationManager.AppSettings["CloudApiUrl"]
            ?? "http://127.0.0.1:8099/";
    }
}
