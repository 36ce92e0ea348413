using System.ComponentModel;
using ArcGIS.Desktop.Framework;
using MelroNor;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// The footprints control's sensor filter, ticked through its options as the view's check boxes
    /// tick them: ALL excludes the single sensors, the choice is never empty, and the summary the
    /// view shows follows.
    /// </summary>
    [Collection("Platform")]
    public class FootprintsTests
    {
        private static FootprintsCustomControlViewModel ViewModel()
        {
            FrameworkApplication.GetPlugInWrapper("MelroNor_FootprintsCustomControl");
            return Module1.Current.Footprints_cc_vm;
        }

        private static FootprintsCustomControlViewModel.SensorOption Option(FootprintsCustomControlViewModel viewModel, string name)
        {
            return viewModel.SensorOptions.Single(o => o.Name == name);
        }

        /// <summary>Ticks ALL again, which clears every single sensor: the control's start state.</summary>
        private static void Reset(FootprintsCustomControlViewModel viewModel)
        {
            Option(viewModel, "ALL").IsSelected = true;
        }

        [Fact]
        public void TickingSensorsUnticksAllAndListsThemInTheSummary()
        {
            FootprintsCustomControlViewModel viewModel = ViewModel();
            var changed = new List<string>();
            PropertyChangedEventHandler record = (s, e) => changed.Add(e.PropertyName);
            viewModel.PropertyChanged += record;
            try
            {
                Option(viewModel, "GE01").IsSelected = true;
                Option(viewModel, "WV02").IsSelected = true;

                Assert.False(Option(viewModel, "ALL").IsSelected);
                Assert.Equal("GE01, WV02", viewModel.SensorSummary);
                Assert.Contains("SensorSummary", changed);
            }
            finally
            {
                viewModel.PropertyChanged -= record;
                Reset(viewModel);
            }
        }

        [Fact]
        public void TickingAllUnticksEverySensor()
        {
            FootprintsCustomControlViewModel viewModel = ViewModel();
            try
            {
                Option(viewModel, "WV01").IsSelected = true;
                Option(viewModel, "LG03").IsSelected = true;

                Option(viewModel, "ALL").IsSelected = true;

                Assert.Equal(new[] { "ALL" }, viewModel.SensorOptions.Where(o => o.IsSelected).Select(o => o.Name));
                Assert.Equal("ALL", viewModel.SensorSummary);
            }
            finally
            {
                Reset(viewModel);
            }
        }

        [Fact]
        public void UntickingTheLastTickedOptionFallsBackToAll()
        {
            FootprintsCustomControlViewModel viewModel = ViewModel();
            try
            {
                Option(viewModel, "ALL").IsSelected = false;
                Assert.True(Option(viewModel, "ALL").IsSelected);

                Option(viewModel, "WV03_SWIR").IsSelected = true;
                Option(viewModel, "WV03_SWIR").IsSelected = false;
                Assert.Equal(new[] { "ALL" }, viewModel.SensorOptions.Where(o => o.IsSelected).Select(o => o.Name));
                Assert.Equal("ALL", viewModel.SensorSummary);
            }
            finally
            {
                Reset(viewModel);
            }
        }
    }
}
