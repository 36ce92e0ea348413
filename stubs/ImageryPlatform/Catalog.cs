// Replacement for the imagery platform, which can't be had here: its catalog, read from
// catalog.json, and its plain sign-in stand-in (users, access tokens, api keys) kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImageryPlatform
{
    /// <summary>
    /// The data file and the sign-in state. Dates in the file written "now-20h", "now-10d" or
    /// "now+3d" are resolved against the load time, so recent imagery stays recent.
    /// </summary>
    internal sealed class Catalog
    {
        /// <summary>How long an access token stays current.</summary>
        public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

        private static readonly Regex RelativeDate = new Regex(@"^now([+-])(\d+)([hd])$");
        private static readonly TimeSpan KeyLifetime = TimeSpan.FromDays(30);

        private readonly object _gate = new object();
        private readonly Dictionary<string, (JObject User, DateTime Expires)> _tokens = new Dictionary<string, (JObject, DateTime)>();

        /// <summary>Users with username, password, enhanced, disabled and apiKeys.</summary>
        public List<JObject> Users { get; private set; }

        /// <summary>The streaming WFS layers by type name (Dorlavan:FinishedFeature, ...).</summary>
        public Dictionary<string, WfsLayer> Streaming { get; private set; }

        /// <summary>The change-detection WFS layers by type name (Dorlavan:layer_pcm_eo_2023, ...).</summary>
        public Dictionary<string, WfsLayer> ChangeDetection { get; private set; }

        /// <summary>Discovery items (GeoJSON features) by collection name.</summary>
        public Dictionary<string, List<JObject>> Discovery { get; private set; }

        /// <summary>Projects with their cells and comment threads.</summary>
        public List<JObject> Projects { get; private set; }

        /// <summary>Reads the data file.</summary>
        public static Catalog Load(string path)
        {
            JObject root;
            using (var reader = new JsonTextReader(File.OpenText(path)) { DateParseHandling = DateParseHandling.None })
                root = JObject.Load(reader);
            ResolveDates(root, DateTime.UtcNow);

            return new Catalog
            {
                Users = root["users"].Children<JObject>().ToList(),
                Streaming = ReadLayers((JObject)root["streaming"]),
                ChangeDetection = ReadLayers((JObject)root["changeDetection"]),
                Discovery = ((JObject)root["discovery"]).Properties()
                    .ToDictionary(p => p.Name, p => p.Value.Children<JObject>().ToList()),
                Projects = root["projects"].Children<JObject>().ToList()
            };
        }

        /// <summary>The user with this name, or null.</summary>
        public JObject FindUser(string username)
        {
            return Users.FirstOrDefault(u => (string)u["username"] == username);
        }

        /// <summary>A new access token for the user.</summary>
        public string IssueToken(JObject user)
        {
            string token = Guid.NewGuid().ToString("N");
            lock (_gate)
                _tokens[token] = (user, DateTime.UtcNow + TokenLifetime);
            return token;
        }

        /// <summary>The user of a current access token, or null.</summary>
        public JObject UserForToken(string token)
        {
            lock (_gate)
                return token != null && _tokens.TryGetValue(token, out var entry) && entry.Expires > DateTime.UtcNow ? entry.User : null;
        }

        /// <summary>The user owning this api key while it has not expired, or null.</summary>
        public JObject UserForApiKey(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey))
                return null;
            lock (_gate)
            {
                return Users.FirstOrDefault(user => user["apiKeys"].Any(key =>
                    (string)key["api_key"] == apiKey && ParseDate((string)key["expiration_date"]) > DateTime.UtcNow));
            }
        }

        /// <summary>A copy of the user's api keys.</summary>
        public JArray KeysOf(JObject user)
        {
            lock (_gate)
                return (JArray)user["apiKeys"].DeepClone();
        }

        /// <summary>Creates an api key of the given type, valid for 30 days.</summary>
        public JObject CreateKey(JObject user, string type)
        {
            DateTime now = DateTime.UtcNow;
            var key = new JObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["type"] = type,
                ["api_key"] = "dk-" + Guid.NewGuid().ToString("N"),
                ["expiration_date"] = FormatDate(now + KeyLifetime),
                ["created_date"] = FormatDate(now)
            };
            lock (_gate)
                ((JArray)user["apiKeys"]).Add(key);
            return (JObject)key.DeepClone();
        }

        /// <summary>Removes the user's keys with these ids and returns the ids removed.</summary>
        public List<string> DeleteKeys(JObject user, IEnumerable<string> ids)
        {
            lock (_gate)
            {
                var keys = (JArray)user["apiKeys"];
                List<JToken> doomed = keys.Where(key => ids.Contains((string)key["id"])).ToList();
                foreach (JToken key in doomed)
                    key.Remove();
                return doomed.Select(key => (string)key["id"]).ToList();
            }
        }

        /// <summary>Reads an ISO 8601 date or date-time as UTC.</summary>
        public static DateTime ParseDate(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>Writes a UTC date-time as yyyy-MM-ddTHH:mm:ssZ.</summary>
        public static string FormatDate(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, WfsLayer> ReadLayers(JObject layers)
        {
            return layers.Properties().ToDictionary(p => p.Name, p => new WfsLayer(p.Name, (JObject)p.Value));
        }

        private static void ResolveDates(JToken token, DateTime now)
        {
            if (token is JValue value && value.Type == JTokenType.String)
            {
                Match match = RelativeDate.Match((string)value);
                if (match.Success)
                {
                    int amount = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * (match.Groups[1].Value == "-" ? -1 : 1);
                    value.Value = FormatDate(match.Groups[3].Value == "h" ? now.AddHours(amount) : now.AddDays(amount));
                }
                return;
            }
            foreach (JToken child in token.Children())
                ResolveDates(child, now);
        }
    }

    /// <summary>
    /// One WFS feature type: its features, geometry attribute name and coordinate system
    /// (EPSG:4326 unless the file says otherwise; features of an EPSG:3857 layer are projected
    /// from the file's longitude/latitude at load), whether it needs an enhanced account, and,
    /// for DescribeFeatureType, its attribute types.
    /// </summary>
    internal sealed class WfsLayer
    {
        /// <summary>Reads one layer entry of the data file.</summary>
        public WfsLayer(string name, JObject entry)
        {
            Name = name;
            GeometryName = (string)entry["geometryName"];
            GeometryType = (string)entry["geometryType"];
            Crs = (string)entry["crs"] ?? "EPSG:4326";
            EnhancedOnly = (bool?)entry["enhancedOnly"] ?? false;
            Schema = (JObject)entry["schema"];
            Features = entry["features"].Children<JObject>().ToList();
            if (Crs == "EPSG:3857")
            {
                foreach (JObject feature in Features)
                    feature["geometry"] = Geometry.ToWebMercator(feature["geometry"]);
            }
        }

        /// <summary>The type name, e.g. Dorlavan:FinishedFeature.</summary>
        public string Name { get; }

        /// <summary>The attribute that CQL spatial filters name, e.g. featureGeometry.</summary>
        public string GeometryName { get; }

        /// <summary>The GML property type DescribeFeatureType gives the geometry.</summary>
        public string GeometryType { get; }

        /// <summary>EPSG:4326 or EPSG:3857.</summary>
        public string Crs { get; }

        /// <summary>True when only enhanced-enabled accounts may read the layer.</summary>
        public bool EnhancedOnly { get; }

        /// <summary>Attribute name to XSD type, or null when the layer has no schema to describe.</summary>
        public JObject Schema { get; }

        /// <summary>The layer's GeoJSON features, in the order the data file lists them.</summary>
        public List<JObject> Features { get; }

        /// <summary>The feature's footprint in the layer's coordinate system.</summary>
        public List<List<double[][]>> ShapeOf(JObject feature)
        {
            return Geometry.Read(feature["geometry"]);
        }

        /// <summary>
        /// A request box of four numbers. In EPSG:4326 a WFS 2.0 box is latitude first
        /// (minLat, minLon, maxLat, maxLon); in other systems it is x first.
        /// </summary>
        public List<List<double[][]>> BoxFromRequest(double[] n)
        {
            return Crs == "EPSG:4326" ? Geometry.Box(n[1], n[0], n[3], n[2]) : Geometry.Box(n[0], n[1], n[2], n[3]);
        }
    }
}
