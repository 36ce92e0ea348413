using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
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
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Feature = GeoJSON.Net.Feature.Feature;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;
using Polygon = ArcGIS.Core.Geometry.Polygon;

namespace MelroNor
{
    internal class FootprintsCustomControlViewModel : CustomControl
    {
        private const string Footprints24HourFc = "footprints_24hour";
        private const string Footprints48HourFc = "footprints_48hour";
        private const string Footprints72HourFc = "footprints_72hour";
        private const string Footprints7DayFc = "footprints_7day";
        private const string Footprints30DayFc = "footprints_30day";
        private const string Footprints6MonthFc = "footprints_6month";
        private const string Footprints1YearFc = "footprints_1year";
        private const string ArchiveFootprintsGroup = "Archive Footprints";
        private const string OnlineFootprintsGroup = "Online Footprints";

        private const string Footprints24HourName = "Last 24 Hours";
        private const string Footprints48HourName = "Last 48 Hours";
        private const string Footprints72HourName = "Last 72 Hours";
        private const string Footprints7DayName = "Last 7 Days";
        private const string Footprints30DayName = "Last 30 Days";
        private const string Footprints6MonthName = "Last 6 Months";
        private const string Footprints1YearName = "Last Year";
        private const string AgeCategoryField = "image_age";

        /// <summary>
        /// These are scale denominators. A larger number means zoomed further out, so the 30-day
        /// layer loads only at 1:20,000,000 or closer. Types that map to 0 have no limit.
        /// </summary>
        private const double MinScale7Day = 100000000;
        private const double MinScale30Day = 20000000;
        private const double MinScale6Month = 10000000;
        private const double MinScale1Year = 5000000;

        private const string NoneOption = "None";
        private const string SensorAll = "ALL";

        // Feature class of the footprints currently shown on the map.
        private string _currentFcName;
        // True while the selection is being reset, so the setter doesn't reload.
        private bool _suppressReload;

        // Scale limits enforced for each footprint type
        private static double GetMinScale(string fcName) => fcName switch
        {
            Footprints7DayFc => MinScale7Day,
            Footprints30DayFc => MinScale30Day,
            Footprints6MonthFc => MinScale6Month,
            Footprints1YearFc => MinScale1Year,
            _ => 0
        };

        // Display name of the imagery layer added to the map for each footprint type
        private static string GetLayerDisplayName(string fcName) => fcName switch
        {
            Footprints48HourFc => Footprints48HourName,
            Footprints72HourFc => Footprints72HourName,
            Footprints7DayFc => Footprints7DayName,
            Footprints30DayFc => Footprints30DayName,
            Footprints6MonthFc => Footprints6MonthName,
            Footprints1YearFc => Footprints1YearName,
            _ => Footprints24HourName       // Footprints24HourFc
        };

        // Reads the currently chosen imagery source from
        // the Image Source combobox. The default "Archive Imagery"
        // option is served by the archive discovery API
        // (historical footprints); "Online Imagery" is served by the Maxar
        // Streaming API.
        private enum FootprintSource { Archive, Online }
        /// <summary>
        /// Any value other than "Online Imagery", including null, selects the archive source.
        /// </summary>
        private static FootprintSource GetFootprintSource()
            => string.Equals(ImageryTypeComboBox.ImageryValue, "Online Imagery", StringComparison.OrdinalIgnoreCase)
               ? FootprintSource.Online
               : FootprintSource.Archive;

        // Footprint layers are always organized into an
        // "Archive Footprints" or "Online Footprints" group layer so the active
        // imagery source is visible in the TOC.
        private static string GetFootprintsGroupName(FootprintSource source)
            => source == FootprintSource.Online ? OnlineFootprintsGroup : ArchiveFootprintsGroup;

        // Archive builds key off collect_time_start; the online Maxar Streaming
        // API uses acquisitionDate. Each source computes its date fields from the
        // matching property key so both work off the same age-category renderer.
        private static HashSet<string> GetDateProperties(FootprintSource source)
            => source == FootprintSource.Online ? OnlineDateProperties : DateProperties;

        private static string GetPrimaryDateKey(FootprintSource source)
            => source == FootprintSource.Online ? "acquisitionDate" : "collect_time_start";

        // Online footprints incorporate the colletion name into the image source attribute. 
        // Need to parse it out later to obtain the sensor. 
        private static string GetSensorPropertyKey(FootprintSource source)
            => source == FootprintSource.Online ? "source" : "title";

        // Short, log-friendly tag for which source a request was made against.
        private static string GetSourceLabel(FootprintSource source)
            => source == FootprintSource.Online ? "Online" : "Archive";


        // Archive properties written to Date fields.
        private static readonly HashSet<string> DateProperties = new(StringComparer.OrdinalIgnoreCase)
        {
            "collect_time_start", "collect_time_end"
        };

        // Online (Maxar Streaming API) properties written to Date fields.
        private static readonly HashSet<string> OnlineDateProperties = new(StringComparer.OrdinalIgnoreCase)
        {
            "acquisitionDate"
        };

        /// <summary>
        /// A single shared client serves all page requests, including the ones running at the same
        /// time within a batch.
        /// </summary>
        private static readonly HttpClient FootprintsHttpClient = new();

        /// <summary>
        /// These labels must match the name constants exactly, because TryGetFootprintSelection
        /// switches on them.
        /// </summary>
        public ObservableCollection<string> FootprintOptions { get; } = new ObservableCollection<string>
        {
            "None",
            "Last 24 Hours",
            "Last 48 Hours",
            "Last 72 Hours",
            "Last 7 Days",
            "Last 30 Days",
            "Last 6 Months",
            "Last Year"
        };

        private string _selectedFootprint = "None";
        public FootprintsCustomControlViewModel()
        {
            // Sensor filter options. Index 0 ("ALL") means "no sensor filter";
            // any other option is a specific sensor that must appear somewhere in
            // the feature's title (archive) or source (online) attribute.
            string[] sensorNames = new[]
            {
                SensorAll, "GE01", "WV01", "WV02","WV03_VNIR","WV03_SWIR",
                "LG01", "LG02", "LG03", "LG04", "LG05", "LG06", "WV04"
            };

            SensorOptions = new ObservableCollection<SensorOption>();
            foreach (string name in sensorNames)
                SensorOptions.Add(new SensorOption(name, name == SensorAll, OnSensorToggled));

            Module1.Current.Footprints_cc_vm = this; // Required to allow onLoggedOut to call OnLoggedOut()
        }

        // ---- Sensor filter ----

        public ObservableCollection<SensorOption> SensorOptions { get; }

        // Comma separated list of the checked sensors, used as the trigger label.
        public string SensorSummary
        {
            get
            {
                var selected = GetSelectedSensors();
                // The empty list (no filter) is shown as "ALL".
                return selected.Count == 0 ? SensorAll : string.Join(", ", selected);
            }
        }

        // ---- Live streaming (auto-refresh as the view changes) ----

        private bool _isStreaming;
        public bool IsStreaming
        {
            get => _isStreaming;
            set
            {
                if (_isStreaming == value) return;

                if (value)
                {
                    var choice = MessageBox.Show(
                        "This will update footprints every time you pan or zoom. " +
                        "ArcPro may be slower than normal.\n\nAre you sure you want to enable streaming?",
                        "Stream Footprints",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (choice != MessageBoxResult.Yes)
                    {
                        // Snap the checkbox back to off.
                        NotifyPropertyChanged(nameof(IsStreaming));
                        return;
                    }
                }

                _isStreaming = value;
                NotifyPropertyChanged(nameof(IsStreaming));

                if (_isStreaming)
                {
                    SubscribeStreaming();
                    if (_selectedFootprint != NoneOption)
                    {
                        // Refresh immediately for the current view; later checks
                        // deduplicate by view.
                        _lastStreamCamera = null;
                        // This call is not awaited, so the setter returns while the load
                        // continues.
                        StreamReloadFootprints();
                    }
                }
                else
                {
                    UnsubscribeStreaming();
                }
            }
        }

        // Watches map view camera changes while streaming is on and reloads the
        // footprints once the view has settled (debounced).
        private SubscriptionToken _cameraChangedToken;
        private DispatcherTimer _streamDebounceTimer;
        private bool _streamReloadInProgress;
        private bool _streamReloadPending;
        // The camera state the footprints currently on the map were loaded for.
        private Camera _lastStreamCamera;
        // The zoom scale warning is shown once per "too far out" spell.
        private bool _streamScaleWarningShown;
        private const int StreamDebounceMs = 500;

        private void SubscribeStreaming()
        {
            // ??= keeps repeated enable calls from subscribing to the camera event twice.
            _cameraChangedToken ??= MapViewCameraChangedEvent.Subscribe(OnStreamCameraChanged, false);

            if (_streamDebounceTimer is null)
            {
                _streamDebounceTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(StreamDebounceMs)
                };
                // The timer is created once and reused. UnsubscribeStreaming only stops it.
                _streamDebounceTimer.Tick += OnStreamDebounceTick;
            }
        }

        private void UnsubscribeStreaming()
        {
            if (_cameraChangedToken != null)
            {
                MapViewCameraChangedEvent.Unsubscribe(_cameraChangedToken);
                _cameraChangedToken = null;
            }

            _streamDebounceTimer?.Stop();
            // A reload that is still running finishes, but it does not queue another one after
            // streaming turns off.
            _streamReloadPending = false;
            _streamScaleWarningShown = false;
        }

        private void OnStreamCameraChanged(MapViewCameraChangedEventArgs args)
        {
            // Camera changes in other map views are ignored, because footprints always load for
            // the active view.
            if (!_isStreaming || args.MapView != MapView.Active)
                return;

            // Restart the debounce window on every camera change so a continuous
            // pan/zoom only triggers one reload, after it settles.
            _streamDebounceTimer.Stop();
            _streamDebounceTimer.Start();
        }

        private void OnStreamDebounceTick(object sender, EventArgs e)
        {
            // Stopping the timer makes each settled view trigger one tick only, not a repeating
            // reload every 500 ms.
            _streamDebounceTimer.Stop();

            if (_isStreaming && Module1.LoggedIn)
                StreamReloadFootprints();
        }

        // Reload footprints for the current extent while streaming is on.
        // Errors and "no features" results stay silent so panning never pops up
        // a message box. Zooming out past the layer's limit shows the zoom warning
        // once and skips the reload until the view is back within the limit.
        private async Task StreamReloadFootprints()
        {
            if (!Module1.LoggedIn)
                return;

            // Requests that arrive during a load collapse into a single pending flag, so at most
            // one extra reload follows the current one.
            if (_streamReloadInProgress)
            {
                _streamReloadPending = true;
                return;
            }

            if (_selectedFootprint == NoneOption || MapView.Active == null)
                return;

            if (!TryGetFootprintSelection(_selectedFootprint, out string fcName, out int hours))
                return;

            double minScale = GetMinScale(fcName);
            if (minScale > 0 && MapView.Active.Camera.Scale > minScale)
            {
                if (!_streamScaleWarningShown)
                {
                    _streamScaleWarningShown = true;
                    ShowScaleWarning(GetLayerDisplayName(fcName), minScale);
                }
                // The camera is cleared so that zooming back in reloads, even if the view returns
                // to the last loaded position.
                _lastStreamCamera = null;
                return;
            }
            // The warning is re-armed once the view is within the limit, so the next time the view
            // goes too far out it warns again.
            _streamScaleWarningShown = false;

            // Reload only when the view actually moved.
            Camera camera = MapView.Active.Camera;
            if (SameView(_lastStreamCamera, camera))
                return;
            // The camera is recorded before the await. A camera event that fires during the load
            // then sees this view and is deduplicated against it.
            _lastStreamCamera = camera;

            _streamReloadInProgress = true;
            try
            {
                await LoadFootprints(fcName, hours, silent: true);
            }
            finally
            {
                _streamReloadInProgress = false;
            }

            if (_streamReloadPending)
            {
                _streamReloadPending = false;
                // This call is not awaited. The follow-up reload runs on its own after this method
                // returns.
                StreamReloadFootprints();
            }
        }

        // Called by the Image Source combobox whenever the imagery source
        // changes while streaming is on: the footprints just loaded are for
        // the previous source, so reload against the one showing now.
        public void OnImagerySourceChanged()
        {
            if (!_isStreaming || _selectedFootprint == NoneOption || !Module1.LoggedIn)
                return;

            _lastStreamCamera = null;    // force the reload past dedup
            // The source is read again inside LoadFootprints, so the reload uses the newly chosen
            // source.
            StreamReloadFootprints();
        }

        public void OnLoggedOut()
        {
            // The camera is cleared so that nothing loaded before logout can count as the current
            // view afterwards.
            _lastStreamCamera = null;
            if (_isStreaming)
            {
                _isStreaming = false;
                NotifyPropertyChanged(nameof(IsStreaming));
            }
            UnsubscribeStreaming();
        }

        // True when two cameras describe essentially the same view, with a tiny
        // tolerance to absorb floating point noise from repeated extent queries.
        private static bool SameView(Camera a, Camera b)
        {
            if (a is null || b is null)
                return false;

            // The tolerance scales with the map scale. At 1:50,000 it is 0.05, so position and
            // scale may drift by 0.05 and still count as the same view. Scales below 1 use a floor
            // tolerance of 1e-6.
            double tolerance = Math.Max(Math.Abs(b.Scale), 1) * 1e-6;
            return Math.Abs(a.X - b.X) <= tolerance &&
                   Math.Abs(a.Y - b.Y) <= tolerance &&
                   Math.Abs(a.Scale - b.Scale) <= tolerance;
        }

        private static void ShowScaleWarning(string layerDisplayName, double minScale)
        {
            MessageBox.Show(
                $"The \"{layerDisplayName}\" layer requires you to zoom in to " +
                $"1:{minScale:N0} or closer before loading.\n\nPlease zoom in and try again.",
                "Zoom In Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        public string SelectedFootprint
        {
            get => _selectedFootprint;
            set
            {
                if (_selectedFootprint == value) return;
                _selectedFootprint = value;
                NotifyPropertyChanged(nameof(SelectedFootprint));
                if (!_suppressReload)
                    ApplyFootprintSelection();
            }
        }

        // True while a checkbox change is being reconciled, so we don't loop.
        private bool _updatingSensors;
        // Sensor selection the currently displayed footprints were loaded with.
        private string _appliedSensorKey = "";
        // Imagery source the currently displayed footprints were loaded from.
        private FootprintSource? _appliedSource;

        private void OnSensorToggled(SensorOption option)
        {
            if (_updatingSensors)
                return;

            _updatingSensors = true;
            try
            {
                // Setting IsSelected on other options calls back into this method. The
                // _updatingSensors guard stops those nested calls from doing anything.
                if (option.Name == SensorAll && option.IsSelected)
                {
                    // Checking "ALL" clears every specific sensor.
                    foreach (var other in SensorOptions)
                        if (other.Name != SensorAll)
                            other.IsSelected = false;
                }
                else if (option.Name != SensorAll && option.IsSelected)
                {
                    // Checking a specific sensor turns off "ALL".
                    foreach (var other in SensorOptions)
                        if (other.Name == SensorAll)
                            other.IsSelected = false;
                }

                // Never leave everything unchecked - fall back to "ALL".
                if (SensorOptions.All(o => !o.IsSelected))
                    SensorOptions.First(o => o.Name == SensorAll).IsSelected = true;
            }
            finally
            {
                _updatingSensors = false;
            }

            NotifyPropertyChanged(nameof(SensorSummary));
        }

        // Committed from the view when the sensor popup closes (the selection is
        // otherwise only recorded in the checkboxes until the popup closes).
        public void OnSensorSelectionCommitted()
        {
            // Nothing to refresh (no footprint choice yet, or a load is in flight).
            if (_suppressReload || _selectedFootprint == NoneOption)
                return;

            // SensorKey is "" when ALL is checked and, for example, "GE01|WV02" otherwise. An
            // unchanged set therefore does no work.
            if (SensorKey() == _appliedSensorKey)
                return;

            ApplyFootprintSelection();
        }

        // Committed from the view when the footprint dropdown closes, so the
        // extent-based query picks up the CURRENT map extent - including after
        // zooming, which changes the extent without changing the chosen radio.
        public void OnFootprintReselected()
        {
            // Nothing to refresh (no footprints chosen yet, or a load is in flight).
            if (_suppressReload || _selectedFootprint == NoneOption || MapView.Active == null)
            {
                return;
            }

            // Skip the reload only when the imagery source is unchanged and the
            // view is still exactly where the footprints were loaded.
            if ((!_appliedSource.HasValue || _appliedSource.Value == GetFootprintSource()) &&
                SameView(_lastStreamCamera, MapView.Active.Camera))
            {
                return;
            }

            ApplyFootprintSelection();
        }

        private List<string> GetSelectedSensors()
        {
            // When "ALL" is checked, the empty result means no filter, even if other boxes were
            // somehow left checked.
            var allOption = SensorOptions.FirstOrDefault(o => o.Name == SensorAll);
            if (allOption != null && allOption.IsSelected)
                return new List<string>();

            return SensorOptions.Where(o => o.IsSelected).Select(o => o.Name).ToList();
        }

        private string SensorKey() => string.Join("|", GetSelectedSensors());

        private async Task ApplyFootprintSelection()
        {
            // The previous layer is removed before any early return, so choosing "None" clears the
            // map.
            if (!string.IsNullOrEmpty(_currentFcName))
            {
                await RemoveFootprints(_currentFcName);
                _currentFcName = null;
            }

            if (_selectedFootprint == NoneOption)
                return;

            if (_isStreaming)
            {
                // A new date window or sensor set counts as a new load even when the view has not
                // moved.
                _lastStreamCamera = null;       // force a reload for the new date window
                _streamScaleWarningShown = false;
                await StreamReloadFootprints();
                return;
            }

            if (TryGetFootprintSelection(_selectedFootprint, out string fcName, out int hours))
                await LoadFootprints(fcName, hours);
        }

        // Maps the chosen radio label to its footprint feature class and the
        // imagery date window (in hours) the query covers.
        private static bool TryGetFootprintSelection(string label, out string fcName, out int hours)
        {
            switch (label)
            {
                case Footprints24HourName:
                    fcName = Footprints24HourFc; hours = 24; return true;
                case Footprints48HourName:
                    fcName = Footprints48HourFc; hours = 48; return true;
                case Footprints72HourName:
                    fcName = Footprints72HourFc; hours = 72; return true;
                case Footprints7DayName:
                    fcName = Footprints7DayFc; hours = 168; return true; // 7 days
                case Footprints30DayName:
                    fcName = Footprints30DayFc; hours = 720; return true; // 30 days
                case Footprints6MonthName:
                    fcName = Footprints6MonthFc; hours = 4380; return true; // about 6 months
                case Footprints1YearName:
                    fcName = Footprints1YearFc; hours = 8760; return true; // 365 days
                default:
                    fcName = null; hours = 0; return false;
            }
        }

        // Maxar discovery/search caps each page at 100 features (`limit`), so we
        // expand coverage by requesting successive pages until a page comes back
        // short (the last one) instead of relying on a single request. Multiple
        // pages are fetched in parallel (up to PageBatchSize at a time) and the
        // batch stops at the first short page - see FetchFeatures.
        //
        // Archive: at most MaxFeatures features. Online: OnlinePageSize
        // features per page, at most 10 pages (see FetchOnlineFeatures).
        private const int PageSize = 100;
        private const int MaxFeatures = 10000;

        // Online source only: features requested per WFS page.
        private const int OnlinePageSize = 1000;
        // How many pages of each search are requested at once. Concurrent
        // requests cut the wall-clock wait.
        private const int PageBatchSize = 8;
        // A jump in longitude larger than this between consecutive vertices is
        // treated as an antimeridian-wrap artifact and the footprint is dropped
        // (see BuildPolygon).
        private const double MaxFootprintLonSpanDegrees = 180.0;
        // Footprints wider or taller than this are dropped as bad geometry.
        private const double MaxFootprintExtentDegrees = 5.0;
        // A footprint vertex more than this far (in degrees) from both of its
        // neighbours is a spike and is left out of the ring.
        private const double MaxFootprintVertexStepDegrees = 5.0;

        private async Task LoadFootprints(string fcName, int hours, bool silent = false)
        {
            if (!Module1.LoggedIn)
                return;

            var source = GetFootprintSource();
            string apiToken = LogInWindowViewModel.ApiStreamToken;
            string baseUrl = LogInWindowViewModel.BaseURL;
            if (string.IsNullOrEmpty(apiToken) || string.IsNullOrEmpty(baseUrl) || MapView.Active == null)
            {
                if (!silent)
                {
                    ShowError("Log in and open a map before loading footprints.", "Footprints");
                    ResetSelection();
                }
                return;
            }

            // Enforce the per-layer scale limit before showing the loading indicator.
            double minScale = GetMinScale(fcName);
            // A view zoomed out beyond the limit returns before any network call or dialog. In
            // silent mode the selection is left unchanged.
            if (minScale > 0 && MapView.Active.Camera.Scale > minScale)
            {
                if (!silent)
                {
                    ShowScaleWarning(GetLayerDisplayName(fcName), minScale);
                    ResetSelection();
                }
                return;
            }

            ProgressDialog progressDialog = null;
            try
            {
                progressDialog = new ProgressDialog($"Loading {GetLayerDisplayName(fcName)} {GetSourceLabel(source)} Footprints, please wait...", false);
                progressDialog.Show();

                FeatureCollection featureCollection;
                if (source == FootprintSource.Online)
                {
                    // The streaming wfs endpoint wants lat,lon in the bbox
                    // (latLonOrder = true).
                    string onlineBbox = await GetExtentBbox(latLonOrder: true);
                    featureCollection = await FetchOnlineFeatures(baseUrl, apiToken, onlineBbox, silent);
                }
                else
                {
                    string bboxFilter = await GetExtentBbox();
                    featureCollection = await FetchFeatures(baseUrl, apiToken, bboxFilter, hours, silent);
                }

                if (featureCollection == null)
                {
                    if (!silent)
                        ResetSelection();
                    return;
                }

                // Sensor filter: keep only footprints that reference one of the
                // selected sensors; "ALL" returns everything. InTrack Stereo
                // collects are dropped for both sources.
                var sensors = GetSelectedSensors();
                // The query is lazy. The online window filter and the ToList below decide when the
                // filters actually run.
                var matched = featureCollection.Features?
                    .Where(f => f != null
                        && !IsInTrackStereo(f)
                        && MatchesSensor(f, sensors, source));

                // Online only: trim to the same date window the archive request
                // uses, and skip derivative products.
                if (source == FootprintSource.Online && matched != null)
                {
                    // FilterByWindow is an iterator, so the date check runs during the ToList
                    // below.
                    matched = FilterByWindow(matched.Where(f => !IsVividProduct(f)), hours);
                }

                var footprints = matched?.ToList();

                if (footprints == null || footprints.Count == 0)
                {
                    if (silent)
                    {
                        // No imagery in the current extent while streaming is on -
                        // drop any existing footprints and stay silent so panning
                        // around empty areas doesn't keep popping up a message box.
                        await RemoveFootprints(fcName);
                        _currentFcName = null;
                        return;
                    }

                    string sensorNote = sensors.Count == 0 ? string.Empty : $" for sensor(s) {string.Join(", ", sensors)}";
                    ShowError($"No footprints were found in the current extent for the last {hours} hours{sensorNote}.", "Footprints");
                    ResetSelection();
                    return;
                }


                // Build the list of attributes (fields) from the union of every
                // feature's properties so the new feature class captures the full
                // imagery attribute.
                var fieldMap = BuildFieldMap(footprints, source);

                // Drop a previously added/populated layer before rebuilding it.
                await RemoveFootprintsLayer(fcName);

                // If the schema build fails, nothing is populated or added. The earlier layer has
                // already been removed.
                if (!await CreateFootprintsFeatureClass(fcName, fieldMap))
                {
                    if (!silent)
                        ResetSelection();
                    return;
                }

                await PopulateFootprintsFeatureClass(fcName, footprints, fieldMap, source);
                await AddFootprintsLayerToMap(fcName, GetFootprintsGroupName(source));

                _currentFcName = fcName;
                // The sensor key, source and camera are recorded only after a successful load. The
                // commit and reselect handlers compare against these values to skip reloads that
                // would change nothing.
                _appliedSensorKey = SensorKey();
                _appliedSource = source;
                // This lets a later dropdown close with an unmoved view skip the reload, even when
                // streaming is off. A streaming load keeps the camera StreamReloadFootprints recorded
                // for it, so a reload forced or a view moved during the load still follows it.
                if (!silent)
                    _lastStreamCamera = MapView.Active?.Camera;
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    ShowError("Unable to load footprints. Error: \n" + ex.Message, "Footprints");
                    ResetSelection();
                }
            }
            finally
            {
                // The dialog is hidden on every exit path, including the early returns inside the
                // try.
                progressDialog?.Hide();
            }
        }

        private async Task RemoveFootprints(string fcName)
        {
            try
            {
                if (MapView.Active == null)
                    return;

                await RemoveFootprintsLayer(fcName);
            }
            catch (Exception ex)
            {
                ShowError("Unable to remove footprints. Error: \n" + ex.Message, "Footprints");
            }
        }

        // Returns the active map extent as a "bbox=minX,minY,maxX,maxY" query-string
        // fragment in WGS84. By default the order is correct
        // for the archive discovery API, which wants lon,lat.
        // The online Maxar Streaming wfs endpoint wants lat,lon (latLonOrder = true).
        private static async Task<string> GetExtentBbox(bool latLonOrder = false)
        {
            return await QueuedTask.Run(() =>
            {
                var wgs84 = SpatialReferenceBuilder.CreateSpatialReference(4326);
                // The extent is projected to WGS84 whatever the map's spatial reference is,
                // because both services take degrees.
                var extent = (Envelope)GeometryEngine.Instance.Project(MapView.Active.Extent, wgs84);
                // Written in the invariant culture, so the bbox numbers always use '.' as the
                // separator and '-' as the minus sign.
                string xMin = extent.XMin.ToString(CultureInfo.InvariantCulture);
                string yMin = extent.YMin.ToString(CultureInfo.InvariantCulture);
                string xMax = extent.XMax.ToString(CultureInfo.InvariantCulture);
                string yMax = extent.YMax.ToString(CultureInfo.InvariantCulture);
                if (latLonOrder)
                    return $"bbox={yMin},{xMin},{yMax},{xMax}";
                return $"bbox={xMin},{yMin},{xMax},{yMax}";
            });
        }

        // Builds the Maxar data search discovery request, limited to imagery
        // whose datetime range intersects the last `hours` ending now. GeoJSON
        // is the API's default response format.
        private static string BuildDiscoveryUrl(string baseUrl, string apiToken, string bbox, int hours, int page)
        {
            DateTime utcNow = DateTime.UtcNow;
            DateTime utcStart = utcNow.AddHours(-hours);
            // The interval is written oldest/newest. With hours = 24 and now at 12:00 UTC, the
            // range runs from 12:00 the previous day to 12:00 today.
            string start = utcStart.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            string end = utcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            // The API key is passed in the query string. The bbox value already carries its own
            // "bbox=" prefix.
            return $"{baseUrl}/discovery/v1/search?" +
                   $"&collections=imagery" +
                   $"&limit={PageSize}" +
                   $"&page={page}" +
                   $"&datetime={start}/{end}" +
                   $"&dorlavan_api_key={apiToken}" +
                   $"&{bbox}";
        }

        // Requests pages until one comes back short, signalling the end of the
        // features matching the filter instead of assuming a single page covers
        // everything (see PageSize). Pages are requested in batches of
        // PageBatchSize; merging stops at the first short or failed page but
        // keeps the pages before it.
        private static async Task<FeatureCollection> FetchFeatures(string baseUrl, string apiToken, string bbox, int hours, bool silent)
        {
            FeatureCollection aggregate = null;
            // This works out to 10000 / 100 = 100 pages. Batches start at pages 1, 9, 17 and so
            // on, and the last batch starts at page 97.
            int maxPages = MaxFeatures / PageSize;       // never request more than the documented cap
            bool done = false;

            for (int firstPage = 1; firstPage <= maxPages && !done; firstPage += PageBatchSize)
            {
                // This caps the final batch so no page past maxPages is requested. For the batch
                // starting at page 97, Min(8, 100 - 97 + 1) gives 4, so pages 97 to 100 are
                // requested.
                int batch = Math.Min(PageBatchSize, maxPages - firstPage + 1);
                var pending = new Task<FeatureCollection>[batch];
                for (int i = 0; i < batch; i++)
                {
                    string apiCall = BuildDiscoveryUrl(baseUrl, apiToken, bbox, hours, firstPage + i);
                    pending[i] = FetchFeaturePage(apiCall, silent, includeCollection: true);
                }

                // WhenAll preserves the order of its input, so merging in array
                // order keeps the features sorted by page just like a sequential loop.
                FeatureCollection[] pages = await Task.WhenAll(pending);

                foreach (FeatureCollection page in pages)
                {
                    // FetchFeaturePage returns null on an error status, so this stops the whole
                    // search, including the remaining batches.
                    if (page == null)
                    {
                        done = true; // a call failed - keep what we already have
                        break;
                    }

                    int count = page.Features?.Count ?? 0;
                    if (aggregate == null)
                    {
                        // The first page object becomes the aggregate, and later pages are
                        // appended to its Features list. A null page therefore keeps only the
                        // pages merged before it.
                        aggregate = page;
                    }
                    else if (count > 0)
                    {
                        aggregate.Features.AddRange(page.Features);
                    }

                    // A page with fewer features than `limit` is the last one.
                    if (count < PageSize)
                    {
                        done = true;
                        break;
                    }
                }
            }

            return aggregate;
        }

        // Fetches one page and deserializes its GeoJSON body. Returns null when
        // the service answers with an error status, which is shown unless silent.
        private static async Task<FeatureCollection> FetchFeaturePage(string apiCall, bool silent,
                                                                      bool includeCollection = false)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, apiCall);
            HttpResponseMessage response = await FootprintsHttpClient.SendAsync(request);

            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                if (!silent)
                    ShowError("Unable to get footprints in extent. Error: \n" + ex.Message, "Footprints");
                return null;
            }

            string content = await response.Content.ReadAsStringAsync();

            if (includeCollection)
            {
                return DeserializeWithCollection(content);
            }

            return JsonConvert.DeserializeObject<FeatureCollection>(content);
        }

        // Deserializes the archive discovery GeoJSON, copying each feature's
        // top-level "collection" member into its properties when it is not null
        // and the properties have no "collection" entry, so the collection
        // attribute gets populated.
        private static FeatureCollection DeserializeWithCollection(string json)
        {
            JObject root = JObject.Parse(json);

            if (root["features"] is JArray features)
            {
                foreach (JToken feature in features)
                {
                    // This only fills in a missing "collection" property. A "collection" property
                    // that is already present is left unchanged.
                    JToken collection = feature["collection"];
                    if (collection == null || collection.Type == JTokenType.Null)
                        continue;

                    if (feature["properties"] is JObject properties
                        && properties["collection"] == null)
                    {
                        properties["collection"] = collection;
                    }
                }
            }

            return root.ToObject<FeatureCollection>();
        }

        // Online source only: the Maxar Streaming API returns at most
        // OnlinePageSize features per WFS response. Request pages in parallel until one
        // comes back short, mirroring FetchFeatures for the archive source.
        private static async Task<FeatureCollection> FetchOnlineFeatures(string baseUrl, string apiToken, string bbox, bool silent)
        {
            FeatureCollection aggregate = null;
            int maxPages = 10;       // never request more than 10 pages
            bool done = false;

            for (int firstPage = 0; firstPage < maxPages && !done; firstPage += PageBatchSize)
            {
                // Online pages are numbered from 0. With 10 pages and batches of 8, the first
                // batch fetches pages 0 to 7 and the second fetches 8 and 9.
                int batch = Math.Min(PageBatchSize, maxPages - firstPage);
                var pending = new Task<FeatureCollection>[batch];
                for (int i = 0; i < batch; i++)
                {
                    // The WFS pages by record offset, not by page number. Page 3 starts at record
                    // 3 * 1000 = 3000.
                    string apiCall = BuildOnlineUrl(baseUrl, apiToken, bbox, (firstPage + i) * OnlinePageSize);
                    pending[i] = FetchFeaturePage(apiCall, silent);
                }

                // WhenAll preserves the input order, so merging in array order
                // keeps the features sorted by page - same as a sequential loop.
                FeatureCollection[] pages = await Task.WhenAll(pending);

                foreach (FeatureCollection page in pages)
                {
                    if (page == null)
                    {
                        done = true; // a call failed - keep what we already have
                        break;
                    }

                    int count = page.Features?.Count ?? 0;
                    if (aggregate == null)
                    {
                        aggregate = page;
                    }
                    else if (count > 0)
                    {
                        aggregate.Features.AddRange(page.Features);
                    }

                    // A page with fewer features than the limit is the last one.
                    if (count < OnlinePageSize)
                    {
                        done = true;
                        break;
                    }
                }
            }
            return aggregate;
        }

        // Maxar Streaming API equivalent of BuildDiscoveryUrl. It carries no date
        // window; FilterByWindow trims the results locally instead.
        private static string BuildOnlineUrl(string baseUrl, string apiToken, string bbox, int startIndex)
        {
            return $"{baseUrl}/streaming/v1/ogc/wfs" +
                   $"?service=WFS&request=GetFeature&version=2.0.0" +
                   $"&typename=Dorlavan:FinishedFeature" +
                   $"&outputFormat=application/json" +
                   $"&count={OnlinePageSize}" +
                   $"&startIndex={startIndex}" +
                   $"&dorlavan_api_key={apiToken}" +
                   $"&{bbox}";
        }

        // The WFS bbox only filters geometry, so keep only features whose
        // acquisitionDate falls inside the window - the same trim the archive
        // discovery API does server-side.
        private static IEnumerable<Feature> FilterByWindow(
            IEnumerable<Feature> features, int hours)
        {
            // Features without acquisitionDate, or with a date that cannot be parsed, are dropped
            // rather than kept.
            DateTime cutoff = DateTime.UtcNow.AddHours(-hours);

            foreach (var feature in features)
            {
                if (feature.Properties == null ||
                    !feature.Properties.TryGetValue("acquisitionDate", out object raw))
                {
                    continue;
                }

                // The cutoff is inclusive. For the 72-hour option, an image acquired exactly 72
                // hours ago is kept.
                if (ConvertToDate(raw) is DateTime acquired && acquired >= cutoff)
                    yield return feature;
            }
        }

        // The Maxar WFS includes derivative "Vivid" product footprints
        // (e.g. "Image 10400100DE4BCD00 - satellite imagery data product (Vivid)")
        // alongside the source imagery; drop those locally.
        private static bool IsVividProduct(Feature feature)
        {
            return feature.Properties != null &&
                   feature.Properties.TryGetValue("legacyIdentifier", out object title) &&
                   title != null &&
                   title.ToString().IndexOf("Vivid", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Drops InTrack Stereo collects, recognized by "InTrack Stereo" in
        // the feature's title.
        private static bool IsInTrackStereo(Feature feature)
        {
            return feature.Properties != null &&
                   feature.Properties.TryGetValue("title", out object title) &&
                   title != null &&
                   title.ToString().IndexOf("InTrack Stereo", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // True when the feature references any chosen sensor somewhere in its
        // sensor string. No sensors selected means no filtering.
        //
        // Each data source spells the sensor differently, so the match is
        // source-aware: archive features carry it in "title", online features
        // in "source". The match is a case-insensitive search for the sensor
        // name in that value.
        private static bool MatchesSensor(Feature feature, List<string> sensors, FootprintSource source)
        {
            // An empty list is what GetSelectedSensors returns when "ALL" is checked.
            if (sensors == null || sensors.Count == 0)
                return true;

            // With a real filter active, a feature without properties cannot be matched and is
            // dropped.
            if (feature.Properties == null)
                return false;

            string sourceKey = GetSensorPropertyKey(source);
            string sourceValue = feature.Properties.TryGetValue(sourceKey, out var raw)
                ? raw?.ToString()
                : null;

            foreach (string sensor in sensors)
            {
                // WV03 VNIR/SWIR are addressed by their own name, so handle them
                // before the generic prefix match below would blur them.
                if (sensor.StartsWith("WV03_", StringComparison.OrdinalIgnoreCase))
                {
                    if (source == FootprintSource.Archive)
                    {
                        // Archive names the WV03 product in its collection,
                        // so match the exact collection name.
                        if (feature.Properties.TryGetValue("collection", out var collection) &&
                            collection != null &&
                            string.Equals(collection.ToString(), sensor.Replace('_', '-'), StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    else
                    {
                        // Online imagery only matches WV03_VNIR, on any
                        // source value that mentions WV03.
                        if (string.Equals(sensor, "WV03_VNIR", StringComparison.OrdinalIgnoreCase) &&
                            sourceValue != null &&
                            sourceValue.IndexOf("WV03", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                    continue;
                }

                // Generic match: accept the sensor name (up to any "_")
                // appearing anywhere in the value.
                if (sourceValue != null &&
                    sourceValue.IndexOf(sensor.Split('_')[0], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        // Builds the feature class fields from the union of the features'
        // properties, with sanitized, unique field names and inferred types.
        private static List<FootprintFieldInfo> BuildFieldMap(
            List<Feature> features, FootprintSource source)
        {
            var propertyKeys = new List<string>();
            var seen = new HashSet<string>();

            foreach (var feature in features)
            {
                if (feature.Properties == null) continue;
                foreach (string key in feature.Properties.Keys)
                {
                    // The HashSet only removes duplicates, while the list keeps the order in which
                    // keys first appeared across features. That order is the column order
                    // ReorderFieldMap starts from.
                    if (seen.Add(key))
                        propertyKeys.Add(key);
                }
            }

            var dateProperties = GetDateProperties(source);
            var numericKeys = DetermineNumericKeys(features, dateProperties);

            var fieldMap = new List<FootprintFieldInfo>();
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Fields can't use these reserved words (case-insensitive). If a
            // source property sanitizes to one of them it gets an "f_" prefix.
            var reservedWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "OBJECTID", "SHAPE", "SHAPE_LENGTH", "SHAPE_AREA", "FID",
                "ADD", "ALTER", "AND", "AS", "ASC", "BETWEEN", "BY", "COLUMN", "CREATE",
                "DATE", "DATETIME", "DELETE", "DESC", "DROP", "EXISTS", "FOR", "FROM",
                "GROUP", "HAVING", "IN", "INSERT", "INTO", "IS", "LIKE", "NOT", "NULL",
                "OR", "ORDER", "SELECT", "SET", "TABLE", "TIME", "TIMESTAMP", "UPDATE",
                "USER", "VALUES", "WHERE", "ZONE"
            };

            foreach (string key in propertyKeys)
            {
                // Source properties not kept as fields.
                if (string.Equals(key, "datetime", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(key, "associations", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(key, "rasterType", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The archive "title" holds the image identifier; it is stored
                // in an "image_identifier" field.
                string sanitized = string.Equals(key, "title", StringComparison.OrdinalIgnoreCase)
                    ? "image_identifier"
                    : SanitizeFieldName(key);

                // Reserved names are checked after sanitizing. A "date" property becomes "f_date",
                // and "Shape" becomes "f_Shape".
                if (reservedWords.Contains(sanitized))
                    sanitized = "f_" + sanitized;

                string baseName = sanitized;
                int suffix = 1;
                // Collisions are compared case-insensitively. A second key that sanitizes to "gsd"
                // becomes "gsd_1", and a third becomes "gsd_2".
                while (usedNames.Contains(sanitized))
                    sanitized = baseName + "_" + (suffix++);

                usedNames.Add(sanitized);

                FieldType fieldType;
                // Date typing wins over numeric typing, so a date property that happens to hold
                // numbers still gets a Date field.
                if (dateProperties.Contains(key))
                    fieldType = FieldType.Date;
                else if (numericKeys.Contains(key))
                    fieldType = FieldType.Double;
                else
                    fieldType = FieldType.String;

                fieldMap.Add(new FootprintFieldInfo(sanitized, key, fieldType));
            }

            return ReorderFieldMap(fieldMap, source);
        }

        // Scans every feature so a field is only typed as numeric when all of
        // its non-null values are numbers; any string value makes it a string.
        private static HashSet<string> DetermineNumericKeys(List<Feature> features, HashSet<string> dateProperties)
        {
            var candidates = new HashSet<string>();
            var nonNumericKeys = new HashSet<string>();

            foreach (var feature in features)
            {
                if (feature.Properties == null) continue;

                foreach (var pair in feature.Properties)
                {
                    // Null values tell nothing about the type. A key that is null in every feature
                    // never becomes a candidate and ends up as a string field.
                    if (pair.Value == null)
                    {
                        continue;
                    }

                    if (IsNumeric(pair.Value))
                    {
                        // Once a key has shown a non-numeric value, it stays non-numeric. Order
                        // does not matter: a number seen after a string for the same key does not
                        // bring it back.
                        if (!nonNumericKeys.Contains(pair.Key))
                            candidates.Add(pair.Key);
                    }
                    else
                    {
                        nonNumericKeys.Add(pair.Key);
                        candidates.Remove(pair.Key);
                    }
                }
            }

            // Identifiers always stay text.
            candidates.Remove("title");
            candidates.Remove("legacyIdentifier");
            candidates.Remove("featureId");
            // Date properties are written to a real Date field
            // (the rest of that path converts these to DateTime).
            foreach (string dateKey in dateProperties)
                candidates.Remove(dateKey);

            return candidates;
        }

        private static bool IsNumeric(object raw)
        {
            if (raw == null)
                return false;

            if (raw is JToken token)
                return token.Type is JTokenType.Integer or JTokenType.Float;

            return raw is sbyte or byte or short or ushort or int or uint
                        or long or ulong or float or double or decimal;
        }

        private static List<FootprintFieldInfo> ReorderFieldMap(List<FootprintFieldInfo> map, FootprintSource source)
        {
            var ordered = new List<FootprintFieldInfo>();

            void Pull(string fieldName, List<FootprintFieldInfo> target)
            {
                // The match is on the sanitized FieldName, not the source key. The archive title
                // is therefore pulled as "image_identifier". Removing the entry from map keeps it
                // from being added a second time by AddRange(map) below.
                int idx = map.FindIndex(p => string.Equals(p.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    target.Add(map[idx]);
                    map.RemoveAt(idx);
                }
            }

            if (source == FootprintSource.Online)
            {
                // For the online source, the archive names pulled below do not exist, and the
                // reverse is also true. A Pull that finds nothing is a no-op.
                Pull("legacyIdentifier", ordered);
                Pull("acquisitionDate", ordered);
            }
            else
            {
                Pull("image_identifier", ordered);
                Pull("collect_time_start", ordered);
                Pull("collect_time_end", ordered);
                Pull("collection", ordered);
            }

            var trailing = new List<FootprintFieldInfo>();
            // gsd is pulled out before the remaining fields are appended, so it always ends up as
            // the last column when it is present.
            Pull("gsd", trailing);

            ordered.AddRange(map);      // remaining attributes in their original order
            ordered.AddRange(trailing); // gsd last
            return ordered;
        }

        // Converts an arbitrary property key (which may contain spaces or other
        // characters) into a valid ArcGIS field name. Non letter/digit chars
        // become underscores, and it must start with a letter.
        private static string SanitizeFieldName(string key)
        {
            var sb = new StringBuilder();
            foreach (char c in key)
                sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');

            string name = sb.ToString();
            // A key with no characters at all still gets a usable name.
            if (name.Length == 0)
                name = "field";
            // Names must start with a letter, so "1band" becomes "f_1band" and "_id" becomes
            // "f__id".
            if (!char.IsLetter(name[0]))
                name = "f_" + name;
            // Truncation happens before the uniqueness check in BuildFieldMap. Two long keys that
            // share their first 60 characters therefore get "_1"-style suffixes on top of the 60
            // characters.
            if (name.Length > 60)
                name = name.Substring(0, 60);
            return name;
        }

        // Deletes any existing footprints feature class and creates a fresh one
        // for the current request.
        private static async Task<bool> CreateFootprintsFeatureClass(
            string fcName, List<FootprintFieldInfo> fieldMap)
        {
            string projectGDBPath = Project.Current.DefaultGeodatabasePath;

            return await QueuedTask.Run(() =>
            {
                using var fgdb = new Geodatabase(
                    new FileGeodatabaseConnectionPath(new Uri(projectGDBPath)));

                // Remove the existing feature class if present.
                try
                {
                    // OpenDataset throws when the feature class does not exist. The catch below
                    // treats that as having nothing to delete.
                    using var existingFc = fgdb.OpenDataset<FeatureClass>(fcName);
                    var existingDefn = new FeatureClassDescription(existingFc.GetDefinition());
                    var deleteBuilder = new SchemaBuilder(fgdb);
                    deleteBuilder.Delete(existingDefn);
                    // If the delete fails, only an error is shown. The create below is still
                    // attempted.
                    if (!deleteBuilder.Build())
                        ShowError(
                            "Unable to delete existing Footprints FeatureClass " + fcName + Environment.NewLine +
                            string.Join(Environment.NewLine, deleteBuilder.ErrorMessages),
                            "Footprints");
                }
                catch
                {
                    // Feature class doesn't exist yet - nothing to delete.
                }

                var wgs84 = SpatialReferences.WGS84;

                var objectIdField = FieldDescription.CreateObjectIDField();
                var fields = new List<FieldDescription> { objectIdField };

                foreach (var info in fieldMap)
                {
                    if (info.FieldType == FieldType.Double)
                    {
                        fields.Add(new FieldDescription(info.FieldName, FieldType.Double));
                    }
                    else if (info.FieldType == FieldType.Date)
                    {
                        fields.Add(new FieldDescription(info.FieldName, FieldType.Date));
                    }
                    else
                    {
                        // Text attributes get a 4000-character field.
                        fields.Add(FieldDescription.CreateStringField(info.FieldName, 4000));
                    }
                }

                // The archive-imagery age category, used by the footprints's
                // unique-value renderer. Not added for footprints_24hour, which is
                // always shown as a single dark red polygon.
                if (fcName != Footprints24HourFc)
                {
                    // Eight characters holds the longest category value, such as "30d" or "6mo".
                    fields.Add(FieldDescription.CreateStringField(AgeCategoryField, 8));
                }

                var shapeDescription = new ShapeDescription(GeometryType.Polygon, wgs84);
                var fcDefn = new FeatureClassDescription(fcName, fields, shapeDescription);

                var schemaBuilder = new SchemaBuilder(fgdb);
                schemaBuilder.Create(fcDefn);

                bool success = schemaBuilder.Build();
                if (!success)
                {
                    ShowError(
                        "Unable to create Footprints FeatureClass " + fcName + Environment.NewLine +
                        string.Join(Environment.NewLine, schemaBuilder.ErrorMessages),
                        "Footprints");
                }
                return success;
            });
        }

        private static async Task PopulateFootprintsFeatureClass(
           string fcName, List<Feature> features, List<FootprintFieldInfo> fieldMap, FootprintSource source)
        {
            string projectGDBPath = Project.Current.DefaultGeodatabasePath;
            string dateKey = GetPrimaryDateKey(source);

            await QueuedTask.Run(() =>
            {
                using var fgdb = new Geodatabase(
                    new FileGeodatabaseConnectionPath(new Uri(projectGDBPath)));
                using var featureClass = fgdb.OpenDataset<FeatureClass>(fcName);

                FeatureClassDefinition fcDefn = featureClass.GetDefinition();
                string shapeField = fcDefn.GetShapeField();

                // All rows are written inside one ApplyEdits call on the geodatabase.
                fgdb.ApplyEdits(() =>
                {
                    foreach (var feature in features)
                    {
                        try
                        {
                            Polygon polygon = BuildPolygon(feature.Geometry);
                            // Features whose geometry is rejected are skipped. Their attributes
                            // are not written either.
                            if (polygon == null)
                                continue;

                            using RowBuffer rowBuffer = featureClass.CreateRowBuffer();

                            foreach (var info in fieldMap)
                            {
                                object value = null;
                                if (feature.Properties != null &&
                                    feature.Properties.TryGetValue(info.PropertyKey, out object raw))
                                {
                                    // Archive identities live inside the "title" text
                                    // as "Image <sensor> ... <id>". Store the ID alone so
                                    // the attribute table shows a tidy identifier instead of a
                                    // long descriptive string.
                                    if (string.Equals(info.PropertyKey, "title", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // The identifier takes precedence over the field type. The
                                        // title is always stored as the extracted ID.
                                        value = ExtractImageIdentifier(raw?.ToString());
                                    }
                                    else if (info.FieldType == FieldType.Date)
                                    {
                                        value = ConvertToDate(raw);
                                    }
                                    else if (info.FieldType == FieldType.Double)
                                    {
                                        value = ConvertToDouble(raw);
                                    }
                                    else
                                    {
                                        value = ConvertValue(raw);
                                    }
                                }
                                // A property that is missing from this feature is written as null.
                                rowBuffer[info.FieldName] = value;
                            }

                            // Age category for the footprints's unique-value renderer.
                            // Not written for footprints_24hour (single dark red style).
                            if (fcName != Footprints24HourFc)
                            {
                                rowBuffer[AgeCategoryField] = ComputeAgeCategory(feature, fcName, dateKey);
                            }

                            rowBuffer[shapeField] = polygon;

                            featureClass.CreateRow(rowBuffer).Dispose();
                        }
                        catch (Exception)
                        {
                        }
                    }
                });
            });
        }
        
        private static string ExtractImageIdentifier(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
                return title; 

            // For a title such as "Image WV02 ... ABC123", the result is "ABC123". Without
            // the marker, the last word of the trimmed title is returned.
            int marker = title.IndexOf("Image ", StringComparison.OrdinalIgnoreCase);
            string afterMarker = marker >= 0
                ? title.Substring(marker + "Image ".Length).Trim()
                : title.Trim();

            int space = afterMarker.LastIndexOf(' ');
            return space >= 0 ? afterMarker.Substring(space + 1) : afterMarker;
        }
        
        // Converts a JSON property value into something the geodatabase will
        // accept, keeping the field within its 4000-character text limit.
        private static object ConvertValue(object raw)
        {
            if (raw == null)
                return null;

            string text;
            if (raw is string s)
            {
                text = s;
            }
            else if (raw is JToken token)
            {
                if (token.Type is JTokenType.Array or JTokenType.Object)
                {
                    // Empty arrays and objects are stored as null, not as "[]" or "{}".
                    if (!token.HasValues)
                        return null;
                }
                text = token.ToString(Formatting.None);
            }
            else if (raw is bool || raw is decimal || raw.GetType().IsPrimitive)
            {
                // The invariant culture keeps numbers and booleans independent of the user's
                // locale.
                text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            }
            else
            {
                text = JsonConvert.SerializeObject(raw);
            }

            text = RemoveControlCharacters(text);

            if (text.Length > 4000)
                text = text.Substring(0, 4000);

            // Text that is empty after control characters are removed is stored as null.
            return string.IsNullOrEmpty(text) ? null : text;
        }

        // Strips control characters some attribute values embed,
        // which the geodatabase might reject or interpret weird when written to a string field.
        private static string RemoveControlCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (!char.IsControl(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        private static object ConvertToDate(object raw)
        {
            if (raw == null) 
                return null;

            // Newtonsoft.Json may already have parsed ISO-8601 strings into a Date token.
            if (raw is JToken token && token.Type == JTokenType.Date)
                raw = token.Value<DateTime>();

            if (raw is DateTimeOffset dto) return dto.UtcDateTime;
            // Unspecified times are taken as UTC, not as local time. Local times are converted to
            // UTC.
            if (raw is DateTime dt) return dt.Kind == DateTimeKind.Unspecified
                                             ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
                                             : dt.ToUniversalTime();

            string text = raw is JToken tok
                ? tok.ToString()
                : Convert.ToString(raw, CultureInfo.InvariantCulture);

            if (string.IsNullOrWhiteSpace(text))
                return null;

            // Timestamps without an offset are treated as UTC.
            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset parsedOffset))
            {
                return parsedOffset.UtcDateTime;
            }

            if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out DateTime parsedDate))
            {
                return parsedDate;
            }

            return null;
        }

        // Imagery "age" categories most recent first, each with its threshold
        // (hours), human readable legend label and unqiue symbology fill color.
        // The feature is given the first category whose threshold covers its age.
        // OK to restyle the footprints in ArcPro post production as long as the attribute value stay the same.
        private sealed class AgeCategoryInfo
        {
            public string Value { get; }
            public string Label { get; }
            public double MaxHours { get; }
            public CIMColor Color { get; }

            public AgeCategoryInfo(string value, string label, double maxHours, CIMColor color)
            {
                Value = value;
                Label = label;
                MaxHours = maxHours;
                Color = color;
            }
        }

        // Categories actually displayed by a footprint layer, driven by how far back
        // its query reaches - a tighter window has fewer image ages to render, so the
        // thresholds and renderer classes are cut to match the query window.
        // Each tier extends the last (48h, 72h, 7d, 30d, 6mo, 1y).
        private static IReadOnlyList<AgeCategoryInfo> GetAgeCategories(string fcName)
        {
            // The last argument is opacity in percent, so 100 is opaque. FilledPolygonSymbol uses
            // these colors at full strength for the outline and at 30 for the fill.
            var darkRed = ColorFactory.Instance.CreateRGBColor(139, 0, 0, 100);   // DarkRed
            var red = ColorFactory.Instance.CreateRGBColor(255, 0, 0, 100);   // Red
            var orange = ColorFactory.Instance.CreateRGBColor(255, 165, 0, 100);   // Orange
            var yellow = ColorFactory.Instance.CreateRGBColor(255, 255, 0, 100);   // Yellow
            var lightGreen = ColorFactory.Instance.CreateRGBColor(144, 238, 144, 100); // LightGreen
            var green = ColorFactory.Instance.CreateRGBColor(0, 128, 0, 100);   // DarkGreen
            var blue = ColorFactory.Instance.CreateRGBColor(0, 0, 255, 100);   // Blue

            var all = new[]
            {
                new AgeCategoryInfo("24",  Footprints24HourName,         24,   darkRed),
                new AgeCategoryInfo("48",  "24 - 48 Hours",              48,   red),
                new AgeCategoryInfo("72",  "48 - 72 Hours",              72,   orange),
                new AgeCategoryInfo("7d",  "72 Hours - 7 Days",          168,  yellow),
                new AgeCategoryInfo("30d", "7 - 30 Days",                720,  lightGreen),
                new AgeCategoryInfo("6mo", "30 Days - 6 Months",         4380, green),
                new AgeCategoryInfo("1yr", "6 Months - 1 Year",          8760, blue)
            };

            // The counts follow the query window. A 7-day layer gets the first 4 categories (24,
            // 48, 72 and 168 hours), so any older feature falls into the last one, "7d".
            int count = fcName switch
            {
                Footprints48HourFc      => 2,
                Footprints72HourFc      => 3,
                Footprints7DayFc        => 4,
                Footprints30DayFc       => 5,
                Footprints6MonthFc      => 6,
                Footprints1YearFc       => 7,
                _                       => 0                            // 24-hour: never rendered
            };

            return all.Take(count).ToArray();
        }

        // Computes which styling class a feature belongs to from how old its
        // imagery is - the time between now and the source time for age of the chosen category.
        private static string ComputeAgeCategory(Feature feature, string fcName, string dateKey)
        {
            var categories = GetAgeCategories(fcName);
            // The 24-hour layer has no classes; categories[^1] below would
            // otherwise fail.
            if (categories.Count == 0)
            {
                // The empty value is never written for the 24-hour layer, because the populate
                // step skips the age field for it.
                return string.Empty;
            }
            // MaxValue exceeds every threshold. A feature with a missing or unreadable date
            // therefore ends up in the last, oldest category shown by this layer.
            double hoursOld = double.MaxValue;
            if (feature.Properties != null &&
                feature.Properties.TryGetValue(dateKey, out var raw))
            {
                // Reuse the same date conversion used for the date fields, falling
                // back to MaxValue (oldest class) if the date can't be read.
                if (ConvertToDate(raw) is DateTime date)
                    hoursOld = (DateTime.UtcNow - date).TotalHours;
            }

            foreach (AgeCategoryInfo category in categories)
            {
                // Thresholds are inclusive, so an image exactly 24.0 hours old is in "24". An
                // image 24.1 hours old goes to "48".
                if (hoursOld <= category.MaxHours)
                    return category.Value;
            }

            // Match the last category block
            return categories[^1].Value;
        }

        private static object ConvertToDouble(object raw)
        {
            if (raw == null)
                return null;

            try
            {
                if (raw is JToken token)
                    return token.ToObject<double>();

                // A value that cannot be converted, such as a non-numeric string, gives null
                // through the catch instead of failing the row.
                return Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        // Wraps a longitude into the -180..180 range.
        private static double NormalizeLongitude(double lon)
        {
            // C# % keeps the sign of the dividend, so both directions need handling. For example,
            // 370 % 360 is 10 and is kept, -190 % 360 is -190 and becomes 170, and 200 becomes
            // -160.
            lon %= 360.0;
            if (lon > 180.0)
                lon -= 360.0;
            else if (lon < -180.0)
                lon += 360.0;
            return lon;
        }

        // Converts the GeoJSON geometry into a WGS84 polygon. Returns null when
        // there is nothing usable, when consecutive vertices jump across the
        // antimeridian, or when the footprint is larger than
        // MaxFootprintExtentDegrees on either axis.
        private static Polygon BuildPolygon(IGeometryObject geometry)
        {
            var rings = ExtractRings(geometry);
            if (rings.Count == 0)
                return null;

            var builder = new PolygonBuilderEx(SpatialReferences.WGS84);
            bool hasPart = false;
            // A single wrapping jump in any ring rejects the whole footprint, not just that ring.
            bool wrapsAntimeridian = false;

            foreach (var ring in rings)
            {
                var coords = new List<(double Lon, double Lat)>(ring.Count);
                foreach (IPosition position in ring)
                    coords.Add((NormalizeLongitude(position.Longitude), position.Latitude));

                // Drop the repeated closing vertex.
                if (coords.Count > 1 &&
                    coords[0].Lon == coords[coords.Count - 1].Lon &&
                    coords[0].Lat == coords[coords.Count - 1].Lat)
                {
                    coords.RemoveAt(coords.Count - 1);
                }

                int count = coords.Count;
                var points = new List<MapPoint>(count);
                double? previousLon = null;

                for (int i = 0; i < count; i++)
                {
                    var current = coords[i];
                    // Rings with fewer than three vertices have no distinct neighbours on both
                    // sides, so spike removal is skipped.
                    if (count >= 3)
                    {
                        // Neighbours wrap around the ring because the closing vertex was removed.
                        // With four vertices, vertex 0 is compared with vertex 3 and vertex 1, and
                        // vertex 3 with vertex 2 and vertex 0.
                        var prev = coords[(i - 1 + count) % count];
                        var next = coords[(i + 1) % count];
                        bool farFromPrev = Math.Abs(current.Lon - prev.Lon) > MaxFootprintVertexStepDegrees ||
                                           Math.Abs(current.Lat - prev.Lat) > MaxFootprintVertexStepDegrees;
                        bool farFromNext = Math.Abs(current.Lon - next.Lon) > MaxFootprintVertexStepDegrees ||
                                           Math.Abs(current.Lat - next.Lat) > MaxFootprintVertexStepDegrees;
                        // A vertex far from both neighbours is a spike - skip it.
                        if (farFromPrev && farFromNext)
                            continue;
                    }

                    // Longitudes are already in -180..180, so a jump of more than 180 degrees
                    // between kept vertices means the ring crosses the antimeridian. Skipped
                    // spikes do not count as the previous vertex.
                    if (previousLon.HasValue && Math.Abs(current.Lon - previousLon.Value) > MaxFootprintLonSpanDegrees)
                        wrapsAntimeridian = true;

                    previousLon = current.Lon;
                    points.Add(MapPointBuilderEx.CreateMapPoint(current.Lon, current.Lat, SpatialReferences.WGS84));
                }

                if (points.Count > 0)
                {
                    builder.AddPart(points);
                    hasPart = true;
                }
            }

            if (!hasPart)
                return null;

            if (wrapsAntimeridian)
                return null;

            Polygon polygon = builder.ToGeometry();
            // The size check uses the whole polygon's extent. A footprint 6 degrees wide is
            // dropped even if each step between vertices is small.
            if (polygon?.Extent != null &&
                (polygon.Extent.Width > MaxFootprintExtentDegrees || polygon.Extent.Height > MaxFootprintExtentDegrees))
            {
                return null;
            }

            return polygon;
        }

        // Collects every ring of the GeoJSON geometry: all rings of a Polygon,
        // or all rings of every polygon in a MultiPolygon. Returns an empty list
        // for null / unsupported geometry.
        private static List<IReadOnlyList<IPosition>> ExtractRings(IGeometryObject geometryObject)
        {
            var rings = new List<IReadOnlyList<IPosition>>();
            if (geometryObject == null)
                return rings;

            switch (geometryObject)
            {
                case GeoJSON.Net.Geometry.Polygon polygon:
                    // Every ring is added, including interior rings. Each one becomes a separate
                    // part in BuildPolygon.
                    foreach (LineString ring in polygon.Coordinates)
                        rings.Add(ring.Coordinates);
                    break;

                case MultiPolygon multiPolygon:
                    foreach (var memberPolygon in multiPolygon.Coordinates)
                        foreach (LineString ring in memberPolygon.Coordinates)
                            rings.Add(ring.Coordinates);
                    break;
            }

            return rings;
        }

        // Adds the footprint feature class to the active map in a group layer.
        private static async Task AddFootprintsLayerToMap(string fcName, string groupName)
        {
            await QueuedTask.Run(() =>
            {
                var flyrCreationParams = new FeatureLayerCreationParams(
                    new Uri(Path.Combine(Project.Current.DefaultGeodatabasePath, fcName)))
                {
                    Name = GetLayerDisplayName(fcName),
                    IsVisible = true
                };

                var activeMap = MapView.Active.Map;

                // Reuse an existing footprints group layer if one is already present,
                // otherwise create it.
                GroupLayer fptGroupLayer = activeMap.GetLayersAsFlattenedList()
                      .OfType<GroupLayer>()
                      .FirstOrDefault(g => g.Name == groupName)
                    ?? LayerFactory.Instance.CreateGroupLayer(activeMap, 0, groupName);

                var addedLayer = LayerFactory.Instance.CreateLayer<FeatureLayer>(flyrCreationParams, fptGroupLayer);
                // The renderer is set on every new layer, so a restyled layer keeps its look only
                // until the next load.
                addedLayer.SetRenderer(BuildFootprintsRenderer(fcName));
                fptGroupLayer.SetExpanded(true);
            });
        }

        // footprints_24hour renders every strip the same dark
        // red; the rest use a unique-value renderer keyed on the imagery age
        // field ("image_age"). Applied to every freshly created layer.
        private static CIMRenderer BuildFootprintsRenderer(string fcName)
        {
            if (fcName == Footprints24HourFc)
            {
                var darkRed = ColorFactory.Instance.CreateRGBColor(139, 0, 0, 100);
                return new CIMSimpleRenderer { Symbol = FilledPolygonSymbol(darkRed) };
            }

            // Match values in a fixed newest to oldest order, each with its own
            // legend label, so the renderer lists them in the same order the
            // features are ranked. Unmatched values are not drawn
            // (UseDefaultSymbol = false).
            var uniqueClasses = GetAgeCategories(fcName)
                .Select(cat => new CIMUniqueValueClass
                {
                    Label = cat.Label,
                    Editable = false,
                    Visible = true,
                    Values = new[]
                    {
                        new CIMUniqueValue { FieldValues = new[] { cat.Value } }
                    },
                    Symbol = FilledPolygonSymbol(cat.Color)
                })
                .ToArray();

            var group = new CIMUniqueValueGroup
            {
                Heading = string.Empty,
                Classes = uniqueClasses
            };

            return new CIMUniqueValueRenderer
            {
                Fields = new[] { AgeCategoryField },
                UseDefaultSymbol = false,
                Groups = new[] { group }
            };
        }

        // Filled polygon symbol: the color at 30% opacity as a solid fill,
        // with a 2 pt solid outline in the color itself.
        private static CIMSymbolReference FilledPolygonSymbol(CIMColor color)
        {
            var fillColor = ColorFactory.Instance.CreateRGBColor(
              (double)((CIMRGBColor)color).R,
              (double)((CIMRGBColor)color).G,
              (double)((CIMRGBColor)color).B,
              30);
            var outline = SymbolFactory.Instance.ConstructStroke(
                color, 2, SimpleLineStyle.Solid);
            return SymbolFactory.Instance.ConstructPolygonSymbol(fillColor, SimpleFillStyle.Solid, outline).MakeSymbolReference();
        }

        // Removes the footprints layer (and its group layer, if left empty) from
        // the active map so the feature class can be rebuilt cleanly.
        // fcName is the feature class name - the display name is derived from it.
        private static async Task RemoveFootprintsLayer(string fcName)
        {
            await QueuedTask.Run(() =>
            {
                var activeMap = MapView.Active?.Map;
                if (activeMap == null) return;

                string displayName = GetLayerDisplayName(fcName);
                // Any feature layer with the same display name is removed, in any group.
                var layersToRemove = activeMap.GetLayersAsFlattenedList()
                    .OfType<FeatureLayer>()
                    .Where(l => l.Name == displayName)
                    .ToList();

                if (layersToRemove.Any())
                {
                    activeMap.RemoveLayers(layersToRemove);
                }

                foreach (string groupName in new[] { ArchiveFootprintsGroup, OnlineFootprintsGroup })
                {
                    var groupLayer = activeMap.GetLayersAsFlattenedList()
                        .OfType<GroupLayer>()
                        .FirstOrDefault(g => g.Name == groupName);
                    // A group is removed only when it is left empty, so a group that still holds
                    // other layers stays.
                    if (groupLayer != null && groupLayer.Layers.Count == 0)
                        activeMap.RemoveLayer(groupLayer);
                }
            });
        }

        private void ResetSelection()
        {
            // This drops the record of the current layer without removing it from the map.
            _currentFcName = null;
            _suppressReload = true;
            _selectedFootprint = NoneOption;
            // The field is written directly, and _suppressReload is set for the duration. A
            // binding write-back of "None" into the setter then cannot trigger another load or
            // remove.
            NotifyPropertyChanged(nameof(SelectedFootprint));
            _suppressReload = false;
        }

        private static void ShowError(string message, string caption)
        {
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // One attribute column for the footprint feature class: the
        // sanitized field name plus which source property feeds it and its type.
        private class FootprintFieldInfo
        {
            public string FieldName { get; }
            public string PropertyKey { get; }
            public FieldType FieldType { get; }

            public FootprintFieldInfo(string fieldName, string propertyKey, FieldType fieldType)
            {
                FieldName = fieldName;
                PropertyKey = propertyKey;
                FieldType = fieldType;
            }
        }

        // One sensor filter option for the trigger popup.
        public class SensorOption : INotifyPropertyChanged
        {
            private readonly Action<SensorOption> _onChanged;
            private bool _isSelected;

            public string Name { get; }

            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected == value) return;
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    // The callback runs after PropertyChanged, and only when the value actually
                    // changed.
                    _onChanged?.Invoke(this);
                }
            }

            public SensorOption(string name, bool isSelected, Action<SensorOption> onChanged)
            {
                Name = name;
                // The field is set directly, so the constructor neither raises PropertyChanged nor
                // calls back into the view model.
                _isSelected = isSelected;
                _onChanged = onChanged;
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
