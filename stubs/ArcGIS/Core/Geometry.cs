// Stand-in for the ArcGIS Pro SDK's geometry (ArcGIS.Core.Geometry), which can't be had here:
// points, envelopes, multipart shapes, their builders, spatial references by wkid, and projection
// between WGS84 (4326), Web Mercator (3857) and World Mercator (3395).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGIS.Core.Geometry
{
    public enum GeometryType
    {
        Unknown,
        Point,
        Envelope,
        Multipoint,
        Polyline,
        Polygon
    }

    public class SpatialReference
    {
        internal SpatialReference(int wkid)
        {
            Wkid = wkid;
        }

        public int Wkid { get; }
        public int LatestWkid => Wkid;

        public static bool AreEqual(SpatialReference sr1, SpatialReference sr2, bool compareVerticalCoordinateSystems = true, bool compareTolerances = false)
        {
            // Only the wkids are compared; the flags for vertical systems and tolerances are
            // ignored, whereas the SDK takes them into account.
            return sr1?.Wkid == sr2?.Wkid;
        }
    }

    public static class SpatialReferences
    {
        public static SpatialReference WGS84 { get; } = new SpatialReference(4326);
        public static SpatialReference WebMercator { get; } = new SpatialReference(3857);
    }

    public static class SpatialReferenceBuilder
    {
        public static SpatialReference CreateSpatialReference(int wkid)
        {
            // Only these three wkids are built and any other throws, whereas the SDK creates a
            // spatial reference for any wkid it knows.
            switch (wkid)
            {
                case 4326:
                    return SpatialReferences.WGS84;
                case 3857:
                    return SpatialReferences.WebMercator;
                case 3395:
                    return new SpatialReference(3395);
                default:
                    throw new ArgumentException("Unsupported wkid " + wkid, nameof(wkid));
            }
        }
    }

    public struct Coordinate2D
    {
        public Coordinate2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public abstract class Geometry
    {
        protected Geometry(SpatialReference spatialReference)
        {
            SpatialReference = spatialReference;
        }

        public SpatialReference SpatialReference { get; }
        public abstract GeometryType GeometryType { get; }
        public abstract Envelope Extent { get; }

        /// <summary>Every vertex of the geometry, in order.</summary>
        internal abstract IEnumerable<MapPoint> Vertices { get; }

        internal abstract Geometry Transform(Func<MapPoint, MapPoint> project, SpatialReference spatialReference);
    }

    public class MapPoint : Geometry
    {
        internal MapPoint(double x, double y, SpatialReference spatialReference)
            : base(spatialReference)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
        public override GeometryType GeometryType => GeometryType.Point;
        public override Envelope Extent => new Envelope(X, Y, X, Y, SpatialReference);
        internal override IEnumerable<MapPoint> Vertices => new[] { this };

        internal override Geometry Transform(Func<MapPoint, MapPoint> project, SpatialReference spatialReference) => project(this);
    }

    public class Envelope : Geometry
    {
        internal Envelope(double xMin, double yMin, double xMax, double yMax, SpatialReference spatialReference)
            : base(spatialReference)
        {
            XMin = Math.Min(xMin, xMax);
            YMin = Math.Min(yMin, yMax);
            XMax = Math.Max(xMin, xMax);
            YMax = Math.Max(yMin, yMax);
        }

        public double XMin { get; }
        public double YMin { get; }
        public double XMax { get; }
        public double YMax { get; }
        public double Width => XMax - XMin;
        public double Height => YMax - YMin;
        public override GeometryType GeometryType => GeometryType.Envelope;
        public override Envelope Extent => this;

        internal override IEnumerable<MapPoint> Vertices => new[]
        {
            new MapPoint(XMin, YMin, SpatialReference),
            new MapPoint(XMax, YMax, SpatialReference)
        };

        internal override Geometry Transform(Func<MapPoint, MapPoint> project, SpatialReference spatialReference)
        {
            MapPoint min = project(new MapPoint(XMin, YMin, SpatialReference));
            MapPoint max = project(new MapPoint(XMax, YMax, SpatialReference));
            return new Envelope(min.X, min.Y, max.X, max.Y, spatialReference);
        }

        internal bool Intersects(Envelope other)
        {
            return XMin <= other.XMax && other.XMin <= XMax && YMin <= other.YMax && other.YMin <= YMax;
        }
    }

    /// <summary>A geometry made of parts, each a list of points.</summary>
    public abstract class Multipart : Geometry
    {
        internal Multipart(IEnumerable<IReadOnlyList<MapPoint>> parts, SpatialReference spatialReference)
            : base(spatialReference)
        {
            Parts = parts.ToList();
        }

        public IReadOnlyList<IReadOnlyList<MapPoint>> Parts { get; }
        public IReadOnlyList<MapPoint> Points => Parts.SelectMany(p => p).ToList();
        public override Envelope Extent => ExtentOf(Points, SpatialReference);
        internal override IEnumerable<MapPoint> Vertices => Points;

        internal static Envelope ExtentOf(IReadOnlyList<MapPoint> points, SpatialReference spatialReference)
        {
            if (points.Count == 0)
                return null;
            return new Envelope(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y), spatialReference);
        }

        internal IEnumerable<IReadOnlyList<MapPoint>> TransformParts(Func<MapPoint, MapPoint> project)
        {
            return Parts.Select(part => (IReadOnlyList<MapPoint>)part.Select(project).ToList());
        }
    }

    public sealed class Polygon : Multipart
    {
        internal Polygon(IEnumerable<IReadOnlyList<MapPoint>> parts, SpatialReference spatialReference)
            : base(parts, spatialReference)
        {
        }

        public override GeometryType GeometryType => GeometryType.Polygon;

        internal override Geometry Transform(Func<MapPoint, MapPoint> project, SpatialReference spatialReference) => new Polygon(TransformParts(project), spatialReference);
    }

    public sealed class Polyline : Multipart
    {
        internal Polyline(IEnumerable<IReadOnlyList<MapPoint>> parts, SpatialReference spatialReference)
            : base(parts, spatialReference)
        {
        }

        public override GeometryType GeometryType => GeometryType.Polyline;

        internal override Geometry Transform(Func<MapPoint, MapPoint> project, SpatialReference spatialReference) => new Polyline(TransformParts(project), spatialReference);
    }

    public sealed class Multipoint : Geometry
    {
        internal Multipoint(IEnumerable<MapPoint> points, SpatialReference spatialReference)
            : base(spatialReference)
        {
            Points = points.ToList();
        }

        public IReadOnlyList<MapPoint> Points { get; }
        public override GeometryType GeometryType => GeometryType.Multipoint;
        public override Envelope Extent => Multipart.ExtentOf(Points, SpatialReference);
        internal override IEnumerable<MapPoint> Vertices => Points;

        internal override Geometry Transform(Func<MapPoint, MapPoint> project, SpatialReference spatialReference) => new Multipoint(Points.Select(project), spatialReference);
    }

    public static class EnvelopeBuilderEx
    {
        public static Envelope CreateEnvelope(double xMin, double yMin, double xMax, double yMax, SpatialReference spatialReference = null)
        {
            return new Envelope(xMin, yMin, xMax, yMax, spatialReference);
        }
    }

    public static class MapPointBuilderEx
    {
        public static MapPoint CreateMapPoint(double x, double y, SpatialReference spatialReference = null)
        {
            return new MapPoint(x, y, spatialReference);
        }

        public static MapPoint CreateMapPoint(Coordinate2D coordinate, SpatialReference spatialReference = null)
        {
            return new MapPoint(coordinate.X, coordinate.Y, spatialReference);
        }
    }

    public static class MultipointBuilderEx
    {
        public static Multipoint CreateMultipoint(IEnumerable<MapPoint> points, SpatialReference spatialReference = null)
        {
            return new Multipoint(points, spatialReference);
        }
    }

    /// <summary>Collects the parts of a polygon or polyline.</summary>
    public abstract class MultipartBuilderEx
    {
        protected MultipartBuilderEx(SpatialReference spatialReference)
        {
            SpatialReference = spatialReference;
        }

        protected List<IReadOnlyList<MapPoint>> PartList { get; } = new List<IReadOnlyList<MapPoint>>();

        public SpatialReference SpatialReference { get; }

        public void AddPart(IEnumerable<MapPoint> points) => PartList.Add(points.ToList());
    }

    public class PolygonBuilderEx : MultipartBuilderEx
    {
        public PolygonBuilderEx(SpatialReference spatialReference = null)
            : base(spatialReference)
        {
        }

        public Polygon ToGeometry() => new Polygon(PartList, SpatialReference);

        public static Polygon CreatePolygon(IEnumerable<Coordinate2D> coordinates, SpatialReference spatialReference = null)
        {
            var part = coordinates.Select(c => new MapPoint(c.X, c.Y, spatialReference)).ToList();
            return new Polygon(new[] { part }, spatialReference);
        }
    }

    public class PolylineBuilderEx : MultipartBuilderEx
    {
        public PolylineBuilderEx(SpatialReference spatialReference = null)
            : base(spatialReference)
        {
        }

        public Polyline ToGeometry() => new Polyline(PartList, SpatialReference);
    }

    public class GeometryEngine
    {
        private const double EarthRadius = 6378137.0;
        private const double Eccentricity = 0.0818191908426;

        public static GeometryEngine Instance { get; } = new GeometryEngine();

        /// <summary>Projects a geometry between WGS84, Web Mercator and World Mercator.</summary>
        public Geometry Project(Geometry geometry, SpatialReference outputSpatialReference)
        {
            int from = geometry.SpatialReference?.Wkid ?? outputSpatialReference.Wkid;
            int to = outputSpatialReference.Wkid;
            // Every point passes through longitude and latitude in degrees, so only WGS84, Web
            // Mercator and World Mercator are handled; the SDK projects between any supported
            // systems.
            return geometry.Transform(p =>
            {
                (double lon, double lat) = ToGeographic(p.X, p.Y, from);
                (double x, double y) = FromGeographic(lon, lat, to);
                return new MapPoint(x, y, outputSpatialReference);
            }, outputSpatialReference);
        }

        /// <summary>True when every vertex of the second geometry lies inside the first's extent.</summary>
        public bool Contains(Geometry containingGeometry, Geometry containedGeometry)
        {
            Envelope outer = containingGeometry.Extent;
            // The test uses the first geometry's extent, not its shape, so a point inside a
            // polygon's bounding box but outside the polygon counts as contained, unlike in the
            // SDK.
            return containedGeometry.Vertices.All(p => p.X >= outer.XMin && p.X <= outer.XMax && p.Y >= outer.YMin && p.Y <= outer.YMax);
        }

        /// <summary>True when the two geometries' extents overlap.</summary>
        public bool Intersects(Geometry geometry1, Geometry geometry2)
        {
            // Only extents are compared, so two shapes whose boxes touch count as intersecting
            // even when the shapes stay apart, which the SDK reports as false.
            return geometry1.Extent != null && geometry2.Extent != null && geometry1.Extent.Intersects(geometry2.Extent);
        }

        private static (double Lon, double Lat) ToGeographic(double x, double y, int wkid)
        {
            double lon = x / EarthRadius * 180 / Math.PI;
            switch (wkid)
            {
                case 3857:
                    return (lon, (2 * Math.Atan(Math.Exp(y / EarthRadius)) - Math.PI / 2) * 180 / Math.PI);
                case 3395:
                    double t = Math.Exp(-y / EarthRadius);
                    double phi = Math.PI / 2 - 2 * Math.Atan(t);
                    for (int i = 0; i < 10; i++)
                    {
                        double es = Eccentricity * Math.Sin(phi);
                        phi = Math.PI / 2 - 2 * Math.Atan(t * Math.Pow((1 - es) / (1 + es), Eccentricity / 2));
                    }
                    return (lon, phi * 180 / Math.PI);
                default:
                    return (x, y);
            }
        }

        private static (double X, double Y) FromGeographic(double lon, double lat, int wkid)
        {
            double x = lon * Math.PI / 180 * EarthRadius;
            double phi = lat * Math.PI / 180;
            switch (wkid)
            {
                case 3857:
                    return (x, EarthRadius * Math.Log(Math.Tan(Math.PI / 4 + phi / 2)));
                case 3395:
                    double es = Eccentricity * Math.Sin(phi);
                    return (x, EarthRadius * Math.Log(Math.Tan(Math.PI / 4 + phi / 2) * Math.Pow((1 - es) / (1 + es), Eccentricity / 2)));
                default:
                    return (lon, lat);
            }
        }
    }
}
