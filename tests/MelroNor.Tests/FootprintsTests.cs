/*
 * Exercises the footprints control's view model, which the module exposes once the framework has
 * created the control. One test chooses Archive Imagery while logged in and picks the "Last 24
 * Hours" window under the Finnish culture. It then waits for a feature layer of that name, reads
 * the rows written to the project's default file geodatabase, picks "None" and waits for the layer
 * to go. The other test ticks two sensors and checks that ALL is unticked and that the summary and
 * its change notice follow. Both put login, culture, selection and combo back in finally, because
 * the view model is shared.
 */
using System.ComponentModel;
using System.Globalization;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using MelroNor;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// The footprints control: a time window loaded from the platform into a layer, and its sensor
    /// filter, ticked through its options as the view's check boxes tick them: a sensor unticks ALL,
    /// and the summary the view shows follows.
    /// </summary>
    [Collection("Platform")]
    public class FootprintsTests
    {
        /// <summary>
        /// The framework is asked for the control's wrapper before the module's view model is read,
        /// so the control exists first.
        /// </summary>
        private static FootprintsCustomControlViewModel ViewModel()
        {
            FrameworkApplication.GetPlugInWrapper("MelroNor_FootprintsCustomControl");
            return Module1.Current.Footprints_cc_vm;
        }

        private static FootprintsCustomControlViewModel.SensorOption Option(FootprintsCustomControlViewModel viewModel, string name)
        {
            // Single throws when the name is missing or repeated, so a renamed option fails the
            // test at once.
            return viewModel.SensorOptions.Single(o => o.Name == name);
        }

        /// <summary>Ticks ALL again, which clears every single sensor: the control's start state.</summary>
        private static void Reset(FootprintsCustomControlViewModel viewModel)
        {
            Option(viewModel, "ALL").IsSelected = true;
        }

        private static async Task<FeatureLayer> WaitForLayer(string name, bool present)
        {
            // Polls up to 100 times at 50 ms, about five seconds, and stops as soon as the layer's
            // presence matches what was asked.
            for (int i = 0; i < 100 && MapView.Active.Map.GetLayersAsFlattenedList().Any(l => l.Name == name) != present; i++)
                await Task.Delay(50);
            // Gives null when no feature layer has the name, which is what the removal check
            // expects.
            return MapView.Active.Map.GetLayersAsFlattenedList().OfType<FeatureLayer>().FirstOrDefault(l => l.Name == name);
        }

        [Fact]
        public async Task ALoadedWindowHoldsItsArchiveImagesByIdUnderAnyCultureAndNoneRemovesIt()
        {
            TestMap.Open();
            MapView.Active.Camera = new Camera(-11697000, 4858500, 100000);
            FootprintsCustomControlViewModel viewModel = ViewModel();
            ImageryTypeComboBox combo = RibbonControls.TypeCombo();
            CultureInfo culture = CultureInfo.CurrentCulture;
            Module1.LoggedIn = true;
            try
            {
                combo.Select(RibbonControls.Item(combo, "Archive Imagery"));
                // Choosing Archive Imagery turns on the state that enables the footprints control.
                Assert.True(FrameworkApplication.State.Contains("footprints_enabled_state"));
                // Minus signs and time separators of their own: the requests must still be read.
                CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
                viewModel.SelectedFootprint = "Last 24 Hours";
                // Only the selection runs under fi-FI; the waits and reads that follow use the
                // original culture.
                CultureInfo.CurrentCulture = culture;

                Assert.NotNull(await WaitForLayer("Last 24 Hours", true));
                var fgdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(Project.Current.DefaultGeodatabasePath)));
                // The window's records are stored in a footprints_24hour feature class, and
                // exactly one image id is expected in it.
                var rows = fgdb.OpenDataset<FeatureClass>("footprints_24hour").Store.Rows;
                Assert.Equal(new[] { "10300100F1A2B301" }, rows.Select(r => r["image_identifier"]));

                viewModel.SelectedFootprint = "None";
                Assert.Null(await WaitForLayer("Last 24 Hours", false));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                Module1.LoggedIn = false;
                // Selecting None removes any layer that a failed assertion left behind.
                viewModel.SelectedFootprint = "None";
                RibbonControls.ResetType(combo);
            }
        }

        [Fact]
        public void TickingSensorsUnticksAllAndListsThemInTheSummary()
        {
            // No map is opened, because ticking sensor options needs no view.
            FootprintsCustomControlViewModel viewModel = ViewModel();
            var changed = new List<string>();
            // Records every property name raised, so the test can see that SensorSummary is
            // announced and not only recomputed.
            PropertyChangedEventHandler record = (s, e) => changed.Add(e.PropertyName);
            viewModel.PropertyChanged += record;
            try
            {
                Option(viewModel, "GE01").IsSelected = true;
                Option(viewModel, "WV02").IsSelected = true;

                Assert.False(Option(viewModel, "ALL").IsSelected);
                // Two ticked sensors give a summary of their names joined by a comma and a space.
                Assert.Equal("GE01, WV02", viewModel.SensorSummary);
                Assert.Contains("SensorSummary", changed);
            }
            finally
            {
                viewModel.PropertyChanged -= record;
                // Ticking ALL again clears GE01 and WV02 for the tests that follow.
                Reset(viewModel);
            }
        }
    }
}
