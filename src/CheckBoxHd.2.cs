using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

namespace MelroNor
{
    //This class outlines the setting for the check box for displaying the selected streamed enhancements within the map component

    internal class CheckBoxHd : ArcGIS.Desktop.Framework.Contracts.CheckBox
    {
        /// <summary>
        /// The constructor registers the control with the module and starts unchecked and disabled
        /// until something else enables it.
        /// </summary>
        public CheckBoxHd()
        {
            // Store a reference to this instance here
            Module1.Current.Check_Box_Hd = this;
            IsChecked = false;
            Enabled = false;

        }

        /// <summary>
        /// Called when the button is clicked.
        /// Implements the logic of the check box
        /// </summary>
        protected override void OnClick()
        {
            // Clears the existing group first so that the layer update rebuilds it.
            CheckBoxAcomp.DeleteGroupLayer();
            ImageStream.InvokeUpdateLayers();
        }

    }
}
