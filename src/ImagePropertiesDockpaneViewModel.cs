/*
 * Shows metadata for the selected imagery layer in an ArcGIS Pro dock pane. When the
 * table-of-contents selection changes and the user is logged in, the handler reads the single
 * selected layer's data connection JSON, sets the exploit and zoom buttons, and hands off to one
 * of three loaders chosen by layer name or workspace path. Each loader takes an identifier from
 * the connection, fetches a feature through the shared featureGetter, flattens its GeoJSON
 * properties into CurrentFeatureProps, derives extra values, builds FeatureProperties as
 * label/value rows, raises change notifications and shows the pane. The online loader checks
 * _latestOnlineIdentifier so that a result arriving after a newer selection is dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using System.Globalization;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using ArcGIS.Desktop.Framework.Dialogs;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;


namespace MelroNor
{
    public class ImagePropertiesDockpaneViewModel : DockPane
    {
        public static string LastCatid = null;

        internal const string DockPaneID = "MelroNor_ImagePropertiesDockpane";

        /// <summary>
        /// Shared by all three loaders for their feature requests.
        /// </summary>
        private WFSGetFeature featureGetter = new WFSGetFeature();

        private ArcGIS.Desktop.Mapping.MapView mapView;

        /// <summary>
        /// Identifier of the online request whose result may still be shown. CheckLayerType sets it
        /// to null on each check and GetOnlineImageProperties sets it to its own identifier, so an
        /// older pending request sees a mismatch and discards its result.
        /// </summary>
        private string _latestOnlineIdentifier;
        /// <summary>
        /// Total GetOnlineFeature calls per online layer, counting the first; with 3 the loop waits
        /// 1000 ms after the first failure and 2000 ms after the second, and not after the last.
        /// </summary>
        private const int OnlineFeatureAttempts = 3;

        private SortedDictionary<string, string> _currentFeatureProps;

        /// <summary>
        /// Rows bound by the pane. Each row is a two-element list of display label and value, in
        /// the order the loader added them.
        /// </summary>
        private ObservableCollection<List<string>> _featureProperties;

        /// <summary>
        /// The subscription token is kept on Module1, where code outside this view model can reach
        /// it.
        /// </summary>
        public ImagePropertiesDockpaneViewModel()
        {
            // Subscribe to TOCSelectionChangedEvent
            Module1.TOCSelectionChangedToken = TOCSelectionChangedEvent.Subscribe(OnSelectedItemChanged, false);
        }

        /// <summary>
        /// Neither property raises change notification in its setter, so every path that assigns
        /// them calls NotifyPropertyChanged by name afterwards.
        /// </summary>
        public SortedDictionary<string, string> CurrentFeatureProps
        {
            get { return this._currentFeatureProps; }
            set { this._currentFeatureProps = value; }
        }

        /// <summary>
        /// The loaders assign the backing field directly and then notify, so nothing goes through
        /// this setter in the shown code.
        /// </summary>
        public ObservableCollection<List<string>> FeatureProperties
        {
            get { return this._featureProperties; }
            set { this._featureProperties = value; }
        }

        /// <summary>
        /// Does nothing unless Module1.LoggedIn is set. The work runs inside QueuedTask.Run, so
        /// CheckLayerType and the loaders it starts begin on that worker thread rather than the UI
        /// thread.
        /// </summary>
        private async void OnSelectedItemChanged(MapViewEventArgs args)
        {
            if (Module1.LoggedIn)
            {
                await QueuedTask.Run(() =>
                {
                    // Or null if no layers are selected.
                    IReadOnlyList<ArcGIS.Desktop.Mapping.Layer> selectedLayers = MapView.Active?.GetSelectedLayers();
                    // A null list happens when there is no active map view; buttons and pane are
                    // then left as they were.
                    if (selectedLayers == null) return;

                    // Only a single selected layer is inspected. With zero or several layers, only
                    // the zoom button is turned off and the pane keeps its previous content.
                    if (selectedLayers.Count == 1)
                    {
                        var selectedLayer = selectedLayers.ElementAt(0);
                        CheckLayerType(selectedLayers.ElementAt(0));

                        // Toggle button on/off for Zoom-to-wms
                        Boolean isToolWmsLayer = ImageStream.IsToolWmsLayer(selectedLayer);
                        var extent = ImageStream.GetStoredImageExtent(selectedLayer);
                        // The zoom button is enabled only when ImageStream recognises the layer as
                        // the tool's WMS layer and a stored extent exists for it.
                        ZoomToImage.ToggleZoomToImageBtnState(isToolWmsLayer && (extent != null));
                    }
                    else
                    {
                        ZoomToImage.ToggleZoomToImageBtnState(false);
                    }
                    return;
                });
            }
        }

        /// <summary>
        /// Picks the loader by exact, case-sensitive comparison of the connection's layerName. If
        /// no name matches, it falls back to a substring test on the workspace path. Every branch
        /// that does not start a loader turns the exploit button off and clears both collections.
        /// </summary>
        public void CheckLayerType(ArcGIS.Desktop.Mapping.Layer selectedLayer)
        {
            // Any new selection outdates an online fetch still running; an online layer sets its
            // own identifier again below.
            _latestOnlineIdentifier = null;
            if (selectedLayer == null)
            {
                RasterAnalyticsViewModel.ToggleExploitBtnState(false);
                CurrentFeatureProps = null;
                NotifyPropertyChanged("CurrentFeatureProps");
                FeatureProperties = null;
                NotifyPropertyChanged("FeatureProperties");
                return;
            }

            // A null connection sends control to the final else branch, which clears the pane.
            var connection = selectedLayer.GetDataConnection();

            // ArcGIS paths should not be null. If null, layer likely from external source.

            if (connection != null)
            {
                // The connection is read as JSON; layerName and workspaceConnectionString come
                // back null when this connection type has no such field.
                var connectionJson = JObject.Parse(connection.ToJson());
                String layerName = (string)connectionJson["layerName"];
                String source = (string)connectionJson["workspaceConnectionString"];

                if (layerName != null)
                {
                    // Only the plain imagery layer and archive images turn the exploit button on;
                    // both enhanced layers turn it off.
                    if (layerName.Equals("Dorlavan:Imagery"))
                    {
                        RasterAnalyticsViewModel.ToggleExploitBtnState(true);
                        GetOnlineImageProperties(connectionJson);
                        return;
                    }
                    else if (layerName.Equals("Dorlavan:EnhancedImagery"))
                    {
                        RasterAnalyticsViewModel.ToggleExploitBtnState(false);
                        // The second argument selects which of the Enhanced HD and Enhanced
                        // Accuracy rows reads True; here Enhanced HD.
                        GetEnhancedImageProperties(connectionJson, false);
                        return;
                    }
                    else if (layerName.Equals("Dorlavan:EnhancedAccuracy"))
                    {
                        RasterAnalyticsViewModel.ToggleExploitBtnState(false);

                        // Same loader with accuracy set, so the Enhanced Accuracy row reads True.
                        GetEnhancedImageProperties(connectionJson, true);
                        return;
                    }
                }
                {
                    // Check if using Archive_PNG_DIR or Archive_Search_PNG_DIR
                    if (source != null)
                    {
                        // Reached when layerName is null or matches none of the three names. A
                        // workspace path containing either folder name counts as an archive image.
                        if (source.Contains("Archive_PNG_DIR") || source.Contains("Archive_Search_PNG_DIR"))
                        {
                            RasterAnalyticsViewModel.ToggleExploitBtnState(true);
                            GetArchiveImageProperties(connectionJson);
                            return;
                        }
                    }

                    // Any other layer clears both collections and notifies, so the pane shows no
                    // rows.
                    RasterAnalyticsViewModel.ToggleExploitBtnState(false);
                    CurrentFeatureProps = null;
                    NotifyPropertyChanged("CurrentFeatureProps");
                    FeatureProperties = null;
                    NotifyPropertyChanged("FeatureProperties");
                    return;
                }
            }
            else
            {
                RasterAnalyticsViewModel.ToggleExploitBtnState(false);
                CurrentFeatureProps = null;
                NotifyPropertyChanged("CurrentFeatureProps");
                FeatureProperties = null;
                NotifyPropertyChanged("FeatureProperties");
            }
        }

        /// <summary>
        /// Chooses the lookup by identifier shape. Any failure becomes a null result.
        /// </summary>
        private async Task<dynamic> GetOnlineFeature(string identifier)
        {
            try
            {
                var identifierParts = identifier.Split('-');
                // A trimmed length of exactly 16, or a last dash-separated part equal to "inv"
                // (for example "abc-def-inv"), goes to the catalog ID lookup with streaming;
                // anything else is treated as a feature ID.
                if (identifier.Trim().Length == 16 || identifierParts[identifierParts.Length - 1] == "inv")
                {
                    return await featureGetter.GetFeatureByCatId(identifier, streaming: true);
                }
                else
                {
                    return await featureGetter.GetFeatureByFeatureId(identifier);
                }
            }
            catch (Exception)
            {
                // Any exception, including a null identifier failing in Split, becomes null, which
                // the retry loop in GetOnlineImageProperties counts as a failed attempt.
                return null;
            }
        }

        /// <summary>
        /// async void, so the caller does not wait and exceptions are not returned to it. It
        /// retries the fetch, drops stale results, derives cloud cover, age and GSD text, maps
        /// fields to labels, then notifies and shows the pane.
        /// </summary>
        public async void GetOnlineImageProperties(dynamic details)
        {
            var feat = new object();

            // Takes the text between the first and second single quote of the second property set
            // item. For example, "ID='abc'" splits into "ID=", "abc" and "", so the identifier is
            // "abc". Text with no quote makes split[1] throw.
            string[] split = ((string)details["capabilitiesParameters"]["propertySetItems"][1]).Split(new[] { "'" }, StringSplitOptions.None);
            string identifier = split[1];
            // Set before the first request so that a later selection of any layer overwrites it.
            // Each call compares against it to tell whether it is still the latest.
            _latestOnlineIdentifier = identifier;
            // Up to OnlineFeatureAttempts tries with growing delays. The loop stops early on
            // success, or as soon as another selection has replaced the identifier.
            for (int attempt = 1; attempt <= OnlineFeatureAttempts; attempt++)
            {
                feat = await GetOnlineFeature(identifier);
                // The identifier check is needed because the awaited fetch and delay let selection
                // events run in between.
                if (feat != null || _latestOnlineIdentifier != identifier)
                    break;
                if (attempt < OnlineFeatureAttempts)
                    await Task.Delay(1000 * attempt);
            }

            // Feature-info button clicked while request was in-flight. Discard response.
            if (_latestOnlineIdentifier != identifier)
                return;

            if (feat == null)
            {
                // Shown only when every attempt returned null and the identifier is still current.
                MessageBox.Show("GetFeature request failed! Identifier: " + identifier, "GetFeature Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Save the feature properties
            CurrentFeatureProps = GetFeaturePropertiesDictionary(feat);

            try
            {
                // Converts a fraction to a percentage with one decimal: "0.123" becomes 12.3. If
                // the key is missing or unparseable, the method returns with CurrentFeatureProps
                // replaced but no notification raised, so the pane keeps its old rows.
                var cc = Math.Round(float.Parse(CurrentFeatureProps["cloudCover"], CultureInfo.InvariantCulture) * 100d, 1);
                CurrentFeatureProps["cloudCover"] = cc.ToString();
            }
            catch
            {
                return;
            }

            try
            {
                DateTime aqDate = DateTime.Parse(CurrentFeatureProps["acquisitionDate"], CultureInfo.InvariantCulture);
                // Whole calendar days between today's local date and the acquisition date. An
                // acquisition two days ago gives "2", whatever the time of day.
                int age = (DateTime.Now.Date - aqDate.Date).Days;
                // Drops sub-second ticks, so 10:15:30.789 becomes 10:15:30.
                DateTime roundAcqTime = aqDate.AddTicks(-(aqDate.Ticks % TimeSpan.TicksPerSecond));
                // Add throws if the feature already has an "age" key, which also ends in the
                // silent return.
                CurrentFeatureProps.Add("age", age.ToString());
                CurrentFeatureProps.Add("acquisitionDate_time", roundAcqTime.TimeOfDay.ToString());
            }
            catch
            {
                return;
            }

            try
            {
                var gsd = CurrentFeatureProps["groundSampleDistance"];
                var units = CurrentFeatureProps["groundSampleDistanceUnit"];
                // Joins value and unit with a space: "0.5" and "m" give "0.5 m". If either key is
                // missing, the method returns before any rows are built.
                CurrentFeatureProps["groundSampleDistance"] = gsd + " " + units;
            }
            catch
            {
                return;
            }

            // Maps display label to property key. Both Acquisition Date and Acquisition Time UTC
            // read acquisitionDate; the latter is reformatted in the loop below.
            Dictionary<string, string> featKeys = new Dictionary<string, string>();
            featKeys.Add("Image ID", "featureId");
            featKeys.Add("Product Type", "productType");
            featKeys.Add("Sensor", "source");
            featKeys.Add("Acquisition Date", "acquisitionDate");
            featKeys.Add("Age Days", "age");
            featKeys.Add("Acquisition Time UTC", "acquisitionDate");
            featKeys.Add("Time of Day", "localTimeOfDay");
            featKeys.Add("Image Ingest Date", "createdDate");
            featKeys.Add("Cloud Cover", "cloudCover");
            featKeys.Add("Sensor Type", "sensorType");
            featKeys.Add("Off Nadir Angle", "offNadirAngle");
            featKeys.Add("NIIRS", "niirs");
            featKeys.Add("Ground Sample Distance", "groundSampleDistance");
            featKeys.Add("Sun Elevation", "sunElevation");
            featKeys.Add("Sun Azimuth", "sunAzimuth");
            featKeys.Add("Product Name", "productName");
            featKeys.Add("CRS", "crs");
            featKeys.Add("Per Pixel X", "resolutionX");
            featKeys.Add("Per Pixel Y", "resolutionY");
            featKeys.Add("Archive Catalog ID", "legacyIdentifier");
            featKeys.Add("Legacy Description", "legacyDescription");
            featKeys.Add("Is Private", "isPrivate");
            featKeys.Add("CE90 Accuracy", "ce90Accuracy");

            _featureProperties = new System.Collections.ObjectModel.ObservableCollection<System.Collections.Generic.List<string>>();
            _featureProperties.Clear();

            // SpatialAccuracy was added to the database on 8-17-2025, so it might not exist for older rasters
            string mensuration;
            // TryGetValue leaves mensuration null when the key is absent, which IsNullOrEmpty
            // below treats like an empty value.
            CurrentFeatureProps.TryGetValue("spatialAccuracy", out mensuration);

            // Set the FeatureProperties
            // ProductType was null for rasters located in AWS Openjobs, so we need to add something else to prevent errors
            string productType;
            CurrentFeatureProps.TryGetValue("productType", out productType);
            if (String.IsNullOrEmpty(mensuration))
            {
                // The key is not present yet, so Remove does nothing and Add appends a Production
                // Level row read from processingLevel. The row exists only when spatialAccuracy is
                // missing or empty.
                featKeys.Remove("Production Level");
                featKeys.Add("Production Level", "processingLevel");
            }
            if (String.IsNullOrEmpty(productType))
            {
                // Replaces the Product Type source with bandDescription when productType is
                // missing or empty.
                featKeys.Remove("Product Type");
                featKeys.Add("Product Type", "bandDescription");
            }

            // Check if CurrentFeatureProps contains the key mapping, if not add an empty string
            foreach (var featkey in featKeys)
            {
                string value;
                // A missing key still yields a row with an empty value, so the number of rows
                // equals the number of labels.
                if (!CurrentFeatureProps.TryGetValue(featkey.Value, out value))
                {
                    _featureProperties.Add(new List<string>() { featkey.Key, "" });
                }
                else
                {
                    if (featkey.Key.ToLower() == "acquisition time utc")
                    {
                        // Rewrites the full acquisition timestamp as its HH:mm:ss part followed by
                        // " UTC".
                        value = DateTimeOffset.Parse(value, CultureInfo.InvariantCulture).ToString("HH:mm:ss") + " UTC";
                    }

                    _featureProperties.Add(new List<string>() { featkey.Key, value });
                }
            }

            NotifyPropertyChanged("CurrentFeatureProps");
            NotifyPropertyChanged("FeatureProperties");

            // Show is static and finds the pane by DockPaneID, so it works no matter which
            // instance called it.
            Show();
        }

        /// <summary>
        /// Unlike the online loader, there is one fetch, no retry and no check against a newer
        /// selection. Before the properties are flattened, the array-valued eo:bands, instruments,
        /// associations and stereo_pair_identifiers properties are deleted when eo:bands is
        /// present.
        /// </summary>
        public async void GetEnhancedImageProperties(dynamic details, bool accuracy)
        {
            dynamic feat = null;

            string[] split = new string[2];

            split = ((string)details["capabilitiesParameters"]["propertySetItems"][1]).Split(new[] { "'" }, StringSplitOptions.None);
            string catId = split[1];

            // Fetches by catalog ID with both the streaming and the enhanced flags set.
            feat = await featureGetter.GetFeatureByCatId(catId, streaming: true, enhanced: true);

            if (feat == null)
            {
                // A null feature ends the method after the message, leaving the pane unchanged.
                MessageBox.Show("GetFeature request failed! CatId: " + catId, "GetFeature Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Enhanced Imagery includes some file-based attributes
            // Metadata WFS (Open) does not get access to this info

            if (feat.properties["eo:bands"] != null)
            {
                ((JObject)feat.properties).Property("eo:bands").Remove();

                ((JObject)feat.properties).Property("instruments").Remove();

                ((JObject)feat.properties).Property("associations").Remove();

                ((JObject)feat.properties).Property("stereo_pair_identifiers").Remove();
            }

            // Save the feature properties
            CurrentFeatureProps = GetFeaturePropertiesDictionary((System.Object)feat);

            try
            {
                // Same percentage conversion as the online loader; a missing or unparseable value
                // returns without updating the pane.
                var cc = Math.Round(float.Parse(CurrentFeatureProps["cloudCover"], CultureInfo.InvariantCulture) * 100d, 1);
                CurrentFeatureProps["cloudCover"] = cc.ToString();
            }
            catch
            {
                return;
            }

            try
            {
                DateTime acqDate = DateTime.Parse(CurrentFeatureProps["acquisitionDate"], CultureInfo.InvariantCulture);
                int age = (DateTime.Now.Date - acqDate.Date).Days;
                DateTime roundAcqTime = acqDate.AddTicks(-(acqDate.Ticks % TimeSpan.TicksPerSecond));
                CurrentFeatureProps.Add("age", age.ToString());
                CurrentFeatureProps.Add("acquisitionDate_time", roundAcqTime.TimeOfDay.ToString());

            }
            catch
            {
                return;
            }

            try
            {
                var gsd = CurrentFeatureProps["groundSampleDistance"];
                var units = CurrentFeatureProps["groundSampleDistanceUnit"];
                CurrentFeatureProps["groundSampleDistance"] = gsd + " " + units;

            }
            catch
            {
                return;
            }

            // Same mapping as the online loader minus Product Type, NIIRS and Legacy Description,
            // giving twenty labels.
            Dictionary<string, string> featKeys = new Dictionary<string, string>();
            featKeys.Add("Image ID", "featureId");
            featKeys.Add("Sensor", "source");
            featKeys.Add("Acquisition Date", "acquisitionDate");
            featKeys.Add("Age Days", "age");
            featKeys.Add("Acquisition Time UTC", "acquisitionDate");
            featKeys.Add("Time of Day", "localTimeOfDay");
            featKeys.Add("Image Ingest Date", "createdDate");
            featKeys.Add("Cloud Cover", "cloudCover");
            featKeys.Add("Sensor Type", "sensorType");
            featKeys.Add("Off Nadir Angle", "offNadirAngle");
            featKeys.Add("Ground Sample Distance", "groundSampleDistance");
            featKeys.Add("Sun Elevation", "sunElevation");
            featKeys.Add("Sun Azimuth", "sunAzimuth");
            featKeys.Add("Product Name", "productName");
            featKeys.Add("CRS", "crs");
            featKeys.Add("Per Pixel X", "resolutionX");
            featKeys.Add("Per Pixel Y", "resolutionY");
            featKeys.Add("Archive Catalog ID", "legacyIdentifier");
            featKeys.Add("Is Private", "isPrivate");
            featKeys.Add("CE90 Accuracy", "ce90Accuracy");


            _featureProperties = new System.Collections.ObjectModel.ObservableCollection<System.Collections.Generic.List<string>>();
            _featureProperties.Clear();

            // Check if CurrentFeatureProps contains the key mapping, if not add an empty string
            foreach (var featkey in featKeys)
            {
                string value;
                if (!CurrentFeatureProps.TryGetValue(featkey.Value, out value))
                {
                    _featureProperties.Add(new List<string>() { featkey.Key, "" });
                }
                else
                {
                    if (featkey.Key.ToLower() == "acquisition time utc")
                    {
                        value = DateTimeOffset.Parse(value, CultureInfo.InvariantCulture).ToString("HH:mm:ss") + " UTC";
                    }

                    _featureProperties.Add(new List<string>() { featkey.Key, value });
                }
            }

            // Add HD Enhanced and Enhanced Accuracy keys. Bundle them together so updating is easier.
            if (accuracy)
            {
                var hdKeys = new List<string>() { "Enhanced HD", "False" };
                // The loop always adds twenty rows, so index 14 is the CRS row. The two enhanced
                // rows go in just before it, after Product Name, and CRS moves to index 16.
                _featureProperties.Insert(14, hdKeys);
                var accKeys = new List<string>() { "Enhanced Accuracy", "True" };
                _featureProperties.Insert(15, accKeys);
            }
            else
            {
                var hdKeys = new List<string>() { "Enhanced HD", "True" };
                _featureProperties.Insert(14, hdKeys);
                var accKeys = new List<string>() { "Enhanced Accuracy", "False" };
                _featureProperties.Insert(15, accKeys);
            }

            NotifyPropertyChanged("CurrentFeatureProps");
            NotifyPropertyChanged("FeatureProperties");

            Show();
        }

        /// <summary>
        /// Derives the catalog ID from the dataset file name rather than from the connection
        /// parameters. The feature uses different property names, such as eo:cloud_cover,
        /// collect_time_start and gsd, so this loader adds the display keys itself.
        /// </summary>
        public async void GetArchiveImageProperties(dynamic details)
        {
            dynamic feat = null;

            // Get CatID from file location
            string dataset = (string)details["dataset"];

            // Removes every ".tif" occurrence: "abc.tif" becomes "abc".
            string catId = dataset.Replace(".tif", "");

            // Fetches with both the streaming and the enhanced flags cleared.
            feat = await featureGetter.GetFeatureByCatId(catId, false, false);

            if (feat == null)
            {
                // Execution continues after the message. The null feature yields an empty
                // dictionary, the eo:cloud_cover lookup then throws and is caught, and the method
                // returns without touching the pane.
                MessageBox.Show("GetFeature request failed! CatId: " + catId, "GetFeature Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // Get some values by removing what we don't want
                if (feat.properties["eo:bands"] != null)
                {
                    ((JObject)feat.properties).Property("eo:bands").Remove();

                    ((JObject)feat.properties).Property("instruments").Remove();

                    ((JObject)feat.properties).Property("associations").Remove();

                    ((JObject)feat.properties).Property("stereo_pair_identifiers").Remove();
                }
            }

            // Save the feature properties
            CurrentFeatureProps = GetFeaturePropertiesDictionary((System.Object)feat);

            // Add Cloud Cover, Age, and GSD back
            // Remodel the keys to match how we display them in ArcPro
            try
            {
                // CloudCover
                var cc = (float)Math.Round(float.Parse(CurrentFeatureProps["eo:cloud_cover"], CultureInfo.InvariantCulture), 1);
                // No scaling by 100 here: "12.34" becomes 12.3. Add throws if the feature already
                // has a cloudCover key.
                CurrentFeatureProps.Add("cloudCover", cc.ToString());
            }
            catch
            {
                return;
            }

            try
            {
                // Age
                DateTime acqDate = DateTime.Parse(CurrentFeatureProps["collect_time_start"], CultureInfo.InvariantCulture);
                // Same day count and sub-second truncation as the other loaders, based on
                // collect_time_start.
                int age = (DateTime.Now.Date - acqDate.Date).Days;
                DateTime roundAcqTime = acqDate.AddTicks(-(acqDate.Ticks % TimeSpan.TicksPerSecond));
                CurrentFeatureProps.Add("age", age.ToString());
                CurrentFeatureProps.Add("acquisitionDate_time", roundAcqTime.TimeOfDay.ToString());
            }
            catch
            {
                return;
            }

            try
            {
                // GSD
                var gsd = CurrentFeatureProps["gsd"];
                // The unit is fixed text, so a gsd of "0.5" displays as "0.5 Meter".
                var units = "Meter";
                CurrentFeatureProps.Add("groundSampleDistance", gsd + " " + units);

                // Parse feature response for featureId, source, and productType
                var title = CurrentFeatureProps["title"].ToString();
                // A title of "A B C D" gives featureId "D" (last space-separated token) and sensor
                // "B" (second token). A title with one token makes the sensor lookup throw, ending
                // in the silent return.
                var splitStr = title.Split(' ');
                var featureId = splitStr[splitStr.Length - 1];
                var sensor = title.Split(' ')[1];
                CurrentFeatureProps.Add("featureId", featureId);
                CurrentFeatureProps.Add("source", sensor);

                // For WorldView-2 through 4
                var productType = "";
                // Exactly "WV01" maps to "pan"; every other sensor string maps to "msi".
                if (sensor == "WV01")
                {
                    productType = "pan";
                }
                else
                {
                    productType = "msi";
                }

                CurrentFeatureProps.Add("productType", productType);
            }
            catch
            {
                return;
            }


            // Fourteen labels, most mapping straight to the feature's own property names;
            // productType, source, cloudCover, groundSampleDistance and featureId are the keys
            // derived above.
            Dictionary<string, string> featKeys = new Dictionary<string, string>();
            featKeys.Add("Product Type", "productType");
            featKeys.Add("Sensor", "source");
            featKeys.Add("Acquisition Date", "collect_time_start");
            featKeys.Add("Time of Day", "local_time_of_day");
            featKeys.Add("Time of Day UTC", "utc_time_of_day");
            featKeys.Add("Cloud Cover", "cloudCover");
            featKeys.Add("Off Nadir Angle", "off_nadir_min");
            featKeys.Add("Ground Sample Distance", "groundSampleDistance");
            featKeys.Add("Sun Elevation", "view:sun_elevation");
            featKeys.Add("Sun Azimuth", "view:sun_azimuth");
            featKeys.Add("Target Azimuth", "target_to_spacecraft_azimuth_avg");
            featKeys.Add("Target Elevation", "target_to_spacecraft_elevation_avg");
            featKeys.Add("Satellite Azimuth", "spacecraft_to_target_azimuth_avg");
            // Shows the featureId taken from the title, not the catId derived from the file name.
            featKeys.Add("Archive Catalog ID", "featureId");


            _featureProperties = new System.Collections.ObjectModel.ObservableCollection<System.Collections.Generic.List<string>>();
            _featureProperties.Clear();

            // Check if CurrentFeatureProps contains the key mapping, if not add an empty string
            foreach (var featkey in featKeys)
            {
                string value;
                if (!CurrentFeatureProps.TryGetValue(featkey.Value, out value))
                {
                    _featureProperties.Add(new List<string>() { featkey.Key, "" });
                }
                else
                {
                    _featureProperties.Add(new List<string>() { featkey.Key, value });
                }
            }

            NotifyPropertyChanged("CurrentFeatureProps");
            NotifyPropertyChanged("FeatureProperties");

            Show();
        }

        /// <summary>
        /// Show the DockPane.
        /// </summary>
        internal static void Show()
        {
            // Both lookups are identical, so the second only matters if the first returns null and
            // the pane is registered in between. If it stays null, nothing is shown.
            var pane = FrameworkApplication.DockPaneManager.Find(DockPaneID);
            if (pane == null)
            {
                pane = FrameworkApplication.DockPaneManager.Find(DockPaneID);
            }
            if (pane == null)
            {
                return;
            }

            // Dispatcher.Invoke runs the visibility change on the UI thread, since callers may run
            // on a QueuedTask worker thread or resume on another thread after an await.
            Application.Current.Dispatcher.Invoke(() =>
            {
                pane.IsVisible = true;
            });
        }

        /// <summary>
        /// Hide the DockPane.
        /// </summary>
        internal static void Hide()
        {
            // Does nothing when the pane cannot be found.
            var pane = FrameworkApplication.DockPaneManager.Find(DockPaneID);
            if (pane != null)
                pane.Hide();
        }

        /// <summary>
        /// Deserializes a GeoJSON feature into a SortedDictionary of properties.
        /// </summary>
        /// <param name="feature">The feature parsed from GeoJSON.</param>
        /// <returns>A SortedDictionary of properties in feature, if any; an empty dictionary, otherwise.</returns>
        public static SortedDictionary<string, string> GetFeaturePropertiesDictionary(dynamic feature)
        {
            // The case-insensitive comparer applies only to the empty dictionary returned for a
            // null feature. The deserialized dictionary uses the default comparer, so its key
            // lookups are case-sensitive. Each property value must be readable as a string, and
            // the loaders delete several array-valued properties before calling.
            SortedDictionary<string, string> props = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Get properties
            if (feature != null)
                props = JsonConvert.DeserializeObject<SortedDictionary<string, string>>(feature.SelectToken("properties").ToString());

            // A null feature yields an empty dictionary, on which the loaders' first key lookup
            // throws and ends them.
            return props;
        }
    }
}
