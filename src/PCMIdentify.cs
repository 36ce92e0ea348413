using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ArcGIS.Core.Geometry;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;


namespace MelroNor
{
    //This class contains the setting for the identify tool that is going to catch a point 
    //and send it to Module1.Callpcmapi to get the change detection metadata
    internal class PCMIdentify : MapTool
    {
        /// <summary>
        /// Set on every identify and shared by all instances of the tool.
        /// </summary>
        public static double xPoint;
        public static double yPoint;
        /// <summary>
        /// Scale denominator; identify only runs when the map is zoomed in to 1:100,000 or closer.
        /// </summary>
        public const double PCMIdentifyScaleThreshold = 100000;
        public static string pcmBaseURL => LogInWindowViewModel.BaseURL + "/analytics/v1/vector/change-detection/Dorlavan/ows?";
        public static string pcmLayerName = "";

        /// <summary>
        /// Marking the left click as handled is what makes the framework call HandleMouseDownAsync.
        /// </summary>
        protected override void OnToolMouseDown(MapViewMouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                e.Handled = true;
        }

        protected override async Task HandleMouseDownAsync(MapViewMouseButtonEventArgs e)
        {
            // Projects the clicked point to Web Mercator (3857), as the change-detection query
            // expects.
            Envelope geoEnv = await QueuedTask.Run(() =>
            {
                var mapPoint = MapView.Active.ClientToMap(e.ClientPoint);
                var outSR = SpatialReferenceBuilder.CreateSpatialReference(3857);

                return GeometryEngine.Instance.Project(mapPoint.Extent, outSR) as Envelope;
            });
            try
            {

                Map map = MapView.Active.Map;
                //to check if it's less then 100 000, the < 1:100 000 scale
                if (IsWithinIdentifyScale())
                {
                    //for redudancy reasons it finds the wms layer in the map component 
                    //and check the url/openshift api
                    foreach (WMSLayer wmsLyr in map.GetLayersAsFlattenedList().OfType<WMSLayer>())
                    {
                        if (wmsLyr.URL.StartsWith(pcmBaseURL))
                        {
                            // Both the WMS sublayer and its parent must be visible.
                            if (wmsLyr.Layers[0].IsVisible)
                            {
                                if (wmsLyr.IsVisible)
                                {

                                    //define wanted layer
                                    pcmLayerName = wmsLyr.Layers[0].Name.ToString();

                                    if (pcmLayerName != "")
                                    {
                                        //creat call to the self made change detection api
                                        await callpcmservice(geoEnv);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("To use the CM Identify tool you must be at a scale lower than 1:100,000", "Not zoomed in enough", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

            }
            catch (Exception ex)
            {
                string errMsg = "Could not get CM metadata, please try again. Error: \n" + ex.Message;
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(errMsg, "CM service metadata error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// For a point, the extent's minimum corner is the point itself.
        /// </summary>
        public async Task callpcmservice(Envelope geoEnv)
        {
            yPoint = geoEnv.YMin;
            xPoint = geoEnv.XMin;

            //send point to Callpcmapi method and start service call
            Module1.Callpcmapi(xPoint, yPoint, pcmLayerName);
        }

        //checks whether the map scale is at or below the identify threshold
        public bool IsWithinIdentifyScale()
        {
            MapView myMap = MapView.Active;
            if (myMap.Camera != null)
            {
                return (myMap.Camera.Scale <= PCMIdentifyScaleThreshold);
            }
            else return false;
        }
    }
}
