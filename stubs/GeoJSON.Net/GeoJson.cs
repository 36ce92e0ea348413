// Replacement for GeoJSON.Net (not served by the package registry): the feature and geometry
// types the add-in reads, deserialized from GeoJSON with Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeoJSON.Net.Geometry
{
    /// <summary>A GeoJSON position: [longitude, latitude] in the JSON.</summary>
    public interface IPosition
    {
        /// <summary>
        /// Reads GeoJSON features whose geometry is a Polygon or MultiPolygon into read-only lists
        /// of positions. None of these constructors checks its input, whereas GeoJSON.Net throws
        /// for a line of fewer than two positions or a polygon ring that is not closed.
        /// </summary>
        double Latitude { get; }
        double Longitude { get; }
    }

    public class Position : IPosition
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    [JsonConverter(typeof(GeometryConverter))]
    public interface IGeometryObject
    {
    }

    public class LineString : IGeometryObject
    {
        public LineString(IEnumerable<IPosition> coordinates)
        {
            Coordinates = new ReadOnlyCollection<IPosition>(coordinates.ToList());
        }

        public ReadOnlyCollection<IPosition> Coordinates { get; }
    }

    public class Polygon : IGeometryObject
    {
        public Polygon(IEnumerable<LineString> coordinates)
        {
            Coordinates = new ReadOnlyCollection<LineString>(coordinates.ToList());
        }

        public ReadOnlyCollection<LineString> Coordinates { get; }
    }

    public class MultiPolygon : IGeometryObject
    {
        public MultiPolygon(IEnumerable<Polygon> polygons)
        {
            Coordinates = new ReadOnlyCollection<Polygon>(polygons.ToList());
        }

        public ReadOnlyCollection<Polygon> Coordinates { get; }
    }

    /// <summary>
    /// Reads a GeoJSON geometry object into Polygon or MultiPolygon; any other type reads as null.
    /// </summary>
    public class GeometryConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(IGeometryObject).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            JObject geometry = JObject.Load(reader);
            JToken coordinates = geometry["coordinates"];
            switch ((string)geometry["type"])
            {
                case "Polygon":
                    return ReadPolygon(coordinates);
                case "MultiPolygon":
                    return new MultiPolygon(coordinates.Select(ReadPolygon));
                default:
                    return null;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException("Geometries are only read.");
        }

        private static LineString ReadLine(JToken positions)
        {
            // Any third coordinate in a position is dropped, whereas GeoJSON.Net's Position keeps
            // it as Altitude.
            return new LineString(positions.Select(p => (IPosition)new Position((double)p[1], (double)p[0])));
        }

        private static Polygon ReadPolygon(JToken rings)
        {
            return new Polygon(rings.Select(ReadLine));
        }
    }
}

namespace GeoJSON.Net.Feature
{
    using GeoJSON.Net.Geometry;

    public class Feature
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("geometry")]
        public IGeometryObject Geometry { get; set; }

        [JsonProperty("properties")]
        public Dictionary<string, object> Properties { get; set; }
    }

    public class FeatureCollection
    {
        [JsonProperty("features")]
        public List<Feature> Features { get; set; } = new List<Feature>();
    }
}
