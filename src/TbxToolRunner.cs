/*
 * Runs the CreateCogRasterLayer tool from the RasterAnalytics toolbox stored next to the add-in
 * assembly, passing ten values from the caller while a progress dialog is shown. Outputs are added
 * to the map and the run is recorded in the geoprocessing history. It returns true when the tool
 * did not fail, and shows the tool's messages when it did.
 */
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace MelroNor
{
    internal class TbxToolRunner
    {
        /// <summary>
        /// toolParams must hold at least ten entries in the tool's parameter order. Fewer entries
        /// throw IndexOutOfRangeException, and any entries past the tenth are ignored.
        /// </summary>
        public static async Task<bool> RunTbxTool(string[] toolParams)
        {

            using ArcGIS.Desktop.Framework.Threading.Tasks.ProgressDialog progDlg = new ArcGIS.Desktop.Framework.Threading.Tasks.ProgressDialog("Running Raster Analytics", "Cancel", false);
            progDlg.Show();


            // The path is resolved from the folder of the running assembly, so the Toolboxes
            // folder must sit next to the add-in DLL.
            string start_current_directory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string toolboxPath = System.IO.Path.Combine(start_current_directory, @"Toolboxes\RasterAnalytics.atbx");
            string toolName = "CreateCogRasterLayer";

            string fullToolPath = System.IO.Path.Combine(toolboxPath, toolName);

            IReadOnlyList<string> parameters =
                    Geoprocessing.MakeValueArray(toolParams[0], toolParams[1], toolParams[2],
                        toolParams[3], toolParams[4], toolParams[5],
                        toolParams[6], toolParams[7], toolParams[8], toolParams[9]);

            // GPThread runs the tool on the geoprocessing thread, and AddOutputsToMap puts its
            // results in the active map. RefreshProjectItems refreshes the project items once the
            // run finishes.
            const GPExecuteToolFlags executeFlags = GPExecuteToolFlags.RefreshProjectItems | GPExecuteToolFlags.GPThread | GPExecuteToolFlags.AddToHistory | GPExecuteToolFlags.AddOutputsToMap;
            #pragma warning disable CA1416 // Validate platform compatibility
                        // With overwrite output on, a repeated run replaces an existing output of
                        // the same name instead of failing.
                        IReadOnlyList<KeyValuePair<string, string>> environment = Geoprocessing.MakeEnvironmentArray(
                 overwriteoutput: true
                 );
#pragma warning restore CA1416 // Validate platform compatibility

            // Execute the tool by its full path. The dialog is hidden even when the run throws.
            IGPResult res;
            try
            {
                res = await ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask.Run(

                    () => Geoprocessing.ExecuteToolAsync(fullToolPath, parameters, environment,
                    new CancelableProgressorSource(progDlg).Progressor, executeFlags));
            }
            finally
            {
                progDlg.Hide();
            }

            if (res.IsFailed)
            {
                // The style always resolves to Error here, because this branch only runs when the
                // tool has failed.
                Geoprocessing.ShowMessageBox(res.Messages, "GP Messages", res.IsFailed ? GPMessageBoxStyle.Error : GPMessageBoxStyle.Default);
            }

            return !res.IsFailed;
        }
    }
}
