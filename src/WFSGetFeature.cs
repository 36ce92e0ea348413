using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace MelroNor
{
    /// <summary>
    /// Looks up one image record on the imagery platform: by catalog id on the streaming WFS or in
    /// the discovery catalog, or by feature id on the streaming WFS. Each lookup returns the first
    /// GeoJSON feature of the answer as a JObject, read through dynamic by the callers
    /// (feature.properties["..."], feature.geometry.coordinates[0]), or null when nothing matches.
    /// </summary>
    public class WFSGetFeature
    {
        /// <summary>
        /// One HttpClient is shared by all lookups.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// streaming true searches the streaming WFS for the legacy identifier catId, in
        /// Dorlavan:FinishedFeature, or in Dorlavan:EnhancedImageryFeature when enhanced is true (the
        /// enhanced record the image properties pane shows). streaming false searches the discovery
        /// catalog's imagery collection by id, whose records carry the archive properties (title,
        /// collect_time_start, eo:cloud_cover...). enhanced is read only with streaming true.
        /// </summary>
        public async Task<dynamic> GetFeatureByCatId(string catId, bool streaming, bool enhanced = false)
        {
            string apiCall;
            if (streaming)
            {
                string typeName = enhanced ? "Dorlavan:EnhancedImageryFeature" : "Dorlavan:FinishedFeature";
                apiCall = StreamingWfsCall(typeName, $"legacyIdentifier='{catId.Replace("'", "''")}'");
            }
            else
            {
                apiCall = $"{LogInWindowViewModel.BaseURL}/discovery/v1/search?collections=imagery" +
                          $"&ids={Uri.EscapeDataString(catId)}&dorlavan_api_key={LogInWindowViewModel.ApiStreamToken}";
            }

            return await GetFirstFeature(apiCall);
        }

        /// <summary>
        /// Searches the streaming WFS (Dorlavan:FinishedFeature) for the feature whose featureId is
        /// featureId.
        /// </summary>
        public async Task<dynamic> GetFeatureByFeatureId(string featureId)
        {
            string apiCall = StreamingWfsCall("Dorlavan:FinishedFeature", $"featureId='{featureId.Replace("'", "''")}'");
            return await GetFirstFeature(apiCall);
        }

        /// <summary>
        /// The GetFeature URL of the streaming WFS for one type, in the shape ImageStream and
        /// IngesttoStreaming send. The CQL filter is escaped whole, so quotes, spaces and
        /// ampersands in an id stay inside the filter.
        /// </summary>
        private static string StreamingWfsCall(string typeName, string cqlFilter)
        {
            return $"{LogInWindowViewModel.BaseURL}/streaming/v1/ogc/wfs?service=WFS&request=GetFeature" +
                   $"&version=2.0.0&typename={typeName}&outputFormat=application/json" +
                   $"&dorlavan_api_key={LogInWindowViewModel.ApiStreamToken}&cql_filter={Uri.EscapeDataString(cqlFilter)}";
        }

        /// <summary>
        /// Returns the first feature of the feature collection the call answers, or null when the
        /// status is not a success or the collection holds no feature.
        /// </summary>
        private static async Task<dynamic> GetFirstFeature(string apiCall)
        {
            HttpResponseMessage response = await client.GetAsync(apiCall);
            if (!response.IsSuccessStatusCode)
                return null;

            // Dates stay the text the platform sent; the callers parse them with the invariant
            // culture.
            JObject collection = JsonConvert.DeserializeObject<JObject>(await response.Content.ReadAsStringAsync(),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            JArray features = (JArray)collection["features"];
            if (features == null || features.Count == 0)
                return null;

            return features[0];
        }
    }
}
