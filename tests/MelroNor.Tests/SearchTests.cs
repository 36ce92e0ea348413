/*
 * Runs WFSGetFeature lookups against the platform. A catalog id is looked up in the streaming
 * records when the flag is true and in the discovery catalog when it is false; a feature id is
 * looked up in streaming. A lookup gives null when nothing matches or the key is refused. The last
 * test checks that SearchImageByIdBox finds its results group by name only when a map with that
 * group is active, and tells whether an image is loaded by its layer label.
 */
using ArcGIS.Desktop.Mapping;
using MelroNor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// Search image by id: the record lookups of WFSGetFeature on the platform, and the search
    /// results group that SearchImageByIdBox adds images to.
    /// </summary>
    [Collection("Platform")]
    public class SearchTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own getter.
        /// </summary>
        private readonly WFSGetFeature _getter = new WFSGetFeature();

        [Fact]
        public async Task FindsTheStreamingRecordByCatalogId()
        {
            // true searches the streaming records, where the catalog id resolves to a feature id
            // and product name.
            JObject feature = await _getter.GetFeatureByCatId("10300100F1A2B301", true);

            Assert.Equal("3f2c9a7e1b5d4c8e9a0b1c2d3e4f5a61", (string)feature["properties"]["featureId"]);
            Assert.Equal("DAILY_TAKE", (string)feature["properties"]["productName"]);
        }

        [Fact]
        public async Task WithoutCountSearchesTheDiscoveryCatalog()
        {
            JObject feature = await _getter.GetFeatureByCatId("10100100D0E1F207", false);

            // A discovery record carries the catalog id as its top-level "id" and a title under
            // properties.
            Assert.Equal("10100100D0E1F207", (string)feature["id"]);
            Assert.Equal("Image WV01 collect 10100100D0E1F207", (string)feature["properties"]["title"]);
        }

        [Fact]
        public async Task FindsTheStreamingRecordByFeatureId()
        {
            JObject feature = await _getter.GetFeatureByFeatureId("8b1d7c3e5f9a4b2c8d0e6f1a3b5c7d92");

            // The feature-id lookup returns the record whose legacyIdentifier is the catalog id
            // used in ImagePropertiesTests.
            Assert.Equal("10400100C3D4E502", (string)feature["properties"]["legacyIdentifier"]);
        }

        [Fact]
        public async Task NoMatchOrARefusedRequestGivesNull()
        {
            // An archive-only id is not on streaming: an empty collection.
            Assert.Null(await _getter.GetFeatureByCatId("10100100D0E1F207", true));

            // Saved so the finally block can restore the key that every platform test uses.
            string key = LogInWindowViewModel.ApiStreamToken;
            try
            {
                // With a refused key the lookup gives null rather than throwing.
                LogInWindowViewModel.ApiStreamToken = "dk-not-a-key";
                Assert.Null(await _getter.GetFeatureByFeatureId("8b1d7c3e5f9a4b2c8d0e6f1a3b5c7d92"));
            }
            finally
            {
                LogInWindowViewModel.ApiStreamToken = key;
            }
        }

        [Fact]
        public async Task ResultsGroupIsFoundByNameAndAnImageByItsLabel()
        {
            // With no active view, the group lookup gives null rather than throwing.
            MapView.Active = null;
            Assert.Null(SearchImageByIdBox.GetImageryGroupLayer());
            TestMap.Open();
            // A map is open but has no group of that name, so the lookup still gives null.
            Assert.Null(SearchImageByIdBox.GetImageryGroupLayer());

            GroupLayer group = Module1.CreateGroupLayer(SearchImageByIdBox.searchImageryGroupName);
            // The layer's name is the label that IsImageAlreadyLoaded compares against.
            RibbonControls.AddWmsLayer(group, "WV02-1/1/2025-10300100F1A2B301");

            Assert.Same(group, SearchImageByIdBox.GetImageryGroupLayer());
            Assert.True(await SearchImageByIdBox.IsImageAlreadyLoaded(group, "WV02-1/1/2025-10300100F1A2B301"));
            // A different label in the same group is not loaded, so the match is on the label and
            // not on the group.
            Assert.False(await SearchImageByIdBox.IsImageAlreadyLoaded(group, "WV03-1/1/2025-10400100C3D4E502"));
        }
    }
}
