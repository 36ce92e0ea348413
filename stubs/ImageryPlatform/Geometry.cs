// Replacement for the imagery platform, which can't be had here: the plane geometry its filters
// need (polygon and point intersection, boxes, Web Mercator).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ImageryPlatform
{
    /// <summary>
    /// A shape is a list of polygons; a polygon is a list of rings (outer ring first, holes after);
    /// a ring is a list of [x, y] points. A point is a polygon of one ring of one point.
    /// </summary>
    internal static class Geometry
    {
        private const double EarthRadius = 6378137.0;

        /// <summary>Reads a GeoJSON Polygon; other types give no polygons.</summary>
        public static List<List<double[][]>> Read(JToken geometry)
        {
            var shape = new List<List<double[][]>>();
            if ((string)geometry?["type"] == "Polygon")
                shape.Add(ReadPolygon(geometry["coordinates"]));
            return shape;
        }

        /// <summary>The rectangle from (minX, minY) to (maxX, maxY).</summary>
        public static List<List<double[][]>> Box(double minX, double minY, double maxX, double maxY)
        {
            double[][] ring =
            {
                new[] { minX, minY }, new[] { maxX, minY }, new[] { maxX, maxY }, new[] { minX, maxY }, new[] { minX, minY }
            };
            return new List<List<double[][]>> { new List<double[][]> { ring } };
        }

        /// <summary>A single point.</summary>
        public static List<List<double[][]>> Point(double x, double y)
        {
            return new List<List<double[][]>> { new List<double[][]> { new[] { new[] { x, y } } } };
        }

        /// <summary>True when the two shapes share at least one point (edges included).</summary>
        public static bool Intersects(List<List<double[][]>> a, List<List<double[][]>> b)
        {
            return a.Any(pa => b.Any(pb => PolygonsIntersect(pa, pb)));
        }

        /// <summary>
        /// A copy of a GeoJSON geometry with every longitude/latitude position projected to Web
        /// Mercator (EPSG:3857) metres.
        /// </summary>
        public static JToken ToWebMercator(JToken geometry)
        {
            JToken copy = geometry.DeepClone();
            Project(copy["coordinates"]);
            return copy;
        }

        private static void Project(JToken coordinates)
        {
            if (coordinates is JArray array && array.Count >= 2 && array[0].Type != JTokenType.Array)
            {
                double lon = (double)array[0];
                double lat = (double)array[1];
                array[0] = EarthRadius * lon * Math.PI / 180.0;
                array[1] = EarthRadius * Math.Log(Math.Tan(Math.PI / 4.0 + lat * Math.PI / 360.0));
                return;
            }
            if (coordinates is JArray nested)
            {
                foreach (JToken item in nested)
                    Project(item);
            }
        }

        private static double[] ReadPoint(JToken position)
        {
            return new[] { (double)position[0], (double)position[1] };
        }

        private static List<double[][]> ReadPolygon(JToken rings)
        {
            return rings.Select(ring => ring.Select(ReadPoint).ToArray()).ToList();
        }

        /// <summary>
        /// Two polygons meet when an edge of one crosses or touches an edge of the other, or,
        /// failing that, when one lies inside the other (tested with one point of each).
        /// </summary>
        private static bool PolygonsIntersect(List<double[][]> a, List<double[][]> b)
        {
            foreach (double[][] ringA in a)
            {
                foreach (double[][] ringB in b)
                {
                    for (int i = 0; i + 1 < ringA.Length; i++)
                    {
                        for (int j = 0; j + 1 < ringB.Length; j++)
                        {
                            if (SegmentsIntersect(ringA[i], ringA[i + 1], ringB[j], ringB[j + 1]))
                                return true;
                        }
                    }
                }
            }
            return Contains(b, a[0][0]) || Contains(a, b[0][0]) || SamePoint(a, b);
        }

        /// <summary>Two single points meet only when they are equal.</summary>
        private static bool SamePoint(List<double[][]> a, List<double[][]> b)
        {
            return a[0][0][0] == b[0][0][0] && a[0][0][1] == b[0][0][1];
        }

        /// <summary>Even-odd rule over all rings, so a point in a hole is outside.</summary>
        private static bool Contains(List<double[][]> polygon, double[] point)
        {
            bool inside = false;
            foreach (double[][] ring in polygon)
            {
                for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                {
                    double[] p = ring[i];
                    double[] q = ring[j];
                    if ((p[1] > point[1]) != (q[1] > point[1]) &&
                        point[0] < (q[0] - p[0]) * (point[1] - p[1]) / (q[1] - p[1]) + p[0])
                    {
                        inside = !inside;
                    }
                }
            }
            return inside || OnBoundary(polygon, point);
        }

        private static bool OnBoundary(List<double[][]> polygon, double[] point)
        {
            return polygon.Any(ring => Enumerable.Range(0, Math.Max(ring.Length - 1, 0))
                .Any(i => Orientation(ring[i], ring[i + 1], point) == 0 && OnSegment(ring[i], ring[i + 1], point)));
        }

        private static bool SegmentsIntersect(double[] p1, double[] p2, double[] q1, double[] q2)
        {
            int o1 = Orientation(p1, p2, q1);
            int o2 = Orientation(p1, p2, q2);
            int o3 = Orientation(q1, q2, p1);
            int o4 = Orientation(q1, q2, p2);
            if (o1 != o2 && o3 != o4)
                return true;
            return (o1 == 0 && OnSegment(p1, p2, q1)) || (o2 == 0 && OnSegment(p1, p2, q2)) ||
                   (o3 == 0 && OnSegment(q1, q2, p1)) || (o4 == 0 && OnSegment(q1, q2, p2));
        }

        private static int Orientation(double[] a, double[] b, double[] c)
        {
            double cross = (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);
            return cross > 0 ? 1 : cross < 0 ? -1 : 0;
        }

        /// <summary>For a point already known to be collinear with the segment.</summary>
        private static bool OnSegment(double[] a, double[] b, double[] p)
        {
            return p[0] >= Math.Min(a[0], b[0]) && p[0] <= Math.Max(a[0], b[0]) &&
                   p[1] >= Math.Min(a[1], b[1]) && p[1] <= Math.Max(a[1], b[1]);
        }
    }
}
