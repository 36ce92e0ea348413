/*
 * Checks the ACOMP check box on the ribbon. With an enhanced type chosen in the imagery type
 * combo, clicking it removes only the map's group layer named after that type. With no active
 * view, the click removes nothing and throws nothing. Each test resets the combo in finally, and
 * Dispose restores the active view, because both are shared by every test in the "Platform"
 * collection.
 */
using ArcGIS.Desktop.Mapping;
using MelroNor;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// Enhanced options: the ACOMP check box removes the group of the selected enhanced type.
    /// </summary>
    [Collection("Platform")]
    public class EnhancedTests : IDisposable
    {
        private readonly MapView _activeView = MapView.Active;

        public void Dispose() => MapView.Active = _activeView;

        /// <summary>
        /// Top-level layer names in map order, so an assertion can compare the whole set of groups
        /// that remain.
        /// </summary>
        private static string[] GroupNames(Map map) => map.Layers.Select(l => l.Name).ToArray();

        [Fact]
        public void ClickingAcompRemovesTheGroupOfTheSelectedEnhancedTypeOnly()
        {
            Map map = TestMap.Open();
            Module1.CreateGroupLayer("Enhanced Accuracy");
            Module1.CreateGroupLayer("Enhanced HD");
            ImageryTypeComboBox combo = RibbonControls.TypeCombo();
            try
            {
                // "Enhanced HD" is chosen while an "Enhanced Accuracy" group also exists, so its
                // survival shows that removal is keyed to the selected type.
                combo.Select(RibbonControls.Item(combo, "Enhanced HD"));
                RibbonControls.Click("MelroNor_CheckBoxAcomp");

                Assert.Equal(new[] { "Enhanced Accuracy" }, GroupNames(map));
            }
            finally
            {
                RibbonControls.ResetType(combo);
            }
        }

        [Fact]
        public void ClickingAcompWithNoActiveMapViewRemovesNothingAndThrowsNothing()
        {
            // The map is held here so the assertion can still read it after the view stops being
            // active.
            Map map = TestMap.Open();
            Module1.CreateGroupLayer("Enhanced HD");
            ImageryTypeComboBox combo = RibbonControls.TypeCombo();
            try
            {
                combo.Select(RibbonControls.Item(combo, "Enhanced HD"));
                MapView.Active = null;
                // The click's work must neither throw nor reach the map that is no longer active.
                RibbonControls.Click("MelroNor_CheckBoxAcomp");

                // The group is still there, so the click did not reach the map once no view was
                // active.
                Assert.Equal(new[] { "Enhanced HD" }, GroupNames(map));
            }
            finally
            {
                RibbonControls.ResetType(combo);
            }
        }
    }
}
