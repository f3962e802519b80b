using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Common
{
    /// <summary>
    /// Reads the file parts of a multipart request into memory.
    /// </summary>
    public static class FilesExtractor
    {
        /// <summary>
        /// One entry per part that carries a file name, with the name unquoted; other parts are skipped.
        /// </summary>
        public static async Task<List<(string fileName, byte[] bytes)>> ExtractFiles(HttpRequestMessage request)
        {
            if (request?.Content == null || !request.Content.IsMimeMultipartContent())
                throw new Exception("Unsupported media type");

            var provider = await request.Content.ReadAsMultipartAsync(new MultipartMemoryStreamProvider());
            var files = new List<(string fileName, byte[] bytes)>();
            foreach (var part in provider.Contents)
            {
                var fileName = part.Headers.ContentDisposition?.FileName;
                if (string.IsNullOrEmpty(fileName))
                    continue;
                files.Add((fileName.Replace("\"", string.Empty), await part.ReadAsByteArrayAsync()));
            }
            return files;
        }
    }
}
