using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.IO;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;


namespace MelroNor
{
    public class ProjectsViewModel : PropertyChangedBase
    {
        private DataTable _projectsTable;
        private DataRowView _projectsDataGridSelectedItem;
        /// <summary>
        /// The token is read once, when the view model is created. A later login does not change it
        /// for this instance, although AddImagesWMS reads ApiStreamToken directly.
        /// </summary>
        string token = LogInWindowViewModel.ApiStreamToken;
        public HttpClient client = new HttpClient();
        public ProjectsViewModel()
        {
            // Loading starts from the constructor without being awaited, so the table is filled
            // some time after the view model exists.
            GetProjects();
        }

        public DataTable ProjectsTable
        {
            get { return _projectsTable; }
            set
            {
                _projectsTable = value;
            }
        }

        public DataRowView ProjectsDataGridSelectedItem
        {
            get
            {
                return _projectsDataGridSelectedItem;
            }
            set
            {
                _projectsDataGridSelectedItem = value;
                NotifyPropertyChanged("ProjectsDataGridSelectedItem");
            }
        }

        public ICommand LoadProjectButtonCommand
        {
            get
            {
                // The command is always enabled. A missing selection is handled inside
                // LoadProjectButton.
                return new RelayCommand(() => LoadProjectButton(), () => { return true; }, true, true);
            }
        }
        //Load Project button click
        private void LoadProjectButton()
        {
            if (_projectsDataGridSelectedItem != null)
            {
                // Column 2 is "Project ID", as laid out in GetProjects, so the column order there
                // must stay the same.
                var projectId = _projectsDataGridSelectedItem[2].ToString();
                if (projectId != "")
                {
                    GetProjectAoiAndFeatures(projectId);

                }
            }
            else
            {
                MessageBox.Show("Please select a Project.");
            }
        }

        /// <summary>
        /// Static, so the list of added project group names is shared by every instance of this
        /// view model.
        /// </summary>
        static public List<string> projectsGroupNamesAdded = new List<string>();
        //method for calling nextview API and returning the response
        public async Task<string> CallProjectsAPI(string apiCallUrl)
        {
            //HTTP REQUEST
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, apiCallUrl);
            // The client is shared by every call, and authentication travels in the query string
            // as dorlavan_api_key, so no Authorization header is sent.
            client.DefaultRequestHeaders.Authorization = null;
            var values = new List<KeyValuePair<string, string>>();
            HttpResponseMessage response;
            try
            {
                response = await client.SendAsync(request);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not reach the projects API. Error: \n" + ex.Message);
                return null;
            }
            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(response.StatusCode);
                MessageBox.Show(string.Format($"Received {response.StatusCode} response from API."));
                // The callers read null as a failed call; the error body is not data.
                return null;
            }

            //HTTP CONTENT
            return await response.Content.ReadAsStringAsync();
        }

        //method for getting the json payload for the project list api call
        public async void GetProjects()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            string apiCallUrl = $"{LogInWindowViewModel.BaseURL}/streaming/v1/projects?dorlavan_api_key={token}";
            Console.WriteLine($"{LogInWindowViewModel.BaseURL}/streaming/v1/projects");

            //call API and get response
            var apiResponse = await CallProjectsAPI(apiCallUrl);
            if (apiResponse == null)
            {
                Mouse.OverrideCursor = null;
                return;
            }
            //get response count
            dynamic jsonResponse = JsonConvert.DeserializeObject(apiResponse);
            // The first request only supplies total_count. The list is then requested again with
            // page_size set to that count, so all projects arrive on one page. For example,
            // total_count 37 adds "&page_size=37".
            int total_count = Convert.ToInt32((string)jsonResponse["total_count"].ToString());
            //new apicallurl with count appended
            if (total_count > 0)
            {
                // The table is rebuilt only when projects exist. With a count of 0, the previous
                // table, or null, stays bound.
                _projectsTable = new DataTable();
                _projectsTable.Clear();
                _projectsTable.Columns.Add("Name", typeof(string));
                _projectsTable.Columns.Add("Updated Date", typeof(DateTime));
                _projectsTable.Columns.Add("Project ID", typeof(string));

                string updatedApiCallUrl = string.Format($"{apiCallUrl}&page_size={total_count}");
                var allProjectsResponse = await CallProjectsAPI(updatedApiCallUrl);
                if (allProjectsResponse == null)
                {
                    Mouse.OverrideCursor = null;
                    return;
                }

                foreach (JObject project in JObject.Parse(allProjectsResponse)["projects"])
                {
                    // Newtonsoft renders a JSON boolean true as "True", so only published projects
                    // are listed.
                    if (project["published"].ToString() == "True")
                    {
                        DataRow row = _projectsTable.NewRow();
                        row["Name"] = project["name"].ToString();
                        // Invariant culture keeps date parsing independent of the user's regional
                        // settings.
                        row["Updated Date"] = DateTime.Parse((string)project["updated_date"], System.Globalization.CultureInfo.InvariantCulture);
                        row["Project ID"] = project["project_id"].ToString();
                        _projectsTable.Rows.Add(row);
                    }
                }

                // The ProjectsTable setter raises no change notification, so the binding is
                // refreshed here after the rows are filled.
                NotifyPropertyChanged("ProjectsTable");

            }
            else
            {
                MessageBox.Show($"No Projects found for your account please create one first", "Projects failure");
            }
            Mouse.OverrideCursor = null;
        }

        //method for reading the stream feature ids of the selected project from its JSON response
        public static async Task<List<List<string>>> CheckProjectForFeatures(string projectResponse)
        {
            // Each inner list is [catId, stacking index text, identifier]. AddImagesWMS and
            // GetFootprintExtentsByLegacyIds rely on these positions.
            List<List<string>> featureIdStackingIndex = new List<List<string>>();
            try
            {
                var jsonObj = JObject.Parse(projectResponse);
                //parse json file and put featureid and depth in the return list
                if (jsonObj["cells"] is JArray cellsArray)
                {
                    foreach (JObject cell in cellsArray)
                    {
                        if (cell["ingredients"] is JArray ingredientsArray)
                        {
                            foreach (JToken ingredient in ingredientsArray)
                            {
                                var featureId = ingredient["feature_id"];
                                featureId?.Value<string>();

                                var stackingIndex = ingredient["stacking_index"];
                                int? stackingIndexValue = stackingIndex?.Value<int>();

                                var metadata = ingredient["metadata"];
                                string meta = metadata?.Value<string>();
                                // The metadata value is itself a JSON string, so it is parsed a
                                // second time. A missing metadata value makes this throw, which
                                // refuses the whole project.
                                JObject metaDataJson = JObject.Parse(meta);

                                var catIdJ = metaDataJson["catId"];
                                string catId = catIdJ?.Value<string>();

                                var sourceJ = metaDataJson["source"];
                                string source = sourceJ?.Value<string>();

                                // The acquisition time is cut to the date and formatted with the
                                // current culture's short date pattern. The identifier text
                                // therefore differs between machines with different culture
                                // settings.
                                DateTime acqDate = DateTime.Parse((string)metaDataJson["acquisition_date"], System.Globalization.CultureInfo.InvariantCulture);
                                acqDate = acqDate.Date;
                                string acqDateStr = acqDate.ToShortDateString();

                                string identifier = $"{source}-{acqDateStr}-{catId}";

                                List<string> featureIdAndDepth = new List<string> { catId, stackingIndexValue.ToString(), identifier };
                                featureIdStackingIndex.Add(featureIdAndDepth);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error parsing JSON: " + ex.Message);
                MessageBox.Show("Error parsing JSON for FeatureIds: " + ex.Message);
                return null;
            }

            foreach (var item in featureIdStackingIndex)
            {
                System.Console.WriteLine(item);
            }

            // An empty result is returned as null rather than as an empty list, after the message
            // has been shown.
            if (featureIdStackingIndex.Count > 0)
            {
                return featureIdStackingIndex;
            }
            MessageBox.Show("No Features found for Project.");
            return null;
        }
        //method to create a geodatabase feature class for the AOI or Comments
        private static async Task CreateFeatureClass(string featureClassName, string geomType, bool projectComments)
        {
            // A geomType other than "Polygon" or "Point" leaves the shape type as Unknown.
            String projectGDBPath = Project.Current.DefaultGeodatabasePath;
            GeometryType geometryType = GeometryType.Unknown;
            if (geomType == "Polygon")
            {
                geometryType = GeometryType.Polygon;
            }
            if (geomType == "Point")
            {
                geometryType = GeometryType.Point;
            }

            await QueuedTask.Run(() =>
            {
                FileGeodatabaseConnectionPath connection = new FileGeodatabaseConnectionPath(new Uri(projectGDBPath));
                using (Geodatabase geodatabase = new Geodatabase(connection))
                {
                    //Delete geodatabase feature class if it already exists in project
                    bool featureClassExists = CheckForFeatureClassInGdb(geodatabase, featureClassName);
                    // An existing class of the same name is deleted first, so creating it always
                    // starts from an empty class.
                    if (featureClassExists)
                    {
                        DeleteFeatureClass(geodatabase, featureClassName);
                    }
                    // Every class is created in WGS84, matching the longitude/latitude pairs
                    // written into it.
                    SpatialReference sr = SpatialReferences.WGS84;
                    // Define fields
                    FieldDescription objectIdField = FieldDescription.CreateObjectIDField();
                    // Comment classes carry a "Comment" text field and AOI classes carry a "Name"
                    // text field, both 255 characters long. The insert methods write to these
                    // fields by name.
                    if (projectComments)
                    {
                        FieldDescription fieldAOI = FieldDescription.CreateStringField("Comment", 255);
                        List<FieldDescription> fieldDescriptions = new List<FieldDescription>();
                        fieldDescriptions.Add(objectIdField);
                        fieldDescriptions.Add(fieldAOI);

                        // Define geometry type and spatial reference
                        ShapeDescription shapeDescription = new ShapeDescription(geometryType, sr);

                        // Create feature class description
                        FeatureClassDescription featureClassDescription = new FeatureClassDescription(featureClassName, fieldDescriptions, shapeDescription);

                        // Create schema builder
                        SchemaBuilder schemaBuilder = new SchemaBuilder(geodatabase);

                        // Create feature class
                        schemaBuilder.Create(featureClassDescription);

                        // Execute the schema build methods
                        bool isBuildSucessful = schemaBuilder.Build();

                        // Check for errors
                        var buildStatus = schemaBuilder.ErrorMessages;
                        if (!isBuildSucessful)
                        {
                            System.Windows.MessageBox.Show("Unable to create Comment FeatureClass " + featureClassName + Environment.NewLine + string.Join(Environment.NewLine, schemaBuilder.ErrorMessages));
                            return;
                        }
                    }
                    else
                    {
                        FieldDescription fieldAOI = FieldDescription.CreateStringField("Name", 255);
                        List<FieldDescription> fieldDescriptions = new List<FieldDescription>();
                        fieldDescriptions.Add(objectIdField);
                        fieldDescriptions.Add(fieldAOI);

                        // Define geometry type and spatial reference
                        ShapeDescription shapeDescription = new ShapeDescription(geometryType, sr);

                        // Create feature class description
                        FeatureClassDescription featureClassDescription = new FeatureClassDescription(featureClassName, fieldDescriptions, shapeDescription);

                        // Create schema builder
                        SchemaBuilder schemaBuilder = new SchemaBuilder(geodatabase);

                        // Create feature class
                        schemaBuilder.Create(featureClassDescription);

                        // Execute the schema build methods
                        bool isBuildSucessful = schemaBuilder.Build();

                        // Check for errors
                        var buildStatus = schemaBuilder.ErrorMessages;
                        if (!isBuildSucessful)
                        {
                            System.Windows.MessageBox.Show("Unable to create AOI FeatureClass " + featureClassName + Environment.NewLine + string.Join(Environment.NewLine, schemaBuilder.ErrorMessages));
                            return;
                        }

                    }

                }
            });
        }
        //method checking if geodatabase feature class already exists in project
        public static bool CheckForFeatureClassInGdb(Geodatabase geodatabase, string featureClassName)
        {

            try
            {
                // GetDefinition throws when the name is not found, and that exception is the only
                // signal used for a missing class.
                FeatureClassDefinition featureClassDefinition = geodatabase.GetDefinition<FeatureClassDefinition>(featureClassName);
                featureClassDefinition.Dispose();
            }
            catch
            {
                return false;
            }
            return true;
        }
        //method to create polygon feature in feature class
        public static async Task CreatePolygonFeature(string projectName, JArray coordinates)
        {
            //Get Default GDB Path
            String projectGDBPath = Project.Current.DefaultGeodatabasePath;

            // Defines a list of coordinate that define the extent of the polygon
            List<Coordinate2D> polygonPoints = new List<Coordinate2D>();

            // Add coordinates to the polygon points list.
            foreach (var coord in coordinates.Cast<JArray>())
            {
                // Each position is read as [longitude, latitude], so X is the first value and Y
                // the second.
                double lon = (double)coord[0];
                double lat = (double)coord[1];
                polygonPoints.Add(new Coordinate2D(lon, lat));
            }

            // Create Polygon from extent
            Polygon polygon = PolygonBuilderEx.CreatePolygon(polygonPoints);

            await QueuedTask.Run(() =>
            {
                FileGeodatabaseConnectionPath connection = new FileGeodatabaseConnectionPath(new Uri(projectGDBPath));
                using (Geodatabase geodatabase = new Geodatabase(connection))
                {
                    using (FeatureClass enterpriseFeatureClass = geodatabase.OpenDataset<FeatureClass>(projectName))
                    {
                        var facilitySiteDefinition = enterpriseFeatureClass.GetDefinition();
                        //Define a group of edits on the Enterprise feature classes
                        geodatabase.ApplyEdits(() =>
                        {
                            using (RowBuffer rowBufferEnt = enterpriseFeatureClass.CreateRowBuffer())
                            {
                                // The name written here is the feature class name passed in, which
                                // is "<project>_AOI".
                                rowBufferEnt["name"] = projectName;
                                rowBufferEnt[facilitySiteDefinition.GetShapeField()] = polygon;
                                using (Feature enterpriseFeature = enterpriseFeatureClass.CreateRow(rowBufferEnt))
                                {

                                }
                            }
                        });
                    }
                }

            });
        }
        //method to add feature class to map in a group layer
        public static async Task AddFeatureClassToMapAndZoom(string featureClassName, string groupLayerName, bool projectComments, string geomType)
        {
            // Will not add layer if the project already has been added to the map
            if (CheckForLayerInMap(featureClassName))
            {
                MessageBox.Show($"Map already contains {featureClassName}.");
                return;
            }
            
            try
            {
                await QueuedTask.Run(() =>
                {
                    var gdb = Project.Current.DefaultGeodatabasePath;
                    // The layer source is the class path inside the project's default geodatabase,
                    // so the class must already exist there.
                    var uriPath = Path.Combine(gdb, featureClassName);

                    if (geomType == "Polygon")
                    {
                        //Make stroke for AOI
                        CIMStroke polyOutlineStroke = SymbolFactory.Instance.ConstructStroke(
                                       ColorFactory.Instance.CreateRGBColor(0, 153, 255, 100),
                                       2,
                                       SimpleLineStyle.Solid);

                        //Create a Polygon renderer with a white symbol that has a blue outline
                        var r = new SimpleRendererDefinition
                        {
                            SymbolTemplate = SymbolFactory.Instance.ConstructPolygonSymbol(
                                ColorFactory.Instance.WhiteRGB,
                                SimpleFillStyle.Null,
                                polyOutlineStroke).MakeSymbolReference()
                        };

                        //create the params - is visible, uses the above renderer
                        var flyrCreatnParams = new FeatureLayerCreationParams(new Uri(uriPath))
                        {
                            IsVisible = true,
                            RendererDefinition = r
                        };
                        if (projectComments == false)
                        {
                            var layerGroup = GetGroupLayer(groupLayerName);
                            //Create the FeatureLayer at the bottom of the AOI group layer
                            FeatureLayer aoi = LayerFactory.Instance.CreateLayer<FeatureLayer>(flyrCreatnParams, layerGroup); // add to the bottom of the group layer

                            //have to zoom to the layer before moving it if the map is empty
                            MapView.Active.ZoomTo(aoi);
                            //Move to the top of the group layer
                            layerGroup.MoveLayer(aoi, 0);
                        }
                        else
                        {
                            // When the Comments group layer is missing, this is null and the layer
                            // is created with a null container.
                            var commentLayerGroup = GetCommentGroupLayer(groupLayerName, "Comments");
                            //Create the FeatureLayer at the bottom of the Comment group layer
                            FeatureLayer comments = LayerFactory.Instance.CreateLayer<FeatureLayer>(flyrCreatnParams, commentLayerGroup); // add to the bottom of the group layer
                        }

                    }
                    if (geomType == "Point")
                    {
                        //Make stroke for points
                        CIMStroke polyOutlineStroke = SymbolFactory.Instance.ConstructStroke(
                                        ColorFactory.Instance.CreateRGBColor(255, 255, 255, 100),
                                       2,
                                       SimpleLineStyle.Solid);

                        var ptSymbol = SymbolFactory.Instance.ConstructPointSymbol(ColorFactory.Instance.BlueRGB, 11.0,
                                                                                      SimpleMarkerStyle.Circle);
                        ptSymbol.HaloSize = 2.0;
                        ptSymbol.HaloSymbol = SymbolFactory.Instance.ConstructPolygonSymbol(
                            ColorFactory.Instance.WhiteRGB,
                            SimpleFillStyle.Null,
                            polyOutlineStroke);
                        var r = new SimpleRendererDefinition
                        {
                            SymbolTemplate = ptSymbol.MakeSymbolReference()
                        };

                        //create the params - is visible, uses the above renderer
                        var flyrCreatnParams = new FeatureLayerCreationParams(new Uri(uriPath))
                        {
                            IsVisible = true,
                            RendererDefinition = r
                        };
                        if (projectComments == false)
                        {
                            var layerGroup = GetGroupLayer(groupLayerName);
                            //Create the FeatureLayer at the bottom of the grid group layer
                            FeatureLayer aoi = LayerFactory.Instance.CreateLayer<FeatureLayer>(flyrCreatnParams, layerGroup); // add to the bottom of the group layer

                            //have to zoom to the layer before moving it if the map is empty
                            MapView.Active.ZoomTo(aoi);
                        }
                        else
                        {
                            var commentLayerGroup = GetCommentGroupLayer(groupLayerName, "Comments");
                            //Create the FeatureLayer at the bottom of the Comment group layer
                            FeatureLayer comments = LayerFactory.Instance.CreateLayer<FeatureLayer>(flyrCreatnParams, commentLayerGroup); // add to the bottom of the group layer
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure while adding the layer is shown and logged, and not passed on to the
                // caller.
                System.Console.WriteLine("Error loading FeatureClass: " + ex.Message);
                MessageBox.Show("Error loading FeatureClass: " + ex.Message);
            }
        }

        //method checking if the project layers already exist on the map
        public static bool CheckForLayerInMap(string layerName)
        {
            // The flattened list includes layers nested inside group layers, so a match anywhere
            // in the map counts.
            var layers = MapView.Active.Map.GetLayersAsFlattenedList().OfType<FeatureLayer>().ToList();
            foreach (var layer in layers)
            {
                // check if the layer exists

                if (layer.Name.Equals(layerName))
                {
                    return true;
                }
            }
            return false;
        }
        //method to get the project group layer
        public static GroupLayer GetGroupLayer(string groupLayerName)
        {
            GroupLayer layerGroup = null;

            var layerGroups = MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>().ToList();
            // When several group layers share a name, the last one in the flattened list is
            // returned. The result is null when none match.
            foreach (var group in layerGroups)
            {
                // check if the layer exists

                if (group.Name.Equals(groupLayerName))
                {
                    layerGroup = group;
                }
            }
            return layerGroup;
        }
        //method to get the project comment group layer
        public static GroupLayer GetCommentGroupLayer(string groupLayerName, string commentName)
        {
            GroupLayer layerGroup = null;

            var layerGroups = MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>().ToList();
            foreach (var group in layerGroups)
            {
                // check if the layer exists

                if (group.Name.Equals(groupLayerName))
                {
                    layerGroup = group;
                }
            }
            if (layerGroup == null)
            {
                return null;
            }

            // Only direct children of the project group layer are searched for the comments group.
            var commentLayerGroup = layerGroup.Layers.OfType<GroupLayer>().FirstOrDefault(gl => gl.Name == commentName);
            if (commentLayerGroup != null)
            {
                return commentLayerGroup;
            }

            return null;
        }
        // method to create the AOI feature class, get the footprint features from the streaming api, 
        // create feature class for the footprints, create the comments, add wms loaded features to the map
        public async void GetProjectAoiAndFeatures(string projectId)
        {
            //getting the id associated with the selected row
            string apiCallUrl = $"{LogInWindowViewModel.BaseURL}/streaming/v1/projects/{projectId}?dorlavan_api_key={token}";
            // The project's layers go into the active map.
            if (MapView.Active == null)
            {
                MessageBox.Show("Please open a map to load the project into.");
                return;
            }

            var apiResponse = await CallProjectsAPI(apiCallUrl);
            if (apiResponse == null)
                return;
            dynamic projectResponse = JsonConvert.DeserializeObject(apiResponse); // json deseralize
            //get AOI from the json
            List<List<string>> featureIdStackingIndexList = await CheckProjectForFeatures(apiResponse);
            if (featureIdStackingIndexList != null && featureIdStackingIndexList.Count != 0)
            {
                string projectName = projectResponse["name"].ToString();
                // Every character except ASCII letters, digits and spaces is dropped, and leading
                // digits are moved to the end so the name does not start with a digit, as
                // geodatabase names require. For example, "42 Harbor-Survey" becomes "42
                // HarborSurvey" and then "HarborSurvey_42". "42Harbor" becomes "Harbor_42".
                var projectNameFix = Regex.Replace(projectName, @"[^a-zA-Z0-9 ]", "");
                Match match = Regex.Match(projectNameFix, @"^(\d+)\s*(.*)");
                if (match.Success)
                {
                    string numberPrefix = match.Groups[1].Value;
                    string restOfProject = match.Groups[2].Value;
                    projectNameFix = $"{restOfProject.Replace(" ", "_")}_{numberPrefix}";
                }
                else
                {
                    projectNameFix = projectNameFix.Replace(" ", "_");
                }
                if (featureIdStackingIndexList.Select(f => f[0]).Distinct().Count() > 200)
                {
                    MessageBox.Show($"{projectNameFix} project has over 200 unique images please limit project size to 200 or less.");
                    return;
                }
                //reset the image combo box value when opening a new project
                Module1.Current.Image_ComboBox?.SetNoneValue();

                //Create the group layer
                GroupLayer groupLayer = GetGroupLayer(projectNameFix);
                // An existing group layer with this name is treated as the project already being
                // loaded, and nothing else is done. Only a group added here is recorded.
                if (groupLayer == null)
                {
                    projectsGroupNamesAdded.Add(projectNameFix);
                    groupLayer = await QueuedTask.Run(() => Module1.CreateGroupLayer(projectNameFix));
                }
                else
                {
                    MessageBox.Show($"This project, {projectNameFix}, has already been loaded to the map.");
                    return;
                }


                string projectGeometry = projectResponse["geometry"].ToString();
                JObject parsedGeometry = JObject.Parse(projectGeometry);
                // Only the first geometry and its first ring are used. Any further geometries or
                // inner rings are ignored.
                JArray coordinates = (JArray)parsedGeometry["geometries"][0]["coordinates"][0];
                string geomType = (string)parsedGeometry["geometries"][0]["type"];
                var featureName = $"{projectNameFix}_AOI";
                //Create comment if there is any
                bool projectComment = HasCommentThreads(apiResponse);
                if (projectComment)
                {
                    //create comment group layer
                    if (GetCommentGroupLayer(projectNameFix, "Comments") == null)
                    {
                        await QueuedTask.Run(() => Module1.CreateInnerGroupLayer(groupLayer, "Comments"));
                    }

                    var commentsData = ExtractCommentsAndGeometry(apiResponse);
                    bool uniqueFeature = true;
                    HashSet<string> uniqueFeatureClassNames = new HashSet<string>();
                    foreach (var commentInfo in commentsData)
                    {

                        // The comment thread id must be at least 8 characters long, otherwise
                        // Substring throws. For example, id "a1b2c3d4e5" gives "a1b2c3d4".
                        var threadIdPrefix = commentInfo.Value.Item3.Substring(0, 8);
                        var cleanTitle = Regex.Replace(commentInfo.Value.Item1.Trim(), @"[^a-zA-Z0-9 ]", "");
                        string commentFeatureClassName;
                        //Attempt to match a pattern where a number prefix is followed by the rest of the title.
                        Match titleMatch = Regex.Match(cleanTitle, @"^(\d+)\s+(.*)$");
                        if (titleMatch.Success && titleMatch.Groups.Count > 2)
                        {
                            string numberPrefix = titleMatch.Groups[1].Value;
                            string restOfTitle = titleMatch.Groups[2].Value;
                            commentFeatureClassName = $"{restOfTitle.Replace(" ", "_")}_{numberPrefix}";
                            commentFeatureClassName = $"{commentFeatureClassName}_{threadIdPrefix}_Comment";
                        }
                        else
                        {
                            //If no number prefix is found, use the entire cleanTitle
                            commentFeatureClassName = cleanTitle.Replace(" ", "_");
                            commentFeatureClassName = $"{commentFeatureClassName}_{threadIdPrefix}_Comment";
                        }
                        // The first comment that maps to a class name creates the class, which
                        // deletes any existing class of that name. Later comments with the same
                        // name only append a feature to it.
                        if (uniqueFeatureClassNames.Contains(commentFeatureClassName))
                        {
                            uniqueFeature = false;
                        }
                        else
                        {
                            uniqueFeatureClassNames.Add(commentFeatureClassName);
                            uniqueFeature = true;
                        }

                        int len = 255;
                        // The comment is cut to 255 characters to fit the Comment field created
                        // with length 255.
                        var comment = commentInfo.Key.Substring(0, (commentInfo.Key.Length > len ? len : commentInfo.Key.Length));
                        // A thread without geometry reads as one of no type, and is skipped below.
                        JObject commentGeometry = commentInfo.Value.Item2 == "" ? new JObject() : JObject.Parse(commentInfo.Value.Item2);
                        string commentGeomType = commentGeometry["type"]?.ToString();
                        JArray geometry = (JArray)commentGeometry["coordinates"];
                        // Comment geometries other than Polygon or Point are skipped entirely.
                        if (commentGeomType == "Polygon" || commentGeomType == "Point")
                        {
                            if (uniqueFeature)
                            {
                                //call create geodatabase and feature class
                                await CreateFeatureClass(commentFeatureClassName, commentGeomType, projectComment);
                                //call add polygon to featureclass
                                await CreatePolygonFeatureComments(commentFeatureClassName, geometry, comment, commentGeomType);
                                //add geodatabase featureclass to map
                                await AddFeatureClassToMapAndZoom(commentFeatureClassName, projectNameFix, projectComment, commentGeomType);
                            }
                            else
                            {
                                //add the comment to the existing feature class
                                await CreatePolygonFeatureComments(commentFeatureClassName, geometry, comment, commentGeomType);
                            }
                        }

                    }

                }
                // Reset so the AOI is created with the Name field and added to the project group
                // layer rather than to Comments.
                projectComment = false;

                //call create geodatabase and feature class
                await CreateFeatureClass(featureName, geomType, projectComment);
                //call add polygon to featureclass
                if (geomType == "Polygon")
                {
                    await CreatePolygonFeature(featureName, coordinates);
                }
                //add geodatabase featureclass to map
                await AddFeatureClassToMapAndZoom(featureName, projectNameFix, projectComment, geomType);

                // Footprints are keyed by the same item[0] id that AddImagesWMS later looks up.
                // Duplicate ids are passed here, because deduplication happens only inside
                // AddImagesWMS.
                Dictionary<string, string[]> footprints = await ImageStream.GetFootprintExtentsByLegacyIds(
                        LogInWindowViewModel.BaseURL,
                        token,
                         featureIdStackingIndexList.Select(f => f[0]));

                // LayerFactory calls must run on the main CIM thread, so the whole layer-adding
                // loop runs inside QueuedTask.Run.
                await QueuedTask.Run(() =>
                    AddImagesWMS(featureIdStackingIndexList, projectNameFix, footprints));

            }

        }
        /// <summary>
        /// Takes the feature ids of the project, removes duplicates, orders them by stacking index and adds
        /// a WMS layer for each of them to the project group layer
        /// </summary>
        /// <param name="featureIdsToAdd"></param>
        /// <param name="projectName"></param>
        /// <param name="footprints"></param>
        public static void AddImagesWMS(List<List<string>> featureIdsToAdd, string projectName, Dictionary<string, string[]> footprints = null)
        {
            if (featureIdsToAdd.Count > 0)
            {
                // Create a HashSet to store unique values of List<string>[0]
                HashSet<string> uniqueFeatureIds = new HashSet<string>();
                List<List<string>> uniqueFeatureIdStackingIndexList = new List<List<string>>();

                // Get unique list of feature ids otherwise duplicates will be added to layer and cause cql error
                foreach (var item in featureIdsToAdd)
                {
                    // Only the first entry for each id in item[0] is kept, so that entry's
                    // stacking index and identifier are the ones used. Repeated ids would
                    // otherwise put the same value into the filter more than once.
                    if (item.Count > 0 && !uniqueFeatureIds.Contains(item[0]))
                    {
                        uniqueFeatureIds.Add(item[0]);
                        uniqueFeatureIdStackingIndexList.Add(item);
                    }
                }

                // first JSON ID is first in attributes table not always the first legacy id added to the layer
                // An ingredient with no stacking index sorts last.
                var orderedUniqueFeatureIdStackingIndexList = uniqueFeatureIdStackingIndexList.OrderBy(item => int.TryParse(item[1], out int stackingIndex) ? stackingIndex : int.MaxValue);

                GroupLayer groupLayer = GetGroupLayer(projectName);

                // Layers are created from the highest stacking index down to the lowest, so
                // creation order follows descending stacking index. For example, indexes 0, 2, 1
                // are sorted to 0, 1, 2 and then created as 2, 1, 0.
                foreach (List<string> idStack in orderedUniqueFeatureIdStackingIndexList.Reverse())
                {
                    // Single quotes are doubled so the id stays inside the quoted CQL string
                    // literal. For example, O'Neil becomes legacyIdentifier='O''Neil'.
                    string legacyIdentifier = $"legacyIdentifier='{idStack[0]?.Replace("'", "''")}'";
                    string identifier = idStack[2];

                    try
                    {
                        CIMInternetServerConnection ixtalorServer = Module1.CreateIXTALORServerConnection(
                        $"{LogInWindowViewModel.BaseURL}/streaming/v1/ogc/ows?request=getcapabilities");

                        var parameters = new LayerCreationParams(new CIMWMSServiceConnection
                        {
                            LayerName = "Dorlavan:Imagery",
                            ServerConnection = ixtalorServer,
                            Version = "1.3.0"
                        })
                        {
                            Name = identifier,
                            ServiceCustomParameters = new Dictionary<string, string>
                        {
                            { "cql_filter", legacyIdentifier },
                            {"dorlavan_api_key", LogInWindowViewModel.ApiStreamToken},
                            {"origin", "ArcPro" }
                        },
                            IsVisible = true
                        };

                        Layer layer = LayerFactory.Instance.CreateLayer<WMSLayer>(parameters, groupLayer);
                        // The layer is created with IsVisible true and then hidden straight away,
                        // so every image arrives switched off. With no layer cache, each draw is
                        // requested from the service.
                        layer.SetVisibility(false);
                        layer.SetCacheOptions(LayerCacheType.None);
                        //keep the footprint extent of the image
                        if (footprints != null && footprints.TryGetValue(idStack[0], out string[] extent) && extent.Length == 4)
                        {
                            ImageStream.StoreImageExtent(layer, extent[0], extent[1], extent[2], extent[3]);
                        }

                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Could not load image data please try again. Error: \n" + ex.Message, "Image data error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                }

            }
        }
        // method for deleting a featureclass from a geodatabase
        public static async void DeleteFeatureClass(Geodatabase geodatabase, string featureClassName)
        {
            await QueuedTask.Run(() =>
            {
                // The class is opened only to read its definition, which SchemaBuilder.Delete
                // needs to identify it.
                FeatureClassDescription featureClassDescription;
                using (FeatureClass featureClass = geodatabase.OpenDataset<FeatureClass>(featureClassName))
                    featureClassDescription = new FeatureClassDescription(featureClass.GetDefinition());
                SchemaBuilder schemaBuilder = new SchemaBuilder(geodatabase);

                schemaBuilder.Delete(featureClassDescription);

                // Execute the delete feature class method
                bool success = schemaBuilder.Build();
                // Check for errors
                if (!success)
                {
                    var buildStatus = schemaBuilder.ErrorMessages;
                    System.Windows.MessageBox.Show("Unable to delete FeatureClass " + featureClassName + Environment.NewLine + string.Join(Environment.NewLine, schemaBuilder.ErrorMessages));
                }
            });
        }
        public bool HasCommentThreads(string jsonResponse)
        {
            var jsonObject = JObject.Parse(jsonResponse);
            // Only the presence of the key is checked, so an empty comment_threads array still
            // returns true and creates the Comments group layer.
            return jsonObject.ContainsKey("comment_threads");
        }
        public static List<KeyValuePair<string, (string, string, string)>> ExtractCommentsAndGeometry(string jsonResponse)
        {
            var commentsData = new List<KeyValuePair<string, (string, string, string)>>();
            var jsonObject = JObject.Parse(jsonResponse);

            var commentThreads = (JArray)jsonObject["comment_threads"];
            if (commentThreads != null)
            {
                foreach (var commentThread in commentThreads)
                {
                    // A thread without geometry yields an empty string here, and
                    // GetProjectAoiAndFeatures skips its comments.
                    var geometry = commentThread[("geometry")]?.ToString() ?? "";
                    var title = commentThread[("title")]?.ToString() ?? "";
                    var id = commentThread[("id")]?.ToString() ?? "";

                    var comments = commentThread[("comments")] as JArray;
                    if (comments != null)
                    {
                        foreach (var comment in comments)
                        {
                            var commentText = comment[("comment")]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(commentText))
                            {
                                // Store title and geometry keyed by comment text; the same text in
                                // two threads gives two entries.
                                commentsData.Add(new KeyValuePair<string, (string, string, string)>(commentText, (title, geometry, id)));
                            }
                        }
                    }
                }
            }

            return commentsData;
        }
        public static async Task CreatePolygonFeatureComments(string projectName, JArray coordinates, string comment, string geomType)
        {
            //Get Default GDB Path
            String projectGDBPath = Project.Current.DefaultGeodatabasePath;
            if (geomType == "Polygon")
            {
                // Defines a list of coordinate that define the extent of the polygon
                List<Coordinate2D> polygonPoints = new List<Coordinate2D>();

                // Add coordinates to the polygon points list.
                foreach (var array in coordinates[0])
                {
                    var lonLat = (JArray)array;
                    var lon = lonLat[0].ToObject<double>();
                    var lat = lonLat[1].ToObject<double>();
                    polygonPoints.Add(new Coordinate2D(lon, lat));
                }

                // Create Polygon from extent
                Polygon polygon = PolygonBuilderEx.CreatePolygon(polygonPoints);


                await QueuedTask.Run(() =>
                {
                    FileGeodatabaseConnectionPath connection = new FileGeodatabaseConnectionPath(new Uri(projectGDBPath));
                    using (Geodatabase geodatabase = new Geodatabase(connection))
                    {
                        using (FeatureClass enterpriseFeatureClass = geodatabase.OpenDataset<FeatureClass>(projectName))
                        {
                            var facilitySiteDefinition = enterpriseFeatureClass.GetDefinition();
                            //Define a group of edits on the Enterprise feature classes
                            geodatabase.ApplyEdits(() =>
                            {
                                using (RowBuffer rowBufferEnt = enterpriseFeatureClass.CreateRowBuffer())
                                {
                                    rowBufferEnt["Comment"] = comment;
                                    rowBufferEnt[facilitySiteDefinition.GetShapeField()] = polygon;
                                    using (Feature enterpriseFeature = enterpriseFeatureClass.CreateRow(rowBufferEnt))
                                    {

                                    }
                                }
                            });
                        }
                    }

                });
            }
            if (geomType == "Point")
            {
                // Create point from the coordinates
                double lon = (double)coordinates[0];
                double lat = (double)coordinates[1];
                Coordinate2D coordinate = new Coordinate2D(lon, lat);
                MapPoint point = MapPointBuilderEx.CreateMapPoint(coordinate);

                await QueuedTask.Run(() =>
                {
                    FileGeodatabaseConnectionPath connection = new FileGeodatabaseConnectionPath(new Uri(projectGDBPath));
                    using (Geodatabase geodatabase = new Geodatabase(connection))
                    {
                        using (FeatureClass enterpriseFeatureClass = geodatabase.OpenDataset<FeatureClass>(projectName))
                        {
                            var facilitySiteDefinition = enterpriseFeatureClass.GetDefinition();
                            //Define a group of edits on the Enterprise feature classes
                            geodatabase.ApplyEdits(() =>
                            {
                                using (RowBuffer rowBufferEnt = enterpriseFeatureClass.CreateRowBuffer())
                                {
                                    rowBufferEnt["Comment"] = comment;
                                    rowBufferEnt[facilitySiteDefinition.GetShapeField()] = point;
                                    using (Feature enterpriseFeature = enterpriseFeatureClass.CreateRow(rowBufferEnt))
                                    {

                                    }
                                }
                            });
                        }
                    }

                });

            }
        }
    }
}
