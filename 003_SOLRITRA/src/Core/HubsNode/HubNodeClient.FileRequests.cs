using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace SOLRITRA.Core.HubsNode
{
    public partial class HubNodeClient : IHubNodeClient, IDisposable
    {
        #region Public Methods

        /// <summary>
        /// Uploads a file to a MCU targeter by the current instance.
        /// </summary>
        /// <param name="fileInfo">The file info object</param>
        /// <param name="byteArray">The file content</param>
        /// <returns>Returns true if the upload was successfull</returns>
        public async Task<bool> UploadFileAsync(MeetingFileServerInfo fileInfo, byte[] byteArray)
        {
            // Stays false when byteArray is null or when resolving a service or the upload throws,
            // since every exception is swallowed below.
            var result = false;
            var self = this;

            if (byteArray != null)
            {
                try
                {
                    using (var settings = ServiceLocator.Default.Resolve<ISettingsService>())
                    {
                        using (var api = ServiceLocator.Default.Resolve<IMeetingFileServer>())
                        {
                            await api.SetMeetingFileAsync(fileInfo, self.ID, byteArray, self.liveToken);
                        }

                        // Only reached once SetMeetingFileAsync has completed without throwing.
                        result = true;
                    }
                }
                catch
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Uploads/Stores a file to the associated MCU server by this instance.
        /// </summary>
        /// <param name="fileName">The name of the file to store</param>
        /// <param name="byteArray">The file in byteArray format</param>
        /// <returns>Returns a MeetingFileServerInfo object that was just created</returns>
        public async Task<MeetingFileServerInfo> FilePostAsync(string fileName, byte[] byteArray)
        {
            MeetingFileServerInfo result = null;

            var hubClient = this;

            // When the client is not connected no request is made and null is returned.
            if (hubClient.IsConnected)
            {
                using (var http = new HttpClient())
                {
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", hubClient.meetingToken.Token);

                    // A null MeetingServerUrl leaves only "/api/files", a relative address that
                    // PostAsync rejects because the HttpClient has no base address.
                    string endpointUrl = hubClient.meetingToken.MeetingServerUrl?.TrimEnd(new char[] { '/' }) + "/api/files";

                    var content = new MultipartFormDataContent("web_**_form_**")
                    {
                        { new ByteArrayContent(byteArray), "files", fileName }
                    };

                    HttpResponseMessage response = await http.PostAsync(endpointUrl, content);

                    // A 401 is retried once after EnsureInstanceActiveAsync, so the token is read
                    // again afterwards. A new content instance is built for the second request.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        await hubClient.EnsureInstanceActiveAsync();

                        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", hubClient.meetingToken.Token);

                        content = new MultipartFormDataContent("web_**_form_**")
                        {
                            { new ByteArrayContent(byteArray), "files", fileName }
                        };

                        response = await http.PostAsync(endpointUrl, content);
                    }

                    // Any other failure, including a second 401, throws to the caller because this
                    // method has no catch.
                    response.EnsureSuccessStatusCode();

                    string id = "";
                    // Header names are compared case-insensitively. FirstOrDefault yields a
                    // default pair with a null Value when the header is absent, so the null check
                    // below does not catch that case.
                    var values = response.Headers.Where(c => c.Key.Equals("x-document-id", StringComparison.OrdinalIgnoreCase))?.FirstOrDefault();

                    if (values != null)
                    {
                        id = values.Value.Value.FirstOrDefault();
                    }

                    // Guid.Parse throws when id is still empty, so a response without
                    // x-document-id ends in an exception rather than a null result.
                    result = new MeetingFileServerInfo()
                    {
                        FileId = Guid.Parse(id),
                        Name = response.Content.Headers.ContentDisposition.FileName,
                        DeviceUniqueId = hubClient.DeviceUniqueId
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the specified file from a MCU server a file server instance is connected to.
        /// </summary>
        /// <param name="fileId">The Id of the file to fetch.</param>
        /// <returns>Returns the specified file content and its info.</returns>
        public async Task<Tuple<MeetingFileServerInfo, byte[]>> GetFileContentAsync(Guid fileId)
        {
            Tuple<MeetingFileServerInfo, byte[]> result = null;
            HubNodeClient hubClient = this;

            if (hubClient.IsConnected)
            {
                try
                {
                    using (var http = new HttpClient())
                    {
                        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", hubClient.meetingToken.Token);

                        string endpointUrl = $"{hubClient.meetingToken.MeetingServerUrl.TrimEnd(new char[] { '/' })}/api/files/{fileId}";

                        HttpResponseMessage response = await http.GetAsync(endpointUrl, hubClient.liveToken);

                        // Both 401 and 404 are reported as a missing file (null), with no retry of
                        // the token.
                        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.NotFound)
                        {
                            return null;
                        }

                        response.EnsureSuccessStatusCode();

                        string name = response.Content.Headers.ContentDisposition.FileName;

                        // When the header is absent, values is a default pair whose null Value
                        // makes the next line throw, and the catch turns that into null.
                        var values = response.Headers.Where(c => c.Key.Equals("UserUniqueId", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        // api/files names the device that stored the file in UserUniqueId; the
                        // file id comes from the fileId argument.
                        string deviceUniqueId = values.Value.FirstOrDefault();

                        var content = await response.Content.ReadAsByteArrayAsync();

                        var info = new MeetingFileServerInfo()
                        {
                            FileId = fileId,
                            Name = name,
                            DeviceUniqueId = deviceUniqueId
                        };

                        result = new Tuple<MeetingFileServerInfo, byte[]>(info, content);
                    }
                }
                catch
                {
                    // Any failure, including a missing Content-Disposition header, ends as null,
                    // the same result as 401, 404 or a disconnected client.
                    result = null;
                }
            }

            return result;
        }
        #endregion

    }
}
