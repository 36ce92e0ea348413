/*
 * Looks up the change polygons of one layer that cover a map point and shows the first hit's
 * attributes in a dialog. Callpcmapi builds a WFS GetFeature request whose CQL filter tests
 * intersection with the point, reading the base URL and API token from LogInWindowViewModel at
 * call time, and sends it with a new HttpClient. A transport or status failure shows an error box
 * and stops. Otherwise the JSON body is searched by property name anywhere in the document, and
 * the layer name's prefix decides which extra fields are listed. Being async void, the method
 * hands control back to its caller at the first await and reports every failure in a dialog rather
 * than throwing.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using ArcGIS.Desktop.Core;
using System;
using System.Net.Http;
using System.Text;
using ArcGIS.Core.Geometry;
using System.Linq;
using System.Windows;
using static System.Net.Mime.MediaTypeNames;
using ArcGIS.Desktop.Framework.Dialogs;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using static MelroNor.TbxToolRunner;

namespace MelroNor
{
    /// <summary>
    /// Add-in module; other controls register themselves here so that code can reach them through
    /// Current.
    /// </summary>
    internal partial class Module1 : Module
    {
        //Gets change detection metadata at a point from the CM vector service
        //and shows it in a message box
        public static async void Callpcmapi(double x, double y, string pcmlayer)
        {
            // Converted to text in the invariant culture, so the CQL POINT literal is valid under
            // any locale.
            using HttpClient client = new HttpClient();
            // For example, x = 1113194.9 becomes "1113194.9" here, where a culture with a decimal
            // comma would give "1113194,9" and break the space-separated POINT pair.
            var xText = x.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var yText = y.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The coordinates must already be in EPSG:3857 to match SRSNAME and the
            // change_area_polygon_3857 field.
            string apiCall = $"{LogInWindowViewModel.BaseURL}/analytics/v1/vector/change-detection/Dorlavan/ows?SERVICE=WFS&REQUEST=GetFeature&VERSION=1.0.0&TYPENAME=Dorlavan:layer_{pcmlayer}&SRSNAME=EPSG:3857&dorlavan_api_key={LogInWindowViewModel.ApiStreamToken}&OUTPUTFORMAT=json&CQL_FILTER=INTERSECTS(change_area_polygon_3857, POINT( {xText} {yText}))";

            using HttpRequestMessage requestFeatures = new HttpRequestMessage(HttpMethod.Get, apiCall);
            // Declared before the try so the parsing block below can use the response; it is
            // assigned only on the path that reaches that block.
            HttpResponseMessage features;
            try
            {
                // A failed request or status is shown, and the body is not parsed.
                features = await client.SendAsync(requestFeatures);
                // EnsureSuccessStatusCode throws for any non-2xx status, so a 404 or 500 lands in
                // the same catch as a network failure, with the status in the exception message.
                features.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                string errMsg = "Could not get CM metadata for '" + pcmlayer + "', please try again. Error: \n" + ex.Message;
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(errMsg, "Could not get metadata for '" + pcmlayer + "'", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returning here keeps the parsing block from running without a response.
                return;
            }

            // A body that is not a JSON object, such as an array, fails the cast below and also
            // ends in the parse error box.
            try
            {
                string featuresJson = await features.Content.ReadAsStringAsync();
                // The JSON literal null deserializes to null, so the first Descendants call throws
                // and the parse error box appears.
                JObject data = (JObject)JsonConvert.DeserializeObject(featuresJson);

                // Only the first feature's values are read when the point hits several change
                // polygons; a missing "sensor" means no hit, and nothing is shown.
                JToken sensorResult = data.Descendants().OfType<JProperty>().FirstOrDefault(prop => prop.Name == "sensor")?.Value;

                if (sensorResult != null)
                {
                    // Each lookup walks the whole document again in document order, so each value
                    // comes from the first property of that name anywhere in the JSON, whichever
                    // object holds it.
                    JToken changeResult = data.Descendants().OfType<JProperty>().FirstOrDefault(prop => prop.Name == "change_area_size_sqm")?.Value;
                    JToken changeTimeStamp = data.Descendants().OfType<JProperty>().FirstOrDefault(prop => prop.Name == "change_timestamp")?.Value;
                    JToken subRegionData = data.Descendants().OfType<JProperty>().FirstOrDefault(prop => prop.Name == "subregion")?.Value;
                    JToken geoCellData = data.Descendants().OfType<JProperty>().FirstOrDefault(prop => prop.Name == "geocell")?.Value;
                    JToken versionData = data.Descendants().OfType<JProperty>().FirstOrDefault(prop => prop.Name == "version_timestamp")?.Value;

                    // Any of these fields missing from the response throws here and ends in the
                    // parse error box.
                    string versionDate = versionData.ToString();
                    string geoCell = geoCellData.ToString();
                    string change = changeResult.ToString(); // returns area_sqm
                    string sensor = sensorResult.ToString();
                    string timeChange = changeTimeStamp.ToString();
                    string subRegion = subRegionData.ToString();

                    // Layer names starting with "pcm_e" carry CAM, change type and context; every
                    // other layer is assumed to carry radar fields such as polarization and orbit.
                    if (pcmlayer.StartsWith("pcm_e"))
                    {
                        // These three are read only for pcm_e layers, so their absence never
                        // matters for the other layers, and the radar fields below are never
                        // required here.
                        JToken dataCam = data.Descendants().OfType<JProperty>().FirstOrDefault(prop => prop.Name == "cam")?.Value;
                        JToken changeData = data.Descendants().OfType<JProperty>().FirstOrDefault(prop => prop.Name == "change_type")?.Value;
                        JToken contextData = data.Descendants().OfType<JProperty>().FirstOrDefault(prop => prop.Name == "context")?.Value;

                        // A JSON null value prints as an empty string, which the blank checks
                        // below then show as "Null"; CAM gets no such check and shows empty after
                        // its label.
                        string changeType = changeData.ToString();
                        string cam = dataCam.ToString();
                        string context = contextData.ToString();

                        // Blank values are shown as the word "Null" so the line stays in the box.
                        if (string.IsNullOrWhiteSpace(context))
                        {
                            context = "Null";
                        }
                        if (string.IsNullOrWhiteSpace(changeType))
                        {
                            changeType = "Null";
                        }

                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("Sensor: " + sensor);
                        sb.AppendLine("Area Sqm: " + change);
                        sb.AppendLine("Change Date: " + timeChange);
                        sb.AppendLine("CAM: " + cam);
                        sb.AppendLine("Change Type: " + changeType);
                        sb.AppendLine("Context: " + context);
                        sb.AppendLine("Subregion: " + subRegion);
                        sb.AppendLine("Geocell: " + geoCell);
                        sb.AppendLine("Version Date: " + versionDate);

                        // Show is modal, so the method does not finish until the user closes the
                        // box.
                        ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(sb.ToString(), "Metadata info for " + pcmlayer, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        JToken dataPol = data.Descendants().OfType<JProperty>().FirstOrDefault(prop => prop.Name == "polarization")?.Value;
                        JToken orbitData = data.Descendants().OfType<JProperty>().FirstOrDefault(prop => prop.Name == "relative_orbit_number")?.Value;
                        JToken worldData = data.Descendants().OfType<JProperty>().FirstOrDefault(prop => prop.Name == "world_cover")?.Value;
                        JToken categoryData = data.Descendants().OfType<JProperty>().FirstOrDefault(prop => prop.Name == "category")?.Value;
                        JToken structuralData = data.Descendants().OfType<JProperty>().FirstOrDefault(prop => prop.Name == "structural")?.Value;

                        string orbit = orbitData.ToString();
                        string polarization = dataPol.ToString();
                        string world = worldData.ToString();
                        string category = categoryData.ToString();
                        string structural = structuralData.ToString();

                        // Polarization and orbit are not checked, so a blank value there shows
                        // empty rather than as "Null".
                        if (string.IsNullOrWhiteSpace(world))
                        {
                            world = "Null";
                        }
                        if (string.IsNullOrWhiteSpace(category))
                        {
                            category = "Null";
                        }
                        if (string.IsNullOrWhiteSpace(structural))
                        {
                            structural = "Null";
                        }

                        // Unlike the pcm_e box, the relative orbit number comes after the version
                        // date here, at the end of the list.
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("Sensor: " + sensor);
                        sb.AppendLine("Area Sqm: " + change);
                        sb.AppendLine("Change Date: " + timeChange);
                        sb.AppendLine("Polarization: " + polarization);
                        sb.AppendLine("World Cover: " + world);
                        sb.AppendLine("Category: " + category);
                        sb.AppendLine("Structural: " + structural);
                        sb.AppendLine("Subregion: " + subRegion);
                        sb.AppendLine("Geocell: " + geoCell);
                        sb.AppendLine("Version Date: " + versionDate);
                        sb.AppendLine("Relative Orbit Number: " + orbit);

                        ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(sb.ToString(), "Metadata info for " + pcmlayer, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }

            }
            catch (Exception ex)
            {
                // This title names the service rather than the layer, though the message still
                // carries the layer name.
                string errMsg = "Could not parse metadata for '" + pcmlayer + "', please try again. Error: \n" + ex.Message;
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(errMsg, "CM service metadata error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


    }
}
