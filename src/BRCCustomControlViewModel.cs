/*
 * Adds a change-density WMS layer and streams change vectors for the visible map area while a
 * check box is on. Setting IsSelectedBRCDensity runs BRCDensityLayer, which adds the WMS layer to
 * a group layer and subscribes to camera changes. Each pan or zoom restarts a debounce timer, and
 * its tick runs LoadBRCVectors. That load either counts features already in the project
 * geodatabase or downloads paged GeoJSON, cleans each geometry, rewrites the feature class rows
 * and renders them by change type and month. Instance flags keep only one load running at a time,
 * and UnsubscribeStreaming clears the cached schema, extent and camera so the next selection
 * starts fresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Events;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace MelroNor {
    /// <summary>
    /// Streaming state lives in instance fields. Geodatabase, geometry and symbology work sits in
    /// static helpers that run their map and data access inside QueuedTask.Run.
    /// </summary>
    class BRCCustomControlViewModel : CustomControl {
        public const string GroupLayerName = "Buildings and Roads";
        private const string BrcDensityTitle = "BRC Density";
        private const string BrcDensityWmsLayerName = "Dorlavan:BuildingsAndRoadsChangeGeohash";
        private const string BrcVectorsTitle = "BRC Vectors";
        private const string BrcVectorsWfsLayerName = "Dorlavan:BuildingsAndRoadsChange";
        private const string BrcVectorsFcName = "BRC_Vectors";
        /// <summary>
        /// Scale denominator ceiling: vectors load only when camera.Scale is 575000 or less, so
        /// zooming out past it stops requests.
        /// </summary>
        private const double VectorsMaxScale = 575000;
        /// <summary>
        /// FetchBRCVectors asks for this many features per WFS page; a shorter page ends the paging
        /// loop.
        /// </summary>
        private const int VectorsPageSize = 1000;
        /// <summary>
        /// Caps one build at ten pages. A download of exactly this many features marks the build as
        /// capped, which disables the local count shortcut.
        /// </summary>
        private const int VectorsMaxFeatures = 10000;
        /// <summary>
        /// Quiet period after the last camera change before a silent load starts.
        /// </summary>
        private const int StreamDebounceMs = 500;

        private string ApiStreamToken => LogInWindowViewModel.ApiStreamToken;
        private string BaseURL => LogInWindowViewModel.BaseURL;

        /// <summary>
        /// Non-null only while subscribed to camera changes, which stops SubscribeStreaming from
        /// subscribing twice.
        /// </summary>
        private SubscriptionToken _cameraChangedToken;
        private readonly System.Windows.Threading.DispatcherTimer _streamDebounceTimer;
        /// <summary>
        /// True while a load is running. It makes later calls set _vectorsLoadPending instead of
        /// starting a parallel load.
        /// </summary>
        private bool _vectorsLoadInProgress;
        /// <summary>
        /// Records that at least one load was requested during a running load. All such requests
        /// collapse into one follow-up load.
        /// </summary>
        private bool _vectorsLoadPending;
        /// <summary>
        /// Camera of the last accepted load; SameView compares against it. Setting it to null
        /// forces the next load to run even if the view has not moved.
        /// </summary>
        private Camera _lastVectorsCamera;
        /// <summary>
        /// Map-extent envelope of the last successful server build. CountLoadedVectorsInView uses
        /// it to decide whether a local count is enough.
        /// </summary>
        private Envelope _loadedVectorsExtent;
        /// <summary>
        /// True when the last build reached VectorsMaxFeatures, so its coverage of the extent may
        /// be incomplete.
        /// </summary>
        private bool _loadedVectorsCapped;
        /// <summary>
        /// Shape type of the feature class, fixed when the schema is first made ready. Polygon is
        /// only the starting value.
        /// </summary>
        private GeometryType _vectorsGeometryType = GeometryType.Polygon;
        /// <summary>
        /// Length given to every string attribute field; ConvertBrcValue truncates text to the same
        /// length so inserts fit.
        /// </summary>
        private const int VectorsStringFieldLength = 1024;
        /// <summary>
        /// False until the schema is fetched and the feature class ensured in this session.
        /// UnsubscribeStreaming resets it, so a new selection re-reads the schema.
        /// </summary>
        private bool _vectorsSchemaReady;
        /// <summary>
        /// Attribute fields from the last schema read, passed to every row replace until the schema
        /// is reset.
        /// </summary>
        private List<BrcField> _vectorsFields;
        /// <summary>
        /// Extra string field added after the schema fields. It holds the category text the unique
        /// value renderer matches on.
        /// </summary>
        private const string BrcCategoryField = "brc_category";
        private const string BrcFeatureTypeKey = "feature_type";
        private const string BrcChangeDateKey = "change_date";
        private const string BrcBuildingsLabel = "Buildings";
        private const string BrcRoadsLabel = "Roads";
        private const string BrcOtherLabel = "Other";
        /// <summary>
        /// Number of whole months before the current one that get their own class. Five yields
        /// seven labels: one older bucket, five months and the current month.
        /// </summary>
        private const int BrcMonthClasses = 5;
        /// <summary>
        /// One HttpClient shared by all instances for the WFS schema and feature requests.
        /// </summary>
        private static readonly HttpClient BrcHttpClient = new HttpClient();
        /// <summary>
        /// WFS properties listed here never become geodatabase fields and are never copied; the
        /// comparison ignores case.
        /// </summary>
        private static readonly HashSet<string> BrcExcludedProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "change_status", "image_id" };
        private static readonly (byte, byte, byte) BrcOtherColor = (130, 130, 130);
        /// <summary>
        /// Seven colours per change type, indexed like the seven month labels. Index 0 colours the
        /// oldest bucket and index 6 the current month.
        /// </summary>
        private static readonly (byte, byte, byte)[] BrcBuildingColors = {
        (170, 230, 250),
        (0, 210, 245),
        (25, 170, 220),
        (30, 140, 200),
        (30, 110, 170),
        (25, 80, 130),
        (55, 65, 85)
        };
        private static readonly (byte, byte, byte)[] BrcRoadColors = {
        (255, 185, 210),
        (255, 110, 170),
        (250, 55, 140),
        (230, 0, 100),
        (185, 20, 85),
        (135, 20, 65),
        (85, 20, 45)
        };
        /// <summary>
        /// Links one GeoJSON property key to its sanitized geodatabase field name and field type.
        /// The schema read creates these, and row inserts use them to copy values.
        /// </summary>
        private sealed class BrcField
        {
            public BrcField(string propertyKey, string fieldName, FieldType fieldType)
            {
                PropertyKey = propertyKey;
                FieldName = fieldName;
                FieldType = fieldType;
            }

            public string PropertyKey { get; }

            public string FieldName { get; }

            public FieldType FieldType { get; }
        }
        /// <summary>
        /// Registers the instance on Module1.Current. The DispatcherTimer ticks on the UI thread,
        /// so OnStreamDebounceTick can start loads without marshalling.
        /// </summary>
        public BRCCustomControlViewModel()
        {
            Module1.Current.BRC_cc_vm = this;
            _streamDebounceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(StreamDebounceMs) };
            _streamDebounceTimer.Tick += OnStreamDebounceTick;
        }

        /// <summary>
        /// Status text shown for the vector stream. Each assignment raises a property change, even
        /// when the text is the same.
        /// </summary>
        private string _vectorsStatus = VectorsIdleStatus;
        public string VectorsStatus
        {
            get { return _vectorsStatus; }
            set
            {
                _vectorsStatus = value;
                NotifyPropertyChanged(nameof(VectorsStatus));
            }
        }

        /// <summary>
        /// Posts a desktop notification. The icon is taken from Images/BuildingsRoads32.png beside
        /// the add-in assembly, and left out when that file is missing.
        /// </summary>
        private static void ShowBrcNotification(string title, string message)
        {
            Notification notification = new Notification
            {
                Title = title,
                Message = message
            };
            string iconPath = Path.Combine(Path.GetDirectoryName(typeof(BRCCustomControlViewModel).Assembly.Location) ?? string.Empty, "Images", "BuildingsRoads32.png");
            if (File.Exists(iconPath))
            {
                notification.ImageSource = new BitmapImage(new Uri(iconPath));
            }
            FrameworkApplication.AddNotification(notification);
        }

        private const string VectorsIdleStatus = "";

        private bool _vectorsShown;
        private bool _isSelectedBRCDensity;
        /// <summary>
        /// Every assignment, even one repeating the current value, runs BRCDensityLayer again with
        /// the new value.
        /// </summary>
        public bool IsSelectedBRCDensity
        {
            get { return _isSelectedBRCDensity; }
            set
            {
                _isSelectedBRCDensity = value;
                NotifyPropertyChanged(nameof(IsSelectedBRCDensity));
                BRCDensityLayer(_isSelectedBRCDensity);
            }
        }

        private const double MaxBrcVertexStepDegrees = 5.0;  // consecutive vertices further apart than this => unreliable coordinate
        private const double MaxBrcExtentDegrees = 5.0;      // any polygon/line wider or taller than this => unreliable
        private const double MaxBrcLonSpanDegrees = 180.0;   // nothing legitimate spans more than 180 degrees of longitude

        /// <summary>
        /// Checking adds the WMS layer, starts streaming and runs a first load that shows errors.
        /// Unchecking stops streaming and removes the whole group layer, including the vectors
        /// layer inside it. The geodatabase feature class is left in place. Without an active map
        /// view nothing happens.
        /// </summary>
        public async void BRCDensityLayer(bool isChecked)
        {
            if (MapView.Active == null)
                return;

            // The group layer is looked up by name on the map thread. It may be null when the
            // group was never created or has been removed.
            GroupLayer groupLayer = await QueuedTask.Run(() => VividCustomControlViewModel.GetVividGroupLayer(GroupLayerName));

            if (isChecked) {
                await QueuedTask.Run(() => {
                    // The group layer is created only when checking, so unchecking a map without
                    // the group does nothing further.
                    if (groupLayer == null)
                        groupLayer = Module1.CreateGroupLayer(GroupLayerName);
                    AddBRCDensityLayerwms(groupLayer);
                });

                // Clearing the last camera makes the first load run even though the view has not
                // moved since the last one.
                _lastVectorsCamera = null;
                SubscribeStreaming();
                // Not silent, so a failure in the first load after checking is shown in a message
                // box; later camera-driven loads are silent.
                await LoadBRCVectors(false);
            } else {
                UnsubscribeStreaming();

                if (groupLayer != null) {
                    await QueuedTask.Run(() => { MapView.Active.Map.RemoveLayer(groupLayer); });
                }
            }
        }

        /// <summary>
        /// Runs on the map thread, from inside QueuedTask in BRCDensityLayer. The custom parameters
        /// attach the stream token and an origin tag to the layer's WMS requests. Any failure is
        /// shown in a message box and not rethrown, so streaming still starts.
        /// </summary>
        public void AddBRCDensityLayerwms(GroupLayer groupLayer)
        {
            try
            {
                // The server connection points at the streaming OGC endpoint under BaseURL, which
                // comes from LogInWindowViewModel along with the token.
                CIMInternetServerConnection serverConnection = Module1.CreateIXTALORServerConnection(BaseURL + "/streaming/v1/ogc/ows?");
                var wmsLayerParams = new LayerCreationParams(new CIMWMSServiceConnection()
                {
                    LayerName = BrcDensityWmsLayerName,
                    ServerConnection = serverConnection,
                    Version = "1.3.0"
                })
                {
                    Name = BrcDensityTitle,
                    ServiceCustomParameters = new()
                    {
                        {"dorlavan_api_key", ApiStreamToken},
                        {"origin", "ArcPro" },
                    },
                    IsVisible = true
                };

                // Add the WMS layer to the group layer.
                WMSLayer wmsLayer = LayerFactory.Instance.CreateLayer<WMSLayer>(wmsLayerParams, groupLayer);
                // Turns off the layer's local cache, so the map requests images from the server
                // each time.
                wmsLayer.SetCacheOptions(ArcGIS.Desktop.Mapping.LayerCacheType.None);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not load {BrcDensityTitle} data please try again \n" + ex.Message, "Failed Loading " + BrcDensityTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Streams the BRC change WFS vectors as the view moves - bounded to the current
        /// view, shown between 1:575,000 and closer, refreshed 500 ms after the last pan
        /// or zoom. Nothing streams above the ceiling.
        /// </summary>
        private void SubscribeStreaming()
        {
            // Only the first call subscribes; later calls are no-ops until UnsubscribeStreaming
            // clears the token.
            if (_cameraChangedToken == null)
            {
                _cameraChangedToken = MapViewCameraChangedEvent.Subscribe(OnStreamCameraChanged, false);
            }
        }

        /// <summary>
        /// Clears all streaming state so the next selection re-reads the schema and downloads
        /// again. A load already running is not cancelled; it checks _isSelectedBRCDensity after
        /// its download and returns without writing rows.
        /// </summary>
        private void UnsubscribeStreaming()
        {
            if (_cameraChangedToken != null)
            {
                MapViewCameraChangedEvent.Unsubscribe(_cameraChangedToken);
                _cameraChangedToken = null;
            }
            // Stopping the timer drops any debounced load that has not fired yet.
            _streamDebounceTimer.Stop();
            _vectorsLoadPending = false;
            _lastVectorsCamera = null;
            _loadedVectorsExtent = null;
            _loadedVectorsCapped = false;
            // Forces the next load to fetch the schema and check the feature class again.
            _vectorsSchemaReady = false;
            _vectorsFields = null;

            _vectorsShown = false;
            VectorsStatus = VectorsIdleStatus;
        }

        /// <summary>
        /// Events from views other than the active one, or while the check box is off, are ignored.
        /// </summary>
        private void OnStreamCameraChanged(MapViewCameraChangedEventArgs args)
        {
            if (!_isSelectedBRCDensity || args.MapView != MapView.Active)
                return;
            // Stop followed by Start restarts the 500 ms interval. A series of quick moves
            // therefore produces one tick, 500 ms after the last move.
            _streamDebounceTimer.Stop();
            _streamDebounceTimer.Start();
        }

        private void OnStreamDebounceTick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per burst of moves instead of repeating
            // every 500 ms.
            _streamDebounceTimer.Stop();
            if (_isSelectedBRCDensity && Module1.LoggedIn)
                _ = LoadBRCVectors(silent: true);
        }

        /// <summary>
        /// Replaces the BRC_Vectors features with the WFS response for the current extent.
        /// </summary>
        private async Task LoadBRCVectors(bool silent)
        {
            // The selection, login and active-view checks are repeated here because the tick and
            // the pending follow-up call this method without checking the view.
            if (!_isSelectedBRCDensity || !Module1.LoggedIn || MapView.Active == null)
                return;
            if (_vectorsLoadInProgress)
            {
                // When a request is in flight, remember only one pending camera event
                // and process it when the active refresh completes.
                _vectorsLoadPending = true;
                return;
            }

            // Above the scale ceiling the load is skipped, and the status tells the user to zoom
            // in. The layer keeps whatever rows it already holds.
            Camera camera = MapView.Active.Camera;
            if (camera.Scale > VectorsMaxScale)
            {
                _lastVectorsCamera = null;  // re-entering the range loads fresh
                _vectorsShown = false;
                VectorsStatus = "Vectors: zoom in to 1:575,000 or closer to load";
                return;
            }
            // A camera within SameView's tolerance of the last accepted one does not trigger a
            // reload.
            if (SameView(_lastVectorsCamera, camera))
                return;
            // The camera is stored before the first await, so an event arriving during the local
            // count compares against this view.
            _lastVectorsCamera = camera;
            _vectorsLoadInProgress = true;
            // A non-null result means the view lies inside the last uncapped build. Only the
            // status text changes, and no request or progress dialog is made.
            int? localCount = await CountLoadedVectorsInView(_loadedVectorsExtent, _loadedVectorsCapped);
            if (localCount.HasValue)
            {
                VectorsStatus = FormatVectorsStatus(localCount.Value, capped: false);
                _vectorsLoadInProgress = false;
                // Drains a request that arrived during the local count, as the end of the method
                // does after a download.
                if (_vectorsLoadPending)
                {
                    _vectorsLoadPending = false;
                    _ = LoadBRCVectors(silent: true);
                }
                return;
            }
            // The progress dialog is hidden in the finally block, so it closes on success, on
            // failure and on the early return below.
            ProgressDialog progressDialog = new ProgressDialog("Loading BRC Vectors, please wait...", false);
            progressDialog.Show();
            VectorsStatus = "Vectors: loading for the current view...";
            try
            {
                (string bbox, Envelope requestExtent) = await GetExtentBbox();
                (List<BrcField> fields, GeometryType? geometryType) schema = default;
                // The schema request is made only once per streaming session; later loads reuse
                // _vectorsFields and _vectorsGeometryType.
                if (!_vectorsSchemaReady)
                    schema = await FetchBRCVectorsSchema();
                JsonArray features = await FetchBRCVectors(bbox);
                // The user may have unchecked or logged out during the download. Returning here
                // writes nothing and skips the pending drain at the end.
                if (!_isSelectedBRCDensity || !Module1.LoggedIn)
                    return;
                if (!_vectorsSchemaReady)
                {
                    // The schema's geometry type wins. If it has none, the first feature with a
                    // known GeoJSON type decides, and Polygon is used when neither gives one.
                    GeometryType geometryType = schema.geometryType ?? InferBrcGeometryType(features) ?? GeometryType.Polygon;
                    // Creates or rebuilds the feature class before any rows are written. The
                    // cached schema is stored only after this succeeds, so a failure re-reads the
                    // schema next time.
                    await EnsureBRCVectorsFeatureClass(schema.fields, geometryType);
                    _vectorsFields = schema.fields;
                    _vectorsGeometryType = geometryType;
                    _vectorsSchemaReady = true;
                }
                // One timestamp feeds both the renderer labels and the row categories, so they
                // agree even when a load crosses a month boundary.
                DateTime nowUtc = DateTime.UtcNow;
                string[] monthLabels = GetBrcMonthLabels(nowUtc);
                // The return value is true when at least one inserted row fell into Other. It
                // decides whether the renderer needs an Other class.
                bool includeOther = await ReplaceBRCVectorsFeatures(features, _vectorsFields, _vectorsGeometryType, nowUtc);
                int featureCount = features.Count;
                _loadedVectorsExtent = requestExtent;
                // For example, ten full pages of 1000 give 10000 features and a capped build; 9999
                // features leave it uncapped.
                _loadedVectorsCapped = featureCount >= VectorsMaxFeatures;
                if (_isSelectedBRCDensity && Module1.LoggedIn)
                {
                    // The layer is created if missing. Its renderer is rebuilt only when the month
                    // window or the need for an Other class has changed.
                    await AddBRCVectorsLayer(_vectorsGeometryType, monthLabels, includeOther);
                    VectorsStatus = FormatVectorsStatus(featureCount, _loadedVectorsCapped);
                    // Notifies only when vectors go from not shown to shown. Further pans with
                    // results stay quiet until a zoom-out past the ceiling, an empty result or
                    // unsubscribing resets _vectorsShown.
                    if (featureCount > 0 && !_vectorsShown)
                        ShowBrcNotification("BRC Vectors loaded", string.Format(CultureInfo.CurrentCulture, "{0:N0} building and road changes are now shown. Vectors refresh as the map moves at 1:575,000 or closer.", featureCount));
                    _vectorsShown = featureCount > 0;
                }
            }
            catch (Exception ex)
            {
                _lastVectorsCamera = null;  // a failed load is retried on the next camera move
                // Without a loaded extent, the next load cannot answer from local data and goes to
                // the server.
                _loadedVectorsExtent = null;
                VectorsStatus = "Vectors: failed to load, move the map to retry";
                // Silent loads come from camera moves and only update the status text, avoiding a
                // message box on every pan while the server fails.
                if (!silent)
                {
                    MessageBox.Show($"Could not load {BrcVectorsTitle} data please try again \n" + ex.Message, "Failed Loading " + BrcVectorsTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                progressDialog.Hide();
                _vectorsLoadInProgress = false;
            }
            // Runs one follow-up load for all camera events received during this one. It reads the
            // camera at that moment, not the camera that raised the events.
            if (_vectorsLoadPending)
            {
                _vectorsLoadPending = false;
                _ = LoadBRCVectors(silent: true);
            }
        }

        /// <summary>
        /// Builds the status text with a culture-formatted count, for example 12345 capped giving
        /// "Vectors: 12,345 building and road changes in view (limit reached, zoom in for all)"
        /// under an English culture. A count of 1 uses the singular "change", and zero ignores the
        /// capped flag.
        /// </summary>
        private static string FormatVectorsStatus(int count, bool capped)
        {
            string cap = capped ? " (limit reached, zoom in for all)" : string.Empty;
            return count == 0
                ? "Vectors: no building and road changes in view"
                : string.Format(CultureInfo.CurrentCulture, "Vectors: {0:N0} building and road {1} in view{2}", count, count == 1 ? "change" : "changes", cap);
        }

        /// <summary>
        /// After panning, the loaded build still covers the visible area when the view
        /// lies wholly within its extent; every feature in view then comes from that
        /// build, so the count can be answered locally with no download. A capped build
        /// is unreliable at its edges (the limit cuts features off first), so capped
        /// builds always go to the server.
        /// </summary>
        private static async Task<int?> CountLoadedVectorsInView(Envelope loadedExtent, bool loadedCapped)
        {
            // Null means "ask the server". That happens when nothing has loaded yet, the last load
            // failed or the last build was capped.
            if (loadedExtent == null || loadedCapped)
                return null;
            return await QueuedTask.Run(() =>
            {
                Envelope viewExtent = MapView.Active?.Extent;
                // Extents in different spatial references are not compared, so a map with a
                // changed coordinate system always downloads again.
                if (viewExtent == null || !SpatialReference.AreEqual(viewExtent.SpatialReference, loadedExtent.SpatialReference, false, false))
                    return null;
                // For example, zooming in inside the loaded area counts locally, while panning so
                // any part of the view leaves that area downloads again.
                if (!GeometryEngine.Instance.Contains(loadedExtent, viewExtent))
                    return null;
                GroupLayer group = VividCustomControlViewModel.GetVividGroupLayer(GroupLayerName);
                // Only the vectors layer inside the named group layer is counted. A missing group
                // or layer falls back to the server.
                FeatureLayer layer = group?.GetLayersAsFlattenedList().OfType<FeatureLayer>().FirstOrDefault(l => l.Name == BrcVectorsTitle);
                if (layer == null)
                    return null;
                try
                {
                    using (FeatureClass featureClass = layer.GetFeatureClass())
                    {
                        if (featureClass == null)
                            return null;
                        var filter = new SpatialQueryFilter()
                        {
                            FilterGeometry = viewExtent,
                            SpatialRelationship = SpatialRelationship.Intersects
                        };
                        // The feature count comes back as a long and is narrowed to int for the
                        // status text.
                        return (int?)(int)featureClass.GetCount(filter);
                    }
                }
                catch
                {
                    // Any failure while counting falls back to a server download instead of
                    // failing the load.
                    return null;
                }
            });
        }

        /// <summary>
        /// The WFS bbox is written in EPSG:4326 latitude/longitude axis order; serialize
        /// in the invariant culture so the machine's decimal separator can never break
        /// the URL. The view extent is also returned for the local 'still on screen' count.
        /// </summary>
        private static async Task<(string bbox, Envelope extent)> GetExtentBbox()
        {
            // Reads the extent on the map thread. The unprojected extent is returned too, because
            // the local count compares in the view's own spatial reference.
            return await QueuedTask.Run(() =>
            {
                Envelope extent = MapView.Active.Extent;
                SpatialReference sr = SpatialReferenceBuilder.CreateSpatialReference(4326);  // WGS84
                Envelope wgsExtent = (Envelope)GeometryEngine.Instance.Project(extent, sr);

                // Latitude comes first: a view spanning longitude 10 to 11 and latitude 50 to 51
                // gives "50,10,51,11". In a comma-decimal culture, invariant formatting still
                // writes 50.5 and not 50,5.
                string bbox = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", wgsExtent.YMin, wgsExtent.XMin, wgsExtent.YMax, wgsExtent.XMax);
                return (bbox, extent);
            });
        }

        /// <summary>
        /// Requests pages at startIndex 0, 1000, up to 9000, appending each page's features to one
        /// array. For example, 2500 features in view take three requests of 1000, 1000 and 500, and
        /// the short last page ends the loop. A non-success status throws HttpRequestException up
        /// to LoadBRCVectors.
        /// </summary>
        private async Task<JsonArray> FetchBRCVectors(string bbox)
        {
            var all = new JsonArray();
            for (int startIndex = 0; startIndex < VectorsMaxFeatures; startIndex += VectorsPageSize)
            {
                string url = $"{BaseURL}/streaming/v1/ogc/wfs?service=WFS&request=GetFeature&version=2.0.0&typename={BrcVectorsWfsLayerName}&outputFormat=application/json&count={VectorsPageSize}&startIndex={startIndex}&bbox={bbox}&dorlavan_api_key={ApiStreamToken}";
                using (var response = await BrcHttpClient.GetAsync(url))
                {
                    response.EnsureSuccessStatusCode();
                    JsonNode root = JsonNode.Parse(await response.Content.ReadAsStringAsync());
                    // A response without a features array counts as an empty page and ends the
                    // paging.
                    JsonArray page = (root as JsonObject)?["features"] as JsonArray;
                    int returned = page?.Count ?? 0;
                    if (returned > 0)
                    {
                        // A JsonNode can have only one parent, and adding one still held by the
                        // page would throw. The items are therefore copied to a list and removed
                        // from the page before being added.
                        List<JsonNode> items = page.ToList();
                        page.Clear();          // detach before moving into the combined result
                        foreach (JsonNode item in items)
                            all.Add(item);
                    }
                    if (returned < VectorsPageSize)
                        break;
                }
            }
            return all;
        }

        /// <summary>
        /// Reads the XML Schema DescribeFeatureType document for the BRC Vectors layer
        /// to get the attribute names/types and the geometry type.
        /// </summary>
        private async Task<(List<BrcField> fields, GeometryType? geometryType)> FetchBRCVectorsSchema()
        {
            // Describes the feature type in WFS 2.0.0 and returns an XML Schema document, not
            // JSON.
            string url = $"{BaseURL}/streaming/v1/ogc/wfs?service=WFS&request=DescribeFeatureType&version=2.0.0&typeNames={BrcVectorsWfsLayerName}&dorlavan_api_key={ApiStreamToken}";
            using (var response = await BrcHttpClient.GetAsync(url))
            {
                response.EnsureSuccessStatusCode();
                XDocument document = XDocument.Parse(await response.Content.ReadAsStringAsync());
                XNamespace xsd = "http://www.w3.org/2001/XMLSchema";
                // Takes the text after the colon in the layer name and adds "Type", so a name of
                // the form prefix:Abc looks for complexType AbcType.
                string typeName = BrcVectorsWfsLayerName.Substring(BrcVectorsWfsLayerName.IndexOf(':') + 1) + "Type";
                // Falls back to the first complexType when none has the expected name. With no
                // complexType at all, the load fails.
                XElement complexType = document.Descendants(xsd + "complexType").FirstOrDefault(e => (string)e.Attribute("name") == typeName)
                    ?? document.Descendants(xsd + "complexType").FirstOrDefault();
                if (complexType == null)
                    throw new InvalidOperationException("The BRC Vectors schema was not returned by the WFS.");

                var fields = new List<BrcField>();
                // Reserving the category field name first stops a WFS property from being given
                // the same field name.
                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { BrcCategoryField };
                GeometryType? geometryType = null;
                // Each element needs both a name and a type attribute; elements without them are
                // skipped.
                foreach (XElement element in complexType.Descendants(xsd + "element"))
                {
                    string propertyName = (string)element.Attribute("name");
                    string propertyType = (string)element.Attribute("type");
                    if (string.IsNullOrWhiteSpace(propertyName) || string.IsNullOrWhiteSpace(propertyType))
                        continue;
                    // Drops the namespace prefix, so "xsd:int" becomes "int" and
                    // "gml:MultiSurfacePropertyType" becomes "MultiSurfacePropertyType".
                    string localType = propertyType.Substring(propertyType.IndexOf(':') + 1);
                    if (localType.EndsWith("PropertyType", StringComparison.Ordinal))
                    {
                        // Properties whose type ends in PropertyType are geometry. Only the first
                        // known one sets the shape type, and none of them become attribute fields.
                        geometryType ??= MapGmlGeometryType(localType);
                        continue;
                    }
                    if (BrcExcludedProperties.Contains(propertyName))
                        continue;
                    fields.Add(new BrcField(propertyName, UniqueFieldName(propertyName, usedNames), MapXsdFieldType(localType)));
                }
                return (fields, geometryType);
            }
        }

        /// <summary>
        /// Matches the XSD type name in lower case, so "dateTime" and "unsignedShort" match their
        /// cases. Long and unsigned int go to Double because their values can exceed a 32-bit
        /// Integer field. Every other type, such as string or boolean, becomes String.
        /// </summary>
        private static FieldType MapXsdFieldType(string xsdType)
        {
            switch (xsdType.ToLowerInvariant())
            {
                case "int":
                case "integer":
                case "short":
                case "byte":
                case "unsignedshort":
                case "unsignedbyte":
                    return FieldType.Integer;
                case "decimal":
                case "float":
                case "long":
                case "unsignedlong":
                case "unsignedint":
                case "double":
                    return FieldType.Double;
                case "date":
                case "datetime":
                    return FieldType.Date;
                default:
                    return FieldType.String;
            }
        }

        /// <summary>
        /// Checks run in order: MultiPoint before Point, then areas, then lines. For example,
        /// "MultiSurfacePropertyType" gives Polygon and "MultiCurvePropertyType" gives Polyline. A
        /// generic "GeometryPropertyType" gives null, which leaves the choice to the downloaded
        /// features.
        /// </summary>
        private static GeometryType? MapGmlGeometryType(string gmlType)
        {
            if (gmlType.StartsWith("MultiPoint", StringComparison.Ordinal))
                return GeometryType.Multipoint;
            if (gmlType.StartsWith("Point", StringComparison.Ordinal))
                return GeometryType.Point;
            if (gmlType.Contains("Polygon") || gmlType.Contains("Surface"))
                return GeometryType.Polygon;
            if (gmlType.Contains("LineString") || gmlType.Contains("Curve"))
                return GeometryType.Polyline;
            return null;
        }

        /// <summary>
        /// Multi-part GeoJSON types map to the same shape type as their single forms, since ArcGIS
        /// polylines and polygons can hold several parts. GeometryCollection and unknown types give
        /// null.
        /// </summary>
        private static GeometryType? MapGeoJsonGeometryType(string geoJsonType)
        {
            switch (geoJsonType)
            {
                case "Polygon":
                case "MultiPolygon":
                    return GeometryType.Polygon;
                case "LineString":
                case "MultiLineString":
                    return GeometryType.Polyline;
                case "Point":
                    return GeometryType.Point;
                case "MultiPoint":
                    return GeometryType.Multipoint;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The first feature with a supported GeoJSON geometry fixes the shape type for
        /// the whole layer.
        /// </summary>
        private static GeometryType? InferBrcGeometryType(JsonArray features)
        {
            foreach (JsonNode featureNode in features)
            {
                GeometryType? geometryType = MapGeoJsonGeometryType(GetGeoJsonType(featureNode?["geometry"]));
                if (geometryType != null)
                    return geometryType;
            }
            return null;
        }

        /// <summary>
        /// Reads the GeoJSON "type" only when the node actually holds a string.
        /// </summary>
        private static string GetGeoJsonType(JsonNode geometry)
        {
            // A "type" member holding a number or object gives null instead of throwing.
            return geometry?["type"] is JsonValue typeValue && typeValue.TryGetValue(out string value)
                ? value
                : null;
        }

        /// <summary>
        /// WFS/GML names are not always valid geodatabase field names. Preserve each
        /// property in its own unique field, avoid reserved names and keep it within
        /// 60 characters.
        /// </summary>
        private static string UniqueFieldName(string propertyKey, HashSet<string> usedNames)
        {
            string baseName = new string(propertyKey.Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
            if (baseName.Length == 0 || !char.IsLetter(baseName[0]))
                baseName = "f_" + baseName;
            if (baseName.Length > 60)
                baseName = baseName.Substring(0, 60);
            if (new[] { "OBJECTID", "SHAPE", "Shape_Length", "Shape_Area", "GLOBALID" }.Contains(baseName, StringComparer.OrdinalIgnoreCase))
                baseName = "f_" + baseName;

            string fieldName = baseName;
            int duplicate = 1;
            // HashSet.Add returns false for a name already taken, so suffixes _1, _2 and so on are
            // tried until one is free.
            while (!usedNames.Add(fieldName))
            {
                fieldName = baseName + "_" + duplicate;
                duplicate++;
            }
            return fieldName;
        }

        /// <summary>
        /// Works in the project's default file geodatabase. An existing class whose shape type and
        /// fields match is kept, rows included. Otherwise its layers are removed, the class is
        /// deleted and it is recreated from the schema. SchemaBuilder failures throw with the
        /// builder's messages, which LoadBRCVectors turns into a failed status.
        /// </summary>
        private static async Task EnsureBRCVectorsFeatureClass(List<BrcField> fields, GeometryType geometryType)
        {
            string gdbPath = Project.Current.DefaultGeodatabasePath;
            await QueuedTask.Run(() => {
                using (Geodatabase geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
                {
                    if (ProjectsViewModel.CheckForFeatureClassInGdb(geodatabase, BrcVectorsFcName))
                    {
                        using (var featureClass = geodatabase.OpenDataset<FeatureClass>(BrcVectorsFcName))
                        using (var existing = featureClass.GetDefinition())
                        {
                            if (SchemaMatches(existing, fields, geometryType))
                                return;
                            // Layers that point at the class are removed before it is deleted;
                            // AddBRCVectorsLayer adds a new layer after the rows are written.
                            RemoveBRCVectorsLayer();
                            var schemaBuilder = new SchemaBuilder(geodatabase);
                            schemaBuilder.Delete(new FeatureClassDescription(existing));
                            if (!schemaBuilder.Build())
                                throw new InvalidOperationException("Unable to delete " + BrcVectorsFcName + Environment.NewLine
                                    + string.Join(Environment.NewLine, schemaBuilder.ErrorMessages));
                        }
                    }

                    // Field order is ObjectID, then the schema fields in WFS order, then the
                    // category field. The shape field comes from the ShapeDescription in WGS84.
                    var fieldDescriptions = new List<FieldDescription> { FieldDescription.CreateObjectIDField() };
                    foreach (BrcField field in fields)
                    {
                        fieldDescriptions.Add(field.FieldType == FieldType.String
                            ? FieldDescription.CreateStringField(field.FieldName, VectorsStringFieldLength)
                            : new FieldDescription(field.FieldName, field.FieldType));
                    }
                    fieldDescriptions.Add(FieldDescription.CreateStringField(BrcCategoryField, 64));
                    var shapeDescription = new ShapeDescription(geometryType, SpatialReferences.WGS84);

                    var builder = new SchemaBuilder(geodatabase);
                    builder.Create(new FeatureClassDescription(BrcVectorsFcName, fieldDescriptions, shapeDescription));
                    if (!builder.Build())
                        throw new InvalidOperationException("Unable to create " + BrcVectorsFcName + Environment.NewLine
                            + string.Join(Environment.NewLine, builder.ErrorMessages));
                }
            });
        }

        /// <summary>
        /// Compares only user fields, leaving out ObjectID, geometry, GlobalID and the area and
        /// length fields. It expects one more than the schema count, for the category field, and
        /// each schema field must exist with the same type, ignoring case. For example, a new WFS
        /// property changes the count and forces a rebuild. String lengths are not compared.
        /// </summary>
        private static bool SchemaMatches(FeatureClassDefinition definition, List<BrcField> fields, GeometryType geometryType)
        {
            if (definition.GetShapeType() != geometryType)
                return false;
            string areaField = definition.GetAreaField();
            string lengthField = definition.GetLengthField();
            List<Field> userFields = definition.GetFields().Where(f =>
                f.FieldType != FieldType.OID &&
                f.FieldType != FieldType.Geometry &&
                f.FieldType != FieldType.GlobalID &&
                !string.Equals(f.Name, areaField, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(f.Name, lengthField, StringComparison.OrdinalIgnoreCase)
            ).ToList();
            if (userFields.Count != fields.Count + 1)
                return false;
            if (!userFields.Any(f => string.Equals(f.Name, BrcCategoryField, StringComparison.OrdinalIgnoreCase) && f.FieldType == FieldType.String))
                return false;
            return fields.All(bf => userFields.Any(f => string.Equals(f.Name, bf.FieldName, StringComparison.OrdinalIgnoreCase) && f.FieldType == bf.FieldType));
        }

        /// <summary>
        /// Replaces the feature layer contents without deleting the class or layer. This
        /// prevents ArcGIS from leaving a stale layer behind when a feature class is
        /// recreated underneath an existing map layer.
        /// </summary>
        private static async Task<bool> ReplaceBRCVectorsFeatures(JsonArray features, List<BrcField> fields, GeometryType geometryType, DateTime nowUtc)
        {
            string gdbPath = Project.Current.DefaultGeodatabasePath;
            return await QueuedTask.Run<bool>(() => {
                bool hasOther = false;
                using (Geodatabase geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
                using (var featureClass = geodatabase.OpenDataset<FeatureClass>(BrcVectorsFcName))
                {
                    string shapeField;
                    using (var definition = featureClass.GetDefinition())
                        shapeField = definition.GetShapeField();

                    geodatabase.ApplyEdits(() => {
                        featureClass.DeleteRows(new QueryFilter());
                        using (var cursor = featureClass.CreateInsertCursor())
                        {
                            foreach (JsonNode featureNode in features)
                            {
                                // Each feature has its own try block, so one bad geometry, value
                                // or insert skips only that feature.
                                try
                                {
                                    // Null means the geometry did not match the layer's shape type
                                    // or was rejected by the coordinate checks; the feature is not
                                    // inserted.
                                    Geometry geometry = BuildBrcGeometry(featureNode?["geometry"], geometryType);
                                    if (geometry == null)
                                        continue;
                                    var properties = featureNode["properties"] as JsonObject;
                                    using (var rowBuffer = featureClass.CreateRowBuffer())
                                    {
                                        foreach (BrcField field in fields)
                                        {
                                            // A missing property, or a feature without a
                                            // properties object, leaves the field null.
                                            rowBuffer[field.FieldName] = properties != null && properties.TryGetPropertyValue(field.PropertyKey, out JsonNode node)
                                                ? ConvertBrcValue(node, field.FieldType)
                                                : null;
                                        }
                                        string category = GetBrcCategory(properties, nowUtc);
                                        rowBuffer[BrcCategoryField] = category;
                                        rowBuffer[shapeField] = geometry;
                                        cursor.Insert(rowBuffer);
                                        // Only rows that were actually inserted count towards the
                                        // Other class.
                                        if (category == BrcOtherLabel)
                                            hasOther = true;
                                    }
                                } catch (Exception) {
                                }
                            }
                            cursor.Flush();
                        }
                    });
                    // Redraws the active view after the edits are applied, so the new rows appear
                    // even though the layer was not changed.
                    MapView.Active?.Redraw(true);
                }
                return hasOther;
            });
        }

        /// <summary>
        /// For a JSON string node, raw is the string itself; any other node uses its JSON text, so
        /// 42 gives "42" and true gives "true". Numeric fields accept a JSON number or an
        /// invariant-culture numeric string, so "4.5" becomes null for Integer but 4.5 for Double.
        /// Dates without an offset are taken as UTC and all dates come back in UTC. Unparseable
        /// values become null.
        /// </summary>
        private static object ConvertBrcValue(JsonNode node, FieldType fieldType)
        {
            if (node == null)
                return null;
            string raw = node is JsonValue value && value.TryGetValue(out string stringValue) ? stringValue : node.ToJsonString();
            switch (fieldType)
            {
                case FieldType.Integer:
                    if (node is JsonValue intNode && intNode.TryGetValue(out int intValue))
                        return intValue;
                    return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedInt) ? (object)parsedInt : null;
                case FieldType.Double:
                    if (node is JsonValue doubleNode && doubleNode.TryGetValue(out double doubleValue))
                        return doubleValue;
                    return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedDouble) ? (object)parsedDouble : null;
                case FieldType.Date:
                    return DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsedDate) ? (object)parsedDate : null;
                default:
                    // Text longer than the field length is cut to 1024 characters.
                    return raw.Length <= VectorsStringFieldLength ? raw : raw.Substring(0, VectorsStringFieldLength);
            }
        }

        /// <summary>
        /// Returns null when there is no coordinates array or the feature's GeoJSON type does not
        /// map to the layer's shape type; for example, a LineString on a polygon layer is skipped.
        /// Points and multipoints are built directly. Lines and rings go through the spike and
        /// longitude checks and then the size check.
        /// </summary>
        private static Geometry BuildBrcGeometry(JsonNode geometry, GeometryType geometryType)
        {
            string geoJsonType = GetGeoJsonType(geometry);
            if (!(geometry?["coordinates"] is JsonArray coordinates) || MapGeoJsonGeometryType(geoJsonType) != geometryType)
                return null;

            SpatialReference sr = SpatialReferences.WGS84;
            switch (geometryType)
            {
                case GeometryType.Point:
                    return ToMapPoint(coordinates, sr);
                case GeometryType.Multipoint:
                    List<MapPoint> mpoints = ToMapPoints(coordinates, sr);
                    return mpoints.Count > 0 ? MultipointBuilderEx.CreateMultipoint(mpoints, sr) : null;
                case GeometryType.Polyline:
                    // A LineString is one part; a MultiLineString supplies one coordinate array
                    // per part.
                    IEnumerable<JsonArray> lines = geoJsonType == "LineString"
                        ? new[] { coordinates }
                        : coordinates.OfType<JsonArray>();
                    var polyline = new PolylineBuilderEx(sr);
                    bool hasLinePart = false;
                    foreach (JsonArray line in lines)
                    {
                        List<MapPoint> part = ToCleanMapPoints(line, isRing: false, sr);
                        if (part == null)
                            return null;  // any unreliable vertex condemns the whole feature
                        // Parts left with fewer than two vertices after spike removal are dropped.
                        // The feature survives if any part remains.
                        if (part.Count >= 2)
                        {
                            polyline.AddPart(part);
                            hasLinePart = true;
                        }
                    }
                    return hasLinePart ? WithinMaxExtent(polyline.ToGeometry()) : null;
                case GeometryType.Polygon:
                    // A MultiPolygon's rings from all its polygons go into one builder as parts of
                    // a single polygon.
                    IEnumerable<JsonArray> rings = geoJsonType == "Polygon"
                        ? coordinates.OfType<JsonArray>()
                        : coordinates.OfType<JsonArray>().SelectMany(p => p.OfType<JsonArray>());
                    var polygon = new PolygonBuilderEx(sr);
                    bool hasPolygonPart = false;
                    foreach (JsonArray ring in rings)
                    {
                        List<MapPoint> part = ToCleanMapPoints(ring, isRing: true, sr);
                        if (part == null)
                            return null;
                        // Rings left with fewer than three vertices are dropped.
                        if (part.Count >= 3)
                        {
                            polygon.AddPart(part);
                            hasPolygonPart = true;
                        }
                    }
                    return hasPolygonPart ? WithinMaxExtent(polygon.ToGeometry()) : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Normalizes a longitude into the range -180 to 180 degrees.
        /// </summary>
        private static double NormalizeLongitude(double lon)
        {
            // The % operator keeps the sign, so 190 gives -170, -200 gives 160 and 370 gives 10.
            // Exactly 180 and -180 are left as they are.
            lon %= 360;
            if (lon > MaxBrcLonSpanDegrees)
                lon -= 360;
            else if (lon < -MaxBrcLonSpanDegrees)
                lon += 360;
            return lon;
        }

        /// <summary>
        /// Builds a polygon (ring) or line part from a GeoJSON [lon, lat] position array,
        /// dropping vertices that lie far from both neighbours as spikes. Returns null
        /// when consecutive kept vertices jump more than 180 degrees of longitude.
        /// </summary>
        private static List<MapPoint> ToCleanMapPoints(JsonArray positions, bool isRing, SpatialReference sr)
        {
            // Positions with fewer than two numbers are skipped, and any third value such as
            // altitude is ignored. A non-numeric coordinate throws, and the caller then skips the
            // feature.
            var coords = new List<(double lon, double lat)>();
            foreach (JsonArray position in positions.OfType<JsonArray>())
            {
                if (position.Count < 2)
                    continue;
                coords.Add((NormalizeLongitude(position[0].GetValue<double>()), position[1].GetValue<double>()));
            }

            // A ring may be serialized with its closing vertex repeated; drop it before
            // the edge checks so the closure edge is never judged twice.
            if (isRing && coords.Count > 1)
            {
                (double lon, double lat) first = coords[0];
                (double lon, double lat) last = coords[coords.Count - 1];
                if (first.lon == last.lon && first.lat == last.lat)
                    coords.RemoveAt(coords.Count - 1);
            }

            int count = coords.Count;
            var result = new List<MapPoint>(count);
            double? previousLon = null;
            for (int i = 0; i < count; i++)
            {
                (double lon, double lat) current = coords[i];
                // Lines or rings with fewer than three coordinates skip the spike test and keep
                // every vertex.
                if (count >= 3)
                {
                    // An interior vertex this far from BOTH edges is a spike: drop it from
                    // this feature only. Endpoints keep a one-sided check (their missing
                    // neighbour reads as infinitely far away), and the extent check
                    // rejects anything bad that survives the spikes.
                    bool hasPrev = isRing || i > 0;
                    // A ring wraps around with modulo, so its first vertex's previous neighbour is
                    // its last vertex. An open line's endpoints count their missing side as far.
                    bool hasNext = isRing || i < count - 1;
                    bool farPrev = !hasPrev || IsFar(current, coords[(i - 1 + count) % count]);
                    bool farNext = !hasNext || IsFar(current, coords[(i + 1) % count]);
                    // For example, in the line (10,50), (10.001,50), (30,50), (10.002,50) the
                    // vertex at longitude 30 is over 5 degrees from both neighbours and is
                    // dropped. Neighbours are always the original coordinates, even when a
                    // neighbour was dropped itself.
                    if (farPrev && farNext)
                        continue;
                }
                // Compared against the last kept vertex. Longitudes 179.9 and -179.9 differ by
                // 359.8, so the whole feature is rejected.
                if (previousLon.HasValue && Math.Abs(current.lon - previousLon.Value) > MaxBrcLonSpanDegrees)
                    return null;  // a longitude jump wider than half the globe condemns the feature
                previousLon = current.lon;
                result.Add(MapPointBuilderEx.CreateMapPoint(current.lon, current.lat, sr));
            }
            return result;
        }

        /// <summary>
        /// Far means more than 5 degrees apart on either axis alone; the two differences are not
        /// combined.
        /// </summary>
        private static bool IsFar((double lon, double lat) a, (double lon, double lat) b)
        {
            return Math.Abs(a.lon - b.lon) > MaxBrcVertexStepDegrees || Math.Abs(a.lat - b.lat) > MaxBrcVertexStepDegrees;
        }

        /// <summary>
        /// Rejects any feature whose bounds are continent-scale or beyond. Real roads and
        /// buildings are metres across; anything over a few degrees in either direction
        /// is an unreliable coordinate.
        /// </summary>
        private static Geometry WithinMaxExtent(Geometry geometry)
        {
            // The limit is strict: an extent exactly 5 degrees wide passes, and one 5.1 degrees
            // wide returns null.
            if (geometry?.Extent != null &&
                (geometry.Extent.Width > MaxBrcExtentDegrees || geometry.Extent.Height > MaxBrcExtentDegrees))
                return null;
            return geometry;
        }

        private static List<MapPoint> ToMapPoints(JsonArray positions, SpatialReference sr)
        {
            // Positions with fewer than two numbers are left out; longitudes are used as given,
            // with no normalizing or spike check.
            return positions.OfType<JsonArray>().Select(p => ToMapPoint(p, sr)).Where(p => p != null).ToList();
        }

        private static MapPoint ToMapPoint(JsonArray position, SpatialReference sr)
        {
            if (position.Count < 2)
                return null;
            return MapPointBuilderEx.CreateMapPoint(position[0].GetValue<double>(), position[1].GetValue<double>(), sr);
        }

        /// <summary>
        /// A pre-window bucket, the five UTC calendar months before the current one and
        /// a bucket for the current month. Returned labels match the renderer classes.
        /// </summary>
        private static string[] GetBrcMonthLabels(DateTime nowUtc)
        {
            // With the current UTC month called M, the labels are "before M-5", M-5, M-4, M-3,
            // M-2, M-1 and "since M", each month written as yyyy-MM. That makes seven labels,
            // matching the seven colours per type.
            DateTime currentMonth = new DateTime(nowUtc.Year, nowUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime oldest = currentMonth.AddMonths(-BrcMonthClasses);
            return new[] {
                $"before {oldest.ToString("yyyy-MM", CultureInfo.InvariantCulture)}",
                oldest.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                oldest.AddMonths(1).ToString("yyyy-MM", CultureInfo.InvariantCulture),
                oldest.AddMonths(2).ToString("yyyy-MM", CultureInfo.InvariantCulture),
                oldest.AddMonths(3).ToString("yyyy-MM", CultureInfo.InvariantCulture),
                oldest.AddMonths(4).ToString("yyyy-MM", CultureInfo.InvariantCulture),
                $"since {oldest.AddMonths(BrcMonthClasses).ToString("yyyy-MM", CultureInfo.InvariantCulture)}"
            };
        }

        /// <summary>
        /// Counts whole calendar months from the oldest labelled month, ignoring the day. A date
        /// before it gives 0, dates in M-5 to M-1 give 1 to 5, and the current month or any later
        /// date gives 6. For example, a change in M-2 gives a difference of 3 and index 4.
        /// </summary>
        private static int GetBrcMonthIndex(DateTime changeDate, DateTime nowUtc)
        {
            DateTime currentMonth = new DateTime(nowUtc.Year, nowUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime oldest = currentMonth.AddMonths(-BrcMonthClasses);
            int monthDifference = (changeDate.Year - oldest.Year) * 12 + changeDate.Month - oldest.Month;
            return monthDifference < 0 ? 0 : Math.Min(monthDifference, BrcMonthClasses) + 1;
        }

        /// <summary>
        /// Any feature that gets no type and month category is stored as "Other".
        /// </summary>
        private static string GetBrcCategory(JsonObject properties, DateTime nowUtc)
        {
            return GetBrcTypeMonthCategory(properties, nowUtc) ?? BrcOtherLabel;
        }

        /// <summary>
        /// Category rules: "Buildings ..." when feature_type contains "build", "Roads ..."
        /// when it contains "road", followed by the month class of change_date. Any other
        /// type, or a missing or unparseable date, returns null.
        /// </summary>
        private static string GetBrcTypeMonthCategory(JsonObject properties, DateTime nowUtc)
        {
            if (properties == null)
                return null;
            string featureTypeText = properties.TryGetPropertyValue(BrcFeatureTypeKey, out JsonNode typeNode)
                ? ConvertBrcValue(typeNode, FieldType.String) as string : null;
            string prefix = featureTypeText == null ? null
                : featureTypeText.IndexOf("build", StringComparison.OrdinalIgnoreCase) >= 0 ? BrcBuildingsLabel
                : featureTypeText.IndexOf("road", StringComparison.OrdinalIgnoreCase) >= 0 ? BrcRoadsLabel
                : null;
            if (prefix == null)
                return null;
            if (!properties.TryGetPropertyValue(BrcChangeDateKey, out JsonNode dateNode)
                || !(ConvertBrcValue(dateNode, FieldType.Date) is DateTime changeDate))
                return null;
            return prefix + " " + GetBrcMonthLabels(nowUtc)[GetBrcMonthIndex(changeDate, nowUtc)];
        }

        #region BRC Category symbology

        /// <summary>
        /// Builds fourteen classes, seven months for each of the two types, plus an Other class
        /// when requested. Class values are exact strings like those GetBrcTypeMonthCategory writes
        /// to the category field. Month index i takes colours[i], so monthLabels must not be longer
        /// than the colour arrays. With UseDefaultSymbol false, category values that match no class
        /// are not drawn.
        /// </summary>
        private static CIMUniqueValueRenderer BuildBRCVectorsRenderer(GeometryType geometryType, string[] monthLabels, bool includeOther)
        {
            var classes = new List<CIMUniqueValueClass>();

            foreach ((string prefix, (byte, byte, byte)[] colors) in new[] {
                (BrcBuildingsLabel, BrcBuildingColors),
                (BrcRoadsLabel, BrcRoadColors)
            })
            {
                for (int month = 0; month < monthLabels.Length; month++)
                {
                    string category = prefix + " " + monthLabels[month];
                    classes.Add(new CIMUniqueValueClass
                    {
                        Label = category,
                        Editable = false,
                        Visible = true,
                        Values = new[] { new CIMUniqueValue { FieldValues = new[] { category } } },
                        Symbol = BrcSymbol(geometryType, colors[month])
                    });
                }
            }

            if (includeOther)
            {
                classes.Add(new CIMUniqueValueClass
                {
                    Label = BrcOtherLabel,
                    Editable = false,
                    Visible = true,
                    Values = new[] { new CIMUniqueValue { FieldValues = new[] { BrcOtherLabel } } },
                    Symbol = BrcSymbol(geometryType, BrcOtherColor)
                });
            }

            return new CIMUniqueValueRenderer
            {
                Fields = new[] { BrcCategoryField },
                UseDefaultSymbol = false,
                Groups = new[]
                {
                    new CIMUniqueValueGroup
                    {
                        Heading = string.Empty,
                        Classes = classes.ToArray()
                    }
                }
            };
        }

        /// <summary>
        /// The colour's alpha is 100 for points, lines and polygon outlines. Polygon fills use
        /// alpha 30, so overlapping changes and the basemap stay visible under them.
        /// </summary>
        private static CIMSymbolReference BrcSymbol(GeometryType geometryType, (byte, byte, byte) rgb)
        {
            CIMColor color = ColorFactory.Instance.CreateRGBColor(rgb.Item1, rgb.Item2, rgb.Item3, 100);
            CIMSymbol symbol;
            switch (geometryType)
            {
                case GeometryType.Point:
                case GeometryType.Multipoint:
                    symbol = SymbolFactory.Instance.ConstructPointSymbol(color, 6, SimpleMarkerStyle.Circle);
                    break;
                case GeometryType.Polyline:
                    symbol = SymbolFactory.Instance.ConstructLineSymbol(color, 2, SimpleLineStyle.Solid);
                    break;
                default:
                    symbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.CreateRGBColor(rgb.Item1, rgb.Item2, rgb.Item3, 30), SimpleFillStyle.Solid, SymbolFactory.Instance.ConstructStroke(color, 2, SimpleLineStyle.Solid));
                    break;
            }
            return symbol.MakeSymbolReference();
        }

        /// <summary>
        /// Creates the group layer when it is missing and adds the vectors layer at index 0, the
        /// top of the group. An existing layer keeps its renderer when its first class label
        /// matches the current oldest month and its last class is Other exactly when includeOther
        /// is true. A month rollover, or Other appearing or disappearing, rebuilds the renderer.
        /// </summary>
        private static async Task AddBRCVectorsLayer(GeometryType geometryType, string[] monthLabels, bool includeOther)
        {
            await QueuedTask.Run(() =>
            {
                GroupLayer groupLayer = VividCustomControlViewModel.GetVividGroupLayer(GroupLayerName) ?? Module1.CreateGroupLayer(GroupLayerName);
                string expectedMonthLabel = "Buildings " + monthLabels[0];  // the first class label changes when the month window moves
                FeatureLayer layer = groupLayer.GetLayersAsFlattenedList().OfType<FeatureLayer>().FirstOrDefault(l => l.Name == BrcVectorsTitle);
                if (layer != null)
                {
                    CIMUniqueValueClass[] renderedClasses = (layer.GetRenderer() as CIMUniqueValueRenderer)?.Groups?.FirstOrDefault()?.Classes;
                    if (renderedClasses?.FirstOrDefault()?.Label == expectedMonthLabel &&
                        ((renderedClasses.LastOrDefault()?.Label == BrcOtherLabel) == includeOther))
                        return;
                }
                else
                {
                    // The layer's data source is the feature class path inside the default
                    // geodatabase, so it shows whatever rows ReplaceBRCVectorsFeatures last wrote.
                    var layerParams = new FeatureLayerCreationParams(new Uri(Path.Combine(Project.Current.DefaultGeodatabasePath, BrcVectorsFcName)))
                    {
                        Name = BrcVectorsTitle,
                        IsVisible = true,
                        MapMemberIndex = 0
                    };
                    layer = LayerFactory.Instance.CreateLayer<FeatureLayer>(layerParams, groupLayer);
                }
                layer?.SetRenderer(BuildBRCVectorsRenderer(geometryType, monthLabels, includeOther));
            });
        }

        /// <summary>
        /// Removes every BRC Vectors feature layer from the active map.
        /// </summary>
        private static void RemoveBRCVectorsLayer()
        {
            // Searches the whole active map, not only the group layer, and removes every feature
            // layer with the vectors title. With no active map view nothing is removed.
            Map map = MapView.Active?.Map;
            if (map == null)
                return;
            List<FeatureLayer> vectorLayers = map.GetLayersAsFlattenedList()
                .OfType<FeatureLayer>()
                .Where(l => l.Name == BrcVectorsTitle)
                .ToList();
            if (vectorLayers.Any())
                map.RemoveLayers(vectorLayers);
        }

        /// <summary>
        /// True when the camera is effectively unchanged for reload purposes: same
        /// position and same scale within a relative 1e-6 - far below anything a
        /// one-step zoom or a pan can produce, so equality here means nothing moved.
        /// </summary>
        private static bool SameView(Camera a, Camera b)
        {
            if (a == null || b == null)
                return false;
            double tol = Math.Max(Math.Abs(b.Scale), 1.0) * 1e-6;
            return Math.Abs(a.X - b.X) <= tol && Math.Abs(a.Y - b.Y) <= tol && Math.Abs(a.Scale - b.Scale) <= tol;
        }

        #endregion

        /// <summary>
        /// Clears the streaming state and unticks the check box through the backing field, so
        /// BRCDensityLayer does not run and the group layer stays in the map. The property
        /// notification updates bound controls.
        /// </summary>
        public void Refresh()
        {
            UnsubscribeStreaming();
            _isSelectedBRCDensity = false;
            NotifyPropertyChanged(nameof(IsSelectedBRCDensity));
        }
    }
}
