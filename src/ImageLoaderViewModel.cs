using ArcGIS.Desktop.Framework.Contracts;
using System;
using System.Collections.Generic;

namespace MelroNor
{
    /// <summary>
    /// Backs the filters window (ImageLoader). The filters live in static fields, so ImageStream
    /// reads them with no instance at hand and they outlast the window. Each property of the
    /// window sets its field and refreshes the imagery in view, as the ribbon combo boxes do.
    /// </summary>
    public class ImageLoaderViewModel : PropertyChangedBase
    {
        #region Filters read by ImageStream
        /// <summary>
        /// One flag per filter. A filter applies only while its flag is set.
        /// </summary>
        public static bool dateSelected = false;
        public static bool cloudSelected = false;
        public static bool sensorsSelected = false;
        public static bool onaSelected = false;
        public static bool sunElSelected = false;
        public static bool timeOfDaySelected = false;

        /// <summary>
        /// Highest cloud cover, in percent (0 to 100).
        /// </summary>
        public static int ccValue = 100;

        /// <summary>
        /// Off-nadir angle range and lowest sun elevation, in degrees (0 to 90).
        /// </summary>
        public static int minONA = 0;
        public static int maxONA = 90;
        public static int minSunEl = 0;

        /// <summary>
        /// Acquisition date range. ImageStream keeps scenes after the start and before the day
        /// after the end.
        /// </summary>
        public static DateTime startDateFilter = DateTime.Today;
        public static DateTime endDateFilter = DateTime.Today;

        /// <summary>
        /// Time-of-day window; only the time part is read.
        /// </summary>
        public static DateTime startOfDayFilter;
        public static DateTime endOfDayFilter;
        #endregion

        /// <summary>
        /// Starts the time-of-day window at the whole day, 00:00:00 to 23:59:59, the values
        /// ImageLoader.Window_Loaded writes once the window is shown, so the time pickers show the
        /// window the filter uses.
        /// </summary>
        public ImageLoaderViewModel()
        {
            startOfDayFilter = DateTime.Today;
            endOfDayFilter = DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59);
        }

        /// <summary>
        /// The sensors offered in VehicleListBox, the ones the footprints control offers. The
        /// window's code-behind copies the selected ones into ImageLoader.SateliteSensors.
        /// </summary>
        public List<string> Sensors { get; } = new List<string>
        {
            "GE01", "WV01", "WV02", "WV03_VNIR", "WV03_SWIR",
            "LG01", "LG02", "LG03", "LG04", "LG05", "LG06", "WV04"
        };

        #region Check boxes
        public bool AcqChecked
        {
            get { return dateSelected; }
            set
            {
                dateSelected = value;
                NotifyPropertyChanged("AcqChecked");
                ImageStream.InvokeUpdateLayers();
            }
        }

        public bool TodChecked
        {
            get { return timeOfDaySelected; }
            set
            {
                timeOfDaySelected = value;
                NotifyPropertyChanged("TodChecked");
                ImageStream.InvokeUpdateLayers();
            }
        }

        public bool CcChecked
        {
            get { return cloudSelected; }
            set
            {
                cloudSelected = value;
                NotifyPropertyChanged("CcChecked");
                ImageStream.InvokeUpdateLayers();
            }
        }

        public bool OffNdrChecked
        {
            get { return onaSelected; }
            set
            {
                onaSelected = value;
                NotifyPropertyChanged("OffNdrChecked");
                ImageStream.InvokeUpdateLayers();
            }
        }

        public bool SunElChecked
        {
            get { return sunElSelected; }
            set
            {
                sunElSelected = value;
                NotifyPropertyChanged("SunElChecked");
                ImageStream.InvokeUpdateLayers();
            }
        }

        public bool SnsrChecked
        {
            get { return sensorsSelected; }
            set
            {
                sensorsSelected = value;
                NotifyPropertyChanged("SnsrChecked");
                ImageStream.InvokeUpdateLayers();
            }
        }
        #endregion

        #region Values
        /// <summary>
        /// The pickers' dates may be cleared; a cleared date leaves the filter as it was.
        /// </summary>
        public DateTime? AcqDateFrom
        {
            get { return startDateFilter; }
            set
            {
                if (value.HasValue)
                    startDateFilter = value.Value;
                NotifyPropertyChanged("AcqDateFrom");
                ImageStream.InvokeUpdateLayers();
            }
        }

        public DateTime? AcqDateTo
        {
            get { return endDateFilter; }
            set
            {
                if (value.HasValue)
                    endDateFilter = value.Value;
                NotifyPropertyChanged("AcqDateTo");
                ImageStream.InvokeUpdateLayers();
            }
        }

        public DateTime? StartTimeOfDay
        {
            get { return startOfDayFilter; }
            set
            {
                if (value.HasValue)
                    startOfDayFilter = value.Value;
                NotifyPropertyChanged("StartTimeOfDay");
                ImageStream.InvokeUpdateLayers();
            }
        }

        public DateTime? EndTimeOfDay
        {
            get { return endOfDayFilter; }
            set
            {
                if (value.HasValue)
                    endOfDayFilter = value.Value;
                NotifyPropertyChanged("EndTimeOfDay");
                ImageStream.InvokeUpdateLayers();
            }
        }

        /// <summary>
        /// Bound to both the cloud cover slider and its text box.
        /// </summary>
        public int CloudCover
        {
            get { return ccValue; }
            set
            {
                ccValue = value;
                NotifyPropertyChanged("CloudCover");
                ImageStream.InvokeUpdateLayers();
            }
        }

        public int OffNadirMin
        {
            get { return minONA; }
            set
            {
                minONA = value;
                NotifyPropertyChanged("OffNadirMin");
                ImageStream.InvokeUpdateLayers();
            }
        }

        public int OffNadirMax
        {
            get { return maxONA; }
            set
            {
                maxONA = value;
                NotifyPropertyChanged("OffNadirMax");
                ImageStream.InvokeUpdateLayers();
            }
        }

        /// <summary>
        /// Bound to both the sun elevation text box and its slider.
        /// </summary>
        public int SunElevation
        {
            get { return minSunEl; }
            set
            {
                minSunEl = value;
                NotifyPropertyChanged("SunElevation");
                ImageStream.InvokeUpdateLayers();
            }
        }
        #endregion
    }
}
