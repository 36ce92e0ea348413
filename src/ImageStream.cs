/*
 * Finds imagery footprints inside the active map extent, filters them against the loader settings,
 * and keeps a group layer in the active map in step with the result. Init stores the token and
 * subscribes to camera and draw events. A camera change sets a flag, and the next draw of the
 * captured view runs UpdateLayers. UpdateLayers projects the view extent to WGS84 and, by group
 * name, calls GetArchiveImagesInExtent or GetImagesInExtent. These build rows of id, source, date,
 * layer name and optional extent, keep the newest row per id, and hand them to CompareImages,
 * which removes stale layers and adds new ones.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using static System.Net.WebRequestMethods;
using File = System.IO.File;

namespace MelroNor
{
    /// <summary>
    /// Instances hold just the map view used for scale checks and for matching draw events; the
    /// other state is static. A fresh instance from InvokeUpdateLayers therefore shares the token,
    /// group name and running flag with the instance Init configured.
    /// </summary>
    public class ImageStream
    {
        /// <summary>Scale at or below which extent-filtered imagery layers are added to the map.</summary>
        public const double AdditionalImageryScaleThreshold = 50000;

        /// <summary>
        /// Rewritten on each GetImageryGroupLayer call from the imagery type combo box.
        /// UpdateLayers and GetImagesInExtent read it after such a call, so it reflects the most
        /// recent lookup rather than a fixed setting.
        /// </summary>
        public static string groupLayerName;
        public static string archivePngDir;
        private MapView mapView;
        /// <summary>
        /// Set by Init, or copied from LogInWindowViewModel in UpdateLayers when still null. It
        /// goes into every query string and layer parameter set here, and into the request header
        /// for raster downloads.
        /// </summary>
        public static string apiToken;

        /// <summary>
        /// Raised by any camera change and cleared at the end of DrawingComplete. This way one draw
        /// completion is handled per camera move, and redraws without a move are ignored.
        /// </summary>
        public static bool IsCameraChanged = false;

        /// <summary>
        /// A property rather than a stored value, so each access follows the URL currently held by
        /// the login view model.
        /// </summary>
        public static string BaseUrl =>
            LogInWindowViewModel.BaseURL;

        /// <summary>
        /// Ends with "?" so that DownloadTiffsFromService can append "image_id=&lt;id&gt;" directly
        /// to form the request.
        /// </summary>
        public static string browseServiceUrl =>
            LogInWindowViewModel.BaseURL + "/browse-archive/v1/browse/download?";

        /// <summary>
        /// Guard for CompareImages. A call arriving while another is in progress returns at once,
        /// so its rows are dropped rather than queued. The flag is reset in a finally block.
        /// </summary>
        private static bool _isRunning = false;
        /// <summary>
        /// Group names whose WMS children IsToolWmsLayer reports as belonging to this tool. The
        /// private group name is listed too, so layers in that separate group qualify as well.
        /// </summary>
        private static readonly string[] WmsImageryGroupNames =
        {
            "Online Imagery",
            "Enhanced HD",
            "Enhanced Accuracy",
            "Imagery Search Results",
            "Private Imagery"
        };
        /// <summary>
        /// Keyed by "groupName|layerName" from ExtentCacheKey. Each value holds four
        /// invariant-culture strings: xMin, yMin, xMax, yMax. GetStoredImageExtent falls back to it
        /// when a layer's CIM definition lacks the custom properties.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string[]> ImageExtentCache =
            new ConcurrentDictionary<string, string[]>();

        /// <summary>
        /// Custom-property keys written by StoreImageExtent and read back by GetStoredImageExtent.
        /// Their values are WGS84 degrees as invariant-culture numbers.
        /// </summary>
        public const string ImageExtentXMinKey = "QuanetiaImageExtentXMin";
        public const string ImageExtentYMinKey = "QuanetiaImageExtentYMin";
        public const string ImageExtentXMaxKey = "QuanetiaImageExtentXMax";
        public const string ImageExtentYMaxKey = "QuanetiaImageExtentYMax";
        /// <summary>
        /// Group for private features, kept apart from the active imagery group. AddImagesWMS
        /// compares against it to filter by featureId instead of legacyIdentifier.
        /// </summary>
        public const string PrivateImageryGroupName = "Private Imagery";

        /// <summary>
        /// Computes the bounding box of a Polygon or MultiPolygon footprint and appends xMin, yMin,
        /// xMax, yMax to the list. A four-entry row thus grows to eight, with the extent at indexes
        /// 4 to 7. Other geometry types, or polygons with no coordinates, add nothing, so callers
        /// check the count before using the extent.
        /// </summary>
        private static void AppendFootprintExtent(List<string> catId, IGeometryObject geometry)
        {
            // Starting each bound at the opposite extreme lets the first point set all four
            // values.
            double xMin = double.MaxValue, yMin = double.MaxValue, xMax = double.MinValue, yMax = double.MinValue;
            bool hasPoint = false;
            // A local function so Polygon and MultiPolygon share the same accumulators. All rings
            // are scanned, holes included, which cannot widen the box beyond the outer ring.
            void Consume(GeoJSON.Net.Geometry.Polygon poly)
            {
                foreach (var ring in poly.Coordinates)
                {
                    foreach (var pt in ring.Coordinates)
                    {
                        // Longitudes are brought into [-180, 180] before comparison. A footprint
                        // with points at 179 and -179 therefore yields xMin -179 and xMax 179, a
                        // box spanning almost the whole width.
                        double x = NormalizeLongitude(pt.Longitude), y = pt.Latitude;
                        if (x < xMin) xMin = x;
                        if (x > xMax) xMax = x;
                        if (y < yMin) yMin = y;
                        if (y > yMax) yMax = y;
                        // Separates "no coordinates seen" from a real box, since the sentinel
                        // values would otherwise be written out.
                        hasPoint = true;
                    }
                }
            }

            if (geometry is GeoJSON.Net.Geometry.Polygon polygon)
                Consume(polygon);
            else if (geometry is MultiPolygon multi)
            {
                foreach (var p in multi.Coordinates)
                    Consume(p);
            }

            // Without any point the row keeps four entries. StoreImageExtent's count check then
            // skips it, and GetFootprintExtentsByLegacyIds omits that id.
            if (!hasPoint)
                return;
            // Invariant culture keeps "." as the decimal mark, matching the invariant
            // double.TryParse calls that read these strings back.
            catId.Add(xMin.ToString(System.Globalization.CultureInfo.InvariantCulture));
            catId.Add(yMin.ToString(System.Globalization.CultureInfo.InvariantCulture));
            catId.Add(xMax.ToString(System.Globalization.CultureInfo.InvariantCulture));
            catId.Add(yMax.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Turns a raw feature property into a DateTime for building row dates. A Local DateTime is
        /// converted to UTC; Utc or Unspecified values pass through unchanged. A DateTimeOffset
        /// gives its UTC instant, and a Date JToken is read directly. Anything else is formatted as
        /// invariant text and parsed with AdjustToUniversal, so "…T23:30:00-02:00" becomes 01:30
        /// UTC on the next day. A parse failure throws, and the per-feature catch in the callers
        /// then drops that feature.
        /// </summary>
        private static DateTime ParsePropertyDate(object raw)
        {
            switch (raw)
            {
                case DateTime dt:
                    return dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : dt;
                case DateTimeOffset dto:
                    return dto.UtcDateTime;
                case JToken jt when jt.Type == JTokenType.Date:
                    return jt.Value<DateTime>();
                default:
                    return DateTime.Parse(Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture),
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
            }
        }

        /// <summary>
        /// C# % keeps the sign of the dividend. So 190 gives 190 and then -170, -190 gives -190 and
        /// then 170, and 540 gives 180, which stays. Results fall in [-180, 180].
        /// </summary>
        private static double NormalizeLongitude(double lon)
        {
            lon %= 360;
            if (lon > 180)
                lon -= 360;
            else if (lon < -180)
                lon += 360;
            return lon;
        }

        /// <summary>
        /// Null is returned only for a null layer. A layer not directly under a group layer gets an
        /// empty group part, e.g. "|name".
        /// </summary>
        private static string ExtentCacheKey(Layer layer)
        {
            if (layer == null)
                return null;
            var groupName = layer.Parent is GroupLayer gl ? gl.Name : string.Empty;
            return $"{groupName}|{layer.Name}";
        }

        /// <summary>
        /// Rows from GetImagesInExtent carry their extent at indexes 4 to 7 after
        /// AppendFootprintExtent. Four-entry rows, such as archive rows or footprints without
        /// points, are ignored here.
        /// </summary>
        private static void StoreImageExtent(Layer layer, List<string> catId)
        {
            if (catId == null || catId.Count < 8)
                return;
            StoreImageExtent(layer, catId[4], catId[5], catId[6], catId[7]);
        }

        /// <summary>
        /// Writes the extent to the static cache first, so it is kept even if the layer has no
        /// definition. It then appends four custom properties to the layer's CIM definition.
        /// Existing entries are not replaced, so a second call adds duplicates, and
        /// TryGetExtentProp reads the first match. GetDefinition and SetDefinition must run on the
        /// ArcGIS Pro main CIM thread; AddImagesWMS calls this from within QueuedTask.Run.
        /// </summary>
        public static void StoreImageExtent(
            Layer layer,
            string xMin,
            string yMin,
            string xMax,
            string yMax)
        {
            if (layer == null)
                return;

            var key = ExtentCacheKey(layer);
            if (key != null)
                ImageExtentCache[key] = new[] { xMin, yMin, xMax, yMax };

            var def = layer.GetDefinition();
            if (def == null)
                return;

            var props = (def.CustomProperties ?? Array.Empty<CIMStringMap>()).ToList();
            props.Add(new CIMStringMap { Key = ImageExtentXMinKey, Value = xMin });
            props.Add(new CIMStringMap { Key = ImageExtentYMinKey, Value = yMin });
            props.Add(new CIMStringMap { Key = ImageExtentXMaxKey, Value = xMax });
            props.Add(new CIMStringMap { Key = ImageExtentYMaxKey, Value = yMax });
            def.CustomProperties = props.ToArray();
            // SetDefinition is what persists the changed properties; editing def alone leaves the
            // layer unchanged.
            layer.SetDefinition(def);
        }

        /// <summary>
        /// Returns the layer's footprint box in WGS84, or null. The CIM custom properties are tried
        /// first, and all four must be present and parse. Otherwise the cached strings are used,
        /// needing four parseable entries. Reading the definition needs the main CIM thread, like
        /// StoreImageExtent.
        /// </summary>
        public static Envelope GetStoredImageExtent(Layer layer)
        {
            if (layer == null)
                return null;

            var props = layer.GetDefinition()?.CustomProperties;
            if (props != null &&
                TryGetExtentProp(props, ImageExtentXMinKey, out var xMin) &&
                TryGetExtentProp(props, ImageExtentYMinKey, out var yMin) &&
                TryGetExtentProp(props, ImageExtentXMaxKey, out var xMax) &&
                TryGetExtentProp(props, ImageExtentYMaxKey, out var yMax))
            {
                return EnvelopeBuilderEx.CreateEnvelope(xMin, yMin, xMax, yMax, SpatialReferences.WGS84);
            }

            var key = ExtentCacheKey(layer);
            if (key != null && ImageExtentCache.TryGetValue(key, out var cached) && cached.Length == 4 &&
                double.TryParse(cached[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double cachedXMin) &&
                double.TryParse(cached[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double cachedYMin) &&
                double.TryParse(cached[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double cachedXMax) &&
                double.TryParse(cached[3], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double cachedYMax))
            {
                return EnvelopeBuilderEx.CreateEnvelope(cachedXMin, cachedYMin, cachedXMax, cachedYMax, SpatialReferences.WGS84);
            }

            return null;
        }

        /// <summary>
        /// Uses the first non-null entry with the key. Returns false, with value left at 0, when
        /// the key is absent or its text is not an invariant-culture number.
        /// </summary>
        private static bool TryGetExtentProp(CIMStringMap[] props, string key, out double value)
        {
            value = 0;
            var item = props.FirstOrDefault(p => p != null && p.Key == key);
            return item != null && double.TryParse(item.Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Maps each legacy identifier to its footprint box as four strings. Blank and duplicate
        /// ids are dropped first, and the rest are fetched in chunks of 25; for example, 60 ids
        /// make three requests of 25, 25 and 10. Any exception within a chunk, including an HTTP
        /// error, skips that chunk, so its ids are simply absent from the result. Null or empty
        /// input returns an empty dictionary without any request.
        /// </summary>
        public static async Task<Dictionary<string, string[]>> GetFootprintExtentsByLegacyIds(
            string baseUrl,
            string apiToken,
            IEnumerable<string> legacyIdentifiers)
        {
            var result = new Dictionary<string, string[]>();
            var ids = legacyIdentifiers?
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .ToList();
            if (ids == null || ids.Count == 0)
                return result;

            const int chunkSize = 25;
            using var client = new HttpClient();

            for (int start = 0; start < ids.Count; start += chunkSize)
            {
                var chunk = ids.Skip(start).Take(chunkSize).ToList();
                try
                {
                    // Each id becomes a quoted CQL literal with single quotes doubled, so a'b is
                    // sent as 'a''b'. The list feeds an IN clause.
                    var cqlFilter = string.Join(",", chunk.Select(id => $"'{id.Replace("'", "''")}'"));
                    var wfsCallString = $"{baseUrl}/streaming/v1/ogc/wfs?service=WFS&request=GetFeature" +
                                        $"&version=2.0.0&typename=Dorlavan:FinishedFeature&outputFormat=application/json" +
                                        $"&dorlavan_api_key={apiToken}&cql_filter=legacyIdentifier IN ({cqlFilter})";

                    var request = new HttpRequestMessage(HttpMethod.Post, wfsCallString);
                    var response = await client.SendAsync(request);
                    response.EnsureSuccessStatusCode();

                    var json = await response.Content.ReadAsStringAsync();
                    var collection = JsonConvert.DeserializeObject<FeatureCollection>(json);
                    // A response that deserializes to null, or has no features, contributes
                    // nothing; the loop moves on to the next chunk.
                    if (collection?.Features == null)
                        continue;

                    foreach (var feature in collection.Features)
                    {
                        if (feature?.Properties == null ||
                            !feature.Properties.TryGetValue("legacyIdentifier", out var identifier) ||
                            identifier == null)
                        {
                            continue;
                        }

                        var legacyId = identifier.ToString();
                        var extent = new List<string>();
                        AppendFootprintExtent(extent, feature.Geometry);
                        // Footprints without points yield fewer than four entries and are skipped.
                        // When several features share an id, the first one returned keeps its box.
                        if (extent.Count == 4 && !result.ContainsKey(legacyId))
                            result[legacyId] = new[] { extent[0], extent[1], extent[2], extent[3] };
                    }
                }
                catch (Exception)
                {
                }
            }

            return result;
        }

        /// <summary>
        /// True for a WMSLayer whose direct parent is a group named in WmsImageryGroupNames or
        /// listed in ProjectsViewModel.projectsGroupNamesAdded. Layers nested more deeply, or
        /// placed directly in the map, return false.
        /// </summary>
        public static bool IsToolWmsLayer(Layer layer)
        {
            if (!(layer is WMSLayer))
                return false;
            if (!(layer.Parent is GroupLayer gl))
                return false;
            return WmsImageryGroupNames.Contains(gl.Name) ||
                   ProjectsViewModel.projectsGroupNamesAdded.Contains(gl.Name);
        }

        /// <summary>
        /// Stores the token and captures the active view, which DrawingComplete later compares
        /// against. The subscription tokens are kept on Module1. The method contains no await and
        /// returns true.
        /// </summary>
        public async Task<bool> Init(string ApiStreamToken)
        {
            apiToken = ApiStreamToken;
            mapView = MapView.Active;

            Module1.mapViewCameraChangedToken = MapViewCameraChangedEvent.Subscribe(OnCameraChanged, false);
            Module1.mapDrawCompleteToken = DrawCompleteEvent.Subscribe(DrawingComplete, false);

            return true;
        }

        /// <summary>
        /// Sets the flag and nothing more. The query work waits for DrawingComplete, so it runs
        /// once drawing settles rather than on every camera event.
        /// </summary>
        public static void OnCameraChanged(MapViewCameraChangedEventArgs args)
        {
            try
            {
                IsCameraChanged = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handler for draw completion. Updates run only when the imagery count is above zero, the
        /// event comes from the captured view, and a camera change has occurred. A null count
        /// compares false, so it counts as disabled.
        /// </summary>
        public async void DrawingComplete(MapViewEventArgs args)
        {
            if ((ImageryCountComboBox.CurrentValue > 0) && (args.MapView == mapView) && (IsCameraChanged == true))
            {
                // With no active view, the method returns before clearing the flag, so the next
                // draw of the captured view tries again.
                if (MapView.Active != null)
                {
                    await UpdateLayers();
                }
                else
                {
                    return;
                }
            }

            // Cleared whether or not an update ran, so later redraws without a camera move do
            // nothing.
            IsCameraChanged = false;
        }

        /// <summary>
        /// Entry point outside the event path, bound to whatever view is active now. With no active
        /// view, AdditionalImageryScaleEnabled returns false and the &amp;&amp; stops before Camera
        /// is read. The second scale test repeats the check already inside that method.
        /// </summary>
        public static async void InvokeUpdateLayers()
        {
            var imageStream = new ImageStream();
            imageStream.mapView = MapView.Active;
            if (imageStream.AdditionalImageryScaleEnabled() &&
                imageStream.mapView.Camera.Scale <= AdditionalImageryScaleThreshold)
            {
                await imageStream.UpdateLayers();
            }
        }

        /// <summary>
        /// Refreshes the imagery group for the current extent. It exits when not logged in, when
        /// the view is above the scale threshold, or when the count is null or zero. It then
        /// ensures the group exists, resets or syncs private imagery, and dispatches by group name.
        /// Group names outside the four handled ones make no query.
        /// </summary>
        private async Task UpdateLayers()
        {
            var layerCount = ImageryCountComboBox.CurrentValue;

            if (!Module1.LoggedIn || !AdditionalImageryScaleEnabled() || layerCount == null ||
                layerCount == 0)
                return;

            // Projection runs on the main CIM thread. EPSG 4326 gives the extent in degrees, which
            // is what the bbox strings below carry.
            Envelope extent = await QueuedTask.Run(() =>
            {
                var outSR = SpatialReferenceBuilder.CreateSpatialReference(4326);
                return (Envelope)GeometryEngine.Instance.Project(mapView.Extent, outSR);
            });
            // Written in the invariant culture, so the numbers stay valid in the URL under any
            // locale.
            string yMin = extent.YMin.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string xMin = extent.XMin.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string yMax = extent.YMax.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string xMax = extent.XMax.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Covers an instance built through InvokeUpdateLayers before Init ever stored a token.
            if (apiToken == null)
                apiToken = LogInWindowViewModel.ApiStreamToken;

            // GetImageryGroupLayer also refreshes groupLayerName from the combo box, so the name
            // used to create the group, and in the comparisons below, is current.
            if (GetImageryGroupLayer() == null)
                await QueuedTask.Run(() => Module1.CreateGroupLayer(groupLayerName));

            // For any group other than Online Imagery, SyncPrivateImagery gets an empty list and
            // removes the private group. For Online Imagery the group is synced later from the
            // query result.
            if (groupLayerName != "Online Imagery")
            {
                await QueuedTask.Run(() => SyncPrivateImagery(new List<List<string>>()));
            }

            if (groupLayerName == "Archive Imagery")
            {
                // The discovery search takes longitude first: for x from -10 to -9 and y from 50
                // to 51, this gives "bbox=-10,50,-9,51".
                string bbox =
                    $"bbox={xMin},{yMin},{xMax},{yMax}";
                await QueuedTask.Run(() => GetArchiveImagesInExtent(bbox, layerCount));
            }
            else if (groupLayerName == "Online Imagery")
            {
                // The WFS bbox puts latitude first (yMin,xMin,yMax,xMax), matching the EPSG:4326
                // axis order used by WFS 2.0. The same extent becomes "bbox=50,-10,51,-9".
                string bbox =
                    $"bbox={yMin},{xMin},{yMax},{xMax}";
                string apiCall =
                    $"{BaseUrl}/streaming/v1/ogc/wfs?service=WFS&request=GetFeature" +
                    $"&version=2.0.0&typename=Dorlavan:FinishedFeature&outputFormat=application/json" +
                    $"&dorlavan_api_key={apiToken}&{bbox}";

                await QueuedTask.Run(() => GetImagesInExtent(layerCount, apiCall));
            }
            else if (groupLayerName == "Enhanced HD" || groupLayerName == "Enhanced Accuracy")
            {
                // The CQL BBOX uses the same latitude-first order. Both enhanced queries also
                // require groundSampleDistance below 0.4.
                string filter =
                    $"BBOX(featureGeometry,{yMin},{xMin},{yMax},{xMax})";
                string apiCall;
                // Enhanced Accuracy differs from Enhanced HD only by the extra ancillaryType
                // condition in the filter.
                if (groupLayerName == "Enhanced Accuracy")
                {
                    apiCall =
                        $"{BaseUrl}/streaming/v1/ogc/wfs?service=WFS&request=getfeature&typenames=Dorlavan:EnhancedImageryFeature" +
                        $"&outputformat=json&cql_filter=groundSampleDistance<0.4 and {filter}" +
                        $" and ancillaryType='p3dr'&dorlavan_api_key={apiToken}";
                }
                else
                {
                    apiCall =
                        $"{BaseUrl}/streaming/v1/ogc/wfs?service=WFS&request=getfeature&typenames=Dorlavan:EnhancedImageryFeature" +
                        $"&outputformat=json&cql_filter=groundSampleDistance<0.4 and {filter}&dorlavan_api_key={apiToken}";
                }

                // GetImagesInExtent is async void, so this await ends when that method first
                // yields. Filtering and layer changes continue after UpdateLayers has returned.
                await QueuedTask.Run(() => GetImagesInExtent(layerCount, apiCall));
            }
        }

        /// <summary>
        /// False with no view or camera. Scale 25000 passes and 60000 does not; a scale exactly at
        /// the threshold passes.
        /// </summary>
        private bool AdditionalImageryScaleEnabled()
        {
            return mapView?.Camera != null && mapView.Camera.Scale <= AdditionalImageryScaleThreshold;
        }

        /// <summary>
        /// POSTs the WFS query, turns each feature passing the loader filters into a row, and sends
        /// the rows to CompareImages. Private features found while the Online Imagery group is
        /// active go to SyncPrivateImagery instead. A failed request shows a message and returns
        /// without changing any layer.
        /// </summary>
        public static async void GetImagesInExtent(int? layerCount, string apiCall)
        {
            using HttpClient httpClient = new HttpClient();
            using HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, apiCall);
            HttpResponseMessage responsemessage;
            try
            {
                //execute API Call
                responsemessage = await httpClient.SendAsync(httpRequestMessage);
                responsemessage.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Unable to get images in extent.\nError: WFS bbox call failure. \n" +
                    ex.Message, "Image extent error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                //Parse the response. If it is successful then deserialize the JSON response and return the featurecollection results
                FeatureCollection ftc = JsonConvert.DeserializeObject<FeatureCollection>(await responsemessage.Content.ReadAsStringAsync());
                // Each row holds id, source, date text, layer name, and then the footprint box
                // when one exists.
                List<List<string>> catids = new List<List<string>>();
                List<List<string>> privateCatids = new List<List<string>>();
                // Private features are split off only for Online Imagery. In the enhanced groups,
                // productName is not tested for privacy, and every passing feature lands in
                // catids.
                bool syncPrivateFeatures = groupLayerName == "Online Imagery";
                // A null collection throws here, and the outer catch reports it as a streaming
                // failure.
                foreach (var item in ftc.Features)
                {
                    // A missing property or an unconvertible value throws inside this block and
                    // drops that single feature. The remaining features are still processed.
                    try
                    {
                        bool sensorsSelected = ImageLoaderViewModel.sensorsSelected,
                             ccSelected = ImageLoaderViewModel.cloudSelected,
                             onaSelected = ImageLoaderViewModel.onaSelected,
                             sunElSelected = ImageLoaderViewModel.sunElSelected,
                             dateSelected = ImageLoaderViewModel.dateSelected,
                             timeOfDaySelected = ImageLoaderViewModel.timeOfDaySelected;

                        bool withinCloudValue = true,
                              withinSatelite = true,
                              withinOnaMin = true,
                              withinOnaMax = true,
                              withinSunEl = true,
                              startDateMatch = true,
                              endDateMatch = true,
                              timeOfDayMatch = true;
                        // A feature whose productName appears in this list skips every filter and
                        // is never added to either row list.
                        List<string> filtersToCheck = new List<string> { "VIVID_STANDARD_30", "VIVID_STANDARD", "VIVID_BASIC", "VIVID_ADVANCED", "VIVID_ADVANCED_15", "VIVID_PREMIUM", "BASE_MOSAIC" };
                        //Pretty self-explanatory, if each image passes the filter(s) then pass the properties we need to construct the image footprints
                        if (!(filtersToCheck.Contains(item.Properties["productName"].ToString())))
                        {
                            // The slider value is divided by 100 before the comparison, so ccValue
                            // 20 becomes 0.20. A cloudCover of 0.35 then fails, while 0.20 passes.
                            if (ccSelected && ((decimal)ImageLoaderViewModel.ccValue / 100) < Convert.ToDecimal(item.Properties["cloudCover"], System.Globalization.CultureInfo.InvariantCulture))
                                withinCloudValue = false;

                            // Substring test: the feature passes if its source contains any
                            // selected sensor string.
                            if (sensorsSelected && !(ImageLoader.SateliteSensors.Any(item.Properties["source"].ToString().Contains)))
                                withinSatelite = false;

                            if (onaSelected)
                            {
                                int minOnaFilter = ImageLoaderViewModel.minONA;
                                int maxOnaFilter = ImageLoaderViewModel.maxONA;
                                // The range is inclusive. With min 0 and max 25, an angle of 25
                                // passes and 25.1 fails.
                                if (minOnaFilter > Convert.ToDouble(item.Properties["offNadirAngle"], System.Globalization.CultureInfo.InvariantCulture))
                                    withinOnaMin = false;
                                if (maxOnaFilter < Convert.ToDouble(item.Properties["offNadirAngle"], System.Globalization.CultureInfo.InvariantCulture))
                                    withinOnaMax = false;
                            }

                            // Elevation equal to the minimum passes; only strictly lower values
                            // fail.
                            if (sunElSelected && ImageLoaderViewModel.minSunEl >
                                Convert.ToDouble(item.Properties["sunElevation"],
                                    System.Globalization.CultureInfo.InvariantCulture))
                            {
                                withinSunEl = false;
                            }

                            if (dateSelected)
                            {
                                DateTime startDate = ImageLoaderViewModel.startDateFilter;
                                DateTime endDate = ImageLoaderViewModel.endDateFilter;//Although unlikely to use the hours and seconds that get passed in, safest to add 1 day to the end date, and then a value of '00:00:00' filters to the last second of the day
                                // The upper limit is midnight after the chosen end date, so an
                                // image taken at 18:00 on the end day passes. The lower test fails
                                // an image taken exactly at the start instant.
                                DateTime endDatePlusOne = endDate.AddDays(1);

                                if (startDate >= Convert.ToDateTime(item.Properties["acquisitionDate"], System.Globalization.CultureInfo.InvariantCulture))
                                {
                                    startDateMatch = false;
                                }
                                if (endDatePlusOne <= (Convert.ToDateTime(item.Properties["acquisitionDate"], System.Globalization.CultureInfo.InvariantCulture)))
                                {
                                    endDateMatch = false;
                                }
                            }

                            if (timeOfDaySelected)
                            {
                                TimeSpan startTimeOfDay = ImageLoaderViewModel.startOfDayFilter.TimeOfDay;
                                TimeSpan endTimeOfDay = ImageLoaderViewModel.endOfDayFilter.TimeOfDay;
                                TimeSpan ourDay = Convert.ToDateTime(item.Properties["localTimeOfDay"], System.Globalization.CultureInfo.InvariantCulture).TimeOfDay;

                                // When start is after end, the window wraps past midnight. Start
                                // 22:00 and end 02:00 accept 23:00 and 01:00 but reject 12:00.
                                if (startTimeOfDay <= endTimeOfDay)
                                {
                                    timeOfDayMatch = ourDay >= startTimeOfDay && ourDay <= endTimeOfDay;
                                }
                                else
                                {
                                    timeOfDayMatch = ourDay >= startTimeOfDay || ourDay <= endTimeOfDay;
                                }
                            }

                            if (withinCloudValue && withinSatelite && withinOnaMin
                                && withinOnaMax && withinSunEl && startDateMatch && endDateMatch && timeOfDayMatch)
                            {
                                // Only the calendar date is kept. ToShortDateString uses the
                                // current culture, and DateTime.Parse reads the text back in that
                                // culture when rows are sorted.
                                var acquisitionDate = ParsePropertyDate(item.Properties["acquisitionDate"]);
                                string catIdDate = acquisitionDate.Date.ToShortDateString();
                                // Private features are identified through their productName and
                                // keyed by featureId, falling back to the feature id. Other
                                // features use legacyIdentifier, matching the CQL field
                                // AddImagesWMS filters on.
                                bool isPrivateFeature = syncPrivateFeatures && IsPrivateFeature(item.Properties["productName"]?.ToString());
                                string catIdWithoutCheckbox = isPrivateFeature
                                    ? GetFeatureId(item)
                                    : item.Properties["legacyIdentifier"].ToString();

                                // A feature with no usable id is skipped, since the id is both the
                                // grouping key and part of the layer name.
                                if (string.IsNullOrEmpty(catIdWithoutCheckbox))
                                    continue;

                                // The layer name "source-date-id" is the key CompareImages and
                                // SyncPrivateImagery use to match rows to existing layers.
                                string catIdWithCheckBox =
                                    $"{item.Properties["source"]}-{catIdDate}-{catIdWithoutCheckbox}";

                                List<string> catIdRow = new List<string>
                                {
                                    catIdWithoutCheckbox,
                                    item.Properties["source"].ToString(),
                                    catIdDate,
                                    catIdWithCheckBox
                                };
                                // Adds the footprint box at indexes 4 to 7, which AddImagesWMS
                                // later saves through StoreImageExtent.
                                AppendFootprintExtent(catIdRow, item.Geometry);
                                if (isPrivateFeature)
                                {
                                    privateCatids.Add(catIdRow);
                                    continue;
                                }

                                catids.Add(catIdRow);
                            }
                        }

                        //If it fails one of the filters we dont need it
                    }
                    catch (Exception)
                    {
                    }
                }

                // Runs even with an empty list, which removes the private group when no private
                // features are in view.
                if (syncPrivateFeatures)
                {
                    await QueuedTask.Run(() => SyncPrivateImagery(privateCatids));
                }

                if (catids.Count > 0)
                {
                    // Keeps one row per id, the one with the latest date. GroupBy preserves
                    // first-appearance order, so Take returns the first ids in service order, not
                    // the newest overall. With count 3 and ids A, B, A, C, D, the rows for A, B
                    // and C are kept.
                    var catsGroupedByDate = catids
                        .GroupBy(item => item[0])
                        .Select(group => group.OrderByDescending(item => DateTime.Parse(item[2])).First()).ToList();
                    // The cast assumes a non-null count, which UpdateLayers guarantees before
                    // calling.
                    var sortedCatids = catsGroupedByDate.Take((int)layerCount).ToList();
                    await QueuedTask.Run(() => CompareImages(sortedCatids));
                }
                else
                {
                    // With no image left, the layers of the previous extent are removed.
                    await QueuedTask.Run(() => CompareImages(catids));
                    // The "nothing found" message appears only when no private rows came back and
                    // at least one filter is switched on.
                    if (privateCatids.Count == 0 &&
                        (ImageLoaderViewModel.sensorsSelected ||
                        ImageLoaderViewModel.cloudSelected ||
                        ImageLoaderViewModel.onaSelected ||
                        ImageLoaderViewModel.sunElSelected ||
                        ImageLoaderViewModel.dateSelected ||
                        ImageLoaderViewModel.timeOfDaySelected))
                    {
                        ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Did not find any imagery with the filters you have applied", "Filter error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached on a deserialization failure or a null collection; individual feature
                // failures never get here.
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Failed to get imagery from streaming service. Error: \n" + ex.Message, "Imagery error",
                                             MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Queries the discovery search with a GET, capped at 1000 results, adding a datetime range
        /// when the date filter is on. It filters each feature, builds four-entry rows without a
        /// footprint box, and sends them to CompareImages. Property names differ from the WFS path.
        /// Cloud cover is compared with eo:cloud_cover without dividing the slider value by 100.
        /// </summary>
        public static async void GetArchiveImagesInExtent(string bbox, int? layerCount)
        {
            //Set up call
            using HttpClient httpClient = new HttpClient();
            bool collectDateCheck = ImageLoaderViewModel.dateSelected;
            string apiCall = "";
            if (collectDateCheck)
            {
                DateTime collectStartDate = ImageLoaderViewModel.startDateFilter;
                DateTime collectEndDate = ImageLoaderViewModel.endDateFilter; //Although unlikely to use the hours and seconds that get passed in, safest to add 1 day to the end date, and then a value of '00:00:00' filters to the last second of the day
                DateTime collectEndDatePlusOne = collectEndDate.AddDays(1);
                // The range runs from the start date to the day after the end date, matching the
                // end rule applied to each feature below.
                string collectStartDateString = collectStartDate.ToString("yyyy-MM-dd");
                string collectEndDateString = collectEndDatePlusOne.ToString("yyy-MM-dd");
                apiCall = $"{BaseUrl}/discovery/v1/search?" +
                      $"&collections=imagery&limit=1000&datetime={collectStartDateString}/{collectEndDateString}" +
                      $"&dorlavan_api_key={apiToken}&{bbox}";
            }
            else
            {
                apiCall = $"{BaseUrl}/discovery/v1/search?" +
                      $"&collections=imagery&limit=1000" +
                      $"&dorlavan_api_key={apiToken}&{bbox}";
            }
            using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, apiCall);
            HttpResponseMessage responsemessage;
            try
            {
                //Execute API call
                responsemessage = await httpClient.SendAsync(httpRequestMessage);
                responsemessage.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Unable to get archive images in extent. Error: \n" + ex.Message, "Image extent error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                //Parse the response. If it is successful then deserialize the JSON response and return the featurecollection results
                FeatureCollection ftc = JsonConvert.DeserializeObject<FeatureCollection>(await responsemessage.Content.ReadAsStringAsync());
                // Rows keep the same layout as the WFS path, minus the footprint box.
                List<List<string>> archiveCatIds = new List<List<string>>();
                foreach (var item in ftc.Features)
                {
                    try
                    {
                        bool sensorsSelected = ImageLoaderViewModel.sensorsSelected,
                              ccSelected = ImageLoaderViewModel.cloudSelected,
                              onaSelected = ImageLoaderViewModel.onaSelected,
                              sunElSelected = ImageLoaderViewModel.sunElSelected,
                              timeOfDaySelected = ImageLoaderViewModel.timeOfDaySelected;

                        bool withinCloudValue = true,
                              withinSatelite = true,
                              withinOnaMin = true,
                              withinOnaMax = true,
                              withinSunEl = true,
                              startDateMatch = true,
                              endDateMatch = true,
                              timeOfDayMatch = true;

                        // Every feature needs a title. A missing one throws and drops the feature
                        // through the per-feature catch.
                        string titleArchive = item.Properties["title"].ToString();
                        string sateliteName = "";

                        // The first keyword in list order found in the title, ignoring case,
                        // becomes the source. With no match the source stays empty, and the layer
                        // name then begins with "-".
                        string sateliteKeyword = new List<string> { "LG01", "LG02", "LG03", "LG04", "LG05", "LG06", "WV03", "WV02", "WV01", "GE01", "QB02", "WV04", "IK02" }
                        .FirstOrDefault(keyword => titleArchive.Contains(keyword, StringComparison.OrdinalIgnoreCase));

                        if (sateliteKeyword != null)
                        {
                            sateliteName = sateliteKeyword.ToString();
                        }

                        //Pretty self-explanatory, if each image passes the filter(s) then pass the properties we need to construct the image footprints
                        if (ccSelected && (decimal)ImageLoaderViewModel.ccValue < Convert.ToDecimal(item.Properties["eo:cloud_cover"], System.Globalization.CultureInfo.InvariantCulture))
                            withinCloudValue = false;

                        // Entries equal to WV03_VNIR are rewritten in the list from
                        // ImageLoader.SateliteSensors before matching, so a title containing WV03
                        // satisfies that selection. The test is a case-sensitive substring match
                        // against the title.
                        if (sensorsSelected)
                        {
                            // Fix for catid search using WV03 instead of WV03_VNIR
                            var sateliteSensors = ImageLoader.SateliteSensors;
                            const string original = "WV03_VNIR";
                            const string replacement = "WV03";
                            for (var i = 0; i < sateliteSensors.Count; i++)
                            {
                                if (sateliteSensors[i] == original)
                                {
                                    sateliteSensors[i] = replacement;
                                }
                            }

                            if (!(sateliteSensors.Any(item.Properties["title"].ToString().Contains)))
                                withinSatelite = false;
                        }

                        if (onaSelected)
                        {
                            int minOnaFilter = ImageLoaderViewModel.minONA;
                            int maxOnaFilter = ImageLoaderViewModel.maxONA;
                            // Only off_nadir_max is checked, with inclusive bounds as in the WFS
                            // path.
                            if (minOnaFilter > Convert.ToDouble(item.Properties["off_nadir_max"], System.Globalization.CultureInfo.InvariantCulture))
                                withinOnaMin = false;
                            if (maxOnaFilter < Convert.ToDouble(item.Properties["off_nadir_max"], System.Globalization.CultureInfo.InvariantCulture))
                                withinOnaMax = false;
                        }

                        if (sunElSelected &&
                            ImageLoaderViewModel.minSunEl >
                            Convert.ToDouble(item.Properties["view:sun_elevation"], System.Globalization.CultureInfo.InvariantCulture))
                        {
                            withinSunEl = false;
                        }

                        // Applies the same strict start and day-after end rules, using
                        // collect_time_start.
                        if (collectDateCheck)
                        {
                            var from = ImageLoaderViewModel.startDateFilter;
                            var to = ImageLoaderViewModel.endDateFilter;
                            var toPlusOne = to.AddDays(1);
                            if (from >= Convert.ToDateTime(item.Properties["collect_time_start"], System.Globalization.CultureInfo.InvariantCulture))
                            {
                                startDateMatch = false;
                            }
                            if (toPlusOne <= (Convert.ToDateTime(item.Properties["collect_time_start"], System.Globalization.CultureInfo.InvariantCulture)))
                            {
                                endDateMatch = false;
                            }
                        }

                        // Same window logic as the WFS path, including windows that wrap past
                        // midnight, read from local_time_of_day.
                        if (timeOfDaySelected)
                        {
                            TimeSpan startTimeOfDay = ImageLoaderViewModel.startOfDayFilter.TimeOfDay;
                            TimeSpan endTimeOfDay = ImageLoaderViewModel.endOfDayFilter.TimeOfDay;
                            TimeSpan ourDay = Convert.ToDateTime(item.Properties["local_time_of_day"], System.Globalization.CultureInfo.InvariantCulture).TimeOfDay;

                            if (startTimeOfDay <= endTimeOfDay)
                            {
                                timeOfDayMatch = ourDay >= startTimeOfDay && ourDay <= endTimeOfDay;
                            }
                            else
                            {
                                timeOfDayMatch = ourDay >= startTimeOfDay || ourDay <= endTimeOfDay;
                            }
                        }

                        // All eight flags must hold. A filter that is switched off leaves its flag
                        // true.
                        if (withinSatelite && withinOnaMin && withinOnaMax && withinCloudValue && startDateMatch && endDateMatch && timeOfDayMatch && withinSunEl)
                        {
                            var collectTime = ParsePropertyDate(item.Properties["collect_time_start"]);
                            string catIdDate = collectTime.Date.ToShortDateString();
                            // The layer name uses the matched keyword, the date and the feature
                            // id, so it lines up with the raster layer named in
                            // DownloadTiffsFromService.
                            string catIdWithCheckBox = $"{sateliteName}-{catIdDate}-{item.Id.ToString()}";
                            archiveCatIds.Add(new List<string>
                            {
                                item.Id.ToString(), sateliteName, catIdDate, catIdWithCheckBox
                            });
                        }

                        //If it fails one of the filters we dont need it
                    }
                    catch (Exception)
                    {
                    }
                }

                // One row per id with the latest date, then the first layerCount ids in service
                // order, as in GetImagesInExtent.
                if (archiveCatIds.Count > 0)
                {
                    var catsGroupedByDate = archiveCatIds
                        .GroupBy(item => item[0])
                        .Select(group => group.OrderByDescending(item => DateTime.Parse(item[2])).First()).ToList();
                    var sortedCatids = catsGroupedByDate.Take((int)layerCount).ToList();

                    await QueuedTask.Run(() => CompareImages(sortedCatids));
                }
                else
                {
                    // With no rows left, existing layers are cleared and the message is shown,
                    // whether or not any filter is on.
                    await QueuedTask.Run(() => CompareImages(archiveCatIds));
                    ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Did not find any Archive Imagery with the filters you have applied", "Filter error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Failed to get imagery from discovery streaming service. Error: \n" + ex.Message, "Imagery error",
                                             MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Makes the current imagery group match the rows by layer name, which is row index 3.
        /// Layers whose names are absent from the rows are removed, and rows whose names have no
        /// layer are added. An empty list therefore empties the group. Additions go through raster
        /// downloads for Archive Imagery and through WMS for the other three groups. A call made
        /// while another is running returns at once.
        /// </summary>
        private static async Task CompareImages(List<List<string>> catidsInExtent)
        {
            if (_isRunning)
            {
                return;
            }

            try
            {
                _isRunning = true;
                List<List<string>> catidsToAdd = new List<List<string>>();
                List<string> layersNames = new List<string>();
                List<string> catidsInJsonList = new List<string>();

                GroupLayer groupLayer = GetImageryGroupLayer();
                string archivePngDir = "";
                // Names are copied first so the comparison works from a snapshot of the group.
                foreach (var layer in groupLayer.Layers.ToList())
                {
                    layersNames.Add(layer.Name);
                }

                foreach (var catidList in catidsInExtent)
                {
                    catidsInJsonList.Add(catidList[3]);
                    if (!(layersNames.Contains(catidList[3])))
                    {
                        catidsToAdd.Add(catidList);
                    }
                }

                // Except also collapses duplicate layer names, and every layer carrying a removed
                // name is collected below.
                List<string> layersToRemoveFromGroupLayer = layersNames.Except(catidsInJsonList).ToList();
                List<Layer> layersToRemove = new List<Layer>();
                foreach (var layer in groupLayer.Layers)
                {
                    if (layersToRemoveFromGroupLayer.Contains(layer.Name))
                    {
                        layersToRemove.Add(layer);
                    }
                }

                if (layersToRemove.Any())
                {
                    // Remove the layers 
                    await QueuedTask.Run(() => groupLayer.RemoveLayers(layersToRemove));
                }

                if (catidsToAdd.Any())
                {
                    // For Archive Imagery, the download folder under the project home is wiped and
                    // recreated. Each new row is then downloaded and added as a raster layer.
                    if (groupLayer.Name == "Archive Imagery")
                    {
                        string path = ArcGIS.Desktop.Core.Project.Current.HomeFolderPath;
                        if (path == null)
                        {
                            ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Could not find ArcPro Project path. Error: \n", "Image data error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                            // Leaves through the finally block, so the running flag is still
                            // reset.
                            return;
                        }

                        archivePngDir = path + @"\Archive_PNG_DIR";
                        await DeleteAndRecreateDirectory(archivePngDir);
                        await DownloadTiffsFromService(browseServiceUrl, catidsToAdd, archivePngDir);
                    }
                    else if (groupLayer.Name == "Online Imagery")
                    {
                        await QueuedTask.Run(() => AddImagesWMS(catidsToAdd));
                    }
                    else if (groupLayer.Name == "Enhanced HD" || groupLayer.Name == "Enhanced Accuracy")
                    {
                        await QueuedTask.Run(() => AddImagesWMS(catidsToAdd));
                    }

                    // Runs only after additions; removals alone leave visibility as it is.
                    await QueuedTask.Run(() => AtLeastOneImageOn());
                }
            }
            finally
            {
                // Reset even when an exception or early return leaves the try block, so a failure
                // does not block later calls.
                _isRunning = false;
            }
        }

        /// <summary>
        /// Creates tiled WMTS layers for the rows, filtered by legacyIdentifier. The service layer
        /// name depends on the group: Enhanced HD and Enhanced Accuracy each get one, and other
        /// groups leave it empty. The hd and acomp parameters follow Module1's check boxes, and
        /// IsChecked.Value throws when a box is indeterminate. A failure on one row shows a message
        /// and moves on to the next.
        /// </summary>
        private static void AddImagesWMTS(List<List<string>> catsToAdd)
        {
            GroupLayer groupLayer = GetImageryGroupLayer();
            string serviceLayerName = "";
            if (groupLayer.Name == "Enhanced HD")
            {
                serviceLayerName = "Dorlavan:EnhancedImagery";
            }
            if (groupLayer.Name == "Enhanced Accuracy")
            {
                serviceLayerName = "Dorlavan:EnhancedAccuracy";
            }

            // Reverses the caller's list in place, so rows are created from last to first and the
            // caller sees the reversed order afterwards.
            catsToAdd.Reverse();

            foreach (var item in catsToAdd)
            {
                string cql_filter = $"legacyIdentifier='{item[0]}'";
                string layerName = item[3];
                try
                {
                    //Hit the server to get available layers are available
                    CIMInternetServerConnection internetServerConnection = Module1.CreateIXTALORServerConnection($"{BaseUrl}/streaming/v1/ogc/gwc/service/wmts?request=GetCapabilities");
                    CIMWMTSServiceConnection connection = new CIMWMTSServiceConnection
                    {
                        ImageFormat = "image/png",
                        LayerName = serviceLayerName,
                        ServerConnection = internetServerConnection,
                        Style = "_null",
                        TileMatrixSet = null,
                        Version = "1.0.0"
                    };

                    //Take user input service URL and convert to currect format
                    var serviceCustomParameters = new Dictionary<string, string>(){
                    { "cql_filter", cql_filter },
                    { "dorlavan_api_key", apiToken },
                    { "origin", "ArcPro" }
                    };
                    if (Module1.Current.Check_Box_Acomp.IsChecked.Value)
                    {
                        serviceCustomParameters.Add("acomp", "true");
                    }
                    else
                    {
                        serviceCustomParameters.Add("acomp", "false");
                    }
                    if (Module1.Current.Check_Box_Hd.IsChecked.Value)
                    {
                        serviceCustomParameters.Add("hd", "true");
                    }
                    else
                    {
                        serviceCustomParameters.Add("hd", "false");
                    }

                    LayerCreationParams layerParams = new LayerCreationParams(connection)
                    {
                        Name = layerName,
                        ServiceCustomParameters = serviceCustomParameters,
                        IsVisible = true
                    };
                    TiledServiceLayer layer = LayerFactory.Instance.CreateLayer<TiledServiceLayer>(layerParams, groupLayer);
                    // Each layer is created visible and then hidden; AtLeastOneImageOn or the user
                    // decides what is shown.
                    layer.SetVisibility(false);
                    layer.SetCacheOptions(LayerCacheType.None);
                }
                catch (Exception ex)
                {
                    ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Could not load image data please try again. Error: \n" + ex.Message, "Image data error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Trims the name, turns spaces into underscores and compares without case. " Private
        /// Feature " matches, while "private-feature" does not.
        /// </summary>
        private static bool IsPrivateFeature(string productName)
        {
            if (string.IsNullOrWhiteSpace(productName))
                return false;
            return string.Equals(productName.Trim().Replace(' ', '_'), "private_feature", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Returns the feature's featureId property, or its id when that is missing.</summary>
        private static string GetFeatureId(Feature item)
        {
            // A blank or missing featureId falls back to the feature's own id. If that is null
            // too, GetImagesInExtent skips the feature.
            if (item.Properties.TryGetValue("featureId", out var featureIdRaw))
            {
                var id = featureIdRaw?.ToString();
                if (!string.IsNullOrWhiteSpace(id))
                    return id;
            }
            return item.Id;
        }

        /// <summary>
        /// Keeps the private group in step with private rows, and needs the main CIM thread for its
        /// layer calls. An empty or null list removes the whole group. Otherwise it keeps the
        /// newest row per id, removes layers whose names are no longer present, and creates WMS
        /// layers for the missing names.
        /// </summary>
        private static void SyncPrivateImagery(List<List<string>> privateCatids)
        {
            Map map = MapView.Active?.Map;
            if (map == null)
                return;

            var privateGroup = GetPrivateImageryGroupLayer();

            if (privateCatids == null || privateCatids.Count == 0)
            {
                if (privateGroup != null)
                    map.RemoveLayer(privateGroup);
                return;
            }

            // Sorted newest first. AddImagesWMS reverses the list, so creation runs from oldest to
            // newest.
            var sortedPrivate = privateCatids
                .GroupBy(item => item[0])
                .Select(group => group.OrderByDescending(item => DateTime.Parse(item[2])).First())
                .OrderByDescending(item => DateTime.Parse(item[2]))
                .ToList();

            if (privateGroup == null)
                privateGroup = Module1.CreateGroupLayer(PrivateImageryGroupName);
            // Module1.CreateGroupLayer may hand back null, in which case nothing is added.
            if (privateGroup == null)
                return;

            var layersInExtent = sortedPrivate.Select(catid => catid[3]).ToHashSet();

            var layersToRemove = privateGroup.Layers
                .Where(layer => !layersInExtent.Contains(layer.Name))
                .ToList();

            if (layersToRemove.Any())
                privateGroup.RemoveLayers(layersToRemove);

            // Read after the removal so that names just removed are not counted as present.
            var layersInGroup = privateGroup.Layers
                .Select(layer => layer.Name)
                .ToHashSet();

            var catidsToAdd = sortedPrivate
                .Where(catid => !layersInGroup.Contains(catid[3]))
                .ToList();

            if (catidsToAdd.Any())
                AddImagesWMS(catidsToAdd, privateGroup);
        }

        /// <summary>
        /// Returns the first group with the exact private name, or null when none exists or no view
        /// is active, since that access throws and is caught.
        /// </summary>
        public static GroupLayer GetPrivateImageryGroupLayer()
        {
            try
            {
                return MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>()
                    .FirstOrDefault(gLayer => gLayer.Name.Equals(PrivateImageryGroupName));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates one hidden WMS layer per row in the target group, or in the current imagery
        /// group when none is given. The service layer depends on the group name; a group outside
        /// the four known names gets an empty one. Like AddImagesWMTS, it reverses the caller's
        /// list in place. A failing row shows a message without stopping the rest.
        /// </summary>
        private static void AddImagesWMS(List<List<string>> catsToAdd, GroupLayer targetGroupLayer = null)
        {
            GroupLayer groupLayer = targetGroupLayer ?? GetImageryGroupLayer();
            string serviceLayerName = "";
            if (groupLayer.Name == "Online Imagery" || groupLayer.Name == PrivateImageryGroupName)
            {
                serviceLayerName = "Dorlavan:Imagery";
            }

            if (groupLayer.Name == "Enhanced HD")
            {
                serviceLayerName = "Dorlavan:EnhancedImagery";
            }

            if (groupLayer.Name == "Enhanced Accuracy")
            {
                serviceLayerName = "Dorlavan:EnhancedAccuracy";
            }

            catsToAdd.Reverse();

            foreach (var item in catsToAdd)
            {

                // Doubling single quotes keeps the id inside the CQL literal. A null id gives an
                // empty literal.
                string quotedId = item[0]?.Replace("'", "''");
                // The private group filters by featureId and the others by legacyIdentifier,
                // matching how GetImagesInExtent chose each row's id.
                string cqlFilter = groupLayer.Name == PrivateImageryGroupName
                    ? $"featureId='{quotedId}'"
                    : $"legacyIdentifier='{quotedId}'";
                string layerName = item[3];
                try
                {
                    //Hit the server to get available layers are available
                    CIMInternetServerConnection internetServerConnection = Module1.CreateIXTALORServerConnection($"{BaseUrl}/streaming/v1/ogc/ows?request=getcapabilities");
                    CIMWMSServiceConnection connection = new CIMWMSServiceConnection
                    {
                        LayerName = serviceLayerName,
                        ServerConnection = internetServerConnection,
                        Version = "1.3.0",
                    };

                    //Take user input service URL and convert to currect format
                    var serviceCustomParameters = new Dictionary<string, string>(){
                    { "cql_filter", cqlFilter },
                    { "dorlavan_api_key", apiToken },
                    { "origin", "ArcPro" }
                    };
                    // The hd and acomp parameters are sent for enhanced layers only. Online and
                    // private imagery get just the filter, key and origin.
                    if (serviceLayerName == "Dorlavan:EnhancedImagery" | serviceLayerName == "Dorlavan:EnhancedAccuracy")
                    {
                        if (Module1.Current.Check_Box_Hd.IsChecked.Value)
                        {
                            serviceCustomParameters.Add("hd", "true");
                        }
                        else
                        {
                            serviceCustomParameters.Add("hd", "false");
                        }
                        if (Module1.Current.Check_Box_Acomp.IsChecked.Value)
                        {
                            serviceCustomParameters.Add("acomp", "true");
                        }
                        else
                        {
                            serviceCustomParameters.Add("acomp", "false");
                        }
                    }

                    LayerCreationParams layerParams = new LayerCreationParams(connection)
                    {
                        ServiceCustomParameters = serviceCustomParameters,
                        Name = layerName,
                        IsVisible = true
                    };
                    WMSLayer layer = LayerFactory.Instance.CreateLayer<WMSLayer>(layerParams, groupLayer);
                    layer.SetVisibility(false);
                    layer.SetCacheOptions(LayerCacheType.None);
                    // The footprint box is saved only when the row carries it at indexes 4 to 7;
                    // four-entry rows store nothing.
                    StoreImageExtent(layer, item);
                }
                catch (Exception ex)
                {
                    ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Could not load image data please try again. Error: \n" + ex.Message, "Image data error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// When the count is above 4 and no layer in the group is visible, the first layer is made
        /// visible. A count of 4 or less, or null, changes nothing. An empty group makes First
        /// throw, and the caught exception shows a warning.
        /// </summary>
        private static void AtLeastOneImageOn()
        {
            GroupLayer imageryGroupLayer = GetImageryGroupLayer();
            // Sets the first image visible after refreshing the layer group
            try
            {
                int? layerCount = ImageryCountComboBox.CurrentValue;
                if (layerCount > 4)
                {
                    if (imageryGroupLayer.Layers.Any(gl => gl.IsVisible == true))
                        return;

                    imageryGroupLayer.Layers.First().SetVisibility(true);
                }
            }
            catch (Exception ex)
            {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Could not find any imagery that matches your search criteria. Error: \n" + ex.Message, "Filter error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Refreshes groupLayerName from the combo box as a side effect, then searches all group
        /// layers in the map by that exact name. The loop has no break, so when names repeat, the
        /// last match in the flattened list wins. With no active view, the access throws and null
        /// is returned.
        /// </summary>
        public static GroupLayer GetImageryGroupLayer()
        {
            try
            {
                groupLayerName = ImageryTypeComboBox.ImageryValue;
                GroupLayer groupLayer = null;
                List<GroupLayer> groupLayers = MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>().ToList();
                foreach (var layer in groupLayers)
                {
                    if (layer.Name.Equals(groupLayerName))
                    {
                        groupLayer = layer;
                    }
                }

                return groupLayer;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes a directory if it exists and then recreates it.
        /// If deletion fails (e.g., due to locked files), continues silently.
        /// </summary>
        /// <param name="directoryPath">The full path of the directory to be deleted and recreated.</param>
        public static async Task DeleteAndRecreateDirectory(string directoryPath)
        {
            // Check if the directory exists
            if (Directory.Exists(directoryPath))
            {
                // The method contains no await and runs synchronously. A failed delete, for
                // example from locked files, is ignored, and CreateDirectory then reuses the
                // folder. An exception from CreateDirectory reaches the caller.
                try
                {
                    // Attempt to delete the directory and its contents
                    Directory.Delete(directoryPath, recursive: true);
                }
                catch (Exception)
                {
                }
            }

            // Recreate the directory
            Directory.CreateDirectory(directoryPath);
        }

        /// <summary>
        /// Downloads one GeoTIFF per row and adds it as a hidden, collapsed raster layer named
        /// after row index 3. The group is hidden during the loop and shown again at the end. A
        /// non-success status or an exception shows a message for that row, and the loop continues.
        /// </summary>
        public static async Task DownloadTiffsFromService(string serviceUrl, List<List<string>> catsToAdd, string downloadFolderPath)
        {
            // Hide the group layer while downloading if it exists
            GroupLayer _groupLayer = GetImageryGroupLayer();
            if (_groupLayer != null)
            {
                await QueuedTask.Run(() => _groupLayer.SetVisibility(false));
            }

            // Reversed in place before the loop. Since each raster is inserted at index 0, rows A,
            // B, C are added as C, B, A and end up listed A, B, C from the top.
            catsToAdd.Reverse();

            foreach (List<string> catId in catsToAdd)
            {
                // Appended to the URL ending in "?", so id 123 requests "…download?image_id=123".
                string cqlFilter = $"image_id={catId[0]}";

                try
                {
                    // Prepare service URL
                    string fullServiceUrl = serviceUrl + cqlFilter;

                    // Download the file from the service
                    using (HttpClient client = new HttpClient()
                    {
                        DefaultRequestHeaders =
                        {
                            { "Dorlavan-Api-Key", apiToken }
                        }
                    })
                    {
                        // A new client is created for each row, carrying the API key as a request
                        // header rather than in the query string.
                        HttpResponseMessage response = await client.GetAsync(fullServiceUrl);
                        if (response.IsSuccessStatusCode)
                        {
                            // Ensure the directory exists
                            if (!Directory.Exists(downloadFolderPath))
                            {
                                Directory.CreateDirectory(downloadFolderPath);
                            }

                            // Stream the content to the file
                            using (var contentStream = await response.Content.ReadAsStreamAsync())
                            {
                                string tiffFileName = $"{catId[0]}.tif";
                                string filePath = Path.Combine(downloadFolderPath, tiffFileName);

                                // FileMode.Create overwrites a file of the same name left by an
                                // earlier download.
                                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                                {
                                    await contentStream.CopyToAsync(fileStream);
                                }

                                Console.WriteLine($"TIFF downloaded successfully to: {filePath}");

                                // Attempt to add the layer to the map
                                await QueuedTask.Run(() =>
                                {
                                    // LayerFactory reads the format from the file path. Index 0
                                    // places the layer at the top of the group.
                                    Layer rasterLayer = LayerFactory.Instance.CreateLayer(new Uri(filePath), _groupLayer, 0, "");

                                    if (rasterLayer != null)
                                    {
                                        // Rename the layer within the map
                                        rasterLayer.SetName(catId[3]);
                                        rasterLayer.SetVisibility(false);
                                        rasterLayer.SetExpanded(false);
                                    }
                                });
                            }
                        }
                        else
                        {
                            ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Failed to download TIFF. Status code: " + response.StatusCode);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Error downloading TIFF: " + ex.Message);
                }
            }

            // Make the group layer visible again after all downloads are complete
            if (_groupLayer != null)
            {
                // Restored after the loop even when some rows failed, since those failures are
                // caught per row.
                await QueuedTask.Run(() => _groupLayer.SetVisibility(true));
            }
        }
    }
}
