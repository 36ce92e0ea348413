/*
 * Describes one feature record through a string-keyed Properties map and many typed fields, and
 * supplies two static Newtonsoft.Json helpers that turn JSON into string dictionaries. Neither
 * helper fills the typed fields or Properties; each returns a new dictionary for the caller to
 * store. GetFeaturePropertiesDictionary reads the properties member of a JSON feature object,
 * while GetDictionaryFromJsonString parses a whole JSON string and reports failures in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Mapping;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;





namespace MelroNor
{
    public class IXTALORFeature
    {
        /// <summary>
        /// Sorted by key; the setter is internal, so only code in this assembly can replace the
        /// map.
        /// </summary>
        public SortedDictionary<string, string> Properties { get; internal set; }


        public string featureId { get; set; }
        public double cloudCover { get; set; }
        public double sunAzimuth { get; set; }
        public double sunElevation { get; set; }
        public double offNadirAngle { get; set; }
        public double groundSampleDistance { get; set; }
        public string groundSampleDistanceUnit { get; set; }
        public string source { get; set; }
        public string bandDescription { get; set; }
        public bool isEnvelopeGeometry { get; set; }
        public string featureCentroid { get; set; }
        public string dataLayer { get; set; }
        public string legacyDescription { get; set; }
        public string bandConfiguration { get; set; }
        public object fullResolutionInitiatedOrder { get; set; }
        public string legacyIdentifier { get; set; }
        public string crs { get; set; }
        public DateTime acquisitionDate { get; set; }
        public double resolutionX { get; set; }
        public double resolutionY { get; set; }
        public DateTime createdDate { get; set; }
        public string processingLevel { get; set; }
        public DateTime earliestAcquisitionTime { get; set; }
        public DateTime latestAcquisitionTime { get; set; }
        public object companyName { get; set; }
        public object orbitDirection { get; set; }
        public object beamMode { get; set; }
        public object polarisationMode { get; set; }
        public object polarisationChannel { get; set; }
        public object antennaLookDirection { get; set; }
        public object minimumIncidenceAngle { get; set; }
        public object maximumIncidenceAngle { get; set; }
        public object incidenceAngleVariation { get; set; }
        public object md5Hash { get; set; }
        public object licenseType { get; set; }
        public object isMultiPart { get; set; }
        public object ceCategory { get; set; }
        public int niirs { get; set; }
        public DateTime lastModifiedDate { get; set; }
        public bool hasCloudlessGeometry { get; set; }
        public object deletedDate { get; set; }
        public object deletedReason { get; set; }
        public string productName { get; set; }
        public int usageProductId { get; set; }
        public double ce90Accuracy { get; set; }
        public object bucketName { get; set; }
        public object path { get; set; }
        public object sensorType { get; set; }



        /// <summary>
        /// Takes a dynamic JSON object that must expose SelectToken and returns its properties
        /// member as a sorted key-to-string map; a null feature yields an empty map.
        /// </summary>
        public static SortedDictionary<string, string> GetFeaturePropertiesDictionary(dynamic feature)
        {
            // Only this empty result, returned for a null feature, compares keys
            // case-insensitively; otherwise the deserializer builds a fresh dictionary with the
            // default ordinal comparer.
            SortedDictionary<string, string> propertiesDict = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (feature != null)
            {

                // The properties token is written back to JSON text and parsed again, so each
                // value must convert to a string; for example {"a":1} gives the entry a mapped to
                // "1".
                propertiesDict = JsonConvert.DeserializeObject<SortedDictionary<string, string>>(feature.SelectToken("properties").ToString());

            }

            return propertiesDict;
        }



        /// <summary>
        /// Tries to deserialize a JSON string into a Dictionary. Returns empty dictionary on exception.
        /// </summary>
        /// <param name="jsonString"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetDictionaryFromJsonString(string jsonString)
        {
            // Starts empty so a failed parse still returns a non-null dictionary.
            Dictionary<string, string> returnDict = new Dictionary<string, string>();

            try
            {
                // A null input or a value that is an object or array makes this call throw, which
                // the handler below catches.
                returnDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonString);

            }
            catch (Exception ex)
            {
                string exceptionMessage = "Exception in GetDictionaryFromJsonString(): Error: \n" + ex.Message;

                // The error is shown in a modal dialog instead of being rethrown, so callers only
                // see an empty dictionary.
                MessageBox.Show(exceptionMessage, "Dictionary Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);


                return returnDict;
            }


            return returnDict;
        }

    }
}
