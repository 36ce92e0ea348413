/*
 * Toolbar button that sends the single selected raster layer's image to streaming. On click it
 * reads the raster's dataset name on the QueuedTask thread and strips .tif to get a catalog ID. It
 * then queries a WFS endpoint under LogInWindowViewModel.BaseURL for features whose
 * legacyIdentifier matches that ID. Only when none are returned and the user confirms does it call
 * IngestStreaming.IngestImageToStreaming behind a progress dialog.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Newtonsoft.Json;


namespace MelroNor
{
    class IngesttoStreaming : Button
    {
        /// <summary>
        /// Refreshed from LogInWindowViewModel.ApiStreamToken on each click, so the current login
        /// token is used.
        /// </summary>
        string token;

        protected async override void OnClick()
        {
            MapView mv = MapView.Active;
            token = LogInWindowViewModel.ApiStreamToken;

            Layer lyr = null;

            if (mv == null)
            {
                System.Windows.MessageBox.Show("There is no current map");
                return;
            }

            // The loop returns silently once a second selected layer is found, so lyr ends as the
            // only selected layer or null.
            foreach (Layer layer in mv.GetSelectedLayers())
            {
                if (lyr != null)
                {
                    return;
                }

                lyr = layer;
            }
            if (lyr == null)
                return;

            string catID = "";
            if(lyr is RasterLayer)
            {
                // GetDataConnection must run on the QueuedTask thread; awaiting it ensures catID
                // is set before it is checked below.
                await QueuedTask.Run(() => {
                    CIMDataConnection dataConnection = ((RasterLayer)lyr).GetDataConnection();
                    if (dataConnection != null)
                    {
                        var cimDataConnection = dataConnection as CIMStandardDataConnection;
                        if (cimDataConnection != null)
                        {
                            var lineage = cimDataConnection.Dataset.ToString();
                            // For example, a dataset named image.tif gives catID image; Replace
                            // removes every .tif occurrence, not only a trailing one.
                            catID = lineage.Replace(".tif", "");
                            // Use lineage
                        }
                    }
                });
            }



            IReadOnlyList<Layer> selectedLayers = mv.GetSelectedLayers();
            if ((selectedLayers != null) && (selectedLayers.Count != 1))
            {
                MessageBox.Show("Select exactly one Archive Image to Ingest to Streaming");
                return;
            }

            // Non-raster layers and rasters without a standard data connection leave catID empty,
            // so nothing further happens. Single quotes in the ID are doubled for the CQL string
            // literal before the value is URL-escaped.
            if (catID != "")
            {
                using HttpClient client = new HttpClient();

                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, LogInWindowViewModel.BaseURL + "/streaming/v1/ogc/wfs?service=WFS&request=GetFeature&version=2.0.0&typename=Dorlavan:FinishedFeature&outputFormat=application/json&json&dorlavan_api_key=" + token + "&cql_filter=legacyIdentifier='" + Uri.EscapeDataString(catID.Replace("'", "''")) + "'");
                HttpResponseMessage response;
                try
                {
                    response = await client.SendAsync(request);
                    // A non-2xx reply throws here, so network and HTTP failures both end in the
                    // error message.
                    response.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Could not look up image {catID} on the Hub online platform. Error: \n" + ex.Message);
                    return;
                }
                string responseContent = await response.Content.ReadAsStringAsync();
                dynamic jsondata = JsonConvert.DeserializeObject(responseContent);
                // numberReturned is the WFS 2.0 count of matched features; zero means no streaming
                // feature carries this legacy identifier yet.
                if (jsondata.SelectToken("numberReturned").ToString() == "0")
                {
                    System.Windows.MessageBoxResult result = MessageBox.Show($"Are you sure you want to order image { catID} to online Hub streaming?", "Warning", System.Windows.MessageBoxButton.YesNo);
                    if (result == System.Windows.MessageBoxResult.No)
                        return;

                    var progressDialog = new ArcGIS.Desktop.Framework.Threading.Tasks.ProgressDialog("Processing Image please wait...", false);
                    progressDialog.Show();
                    // The dialog stays up until the ingest task completes.
                    await IngestStreaming.IngestImageToStreaming(catID);
                    progressDialog.Hide();



                }
                else
                {
                    MessageBox.Show($"The selected image already exists on the Hub online platform. Please select a different image");
                }

            }
        }

    }


}
