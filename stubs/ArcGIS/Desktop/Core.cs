// Stand-in for the ArcGIS Pro host's project and geoprocessing (ArcGIS.Desktop.Core,
// ArcGIS.Desktop.Core.Geoprocessing), which can't be had here: the current project's folders, and a
// geoprocessing call that finds the tool in its toolbox and records the run, with no engine behind it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Threading.Tasks;

namespace ArcGIS.Desktop.Core
{
    public class Project
    {
        private Project(string homeFolderPath)
        {
            HomeFolderPath = homeFolderPath;
            DefaultGeodatabasePath = Path.Combine(homeFolderPath, "Default.gdb");
            Directory.CreateDirectory(homeFolderPath);
        }

        /// <summary>The open project: a folder under the temp folder.</summary>
        public static Project Current { get; } = new Project(Path.Combine(Path.GetTempPath(), "MelroNorProject"));

        public string HomeFolderPath { get; }
        public string DefaultGeodatabasePath { get; }
    }
}

namespace ArcGIS.Desktop.Core.Geoprocessing
{
    [Flags]
    public enum GPExecuteToolFlags
    {
        AddOutputsToMap = 1,
        AddToHistory = 2,
        RefreshProjectItems = 4,
        GPThread = 8,
        Default = AddOutputsToMap | AddToHistory | RefreshProjectItems
    }

    public enum GPMessageBoxStyle
    {
        Default,
        Error
    }

    public interface IGPMessage
    {
        string Text { get; }
    }

    public interface IGPResult
    {
        bool IsFailed { get; }
        IEnumerable<IGPMessage> Messages { get; }
        string ToolPath { get; }
        IReadOnlyList<string> Values { get; }
    }

    internal class GPMessage : IGPMessage
    {
        public string Text { get; set; }
    }

    internal class GPResult : IGPResult
    {
        public bool IsFailed { get; set; }
        public IEnumerable<IGPMessage> Messages { get; set; }
        public string ToolPath { get; set; }
        public IReadOnlyList<string> Values { get; set; }
    }

    public static class Geoprocessing
    {
        private static readonly List<IGPResult> _history = new List<IGPResult>();

        /// <summary>The tools run in this session, oldest first, as the history pane lists them.</summary>
        public static IReadOnlyList<IGPResult> History => _history;

        public static IReadOnlyList<string> MakeValueArray(params object[] args) => args.Select(a => a?.ToString() ?? string.Empty).ToList();

        public static IReadOnlyList<KeyValuePair<string, string>> MakeEnvironmentArray(bool? overwriteoutput = null)
        {
            var environment = new List<KeyValuePair<string, string>>();
            if (overwriteoutput.HasValue)
                environment.Add(new KeyValuePair<string, string>("overwriteoutput", overwriteoutput.Value ? "true" : "false"));
            return environment;
        }

        /// <summary>
        /// Runs a tool given as "toolbox path\tool name": it fails when the toolbox (an .atbx
        /// archive) is missing or holds no such tool, or when fewer values are given than the tool
        /// declares. The script itself is not run here.
        /// </summary>
        public static Task<IGPResult> ExecuteToolAsync(string toolPath, IEnumerable<string> values, IEnumerable<KeyValuePair<string, string>> environments = null,
            CancelableProgressor cancelProgressor = null, GPExecuteToolFlags flags = GPExecuteToolFlags.Default)
        {
            List<string> valueList = values.ToList();
            string normalized = toolPath.Replace('\\', '/');
            string toolbox = Path.GetDirectoryName(normalized);
            string tool = Path.GetFileName(normalized);
            string error = null;
            if (!File.Exists(toolbox))
            {
                error = "The toolbox " + toolbox + " does not exist.";
            }
            else
            {
                using ZipArchive archive = ZipFile.OpenRead(toolbox);
                ZipArchiveEntry content = archive.GetEntry(tool + ".tool/tool.content");
                if (content == null)
                {
                    error = "The tool " + tool + " is not in " + toolbox + ".";
                }
                else
                {
                    using var reader = new StreamReader(content.Open());
                    var declared = System.Text.Json.JsonDocument.Parse(reader.ReadToEnd()).RootElement.GetProperty("params").EnumerateObject().Count();
                    if (valueList.Count < declared)
                        error = "The tool " + tool + " takes " + declared + " values; " + valueList.Count + " were given.";
                }
            }
            var result = new GPResult
            {
                IsFailed = error != null,
                Messages = error == null ? new IGPMessage[0] : new IGPMessage[] { new GPMessage { Text = error } },
                ToolPath = toolPath,
                Values = valueList
            };
            if ((flags & GPExecuteToolFlags.AddToHistory) != 0)
                _history.Add(result);
            return Task.FromResult<IGPResult>(result);
        }

        public static void ShowMessageBox(IEnumerable<IGPMessage> messages, string title, GPMessageBoxStyle style, string helpTopic = null)
        {
            Framework.Dialogs.MessageBox.Show(string.Join(Environment.NewLine, messages.Select(m => m.Text)), title);
        }
    }
}
