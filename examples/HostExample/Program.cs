// Plays the ArcGIS Pro host's part, and no more, through the host's stand-in (stubs/ArcGIS):
// starts a WPF application with a map open, loads the module and every control that Config.daml
// declares, and presses the login button, so the login window opens. Runs only where WPF runs.
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;

namespace HostExample
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            application.MainWindow = new Window { Title = "ArcGIS Pro (stand-in)", Width = 800, Height = 600 };
            application.MainWindow.Show();
            MapView.Active = new MapView(MapFactory.Instance.CreateMap("Map"));

            // The host loads the module first, then the controls and dock panes of the ribbon.
            FrameworkApplication.FindModule("MelroNor_Module");
            XDocument daml = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Config.daml"));
            foreach (XElement control in daml.Descendants().Where(e => e.Parent?.Name.LocalName == "controls"))
                FrameworkApplication.GetPlugInWrapper((string)control.Attribute("id"));
            foreach (XElement dockPane in daml.Descendants().Where(e => e.Name.LocalName == "dockPane"))
                FrameworkApplication.DockPaneManager.Find((string)dockPane.Attribute("id"));

            ((ICommand)FrameworkApplication.GetPlugInWrapper("MelroNor_LogInWindow")).Execute(null);
            application.Run();
        }
    }
}
