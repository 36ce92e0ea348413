using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace MelroNor
{
    internal class TbxToolRunner
    {
        /// <summary>
        /// Expects at least 10 parameters in the order the CreateCogRasterLayer tool defines; fewer
        /// throws IndexOutOfRangeException.
        /// </summary>
        public async static Task<bool> RunTbxTool(string[] toolParams)
        {
            ProgressDialog progDlg = new ProgressDialog("Running Raster Analytics", "Cancel", false);
            progDlg.Show();

            string assemblyfolderpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); //Path of assembly
            // The toolbox must ship in a Toolboxes folder next to the add-in assembly.
            string fullToolPath = Path.Combine(assemblyfolderpath, "Toolboxes\\RasterAnalytics.atbx\\CreateCogRasterLayer");

            var parameters = Geoprocessing.MakeValueArray(toolParams[0], toolParams[1], toolParams[2], toolParams[3], toolParams[4], toolParams[5], toolParams[6], toolParams[7], toolParams[8], toolParams[9]);

            var executeFlags = GPExecuteToolFlags.AddOutputsToMap | GPExecuteToolFlags.AddToHistory | GPExecuteToolFlags.RefreshProjectItems | GPExecuteToolFlags.GPThread;

            // Overwriting lets the tool be rerun with the same output names.
            var environment = Geoprocessing.MakeEnvironmentArray(overwriteoutput: true);

            var gpResult = await QueuedTask.Run(() => Geoprocessing.ExecuteToolAsync(fullToolPath, parameters, environment, new CancelableProgressorSource(progDlg).Progressor, executeFlags));

            progDlg.Hide();

            // Messages are only shown on failure, so the Error style is always the one used.
            if (gpResult.IsFailed)
            {
                Geoprocessing.ShowMessageBox(gpResult.Messages, "GP Messages", gpResult.IsFailed ? GPMessageBoxStyle.Error : GPMessageBoxStyle.Default);
            }

            return !gpResult.IsFailed;
        }
    }
}
