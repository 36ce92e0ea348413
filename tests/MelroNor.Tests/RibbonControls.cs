using System.Windows.Input;
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;
using MelroNor;

namespace MelroNor.Tests
{
    /// <summary>
    /// The ribbon controls as the host creates them from Config.daml, and the WMS image layers the
    /// streaming adds.
    /// </summary>
    internal static class RibbonControls
    {
        public static ImageryCountComboBox CountCombo()
        {
            FrameworkApplication.GetPlugInWrapper("MelroNor_ImageryCountComboBox");
            return Module1.Current.Image_ComboBox;
        }

        /// <summary>The type combo with both check boxes, built as after an enhanced login.</summary>
        public static ImageryTypeComboBox TypeCombo()
        {
            bool enhanced = LogInWindowViewModel.Enhanced;
            LogInWindowViewModel.Enhanced = true;
            FrameworkApplication.GetPlugInWrapper("MelroNor_ImageryTypeComboBox");
            LogInWindowViewModel.Enhanced = enhanced;
            FrameworkApplication.GetPlugInWrapper("MelroNor_CheckBoxAcomp");
            FrameworkApplication.GetPlugInWrapper("MelroNor_CheckBoxHd");
            return Module1.Current.Image_Type_ComboBox;
        }

        /// <summary>The combo's item of that text; throws when the combo has none.</summary>
        public static ComboBoxItem Item(ComboBox combo, string text)
        {
            return combo.ItemCollection.OfType<ComboBoxItem>().Single(i => i.Text == text);
        }

        /// <summary>Puts the type combo and both check boxes back as they are built.</summary>
        public static void ResetType(ImageryTypeComboBox combo)
        {
            combo.SetDefaultValue();
            combo.SetCheckBoxes(Item(combo, "Online Imagery"));
        }

        /// <summary>What the host does when the user clicks the control.</summary>
        public static void Click(string id) => ((ICommand)FrameworkApplication.GetPlugInWrapper(id)).Execute(null);

        public static WMSLayer AddWmsLayer(ILayerContainerEdit container, string name)
        {
            var connection = new CIMWMSServiceConnection
            {
                LayerName = "Dorlavan:Imagery",
                ServerConnection = new CIMInternetServerConnection { URL = "http://127.0.0.1/streaming/v1/ogc/ows" }
            };
            return LayerFactory.Instance.CreateLayer<WMSLayer>(new LayerCreationParams(connection) { Name = name }, container);
        }
    }
}
