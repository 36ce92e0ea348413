using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using ArcGIS.Desktop.Mapping;
using Newtonsoft.Json;
using System.Reflection.PortableExecutable;
using ArcGIS.Desktop.Framework.Dialogs;



namespace MelroNor
{
    
    /// <summary>
    /// Orders a single catalog image into the online streaming pipeline and reports the outcome to
    /// the user in a message box.
    /// </summary>
    internal class IngestStreaming
    {
        /// <summary>
        /// Expects the user to be logged in, since the API token and the notification email are
        /// both read from LogInWindowViewModel.
        /// </summary>
        public static async Task IngestImageToStreaming(string catID)
        {
            string customerDescription = "Ingest to Streaming ArcPro";
            string token = LogInWindowViewModel.ApiStreamToken;
            // The login user name doubles as the notification email address, so it has to be a
            // valid email for the status mails to arrive.
            string notificationEmail = LogInWindowViewModel.UserName;

            // Anonymous type: the property names are serialized as-is and form the JSON field
            // names the ordering API reads, so renaming one changes the request.
            var jsonObject = new
            {
                collection = new
                {
                    description = customerDescription,
                    catids = new[] { catID }
                },
                outputs = new[]
                {
                    new
                    {
                        // Selects the pipeline the image is ordered into; the success message
                        // promises an online image, which depends on this value.
                        pipeline = "ixtalor_online_streaming"
                    }
                },
                customer = new
                {
                    description = "ArcPro IXTALOR"
                },
                email_notifications = new[]
                {
                    new
                    {
                        // INITIAL_FINAL is what produces the "RECEIVED" and later "SUCCESS" emails
                        // described in the success message.
                        type = "email",
                        email = notificationEmail,
                        notification_type = "INITIAL_FINAL"
                    }
                }
            };

            string jsonBody = JsonConvert.SerializeObject(jsonObject);

            // Create HttpClient
            HttpClient client = new HttpClient();
            // Timeout is set to 50 seconds
            client.Timeout = TimeSpan.FromSeconds(50);
            // Create StringContent from JSON body set content type to application/json
            StringContent content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            //try block to catch http exceptions
            try
            {
                //use postAsync method from HttpClient to post content to url
                HttpResponseMessage response = await client.PostAsync(LogInWindowViewModel.BaseURL + "/ordering/v1/pipelines/imagery/map-ready/order?dorlavan_api_key=" + token, content);

                // Any non-2xx status counts as a failed order, and the response body is not read.
                if (response.IsSuccessStatusCode)
                {
                    // HTTP request was successful
                    string message = string.Format("Image {0} has been successfully ordered and an email with the order status of “RECEIVED” has been sent to you. You will receive an email with the order status of “SUCCESS” when the online image is available.", catID);
                    MessageBox.Show(message, "Success");

                }
                else
                {
                    // HTTP request failed

                    string messageFailed = string.Format("Image {0} did not get ordered correctly", catID);
                    MessageBox.Show(messageFailed, "Warning");

                }
            }

            catch (Exception ex)
            {
                // Covers network errors and the 50 second timeout, which surfaces as a
                // TaskCanceledException.
                string messageException = string.Format("There was a problem when trying to order an image to online streaming: " + ex.Message);
                MessageBox.Show(messageException, "Warning");
            }

        }
    }
}
