/*
 * Checks that setting properties on ImageLoaderViewModel, the filters window's view model, writes
 * the static filter fields: six on/off flags, four integer limits and four DateTime bounds. These
 * fields are static and outlive any instance. The fields below therefore snapshot all fourteen
 * values when the instance is built, and Dispose writes them back along with the active view, so
 * later tests see the values they started with. The test builds a view model with an object
 * initializer and compares each group of statics as one tuple.
 */
using ArcGIS.Desktop.Mapping;
using MelroNor;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// Filters: the filters window's view model writes the static filters that ImageStream reads.
    /// </summary>
    [Collection("Platform")]
    public class FilterTests : IDisposable
    {
        /// <summary>
        /// Restored in Dispose, since the test opens a test map.
        /// </summary>
        private readonly MapView _activeView = MapView.Active;
        /// <summary>
        /// Snapshot order is date, cloud, sensors, off-nadir, sun elevation, time of day; the
        /// Dispose deconstruction and the first assertion use the same order, and a mismatch would
        /// write values back into the wrong flags.
        /// </summary>
        private readonly (bool, bool, bool, bool, bool, bool) _flags = (ImageLoaderViewModel.dateSelected,
            ImageLoaderViewModel.cloudSelected, ImageLoaderViewModel.sensorsSelected, ImageLoaderViewModel.onaSelected,
            ImageLoaderViewModel.sunElSelected, ImageLoaderViewModel.timeOfDaySelected);
        /// <summary>
        /// Cloud cover, minimum and maximum off-nadir angle, then minimum sun elevation, in that
        /// order.
        /// </summary>
        private readonly (int, int, int, int) _values = (ImageLoaderViewModel.ccValue, ImageLoaderViewModel.minONA,
            ImageLoaderViewModel.maxONA, ImageLoaderViewModel.minSunEl);
        /// <summary>
        /// Start and end of the acquisition date range, then start and end of the time-of-day
        /// window.
        /// </summary>
        private readonly (DateTime, DateTime, DateTime, DateTime) _dates = (ImageLoaderViewModel.startDateFilter,
            ImageLoaderViewModel.endDateFilter, ImageLoaderViewModel.startOfDayFilter, ImageLoaderViewModel.endOfDayFilter);

        /// <summary>
        /// Each tuple is deconstructed back into its statics in the order it was captured.
        /// </summary>
        public void Dispose()
        {
            (ImageLoaderViewModel.dateSelected, ImageLoaderViewModel.cloudSelected, ImageLoaderViewModel.sensorsSelected,
                ImageLoaderViewModel.onaSelected, ImageLoaderViewModel.sunElSelected, ImageLoaderViewModel.timeOfDaySelected) = _flags;
            (ImageLoaderViewModel.ccValue, ImageLoaderViewModel.minONA, ImageLoaderViewModel.maxONA, ImageLoaderViewModel.minSunEl) = _values;
            (ImageLoaderViewModel.startDateFilter, ImageLoaderViewModel.endDateFilter, ImageLoaderViewModel.startOfDayFilter,
                ImageLoaderViewModel.endOfDayFilter) = _dates;
            MapView.Active = _activeView;
        }

        [Fact]
        public void WindowValuesSetTheFiltersImageStreamReads()
        {
            // The setters refresh the imagery in view, which needs an active view.
            TestMap.Open();
            // The acquisition range spans several months, so start and end are different values
            // that the tuple comparison can tell apart.
            var from = new DateTime(2023, 4, 1);
            var to = new DateTime(2023, 9, 30);
            // The time-of-day bounds carry a date too, and the assertion compares the whole
            // DateTime, so the setters must store exactly what was given.
            var dayStart = new DateTime(2023, 1, 1, 9, 0, 0);
            var dayEnd = new DateTime(2023, 1, 1, 15, 0, 0);

            // The instance is discarded because only the statics its setters wrote are checked.
            _ = new ImageLoaderViewModel
            {
                AcqChecked = true,
                CcChecked = true,
                SnsrChecked = true,
                OffNdrChecked = true,
                SunElChecked = true,
                TodChecked = true,
                AcqDateFrom = from,
                AcqDateTo = to,
                StartTimeOfDay = dayStart,
                EndTimeOfDay = dayEnd,
                CloudCover = 20,
                OffNadirMin = 5,
                OffNadirMax = 30,
                SunElevation = 40
            };

            Assert.Equal((true, true, true, true, true, true), (ImageLoaderViewModel.dateSelected, ImageLoaderViewModel.cloudSelected,
                ImageLoaderViewModel.sensorsSelected, ImageLoaderViewModel.onaSelected, ImageLoaderViewModel.sunElSelected,
                ImageLoaderViewModel.timeOfDaySelected));
            // Distinct numbers make each mapping checkable: CloudCover 20 lands in ccValue,
            // OffNadirMin 5 in minONA, OffNadirMax 30 in maxONA and SunElevation 40 in minSunEl.
            Assert.Equal((20, 5, 30, 40), (ImageLoaderViewModel.ccValue, ImageLoaderViewModel.minONA, ImageLoaderViewModel.maxONA,
                ImageLoaderViewModel.minSunEl));
            // AcqDateFrom and AcqDateTo become startDateFilter and endDateFilter; StartTimeOfDay
            // and EndTimeOfDay become startOfDayFilter and endOfDayFilter.
            Assert.Equal((from, to, dayStart, dayEnd), (ImageLoaderViewModel.startDateFilter, ImageLoaderViewModel.endDateFilter,
                ImageLoaderViewModel.startOfDayFilter, ImageLoaderViewModel.endOfDayFilter));
        }
    }
}
