/*
 * Sends a single catalog image to an online streaming ordering pipeline. It builds a JSON order
 * from the catalog id and the values stored by the login view model, posts it, and reports the
 * outcome in a message box. Success, a rejected status and an exception during the post each end
 * in a dialog, and nothing is returned to the caller.
 */
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace MelroNor
{
    class IngestStreaming
    {
        public static async Task IngestImageToStreaming(string catID)
        {
            string productstreaming = "Ingest to Streaming ArcPro";
            string apikey = LogInWindowViewModel.ApiStreamToken;
            string username = LogInWindowViewModel.UserName;

            // Anonymous object whose property names become the JSON keys, so renaming any of them
            // changes the request body the server receives. The catalog id is sent as a
            // one-element inventory list.
            var requestData = new
            {
                settings = new
                {
                    customer_description = productstreaming,
                    inventory_ids = new[] { catID }
                },
                output_configs = new[]
                {
                    new { type = "ixtalor_online_streaming" }
                },
                metadata = new { your = "ArcPro IXTALOR" },
                notifications = new[]
                {
                    new
                    {
                          // The logged-in user name is used as the email target, with the
                          // INITIAL_FINAL level matching the two emails described in the success
                          // message.
                          type = "email",
                          target = username,
                          level = "INITIAL_FINAL"
                    }
                }
            };
            string jsonstreaming = JsonConvert.SerializeObject(requestData);
            using HttpClient streamapiorder = new HttpClient();
            // After 50 seconds the post fails with an exception, which the catch below turns into
            // a warning dialog.
            streamapiorder.Timeout = TimeSpan.FromSeconds(50);
            using var content = new StringContent(jsonstreaming, Encoding.UTF8, "application/json");
            try
            {
                // The API key is appended as a query parameter to the base URL held by the login
                // view model.
                HttpResponseMessage responseStreaming = await streamapiorder.PostAsync(LogInWindowViewModel.BaseURL + "/ordering/v1/pipelines/imagery/map-ready/order?dorlavan_api_key=" + apikey, content);
                if (responseStreaming.IsSuccessStatusCode)
                {
                    MessageBox.Show($"Image {catID} has been successfully ordered and an email with the order status of “RECEIVED” has been sent to you. You will receive an email with the order status of “SUCCESS” when the online image is available.", "Success");
                }
                else
                {
                    // Any non-success status ends here, and the response body is not read.
                    MessageBox.Show($"Image {catID} did not get ordered correctly", "Warning");    
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"There was a problem when trying to order an image to online streaming: " + ex.Message, "Warning");
            }

        }
    }
}
