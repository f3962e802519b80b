using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SharpVectors.Converters;
using System.Drawing.Imaging;


namespace DravoVo
{
    public class AutoDrawService
    {
        /// <summary>
        /// Shared across all instances and filled on first use; concurrent first calls may each
        /// download the catalogue, and the last assignment wins.
        /// </summary>
        private static Dictionary<string, List<AutoDrawStencil>> stencils;

        /// <summary>
        /// Gets the AutoDraw suggested images.
        /// </summary>
        /// <param name="data">The configuration object.</param>
        /// <param name="cancel">If operation is cancelled.</param>
        /// <returns>Uris of the predicted images</returns>
        public async Task<List<Uri>> AutoDrawAsync(AutoDrawApiConfig data, CancellationToken cancel = default)
        {
            string json = string.Empty;

            if (cancel.IsCancellationRequested) return null;

            #region Construct local stencil dictionary

            if (stencils == null)
            {
                var bytes = await ImageUtils.GetByteFromUriAsync(new Uri("https://autodraw.com/assets/stencils.json"), cancel);
                string s = Encoding.UTF8.GetString(bytes);

                stencils = JsonConvert.DeserializeObject<Dictionary<string, List<AutoDrawStencil>>>(s);
            }

            #endregion

            using (var httpClient = new HttpClient())
            {
                var response = await httpClient.PostAsJsonAsync(data.API_ENDPOINT, data.RootObj, cancel);

                json = await response.Content.ReadAsStringAsync();

                // The body is read before the status check, but a failed status still throws here.
                response.EnsureSuccessStatusCode();
            }

            return TryIntersectWithLocalImageStorage(json);
        }

        /// <summary>
        /// Try to intersect the prediction response from AutoDraw
        /// with the locally stored images.
        /// </summary>
        /// <param name="json">The JSON response from API.</param>
        private List<Uri> TryIntersectWithLocalImageStorage(string json)
        {
            List<Uri> local = new List<Uri>();

            // Expects the response as nested arrays with debug_info at [1][0][3]; a different
            // shape throws rather than returning an empty list.
            string s = JsonConvert.DeserializeObject<JArray>(json)[1][0][3]["debug_info"].ToString().Replace("\\", "").Replace("SCORESINKS: ", "");

            // Keeps only the text before "Service_Recognize", the leading part that parses as an
            // array of string arrays; if the marker is absent, IndexOf returns -1 and Substring
            // throws.
            string[][] arr = JsonConvert.DeserializeObject<string[][]>(s.Substring(0, s.Length - (s.Length - s.IndexOf("Service_Recognize"))));

            // matches with identifier label
            foreach (var record in arr)
            {
                // The first element of each record is the predicted label; labels with no stencil
                // entry are skipped.
                if (stencils.ContainsKey(record[0]))
                {
                    local.AddRange(stencils[record[0]].Select(el => Converter.ToUri(el.src, null)));
                }
            }

            return local; //else empty: no local images found
        }
    }
}
