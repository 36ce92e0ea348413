/*
 * Zooms the active map view to the stored image extent of the one selected layer, and shows a
 * message box instead when the selection is wrong or the layer has no extent. A static helper
 * turns the "zoom_to_image_state" framework state on or off.
 */
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using System;
namespace MelroNor {
    internal class ZoomToImage : Button {
        protected override async void OnClick() {
            var mapView = MapView.Active;
            if (mapView == null) return;

            var selected = mapView.GetSelectedLayers();
            // Zero layers and several layers are both rejected here.
            if (selected == null || selected.Count != 1) {
                MessageBox.Show("Select exactly one image layer to use Zoom to Image.", "Zoom to Image");
                return;
            }

            var layer = selected[0];
            // The extent lookup runs through QueuedTask.Run; a null result stops the zoom.
            var extent = await QueuedTask.Run(() => ImageStream.GetStoredImageExtent(layer));
            if (extent == null) {
                MessageBox.Show("This layer does not have a stored image extent to zoom to.", "Zoom to Image");
                return;
            }

            // The view animates to the extent over 1.5 seconds.
            await mapView.ZoomToAsync(extent, TimeSpan.FromSeconds(1.5), false);
        }

        public static void ToggleZoomToImageBtnState(bool enabled) {
            if (enabled)
                FrameworkApplication.State.Activate("zoom_to_image_state");
            else
                FrameworkApplication.State.Deactivate("zoom_to_image_state");
        }
    }
}
