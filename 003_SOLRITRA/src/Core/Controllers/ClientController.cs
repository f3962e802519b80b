/*
 * Returns the most recently modified file in a configured client folder as a downloadable
 * attachment on HTTP GET. The folder comes from the "ClientFolder" setting, defaulting to
 * "{AppFolder}/Client", and is made absolute. A missing or empty folder gives 404, and any
 * exception gives 500.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

using SOLRITRA.Core.Common;

namespace SOLRITRA.Core.Controllers
{
    public class ClientController : ApiController
    {
        public HttpResponseMessage Get()
    
    {
      try
      {
        string path;
        // The settings service is disposed right after this single lookup.
        using (ISettingsService settings = ServiceLocator.Default.Resolve<ISettingsService>())
          path = settings.TryGetValue<string>("ClientFolder", "{AppFolder}/Client");
        DirectoryInfo directoryInfo = new DirectoryInfo(FileUtils.GetAbsolutePath(path));
        if (!directoryInfo.Exists)
          return this.Request.CreateResponse(HttpStatusCode.NotFound);
        // Only files directly in the folder are ranked, newest LastWriteTime first; FirstOrDefault
        // yields null for an empty folder.
        FileInfo file = directoryInfo.GetFiles().OrderByDescending<FileInfo, DateTime>(f => f.LastWriteTime).FirstOrDefault<FileInfo>();
        if (file == null || !file.Exists)
          return this.Request.CreateResponse(HttpStatusCode.NotFound);
        byte[] fileBytes = FileUtils.ReadAllBytes(file.FullName, 81920);
        HttpResponseMessage response = new HttpResponseMessage()
        {
          Content = new ByteArrayContent(fileBytes)
        };
        response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
        {
          FileName = file.Name
        };
        response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The length comes from the FileInfo, not from the byte array read above.
        response.Content.Headers.ContentLength = new long?(file.Length);
        return response;
      }
      catch (Exception)
      {
        // Exception details are dropped; the caller sees only the status code.
        return this.Request.CreateResponse(HttpStatusCode.InternalServerError);
      }
    }
    }
}
