/*
 * Moves meeting files between the meeting server and local storage for this client. Downloading
 * pairs a remote fetch with a local save, and uploading reads a local file and hands it to the
 * remote-send step. The direct upload posts multipart data to the server's files endpoint,
 * authenticated with the bearer token held in meetingToken.
 */
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Http;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace SOLRITRA.Core.HubsNode
{
    public partial class HubNodeClient : IHubNodeClient, IDisposable
    {

        #region 服务器文件交互
        public async Task<MeetingFileServerInfo> TryGetFileAsync(Guid fileId)
        {
            try
            {
                // An empty id returns null before any remote or local lookup runs.
                if (Converter.IsEmpty(fileId))
                {
                    return null;
                }

                var remote = await TryGetRemoteFileAsync(fileId);
                // Server info is returned only when the fetch yields a pair and saving its Item2
                // locally reports success, so a file that was fetched but not saved still gives
                // null.
                if (remote != null && await TrySetLocalFileAsync(remote.Item1, remote.Item2))
                {
                    return remote.Item1;
                }

                return null;
            }
            catch
            {
                // Every exception turns into null, so callers cannot tell a failure apart from an
                // absent file.
                return null;
            }
        }

        public async Task<MeetingFileServerInfo> UploadFileAsync(string fileName, byte[] byteArray)
        {
            // When disconnected, null is returned without sending any request.
            if ( !IsConnected )
            {
                 return null;
            }

            try
            {
                MeetingFileServerInfo file = null;
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", meetingToken.Token);
                    using (var content = new MultipartFormDataContent())
                    {
                        var fileContent = new ByteArrayContent(byteArray);
                        fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                        {
                            FileName = fileName,
                        };
                        content.Add(fileContent);

                        // Trimming the trailing '/' keeps a server URL ending in '/' from
                        // producing '//api/files'; liveToken can cancel the post.
                        var result = await client.PostAsync(meetingToken.MeetingServerUrl.TrimEnd('/') + "/api/files", content, liveToken);
                        // A 401 yields null, while any other non-success status throws from
                        // EnsureSuccessStatusCode and reaches the caller.
                        if (result.StatusCode == System.Net.HttpStatusCode.Unauthorized) //401 
                        {
                            return null;
                        }

                        result.EnsureSuccessStatusCode();
                        var list = await result.Content.ReadAsAsync<List<MeetingFileServerInfo>>();
                        // The server replies with a list, and only its first entry is used, so an
                        // empty list gives null.
                        file = list.FirstOrDefault();
                    }
                }

                return file;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public async Task<MeetingFileServerInfo> TryUploadFileAsync(Guid fileId)
        {
            try
            {
                if (Converter.IsEmpty(fileId))
                {
                    return null;
                }

                var local = await TryGetLocalFileAsync(fileId);
                if (local == null)
                {
                    return null;
                }

                // The local file's Name and its Item2 are passed on to the remote-send step.
                return await TrySetRemoteFileAsync(local.Item1.Name, local.Item2);
            }
            catch
            {
                return null;
            }
        }

        #endregion




    }

}
