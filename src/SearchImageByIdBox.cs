/*
 * Turns an image identifier typed into an edit box into a map layer. On Enter,
 * GetFeaturesAttributes looks the identifier up through WFSGetFeature and reduces the returned
 * feature to a four-item list (id, source, date, service type) plus a bounding box. Streaming
 * results become a WMS layer filtered to that image, and the map zooms to the box; discovery
 * results are downloaded as a TIFF into the project folder and added as a raster layer. Both paths
 * put layers inside one named group found by GetImageryGroupLayer, and they skip the add when a
 * layer with the same label already exists. The static FeatureIDTrue flag, set during lookup,
 * later picks the WMS filter field, so the lookup must run before AddImageWMS.
 */
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using ArcGIS.Desktop.Core;
using Newtonsoft.Json.Linq;
using ArcGIS.Desktop.Framework.Controls;
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace MelroNor
{
    internal class SearchImageByIdBox : EditBox
    {
        /// <summary>
        /// Name used both to find and to create the results group. GetImageryGroupLayer matches it
        /// exactly and case-sensitively, so renaming the group in the map makes the next search
        /// create a new one.
        /// </summary>
        public static string searchImageryGroupName = "Imagery Search Results";
        /// <summary>
        /// Set by GetFeaturesAttributes to record whether the last input was looked up as a feature
        /// ID (true) or a catalog ID (false). The streaming branch and AddImageWMS read it
        /// afterwards to choose between featureId and legacyIdentifier, so it carries state from
        /// one call to the next.
        /// </summary>
        public static bool FeatureIDTrue;
        public SearchImageByIdBox()
        {
            Text = "";
        }
        protected override async void OnEnter()
        {
            (List<string>, double[]) parsedJsonParts;
            try
            {
                parsedJsonParts = await GetFeaturesAttributes(Text);
            }
            catch (Exception)
            {
                // A request that fails to reach the platform finds no image.
                parsedJsonParts = (null, null);
            }
            // Item1 holds id, source, date and service type in that order; Item2 is the [minX,
            // minY, maxX, maxY] box.
            List<string> catIdName = parsedJsonParts.Item1;

            // Null covers every failed lookup: no matching feature, a failed request, or a parse
            // error already reported by GetFeaturesAttributes.
            if (catIdName == null)
            {
                MessageBox.Show("Unable to retrieve image: " + Text);
                Text = "";
                return;
            }

            // Index 3 is the service type appended last by both lookup branches, so it selects WMS
            // streaming versus TIFF download.
            if (catIdName[3] == "streaming")
            {
                // Check if the existing group layer is not found
                if (GetImageryGroupLayer() == null)
                {
                    // Create a new group layer asynchronously
                    await QueuedTask.Run(() =>
                    {
                        // Create the new group layer
                        return Module1.CreateGroupLayer(searchImageryGroupName);  // Store the created group layer
                    });
                }

                // Add the image to the map
                await QueuedTask.Run(() =>
                {
                    // If a layer with the same label already exists, AddImageWMS only zooms to it
                    // and adds nothing.
                    AddImageWMS(catIdName, parsedJsonParts.Item2);
                });

                // The zoom uses the box from the lookup rather than the layer, so it runs even
                // when the image was already loaded.
                await QueuedTask.Run(() => { return ZoomToExtent(parsedJsonParts.Item2); });
            }
            else
            {
                // Create imagery search results group if it does not exist
                if (GetImageryGroupLayer() == null)
                {
                    await QueuedTask.Run(() =>
                    {
                        return Module1.CreateGroupLayer(searchImageryGroupName);
                    });
                }

                var projectPath = Project.Current.HomeFolderPath;
                var archivePngDir = "";
                if (projectPath == null)
                {
                    MessageBox.Show("Could not find ArcPro Project path. Error: \n", "Image data error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }
                else
                {
                    // Every downloaded TIFF for this project goes into this one subfolder of the
                    // project home folder, named by image id.
                    archivePngDir = projectPath + @"\Archive_Search_PNG_DIR";
                }

                // The folder is emptied before a download only while no search result TIFF is on
                // the map, so the layers already loaded keep their files.
                if (!GetImageryGroupLayer().Layers.OfType<RasterLayer>().Any())
                    await ImageStream.DeleteAndRecreateDirectory(archivePngDir);

                // browseServiceUrl is used as a prefix, and the image_id query pair is appended to
                // it directly.
                await DownloadTiffFromService(ImageStream.browseServiceUrl, catIdName, archivePngDir);
            }

            // The box keeps showing the id until the whole add finishes; the early return for a
            // missing project path leaves it unchanged.
            Text = "";
        }
        /// <summary>
        /// Returns (null, null) for no match, an empty result or a parse error. Exceptions from the
        /// catalog-ID lookups are not caught here and reach OnEnter, which reports them as not
        /// found.
        /// </summary>
        public static async Task<(List<string>, double[])> GetFeaturesAttributes(string editBoxText)
        {
            WFSGetFeature featureGetter = new WFSGetFeature();
            dynamic feature = null;
            string serviceType = null;

            // A 16-character trimmed value, or a value whose last dash-separated part is "inv", is
            // treated as a catalog ID. For example, "abc-123-inv" splits to abc, 123 and inv.
            // Anything else is a feature ID. The split runs on the untrimmed text, so a trailing
            // space after inv sends the input down the feature-ID path.
            if (editBoxText.Trim().Length == 16 || editBoxText.Split('-')[^1] == "inv")
            {
                FeatureIDTrue = false;
                // Get attributes for imageIds using WFSGetFeatures()
                var streamingFeature = await featureGetter.GetFeatureByCatId(editBoxText, true);
                // The streaming catalog is tried first, and discovery is queried only when
                // streaming has no match, so an id found in both is always streamed.
                if (streamingFeature == null)
                {
                    var discoveryFeature = await featureGetter.GetFeatureByCatId(editBoxText, false);
                    if (discoveryFeature == null)
                    {
                        return (null, null); // Return null if no feature is found
                    }

                    feature = discoveryFeature;
                    serviceType = "discovery";
                }
                else
                {
                    feature = streamingFeature;
                    serviceType = "streaming";
                }
            }
            else
            {
                // Get attributes for featureId using WFSGetFeaturesStreaming()
                try
                {
                    // Feature-ID lookups go only to the streaming service, and any exception
                    // becomes a not-found result.
                    feature = await featureGetter.GetFeatureByFeatureId(editBoxText);
                    serviceType = "streaming";
                    FeatureIDTrue = true;
                }
                catch
                {
                    feature = null;
                    serviceType = null;
                }
            }

            // An empty string from the getter counts as no feature.
            if (feature == null || (feature is string str && str == ""))
            {
                return (null, null);
            }

            // The extent is computed before any attribute is read, so a feature without usable
            // coordinates fails here and ends in the catch below.
            try
            {
                // Extract necessary properties from the feature
                double[] extent = ExtractCoordinatesToExtent(feature);
                var catIdName = new List<string>();

                if (serviceType == "streaming")
                {
                    var properties = feature.properties;
                    string legacyIdentifier = properties["legacyIdentifier"]?.ToString() ?? "";
                    string dataSource = properties["source"]?.ToString() ?? "";
                    // Parsed with the invariant culture but printed with ToShortDateString, which
                    // uses the current culture, so labels built from this date differ between
                    // machine locales. A missing acquisitionDate throws and ends in the catch.
                    string acquisitionDate = DateTime.Parse(properties["acquisitionDate"].ToString(), System.Globalization.CultureInfo.InvariantCulture).Date.ToShortDateString();
                    string featureId = properties["featureId"]?.ToString() ?? "";
                    // A feature-ID search labels and filters by featureId; a catalog search uses
                    // legacyIdentifier.
                    string catId = FeatureIDTrue ? featureId : legacyIdentifier;

                    // Add to the list
                    catIdName.Add(catId);
                    catIdName.Add(dataSource);
                    catIdName.Add(acquisitionDate);
                    // The streaming branch returns here, so the shared append below runs only for
                    // discovery and the list never holds the service type twice.
                    catIdName.Add(serviceType);

                    // Return the parsed attributes (id, source, acquisition date, service type) and extent
                    return (catIdName, extent);
                }
                else
                {
                    // Discovery keeps the user's text as the id, which later forms the download
                    // query and the TIFF file name.
                    string id = editBoxText;

                    var propertiesCard = feature.properties;
                    string titleArchive = propertiesCard["title"]?.ToString() ?? "";

                    string dataSourceArchive = "";
                    // The sensor is the first code in this list that appears anywhere in the
                    // title, ignoring case. List order settles ties, so a title containing both
                    // WV03 and WV02 yields WV03. With no match, the source stays empty.
                    var titleSensor = new List<string> { "LG01", "LG02", "LG03", "LG04", "LG05", "LG06", "WV03", "WV02", "WV01", "GE01", "QB02", "WV04", "IK02" }
                    .FirstOrDefault(keyword => titleArchive.Contains(keyword, StringComparison.OrdinalIgnoreCase));

                    if (titleSensor != null)
                    {
                        dataSourceArchive = titleSensor;
                    }

                    // Read from collect_time_start, with the same culture handling as the
                    // streaming date.
                    string acquisitionDate = DateTime.Parse(propertiesCard["collect_time_start"].ToString(), System.Globalization.CultureInfo.InvariantCulture).Date.ToShortDateString();

                    // Add to the list
                    catIdName.Add(id);
                    catIdName.Add(dataSourceArchive);
                    catIdName.Add(acquisitionDate);
                }

                // Add to the list
                catIdName.Add(serviceType);

                // Both branches yield four entries, which OnEnter relies on when it reads index 3.
                return (catIdName, extent);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error parsing JSON: {ex.Message}");
                // After this message, OnEnter also shows its own "Unable to retrieve image"
                // message for the same failure.
                MessageBox.Show($"Error parsing JSON for feature metadata: {ex.Message}");

                return (null, null);
            }
        }
        /// <summary>
        /// Adds a WMS layer for one streaming image to the results group, using the shared server
        /// connection and the stored API token.
        /// </summary>
        private static async void AddImageWMS(List<string> catId, double[] extent)
        {
            var imageryGroupLayer = GetImageryGroupLayer();

            // The filter field follows FeatureIDTrue, giving for example featureId='<id>' after a
            // feature-ID search.
            string cqlFilter = FeatureIDTrue == true ? $"featureId='{catId[0]}'" : $"legacyIdentifier='{catId[0]}'";
            // The label is source-date-id. DownloadTiffFromService builds the same format, so
            // IsImageAlreadyLoaded can detect a repeat search by name on either path.
            string layerLabel = $"{catId[1]}-{catId[2]}-{catId[0]}";

            // Check if imagery is already loaded for the catalog ID
            if (await IsImageAlreadyLoaded(imageryGroupLayer, layerLabel))
            {
                // The duplicate check has already zoomed to the existing layer.
                return;
            }

            try
            {
                // Create the connection path and connection
                var wmtsServerConnection = Module1.CreateIXTALORServerConnection($"{LogInWindowViewModel.BaseURL}/streaming/v1/ogc/ows?request=getcapabilities");

                // Create the WMS service connection
                var wmsServiceConnection = new CIMWMSServiceConnection()
                {
                    LayerName = "Dorlavan:Imagery",
                    ServerConnection = wmtsServerConnection,
                    Version = "1.3.0",
                };

                // Set the layer creation parameters
                var wmsLayerParams = new LayerCreationParams(wmsServiceConnection)
                {
                    Name = layerLabel,
                    ServiceCustomParameters = new Dictionary<string, string> { { "cql_filter", cqlFilter }, { "dorlavan_api_key", LogInWindowViewModel.ApiStreamToken } },
                    IsVisible = true,
                };

                // Create the new WMS layer
                var wmsLayer = LayerFactory.Instance.CreateLayer<WMSLayer>(wmsLayerParams, imageryGroupLayer);

                // No layer cache is kept, so tiles are requested from the service each time they
                // are drawn.
                wmsLayer.SetCacheOptions(LayerCacheType.None);

                // Store the extent of the layer
                if (extent != null && extent.Length == 4)
                {
                    // Corners are formatted with the invariant culture, so the decimal separator
                    // is a dot in every locale. The extent is stored only for a full four-value
                    // box.
                    ImageStream.StoreImageExtent(wmsLayer, extent[0].ToString(System.Globalization.CultureInfo.InvariantCulture), extent[1].ToString(System.Globalization.CultureInfo.InvariantCulture), extent[2].ToString(System.Globalization.CultureInfo.InvariantCulture), extent[3].ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load image data please try again. Error: \n" + ex.Message, "Image data error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Searches every group layer in the active map, nested ones included, and returns the last
        /// exact name match because the loop never breaks. It yields null when nothing matches or
        /// when no map view is active, since the resulting exception is caught.
        /// </summary>
        public static GroupLayer GetImageryGroupLayer()
        {
            try
            {
                GroupLayer imageryGroupLayer = null;

                var groupLayers = MapView.Active.Map
                    .GetLayersAsFlattenedList()
                    .OfType<GroupLayer>()
                    .ToList();

                foreach (var groupLayer in groupLayers)
                {
                    if (groupLayer.Name.Equals(searchImageryGroupName))
                    {
                        imageryGroupLayer = groupLayer;
                    }
                }

                return imageryGroupLayer;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Builds [minX, minY, maxX, maxY] from geometry.coordinates[0], the first ring only. For
        /// example, the ring (10,20), (12,21), (11,25) gives [10, 20, 12, 25].
        /// </summary>
        private static double[] ExtractCoordinatesToExtent(dynamic jsonObj)
        {
            dynamic geometry = jsonObj.geometry;

            if (geometry == null || geometry.coordinates == null)
            {
                throw new Exception("Invalid geometry data");
            }

            var coordinatesList = new List<double[]>();

            foreach (var point in geometry.coordinates[0])
            {
                var coordinateArray = new double[2];
                coordinateArray[0] = (double)point[0];  // X coordinate
                coordinateArray[1] = (double)point[1];  // Y coordinate
                coordinatesList.Add(coordinateArray);
            }

            var coordinates = coordinatesList.ToArray();

            // An empty ring throws, which GetFeaturesAttributes reports as a JSON parse error.
            if (coordinates == null || coordinates.Length == 0)
            {
                throw new Exception("No coordinates provided");
            }

            // The start values lie beyond any real coordinate, so the first point sets all four
            // bounds.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            foreach (var coordinate in coordinates)
            {
                double x = coordinate[0];
                double y = coordinate[1];

                if (x < minX) { minX = x; }
                if (y < minY) { minY = y; }
                if (x > maxX) { maxX = x; }
                if (y > maxY) { maxY = y; }
            }

            return new double[] { minX, minY, maxX, maxY };
        }
        /// <summary>
        /// Expects exactly four values in [minX, minY, maxX, maxY] order, read as WGS84 longitude
        /// and latitude. Returns false without zooming when no map view is active.
        /// </summary>
        public static Task<bool> ZoomToExtent(double[] coords)
        {
            double xMin = coords[0];
            double yMin = coords[1];
            double xMax = coords[2];
            double yMax = coords[3];

            var spatialReference = SpatialReferences.WGS84;

            MapView mapView = MapView.Active;
            if (mapView == null) return Task.FromResult(false);

            // Create an Envelope geometry
            Envelope envelope = EnvelopeBuilderEx.CreateEnvelope(xMin, yMin, xMax, yMax, spatialReference);

            // Zoom to the Envelope geometry
            return mapView.ZoomToAsync(envelope);
        }
        /// <summary>
        /// Downloads one image as a TIFF into the given folder and adds it to the results group
        /// under the shared label, zooming to it.
        /// </summary>
        public static async Task DownloadTiffFromService(string serviceUrl, List<string> catId, string downloadFolderPath)
        {
            var imageryGroupLayer = GetImageryGroupLayer();

            string layerLabel = $"{catId[1]}-{catId[2]}-{catId[0]}";

            // Check if imagery is already loaded for the catalog ID
            if (await IsImageAlreadyLoaded(imageryGroupLayer, layerLabel))
            {
                return;
            }

            // serviceUrl must already end with a query separator, because this pair is appended
            // with no ? or & between them.
            string url_part = $"image_id={catId[0]}";

            try
            {
                string url = serviceUrl + url_part;

                using (var httpClient = new HttpClient())
                {
                    // The token that AddImageWMS sends as a WMS parameter is sent here as a
                    // request header.
                    httpClient.DefaultRequestHeaders.Add("Dorlavan-Api-Key", LogInWindowViewModel.ApiStreamToken);

                    HttpResponseMessage response = await httpClient.GetAsync(url);

                    // A non-success status writes no file and only shows the status code.
                    if (response.IsSuccessStatusCode)
                    {
                        // Ensure the directory exists
                        if (!Directory.Exists(downloadFolderPath))
                        {
                            Directory.CreateDirectory(downloadFolderPath);
                        }

                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        {
                            // Set the file path with the .tiff extension
                            string fileName = $"{catId[0]}.tif"; // Adjust extension as needed
                            string filePath = Path.Combine(downloadFolderPath, fileName);

                            // FileMode.Create overwrites any earlier file downloaded for the same
                            // id.
                            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                            {
                                await contentStream.CopyToAsync(fileStream);
                            }

                            Console.WriteLine($"TIFF downloaded successfully to: {filePath}");

                            // run code on not just UI thread
                            await QueuedTask.Run(() =>
                            {
                                // Layer creation runs on the QueuedTask thread, and the new layer
                                // goes into the results group. A null result skips naming and
                                // zooming.
                                Layer TiffLayer = LayerFactory.Instance.CreateLayer(new Uri(filePath), imageryGroupLayer);

                                if (TiffLayer != null)
                                {
                                    // Renaming to the shared label, rather than keeping the file
                                    // name, lets a later search for the same id be caught by
                                    // IsImageAlreadyLoaded.
                                    TiffLayer.SetName(layerLabel);
                                    TiffLayer.SetExpanded(false);

                                    MapView.Active.ZoomTo(TiffLayer, false, null, false);
                                }
                            });
                        }
                    }
                    else
                    {
                        MessageBox.Show("Failed to download TIFF. Status code: " + response.StatusCode);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error downloading TIFF: " + ex.Message);
            }
        }
        /// <summary>
        /// Checks only direct children of the group, comparing names exactly. On a match it zooms
        /// to that layer before returning true, so callers that return early still bring the image
        /// into view. The group must not be null.
        /// </summary>
        public static async Task<bool> IsImageAlreadyLoaded(GroupLayer groupLayer, string layerLabel)
        {
            var childLayers = groupLayer.Layers.ToList();

            foreach (var layer in childLayers)
            {
                if (layer.Name == layerLabel)
                {
                    // run code on not just UI thread

                    await QueuedTask.Run(() =>
                    {
                        MapView.Active.ZoomTo(layer, false, null, false);
                    });

                    return true;
                }
            }

            return false;
        }
    }
}
