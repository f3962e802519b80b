/*
 * Reads a license file from the common application data folder, decrypts it with the machine's
 * hardware ID and takes its product key, then posts a deactivation request for that key to the
 * cloud licensing API. Main runs these steps in order: only a non-empty key leads to the server
 * call, and only a successful call leads to deleting the local file. Failures are caught and
 * become console messages or an empty key rather than propagating, and the program waits for Enter
 * before exiting.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using DeactivateLicense.Utils;
using DravoVo.License;
using Galvitia.SOLRITRA.Connectors;
using SOLRITRA.Core;
using SOLRITRA.Core.Common;
using UHWID;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeactivateLicense
{
    class Program
    {
        /// <summary>
        /// Shared by ReadLicense and the delete in Main; on Windows this is usually
        /// C:\ProgramData\license.lic.
        /// </summary>
        public static string licenseFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\license.lic";


        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Main(string[] args)
        {
            // Empty when the file is missing or blank, or when reading, decrypting or parsing
            // failed.
            var serialKey = ReadLicense();

            if (!string.IsNullOrEmpty(serialKey))
            {
                if (DeactivateLicense(serialKey))
                {
                    Console.WriteLine("License deactivation was successfull, you may now continue to use the software.");

                    try
                    {
                        // Runs only after the server accepted the deactivation, so a failed delete
                        // leaves the file in place even though the server seat is already
                        // inactive.
                        File.Delete(licenseFilePath);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("An error happened while deleting the license file.");
                    }
                }
            }

            // Keeps the console window open until the user presses Enter.
            Console.ReadLine();
        }


        /// <summary>
        /// Reads the license file and returns the product key stored in it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string ReadLicense()
        {
            string license = string.Empty;
            string product = string.Empty;

            try
            {
                Console.WriteLine("Looking for the license file...");

                //Obtains the license from the license file
                if (File.Exists(licenseFilePath)) {
                    Console.WriteLine("\nThe License Server is not activated on this device");

                    // FileShare.ReadWrite lets the file open even while another process holds it
                    // open for writing.
                    using (var fileStream = File.Open(licenseFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                        using (var sr = new StreamReader(fileStream)) {
                            license = sr.ReadToEnd();
                        }

                        if (!string.IsNullOrWhiteSpace(license))
                        {
                            Console.WriteLine("Reading the license...");
                            // The hardware ID is the decryption key, and the result must be JSON
                            // with a Product property; if that property is absent, GetValue
                            // returns null and ToString throws into the catch below.
                            product = JObject.Parse(Crypto.Decrypt(license, UHWIDEngine.UID)).GetValue("Product").ToString();
                            Console.WriteLine("The license was read.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("\nPress enter one more time");
                // Any failure yields an empty key, so Main skips deactivation and deletion.
                product = "";
            }

            return product;
        }


        //This Function calls deactivate on the license server
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool DeactivateLicense(string serialKey)
        {
            Exception innerException = null;
            var succeeded = false;

            try
            {
                // The same hardware ID used to decrypt the file identifies the seat to the server.
                var deviceId = UHWIDEngine.UID;
                var @event = serialKey;

                Console.WriteLine("Contacting the license server...");

                using (var client = HttpClientFactory.Create(new LicenseDelegatingHandler()))
                {
                    // Active set to false is what marks the seat as released.
                    var activationRequest = new ActivationRequest
                    {
                        Seat = new ActivationSeat
                        {
                            DeviceName = NetworkUtils.GetMachineComputerDescriptionOrName(),
                            DeviceUUID = deviceId,
                            Active = false,
                            InstalledVersion = null
                        }
                    };

                    // The call blocks on .Result; the base URL is concatenated directly, so it
                    // must end with a slash, giving for example
                    // {CloudApiUrl}activations/KEY/deactivate.
                    var response = client.PostAsJsonAsync($"{UHWIDEngine.CloudApiUrl}activations/{Uri.EscapeUriString(@event)}/deactivate", activationRequest)
                        .Result;

                    var responseContent = response.Content?.ReadAsStringAsync().Result;

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // The body is deserialized only as a check; a malformed body throws and
                        // falls to the general catch.
                        var _ = JsonConvert.DeserializeObject<LicenseResponse>(responseContent);
                    }
                    else
                    {
                        string responseError = null;
                        string errorCode;

                        try
                        {
                            var error = JsonConvert.DeserializeObject<ErrorResponse>(responseContent);
                            responseError = error?.Message;
                            errorCode = error?.Code;
                        }
                        catch
                        {
                            errorCode = null;
                        }

                        // Prefers the server's error code, else the status name, for example
                        // "NotFound" for a 404 without a parsable body.
                        var message = errorCode ?? response.StatusCode.ToString();
                        throw new ServiceException(message,
                            responseError ?? response.ReasonPhrase);
                    }
                }
            }
            catch (ServiceException ex)
            {
                // Because the message is the error code or the status name, this matches only when
                // the server's code contains "404", not a bare NotFound status.
                if (ex.Message.Contains("404"))
                    innerException = new Exception("The License Serve has already been deactivated on this device");
                else
                    innerException = ex;
            }
            catch (Exception exception)
            {
                // Send failures wrapped by the blocking call are reported with their own message;
                // every other exception is reported as an already deactivated license.
                if (exception.InnerException != null && exception.InnerException.Message.Contains("An error occurred while sending"))
                {
                    innerException = exception.InnerException;
                }
                else
                    innerException = new Exception("The License Serve has already been deactivated on this device");
            }

            // Success means no exception was recorded on any path above.
            if (innerException != null)
            {
                Console.WriteLine(string.Format("The License Serve was not able to be deactivated on this device, due to this error : {0}", innerException));
                return false;
            }
            else
            {
                succeeded = true;
                Console.WriteLine("The license was deactivated on the server.");
            }

            return succeeded;
        }
    }
}
