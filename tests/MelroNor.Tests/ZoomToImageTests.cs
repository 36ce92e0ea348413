/*
 * Checks the zoom-to-image footprint store: StoreImageExtent writes four coordinate strings into a
 * layer's custom properties, and GetStoredImageExtent reads them back as a WGS84 Envelope (wkid
 * 4326). A new layer for the same image, whose definition holds no extent, still gets one from a
 * cache keyed by group and layer name. A different name, a different group or a null layer gives
 * null.
 */
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;
using MelroNor;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// Zoom to image: the footprint extent stored on an image layer and read back for the zoom.
    /// </summary>
    [Collection("Platform")]
    public class ZoomToImageTests : IDisposable
    {
        private readonly MapView _activeView = MapView.Active;

        public void Dispose() => MapView.Active = _activeView;

        private static void AssertExtent(Envelope extent)
        {
            // The tuple compares all four parsed coordinates in one assertion.
            Assert.Equal((-105.1, 39.9, -105.0, 40.0), (extent.XMin, extent.YMin, extent.XMax, extent.YMax));
            Assert.Equal(4326, extent.SpatialReference.Wkid);
        }

        [Fact]
        public void StoredExtentIsReadBackFromTheLayer()
        {
            TestMap.Open();
            // A fresh GUID name keeps the name-keyed cache from matching other tests' layers.
            WMSLayer layer = RibbonControls.AddWmsLayer(Module1.CreateGroupLayer("Online Imagery"), Guid.NewGuid().ToString());

            // Coordinates go in as xmin, ymin, xmax, ymax strings.
            ImageStream.StoreImageExtent(layer, "-105.1", "39.9", "-105.0", "40.0");

            // The stored property keeps the raw string, "-105.1".
            Assert.Contains(layer.GetDefinition().CustomProperties, p => p.Key == ImageStream.ImageExtentXMinKey && p.Value == "-105.1");
            AssertExtent(ImageStream.GetStoredImageExtent(layer));
        }

        [Fact]
        public void LayerWithoutStoredValuesFallsBackToTheCacheOfItsGroupAndName()
        {
            TestMap.Open();
            string name = Guid.NewGuid().ToString();
            ImageStream.StoreImageExtent(RibbonControls.AddWmsLayer(Module1.CreateGroupLayer("Online Imagery"), name),
                "-105.1", "39.9", "-105.0", "40.0");

            // The same image added again: a new layer whose definition holds no extent.
            TestMap.Open();
            GroupLayer online = Module1.CreateGroupLayer("Online Imagery");
            // Same group name and layer name, so the cached extent is returned.
            AssertExtent(ImageStream.GetStoredImageExtent(RibbonControls.AddWmsLayer(online, name)));

            // Same group, new name: no cache entry, so null.
            Assert.Null(ImageStream.GetStoredImageExtent(RibbonControls.AddWmsLayer(online, Guid.NewGuid().ToString())));
            // Same name under "Enhanced HD" misses, because the group is part of the key.
            Assert.Null(ImageStream.GetStoredImageExtent(RibbonControls.AddWmsLayer(Module1.CreateGroupLayer("Enhanced HD"), name)));
            // A null layer yields null rather than throwing.
            Assert.Null(ImageStream.GetStoredImageExtent(null));
        }
    }
}
