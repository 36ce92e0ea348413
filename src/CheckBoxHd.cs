using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System.Reflection.Metadata;

namespace MelroNor
{
    internal class CheckBoxHd : ArcGIS.Desktop.Framework.Contracts.CheckBox
    {
        /// <summary>
        /// Registers itself with the module so other code can reach it. It starts unchecked and
        /// disabled.
        /// </summary>
        public CheckBoxHd()
        {
            Module1.Current.Check_Box_Hd = this;
            IsChecked = false;
            Enabled = false;
        }

        /// <summary>
        /// Override the attribute OnClick, this updates the layer list in the tools. 
        /// Basically, if updates the combobox to reflect the change in layer list
        /// based on changes made in the layer list.
        /// </summary>
        protected override void OnClick()
        {
            //call the group layer and delete it.
            CheckBoxAcomp.DeleteGroupLayer();

            // Runs after the group layer removal is started so the layer list can reflect it.
            ImageStream.InvokeUpdateLayers();
        }
    }
}
