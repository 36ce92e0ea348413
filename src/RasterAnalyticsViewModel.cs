/*
 * Backs a raster-exploitation window. Setting ImageName splits the name into a vehicle prefix, a
 * date part and an image id, then runs PopulateBands synchronously. PopulateBands may swap the id
 * for a legacy identifier and then searches the cloud-optimized archive for the image's band
 * names. Those names fill bandsList, which the image-type and channel setters read to reset the
 * red, green and blue channel choices and to offer or hide the exploitation presets. The Apply
 * command later sends the chosen channels, product and map spatial reference, with the id used in
 * the search, to ExploitImage. When the search fails or finds nothing, the image name is cleared
 * and every open window of that type is closed.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MelroNor
{
    class RasterAnalyticsViewModel : PropertyChangedBase
    {
        private MapView mapView;
        private object requestResults;
        private bool initComplete = false;
        /// <summary>
        /// Holds the parsed response of the most recent archive search; PopulateBands also returns
        /// it.
        /// </summary>
        private dynamic jsonResults;
        private string vehicleName;
        private string dateStr;
        private string imageId;
        /// <summary>
        /// Id actually sent to the archive search, either imageId or the legacy identifier found
        /// for it. It is set by PopulateBands before the search, and the Apply command passes it
        /// on.
        /// </summary>
        private string legacyImageId;
        /// <summary>
        /// Raised by PopulateBands when the search fails or finds nothing. The ImageName setter
        /// reads it right after the lookup, and NoImageFoundNotify lowers it again.
        /// </summary>
        private bool noImageFound = false;
        private string _imageName;
        public string ImageName
        {
            get { return _imageName; }
            set
            {
                // Assigning the same name again, null included, does nothing, so a repeated
                // selection does not repeat the network lookup.
                if (_imageName == value)
                    return;

                _imageName = value;
                BusyVisibility = true;
                // Null clears the type, preset and band lists and the three channels.
                // NoImageFoundNotify relies on this path to empty the form.
                if (_imageName == null)
                {
                    ImageTypes = null;
                    ExploitsList = null;
                    Bands = null;
                    RedChannelBand = null;
                    GreenChannelBand = null;
                    BlueChannelBand = null;
                    return;
                }
                // The vehicle prefix is the text before the first dash, or the whole name when
                // there is none. It decides which image types and presets are offered below.
                vehicleName = _imageName.Split('-')[0];
                HDEnabled = true;
                // imageId and dateStr start empty and stay empty when none of the patterns below
                // match, so PopulateBands then receives an empty id.
                imageId = "";
                dateStr = "";
                if (_imageName!=null)
                {
                    // With a slash past the start, the id is whatever follows the first dash after
                    // the last slash, and the date is the text between the first dash and that
                    // one; for example, A-B/C-D gives id D and date B/C.
                    int lastSlashIndex = _imageName.LastIndexOf('/');
                    if (lastSlashIndex > 0)
                    {
                        int firstDashAfterSlash = _imageName.IndexOf('-', lastSlashIndex);
                        if (firstDashAfterSlash > 0 && firstDashAfterSlash < _imageName.Length - 1)
                        {
                            imageId = _imageName.Substring(firstDashAfterSlash + 1);
                            int firstDash = _imageName.IndexOf('-');
                            if (firstDash > 0 && firstDash < firstDashAfterSlash)
                            {
                                dateStr = _imageName.Substring(firstDash + 1, firstDashAfterSlash - firstDash - 1);
                            }
                        }
                    }
                    else
                    {
                        // Without such a slash, the text after the first dash is scanned for four
                        // digits followed by a dash. In WV03-20201015-ABC the match is 1015- at
                        // offset 4, so dateEndPosition is 4 + 1 + 4 + 4 = 13, imageId is ABC and
                        // dateStr is 20201015.
                        int firstDash = _imageName.IndexOf('-');
                        if (firstDash > 0)
                        {
                            string afterFirstDash = _imageName.Substring(firstDash + 1);
                            bool datePatternFound = false;
                            for (int i = 0; i < afterFirstDash.Length - 4; i++)
                            {
                                if (char.IsDigit(afterFirstDash[i]) && 
                                    char.IsDigit(afterFirstDash[i + 1]) && 
                                    char.IsDigit(afterFirstDash[i + 2]) && 
                                    char.IsDigit(afterFirstDash[i + 3]) &&
                                    i + 4 < afterFirstDash.Length &&
                                    afterFirstDash[i + 4] == '-')
                                {
                                    int dateEndPosition = firstDash + 1 + i + 4;
                                    // A match whose dash ends the name would leave an empty id, so
                                    // it is skipped and the scan moves on.
                                    if (dateEndPosition < _imageName.Length - 1)
                                    {
                                        imageId = _imageName.Substring(dateEndPosition + 1);
                                        dateStr = _imageName.Substring(firstDash + 1, dateEndPosition - firstDash - 1);
                                        datePatternFound = true;
                                        break;
                                    }
                                }
                            }
                            
                            // With no such digit run, the id is the text after the last dash and
                            // the date is what lies between the first and last dash. When the name
                            // has only one dash, the date stays empty.
                            if (!datePatternFound)
                            {
                                int lastDash = _imageName.LastIndexOf('-');
                                if (lastDash > 0)
                                {
                                    imageId = _imageName.Substring(lastDash + 1);
                                    if (firstDash > 0 && firstDash < lastDash)
                                    {
                                        dateStr = _imageName.Substring(firstDash + 1, lastDash - firstDash - 1);
                                    }
                                }
                            }
                        }
                    }
                }
                // The lookup runs on the thread pool and is waited for, so the setter blocks until
                // bandsList and noImageFound reflect the new image before the checks below read
                // them.
                if (_imageName != null)
                {Task.Run(async () => await PopulateBands()).Wait();}
                // For a missing image, the notice also clears ImageName by re-entering this setter
                // with null before the window is closed.
                if (noImageFound)
                {
                    NoImageFoundNotify();
                    CloseExploitForm();
                    return;
                }
                // Bands is filled from the new band names first; the image-type assignment below
                // may replace it.
                Bands = new ObservableCollection<string>(bandsList);
                // WV01 gets only the Pan type. Setting SelImageType to Pan already sets the
                // channels to pan and Bands to the single pan entry and hides the presets.
                if (vehicleName == "WV01")
                {
                    ImageTypes = new ObservableCollection<string> { "Pan" };
                    SelImageType = "Pan";
                    RedChannelBand = "pan";
                    GreenChannelBand = "pan";
                    BlueChannelBand = "pan";
                    ExploitsList = null;
                    return;
                }
                // Other vehicles start in Multi Band with red, green and blue channels.
                // SelImageType's setter offers presets only for WV02 and WV03, and the lines below
                // then settle the preset list by vehicle.
                ImageTypes = new ObservableCollection<string> { "Multi Band", "Pan" };
                SelImageType = "Multi Band";
                RedChannelBand = "red";
                GreenChannelBand = "green";
                BlueChannelBand = "blue";
                // Listed vehicles get no presets; any vehicle outside this list and not WV01 ends
                // up with the three presets.
                if (new List<string>{"GE01", "LG01", "LG02", "LG03", "LG04", "LG05", "LG06", "WV04"}.Contains(vehicleName))
                {
                    ExploitsList = null;
                    return;
                }
                ExploitsList = new ObservableCollection<string> { "Enhanced Color Infrared", "Vegetation", "Bathymetry" };
            }
        }
        private ObservableCollection<string> _imageTypes; 
        public ObservableCollection<string> ImageTypes
        {
            get { return _imageTypes; }  
            set
            {
                _imageTypes = value;
                NotifyPropertyChanged("ImageTypes");
            }
        }
        private string _expPresets;
        public string ExpPresets
        {
            get { return _expPresets; }
            set
            {
                _expPresets = value;
                // A preset maps to three bands by how the value ends, so a bound item whose text
                // ends with the preset name also matches. Null or an unmatched value leaves the
                // channels as they are.
                if (value!=null)
                {
                    if (value.EndsWith("Enhanced Color Infrared"))
                    { 
                        RedChannelBand = "nir2";
                        GreenChannelBand = "red_edge";
                        BlueChannelBand = "green";
                    }
                    else if (value.EndsWith("Vegetation"))
                    {
                        RedChannelBand = "nir2";
                        GreenChannelBand = "yellow";
                        BlueChannelBand = "coastal";
                    }
                    else if (value.EndsWith("Bathymetry"))
                    { 
                        RedChannelBand = "green";
                        GreenChannelBand = "blue";
                        BlueChannelBand = "coastal";
                    }
                }
                NotifyPropertyChanged("ExpPresets");
            }
        }
        
        private ObservableCollection<string> _exploitsList; 
        public ObservableCollection<string> ExploitsList
        {
            get { return _exploitsList; }  
            set
            {
                _exploitsList = value;
                NotifyPropertyChanged("ExploitsList");
            }
        }
        
        /// <summary>
        /// Like HdChecked below, this flag raises no change notification and is read only when the
        /// Apply command runs.
        /// </summary>
        private bool _acompChecked; 
        public bool AcompChecked
        {
            get { return _acompChecked; }  
            set
            {
                _acompChecked = value;
            }
        }
        
        private bool _hdChecked; 
        public bool HdChecked
        {
            get { return _hdChecked; }  
            set
            {
                _hdChecked = value;
            }
        }
        /// <summary>
        /// Set true each time a new non-null image name is parsed.
        /// </summary>
        private bool _hdEnabled; 
        public bool HDEnabled
        {
            get { return _hdEnabled; }  
            set
            {
                _hdEnabled = value;
                NotifyPropertyChanged("HDEnabled");
            }
        }

        private ObservableCollection<string> _bands;
        public ObservableCollection<string> Bands
        {
            get { return _bands; }
            set
            {
                _bands = value;
                NotifyPropertyChanged("Bands");
            }
        }
        
        
        private string _redChannelBand; 
        public string RedChannelBand
        {
            get { return _redChannelBand; }  
            set
            {
                _redChannelBand = value;
                NotifyPropertyChanged("RedChannelBand");
            }
        }

        private string _greenChannelBand; 
        public string GreenChannelBand
        {
            get { return _greenChannelBand; }  
            set
            {
                _greenChannelBand = value;
                NotifyPropertyChanged("GreenChannelBand");
            }
        }

        private string _blueChannelBand; 
        public string BlueChannelBand
        {
            get { return _blueChannelBand; }  
            set
            {
                _blueChannelBand = value;
                NotifyPropertyChanged("BlueChannelBand");
            }
        }
        
        private string _selImageType;
        public string SelImageType
        {
            get { return _selImageType; }  
            set
            {
                _selImageType = value;
                // Pan narrows the choices to the pan band and hides presets. Multi Band restores
                // red, green and blue, the band names from the last search, and presets for WV02
                // and WV03 only. Any other value changes no channels.
                if (value=="Pan")
                {
                    RedChannelBand = "pan";
                    GreenChannelBand = "pan";
                    BlueChannelBand = "pan";
                    Bands = new ObservableCollection<string> {"pan"};
                    ExploitsList = null;
                }
                else if (value == "Multi Band")
                {
                    RedChannelBand = "red";
                    GreenChannelBand = "green";
                    BlueChannelBand = "blue";
                    Bands = new ObservableCollection<string>(bandsList);
                    if (vehicleName == "WV02")
                    {
                        ExploitsList = new ObservableCollection<string> { "Enhanced Color Infrared", "Vegetation", "Bathymetry" };
                    }
                    else if (vehicleName == "WV03")
                    { 
                        ExploitsList = new ObservableCollection<string> { "Enhanced Color Infrared", "Vegetation", "Bathymetry" };
                    }
                    else
                    {
                        ExploitsList = null;
                    }
                }
                // Clearing the preset here leaves the channels just set untouched, since a null
                // preset maps to no bands.
                ExpPresets = null;
                NotifyPropertyChanged("SelImageType");
            }
        }
        
        /// <summary>
        /// Band names from the first feature of the last successful search. It stays empty until
        /// PopulateBands finds an image and is replaced, not appended to, on each search.
        /// </summary>
        private List<string> bandsList = new List<string>();
        
        public RasterAnalyticsViewModel() 
        {   
        }

        private void NoImageFoundNotify()
        {
            MessageBox.Show("The cloud-optimized archive contains no image for id: " + imageId.ToString());
            // The flag is lowered before ImageName is cleared, so the next image starts with no
            // stale result. Setting ImageName to null then empties the form through its setter.
            noImageFound = false;
            ImageName = null;
        }
        
        
        public async Task<object> PopulateBands()
        {
            // An id whose trimmed length is not 16 and whose last dash part is not inv is first
            // looked up as a feature, and a non-empty legacyIdentifier property replaces it. A
            // 16-character id, or one ending in -inv, is sent as given.
            string idToUse = imageId;
            if (imageId.Trim().Length != 16)
            {
                string[] idSplit = imageId.Split('-');
                if (idSplit[idSplit.Length-1] != "inv")
                {
                    var wfsGetFeature = new WFSGetFeature();
                    dynamic feature;
                    try
                    {
                        feature = await wfsGetFeature.GetFeatureByFeatureId(imageId);
                    }
                    catch (Exception)
                    {
                        // A failed lookup keeps the given id; the band request below reports it.
                        feature = null;
                    }
                    if (feature != null)
                    {
                        string legacyIdentifier = feature.properties["legacyIdentifier"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(legacyIdentifier))
                        {
                            idToUse = legacyIdentifier;
                        }
                    }
                }
            }
            // Stored before the search, so the Apply command uses the same id even if the search
            // then fails.
            legacyImageId = idToUse;
            
            using var httpClient = new System.Net.Http.HttpClient();
            
            // The search is a form-encoded POST naming the cloud-optimized-archive collection and
            // the single id, with the token from LogInWindowViewModel on the query string.
            var requestUrl = LogInWindowViewModel.BaseURL + "/discovery/v1/search?dorlavan_api_key=" + LogInWindowViewModel.ApiStreamToken;
            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,requestUrl);
            
            var content = new System.Net.Http.FormUrlEncodedContent(new List<System.Collections.Generic.KeyValuePair<string, string>>
            {
                new System.Collections.Generic.KeyValuePair<string, string>("collections", "cloud-optimized-archive"),
                new System.Collections.Generic.KeyValuePair<string, string>("ids", idToUse)
            });
            request.Content = content;
            System.Net.Http.HttpResponseMessage results;
            try
            {
                results = await httpClient.SendAsync(request);
                // A transport error and a non-success status both land in the catch below.
                results.EnsureSuccessStatusCode();
            }
            catch(Exception)
            {
                MessageBox.Show("GetFeature request failed! featureId: " + imageId);
                // The caller then closes the form, as for an image the archive does not hold.
                noImageFound = true;
                return null;
            }
            
            var jsonString = await results.Content.ReadAsStringAsync();
            jsonResults = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(jsonString);
            
            // A search that matches nothing reports numberReturned 0; the image is flagged as
            // missing while the parsed response is still returned.
            var numReturned= jsonResults.SelectToken("numberReturned");
            if(numReturned==0)
            {
                noImageFound = true;
                return jsonResults;
            }   
            // Only the first returned feature is used, and each entry of its eo:bands array adds
            // its name to bandsList in array order.
            var cloudOptFeature = jsonResults.SelectToken("features")[0];
            
            Newtonsoft.Json.Linq.JToken cloudOptProperties = cloudOptFeature["properties"];
            Newtonsoft.Json.Linq.JToken eoBands = cloudOptProperties["eo:bands"];
            bandsList = new List<string>();
            foreach (Newtonsoft.Json.Linq.JToken item in eoBands)
            {
                string bandId = (string)item["name"];
                bandsList.Add(bandId);
            }
            initComplete = true;
            return jsonResults;
        }
        
        public ICommand ResetButtonCommand    //resets channel bands
        {
            // A new command is built on each read, and it can always execute.
            get { return new RelayCommand(new Action(ResetBands), new Func<bool>(() => true)); }
        }
        public void ResetBands()
        {
            // Reset does nothing for WV01, whose only type is Pan. For other vehicles, setting
            // Multi Band restores the default channels, the band list and the presets, and clears
            // the chosen preset.
            if (vehicleName!="WV01")
            {
                SelImageType = "Multi Band";
                ExpPresets = null;
                RedChannelBand = "red";
                GreenChannelBand = "green";
                BlueChannelBand = "blue";
            }
        }
        
        public ICommand ApplyButtonCommand    //fetches exploited imagery from ExploitImage.getExploitImagery()
        {
            get { return new RelayCommand(new Action(fetchExploitImagery), new Func<bool>(() => true)); }
        }

        public async void fetchExploitImagery()
        {
            string resampleAlg = "ortho-with-overviews";
            MapView mapView = MapView.Active;
            if (mapView == null)
            {
                MessageBox.Show("Please open a map view to add the image to");
                return;
            }
            // The target CRS is the active map's latest WKID, so a map in WKID 3857 requests
            // EPSG:3857.
            string resampleCrs = "EPSG:"+MapView.Active.Map.SpatialReference.LatestWkid.ToString();;
            if (RedChannelBand == null || GreenChannelBand == null || BlueChannelBand == null)
            {
                MessageBox.Show("Please select a value for all channels");
                return;
            }
            string product;
            string pxSel;
            // Pan requests the ortho product with the pan band. Otherwise the pan-sharpened
            // product gets the three channels joined by commas, such as nir2,red_edge,green under
            // Enhanced Color Infrared.
            if (SelImageType.EndsWith("Pan"))
            {
                product = "ortho";
                pxSel = "pan";
            }
            else
            {
                product = "pansharp_ortho";
                pxSel = RedChannelBand + "," + GreenChannelBand + "," + BlueChannelBand;
            }
            
            ExploitImage exploitImage = new ExploitImage();
            // BusyVisibility is held false while the imagery request runs and set back to true
            // when it completes.
            BusyVisibility = false;
            // legacyImageId comes from the most recent PopulateBands call, so an image must have
            // been selected before Apply sends a usable id.
            await exploitImage.getExploitImagery(resampleAlg, product, legacyImageId, pxSel, resampleCrs,AcompChecked, HdChecked);
            BusyVisibility = true;
        }

        public static void ToggleExploitBtnState(bool enabled)
        {
            // Switches the named ArcGIS Pro application state on or off, which framework
            // conditions can reference.
            if (enabled)
            {
                FrameworkApplication.State.Activate("exploit_btn_state");
            }
            else
            {
                FrameworkApplication.State.Deactivate("exploit_btn_state");
            }
        }

        private bool _busyVisibility;
        public bool BusyVisibility
        {
            get { return _busyVisibility; }  
            set
            {
                _busyVisibility = value;
                NotifyPropertyChanged("BusyVisibility");
            }
        }
        
        public static void CloseExploitForm()
        {
            IEnumerable<RasterAnalyticsWindow> windows = System.Windows.Application.Current.Windows.OfType<RasterAnalyticsWindow>();
     
            // Each open window of this type is closed after two shared flags are set, marking the
            // close as a log-out and the image as not exploited. With no such window open, neither
            // flag changes.
            foreach (RasterAnalyticsWindow window in windows)
            {
                RasterAnalyticsWindow.LoggingOut = true;
                MelroNor.ExploitImage.ImageIsExploited = false;
                window.Close();
            }
            
        }
    }
}
