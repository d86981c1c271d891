// Stands in for the ArcGIS Runtime 100.x geometry API (Esri.ArcGISRuntime.Geometry): points, lines, polygons and
// envelopes with their Esri JSON, projection between WGS84 (4326) and Web Mercator (3857/102100) and from either to
// the WGS84 UTM zones (326xx/327xx, with ProjNET), and the engine operations, computed with NetTopologySuite.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NtsEnvelope = NetTopologySuite.Geometries.Envelope;
using NtsGeometry = NetTopologySuite.Geometries.Geometry;
using NtsPoint = NetTopologySuite.Geometries.Point;
using NtsPolygon = NetTopologySuite.Geometries.Polygon;

namespace Esri.ArcGISRuntime.Geometry
{
    public enum GeometryType
    {
        Unknown, Point, Envelope, Polyline, Polygon, Multipoint
    }

    public enum GeodeticCurveType
    {
        Geodesic, Loxodrome, GreatElliptic, NormalSection, ShapePreserving
    }

    public class SpatialReference
    {
        public SpatialReference(int wkid)
        {
            Wkid = wkid;
        }

        public int Wkid { get; }

        internal bool IsWebMercator => Wkid == 102100 || Wkid == 3857;

        internal static SpatialReference FromJson(JToken json, SpatialReference fallback)
        {
            JToken wkid = json?["wkid"] ?? json?["latestWkid"];
            return wkid == null ? fallback : new SpatialReference((int)wkid);
        }
    }

    public static class SpatialReferences
    {
        public static SpatialReference Wgs84 { get; } = new SpatialReference(4326);

        public static SpatialReference WebMercator { get; } = new SpatialReference(3857);
    }

    public abstract class Geometry
    {
        internal static readonly GeometryFactory Factory = new GeometryFactory();

        internal Geometry(SpatialReference spatialReference)
        {
            SpatialReference = spatialReference;
        }

        public SpatialReference SpatialReference { get; }

        public abstract GeometryType GeometryType { get; }

        public abstract bool IsEmpty { get; }

        public abstract Envelope Extent { get; }

        public string ToJson()
        {
            return ToJObject().ToString(Formatting.None);
        }

        public static Geometry FromJson(string json)
        {
            return FromJson(JObject.Parse(json), null);
        }

        internal JObject ToJObject()
        {
            JObject json = ToJsonBody();
            if (SpatialReference != null)
            {
                json["spatialReference"] = new JObject { ["wkid"] = SpatialReference.Wkid };
            }
            return json;
        }

        /// <summary>
        /// Reads Esri JSON; a geometry without its own spatialReference gets the one given.
        /// </summary>
        internal static Geometry FromJson(JObject json, SpatialReference spatialReference)
        {
            SpatialReference sr = SpatialReference.FromJson(json["spatialReference"], spatialReference);
            if (json["rings"] != null)
            {
                return new Polygon(Multipart.ReadParts(json["rings"]), sr);
            }
            if (json["paths"] != null)
            {
                return new Polyline(Multipart.ReadParts(json["paths"]), sr);
            }
            if (json["xmin"] != null)
            {
                return new Envelope(Number(json["xmin"]), Number(json["ymin"]), Number(json["xmax"]), Number(json["ymax"]), sr);
            }
            // Multipoint JSON is not read here: an object with "points" falls through to a
            // MapPoint whose x and y are NaN, so it comes back as an empty point. ArcGIS Runtime
            // reads it as a Multipoint.
            return new MapPoint(Number(json["x"]), Number(json["y"]), Number(json["z"]), sr);
        }

        internal abstract JObject ToJsonBody();

        internal abstract NtsGeometry ToNts();

        /// <summary>
        /// The same shape with every vertex passed through the given function, in the given spatial reference.
        /// </summary>
        internal abstract Geometry Transform(Func<double[], double[]> vertex, SpatialReference spatialReference);

        /// <summary>
        /// Turns a NetTopologySuite result into the Esri geometry of the given kind, keeping only the parts of that
        /// kind (an empty geometry when there are none).
        /// </summary>
        internal static Geometry FromNts(NtsGeometry geometry, SpatialReference spatialReference, GeometryType type)
        {
            List<NtsGeometry> items = Flatten(geometry).Where(g => !g.IsEmpty).ToList();
            if (type == GeometryType.Point)
            {
                NtsPoint point = items.OfType<NtsPoint>().FirstOrDefault();
                return point == null ? new MapPoint(double.NaN, double.NaN, spatialReference) : new MapPoint(point.X, point.Y, point.Coordinate.Z, spatialReference);
            }
            if (type == GeometryType.Polyline)
            {
                return new Polyline(items.OfType<LineString>().Select(l => Vertices(l.Coordinates)).ToList(), spatialReference);
            }
            List<List<double[]>> rings = new List<List<double[]>>();
            foreach (NtsPolygon polygon in items.OfType<NtsPolygon>().Select(p => (NtsPolygon)p.Normalized()))
            {
                rings.Add(Vertices(polygon.Shell.Coordinates));
                rings.AddRange(polygon.Holes.Select(h => Vertices(h.Coordinates)));
            }
            return new Polygon(rings, spatialReference);
        }

        internal static Coordinate ToCoordinate(double[] vertex)
        {
            return vertex.Length > 2 ? new CoordinateZ(vertex[0], vertex[1], vertex[2]) : new Coordinate(vertex[0], vertex[1]);
        }

        internal static JToken Json(double value)
        {
            return double.IsNaN(value) ? JValue.CreateNull() : new JValue(value);
        }

        private static double Number(JToken token)
        {
            return token == null || token.Type == JTokenType.Null ? double.NaN : (double)token;
        }

        private static List<double[]> Vertices(Coordinate[] coordinates)
        {
            return coordinates.Select(c => double.IsNaN(c.Z) ? new[] { c.X, c.Y } : new[] { c.X, c.Y, c.Z }).ToList();
        }

        private static IEnumerable<NtsGeometry> Flatten(NtsGeometry geometry)
        {
            return geometry is GeometryCollection ? Enumerable.Range(0, geometry.NumGeometries).SelectMany(i => Flatten(geometry.GetGeometryN(i))) : new[] { geometry };
        }
    }

    public class MapPoint : Geometry
    {
        public MapPoint(double x, double y) : this(x, y, double.NaN, null)
        {
        }

        public MapPoint(double x, double y, SpatialReference spatialReference) : this(x, y, double.NaN, spatialReference)
        {
        }

        public MapPoint(double x, double y, double z) : this(x, y, z, null)
        {
        }

        public MapPoint(double x, double y, double z, SpatialReference spatialReference) : base(spatialReference)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public override GeometryType GeometryType => GeometryType.Point;

        public override bool IsEmpty => double.IsNaN(X) || double.IsNaN(Y);

        public override Envelope Extent => new Envelope(X, Y, X, Y, SpatialReference);

        internal double[] Vertex => double.IsNaN(Z) ? new[] { X, Y } : new[] { X, Y, Z };

        internal override JObject ToJsonBody()
        {
            JObject json = new JObject { ["x"] = Json(X), ["y"] = Json(Y) };
            if (!double.IsNaN(Z))
            {
                json["z"] = Z;
            }
            return json;
        }

        internal override NtsGeometry ToNts()
        {
            return IsEmpty ? Factory.CreatePoint() : Factory.CreatePoint(ToCoordinate(Vertex));
        }

        internal override Geometry Transform(Func<double[], double[]> vertex, SpatialReference spatialReference)
        {
            double[] v = IsEmpty ? Vertex : vertex(Vertex);
            return new MapPoint(v[0], v[1], Z, spatialReference);
        }
    }

    public class Envelope : Geometry
    {
        public Envelope(double xMin, double yMin, double xMax, double yMax, SpatialReference spatialReference) : base(spatialReference)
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

        public override GeometryType GeometryType => GeometryType.Envelope;

        public override bool IsEmpty => double.IsNaN(XMin) || double.IsNaN(YMin);

        public override Envelope Extent => this;

        internal override JObject ToJsonBody()
        {
            return new JObject { ["xmin"] = Json(XMin), ["ymin"] = Json(YMin), ["xmax"] = Json(XMax), ["ymax"] = Json(YMax) };
        }

        internal override NtsGeometry ToNts()
        {
            return IsEmpty ? Factory.CreatePolygon() : Factory.ToGeometry(new NtsEnvelope(XMin, XMax, YMin, YMax));
        }

        internal override Geometry Transform(Func<double[], double[]> vertex, SpatialReference spatialReference)
        {
            // Both projections keep x and y independent and monotonic, so the corners carry the whole box.
            double[] min = IsEmpty ? new[] { XMin, YMin } : vertex(new[] { XMin, YMin });
            double[] max = IsEmpty ? new[] { XMax, YMax } : vertex(new[] { XMax, YMax });
            return new Envelope(min[0], min[1], max[0], max[1], spatialReference);
        }
    }

    /// <summary>
    /// A polyline or polygon: parts (paths or rings) of vertices, each vertex {x, y} or {x, y, z}.
    /// </summary>
    public abstract class Multipart : Geometry
    {
        internal Multipart(List<List<double[]>> parts, SpatialReference spatialReference) : base(spatialReference)
        {
            Parts = parts;
        }

        internal List<List<double[]>> Parts { get; }

        internal abstract string PartsName { get; }

        public override bool IsEmpty => !Parts.Any(p => p.Count > 0);

        public override Envelope Extent
        {
            get
            {
                List<double[]> v = Parts.SelectMany(p => p).ToList();
                return v.Count == 0
                    ? new Envelope(double.NaN, double.NaN, double.NaN, double.NaN, SpatialReference)
                    : new Envelope(v.Min(c => c[0]), v.Min(c => c[1]), v.Max(c => c[0]), v.Max(c => c[1]), SpatialReference);
            }
        }

        internal static List<List<double[]>> ReadParts(JToken parts)
        {
            return parts.Select(p => p.Select(v => v.Select(c => (double)c).ToArray()).ToList()).ToList();
        }

        internal override JObject ToJsonBody()
        {
            JObject json = new JObject();
            if (Parts.Any(p => p.Any(v => v.Length > 2)))
            {
                json["hasZ"] = true;
            }
            json[PartsName] = JArray.FromObject(Parts);
            return json;
        }

        internal override Geometry Transform(Func<double[], double[]> vertex, SpatialReference spatialReference)
        {
            return Create(Parts.Select(p => p.Select(vertex).ToList()).ToList(), spatialReference);
        }

        internal abstract Multipart Create(List<List<double[]>> parts, SpatialReference spatialReference);
    }

    public class Polyline : Multipart
    {
        public Polyline(IEnumerable<MapPoint> points, SpatialReference spatialReference)
            : this(new List<List<double[]>> { points.Select(p => p.Vertex).ToList() }, spatialReference)
        {
        }

        internal Polyline(List<List<double[]>> parts, SpatialReference spatialReference) : base(parts, spatialReference)
        {
        }

        public override GeometryType GeometryType => GeometryType.Polyline;

        internal override string PartsName => "paths";

        internal override NtsGeometry ToNts()
        {
            return Factory.CreateMultiLineString(Parts.Where(p => p.Count > 1).Select(p => Factory.CreateLineString(p.Select(ToCoordinate).ToArray())).ToArray());
        }

        internal override Multipart Create(List<List<double[]>> parts, SpatialReference spatialReference)
        {
            return new Polyline(parts, spatialReference);
        }
    }

    public class Polygon : Multipart
    {
        /// <summary>
        /// One ring through the points, closed and turned clockwise (Esri's outer ring).
        /// </summary>
        public Polygon(IEnumerable<MapPoint> points, SpatialReference spatialReference)
            : this(new List<List<double[]>> { points.Select(p => p.Vertex).ToList() }, spatialReference)
        {
            List<double[]> ring = Parts[0];
            if (ring.Count > 0 && (ring[0][0] != ring[ring.Count - 1][0] || ring[0][1] != ring[ring.Count - 1][1]))
            {
                ring.Add(ring[0]);
            }
            if (ring.Count > 3 && Orientation.IsCCW(ring.Select(ToCoordinate).ToArray()))
            {
                ring.Reverse();
            }
        }

        internal Polygon(List<List<double[]>> parts, SpatialReference spatialReference) : base(parts, spatialReference)
        {
        }

        public override GeometryType GeometryType => GeometryType.Polygon;

        internal override string PartsName => "rings";

        /// <summary>
        /// Clockwise rings are outer rings; a counter-clockwise ring is a hole of the outer ring that covers it, or
        /// an outer ring of its own when none does.
        /// </summary>
        internal override NtsGeometry ToNts()
        {
            List<LinearRing> rings = new List<LinearRing>();
            foreach (List<double[]> part in Parts)
            {
                List<Coordinate> c = part.Select(ToCoordinate).ToList();
                if (c.Count > 0 && !c[0].Equals2D(c[c.Count - 1]))
                {
                    c.Add(c[0].Copy());
                }
                if (c.Count > 3)
                {
                    rings.Add(Factory.CreateLinearRing(c.ToArray()));
                }
            }
            List<LinearRing> shells = rings.Where(r => !Orientation.IsCCW(r.CoordinateSequence)).ToList();
            List<LinearRing> holes = rings.Except(shells).ToList();
            shells.AddRange(holes.Where(h => !shells.Any(s => Factory.CreatePolygon(s).Covers(h))).ToList());
            holes = holes.Except(shells).ToList();
            return Factory.CreateMultiPolygon(shells.Select(s => Factory.CreatePolygon(s, holes.Where(h => Factory.CreatePolygon(s).Covers(h)).ToArray())).ToArray());
        }

        internal override Multipart Create(List<List<double[]>> parts, SpatialReference spatialReference)
        {
            return new Polygon(parts, spatialReference);
        }
    }

    public class LinearUnit
    {
        private readonly double _metersPerUnit;

        internal LinearUnit(string name, string abbreviation, double metersPerUnit)
        {
            Name = name;
            Abbreviation = abbreviation;
            _metersPerUnit = metersPerUnit;
        }

        public string Name { get; }

        public string Abbreviation { get; }

        public double ToMeters(double value)
        {
            return value * _metersPerUnit;
        }

        public double FromMeters(double value)
        {
            return value / _metersPerUnit;
        }

        /// <summary>
        /// The value, given in fromUnit, expressed in this unit.
        /// </summary>
        public double ConvertFrom(LinearUnit fromUnit, double value)
        {
            return FromMeters(fromUnit.ToMeters(value));
        }
    }

    public static class LinearUnits
    {
        public static LinearUnit Meters { get; } = new LinearUnit("Meters", "m", 1);
        public static LinearUnit Kilometers { get; } = new LinearUnit("Kilometers", "km", 1000);
        public static LinearUnit Centimeters { get; } = new LinearUnit("Centimeters", "cm", 0.01);
        public static LinearUnit Feet { get; } = new LinearUnit("Feet", "ft", 0.3048);
        public static LinearUnit Inches { get; } = new LinearUnit("Inches", "in", 0.0254);
        public static LinearUnit Yards { get; } = new LinearUnit("Yards", "yd", 0.9144);
        public static LinearUnit Miles { get; } = new LinearUnit("Miles", "mi", 1609.344);
        public static LinearUnit NauticalMiles { get; } = new LinearUnit("NauticalMiles", "nmi", 1852);
    }

    public class AreaUnit
    {
        private readonly double _squareMetersPerUnit;

        internal AreaUnit(string name, string abbreviation, double squareMetersPerUnit)
        {
            Name = name;
            Abbreviation = abbreviation;
            _squareMetersPerUnit = squareMetersPerUnit;
        }

        public string Name { get; }

        public string Abbreviation { get; }

        public double FromSquareMeters(double value)
        {
            return value / _squareMetersPerUnit;
        }
    }

    public static class AreaUnits
    {
        public static AreaUnit SquareMeters { get; } = new AreaUnit("SquareMeters", "m²", 1);
        public static AreaUnit SquareKilometers { get; } = new AreaUnit("SquareKilometers", "km²", 1e6);
        public static AreaUnit Hectares { get; } = new AreaUnit("Hectares", "ha", 1e4);
        public static AreaUnit Acres { get; } = new AreaUnit("Acres", "ac", 4046.8564224);
        public static AreaUnit SquareFeet { get; } = new AreaUnit("SquareFeet", "ft²", 0.09290304);
        public static AreaUnit SquareYards { get; } = new AreaUnit("SquareYards", "yd²", 0.83612736);
        public static AreaUnit SquareMiles { get; } = new AreaUnit("SquareMiles", "mi²", 2589988.110336);
    }

    public static class GeometryEngine
    {
        private const double EarthRadius = 6378137;
        private const double Flattening = 1 / 298.257223563;

        /// <summary>
        /// Projects between WGS84 and Web Mercator (closed form), and from either to a WGS84 UTM zone; a geometry
        /// without a spatial reference, or already in the wanted one, comes back as it is.
        /// </summary>
        public static Geometry Project(Geometry geometry, SpatialReference outputSpatialReference)
        {
            SpatialReference from = geometry.SpatialReference;
            if (from == null || outputSpatialReference == null || from.Wkid == outputSpatialReference.Wkid)
            {
                return geometry;
            }
            int zone = outputSpatialReference.Wkid % 100;
            if (outputSpatialReference.Wkid / 100 is 326 or 327 && zone >= 1 && zone <= 60)
            {
                var utm = new CoordinateTransformationFactory().CreateFromCoordinateSystems(GeographicCoordinateSystem.WGS84,
                    ProjectedCoordinateSystem.WGS84_UTM(zone, outputSpatialReference.Wkid / 100 == 326)).MathTransform;
                return Project(geometry, SpatialReferences.Wgs84).Transform(v =>
                {
                    double[] r = (double[])v.Clone();
                    (r[0], r[1]) = utm.Transform(v[0], v[1]);
                    return r;
                }, outputSpatialReference);
            }
            if (from.IsWebMercator && outputSpatialReference.IsWebMercator)
            {
                return geometry.Transform(v => v, outputSpatialReference);
            }
            if (from.Wkid == 4326 && outputSpatialReference.IsWebMercator)
            {
                return geometry.Transform(ToWebMercator, outputSpatialReference);
            }
            if (from.IsWebMercator && outputSpatialReference.Wkid == 4326)
            {
                return geometry.Transform(ToWgs84, outputSpatialReference);
            }
            // Any other pair fails here, including a UTM zone as the source and any wkid not
            // listed above. ArcGIS Runtime's Project works between any two spatial references it
            // has definitions for.
            throw new ArgumentException("Cannot project from wkid " + from.Wkid + " to wkid " + outputSpatialReference.Wkid + ".");
        }

        public static Geometry Union(Geometry geometry1, Geometry geometry2)
        {
            return Union(new[] { geometry1, geometry2 });
        }

        /// <summary>
        /// The union in the first geometry's spatial reference, of the highest dimension among the inputs; no inputs
        /// give an empty polygon.
        /// </summary>
        public static Geometry Union(IEnumerable<Geometry> geometries)
        {
            List<Geometry> list = geometries.ToList();
            SpatialReference sr = list.FirstOrDefault()?.SpatialReference;
            NtsGeometry union = Geometry.Factory.BuildGeometry(list.Select(g => Project(g, sr).ToNts()).ToList()).Union();
            return Geometry.FromNts(union, sr, Kind(list.Select(Rank).DefaultIfEmpty(2).Max()));
        }

        /// <summary>
        /// The shared part, in the first geometry's spatial reference and of the lower dimension of the two; empty when
        /// they do not meet.
        /// </summary>
        public static Geometry Intersection(Geometry geometry1, Geometry geometry2)
        {
            NtsGeometry shared = geometry1.ToNts().Intersection(Project(geometry2, geometry1.SpatialReference).ToNts());
            return Geometry.FromNts(shared, geometry1.SpatialReference, Kind(Math.Min(Rank(geometry1), Rank(geometry2))));
        }

        /// <summary>
        /// Whether the first geometry contains the second (taken into the first one's spatial reference).
        /// </summary>
        public static bool Contains(Geometry geometry1, Geometry geometry2)
        {
            return geometry1.ToNts().Contains(Project(geometry2, geometry1.SpatialReference).ToNts());
        }

        /// <summary>
        /// The planar distance between the two geometries in the first one's spatial reference; 0 where they meet.
        /// </summary>
        public static double Distance(Geometry geometry1, Geometry geometry2)
        {
            return geometry1.ToNts().Distance(Project(geometry2, geometry1.SpatialReference).ToNts());
        }

        /// <summary>
        /// Buffers by a ground distance: the shape is buffered in Web Mercator with the distance scaled by
        /// 1/cos(latitude) at its centre, then returned in its own spatial reference.
        /// </summary>
        public static Geometry BufferGeodetic(Geometry geometry, double distance, LinearUnit distanceUnit, double maxDeviation = double.NaN, GeodeticCurveType curveType = GeodeticCurveType.Geodesic)
        {
            // maxDeviation and curveType are ignored. ArcGIS Runtime uses them to shape a true
            // geodesic buffer, while this gives a planar Mercator buffer scaled for one latitude.
            // For example, a shape centred at 60° has cos = 0.5, so 100 m becomes a 200-unit
            // buffer everywhere on the shape.
            Geometry mercator = Project(geometry, SpatialReferences.WebMercator);
            Envelope extent = mercator.Extent;
            double latitude = Math.Atan(Math.Sinh((extent.YMin + extent.YMax) / 2 / EarthRadius));
            NtsGeometry buffer = mercator.ToNts().Buffer(distanceUnit.ToMeters(distance) / Math.Cos(latitude));
            return Project(Geometry.FromNts(buffer, mercator.SpatialReference, GeometryType.Polygon), geometry.SpatialReference);
        }

        /// <summary>
        /// The length on the WGS84 ellipsoid, each segment a geodesic (Vincenty's inverse formula); a polygon gives
        /// the length of its rings, a point 0.
        /// </summary>
        public static double LengthGeodetic(Geometry geometry, LinearUnit lengthUnit = null, GeodeticCurveType curveType = GeodeticCurveType.Geodesic)
        {
            // curveType is ignored, so every segment is measured as a geodesic. A Loxodrome or
            // GreatElliptic request gives the same length here, whereas ArcGIS Runtime measures
            // along the chosen curve type.
            double meters = 0;
            foreach (List<double[]> part in (Project(geometry, SpatialReferences.Wgs84) as Multipart)?.Parts ?? new List<List<double[]>>())
            {
                for (int i = 1; i < part.Count; i++)
                {
                    meters += GeodesicDistance(part[i - 1], part[i]);
                }
            }
            return (lengthUnit ?? LinearUnits.Meters).FromMeters(meters);
        }

        /// <summary>
        /// The area on the WGS84 ellipsoid: the rings in the equal-area cylindrical projection of the authalic
        /// sphere (longitude, sine of the authalic latitude), so holes (counter-clockwise) count against it.
        /// </summary>
        public static double AreaGeodetic(Geometry geometry, AreaUnit areaUnit = null, GeodeticCurveType curveType = GeodeticCurveType.Geodesic)
        {
            // curveType is ignored here as in LengthGeodetic, so the area is always that of the
            // authalic-sphere projection, whichever curve type is asked for.
            double e = Math.Sqrt(Flattening * (2 - Flattening));
            double Q(double latitude) => (1 - e * e) * (Math.Sin(latitude) / (1 - e * e * Math.Sin(latitude) * Math.Sin(latitude)) - Math.Log((1 - e * Math.Sin(latitude)) / (1 + e * Math.Sin(latitude))) / (2 * e));
            double sum = 0;
            foreach (List<double[]> ring in (Project(geometry, SpatialReferences.Wgs84) as Polygon)?.Parts ?? new List<List<double[]>>())
            {
                for (int i = 0; i < ring.Count; i++)
                {
                    double[] a = ring[i], b = ring[(i + 1) % ring.Count];
                    sum += (b[0] - a[0]) * Math.PI / 180 * (Q(a[1] * Math.PI / 180) + Q(b[1] * Math.PI / 180)) / 2;
                }
            }
            // Q(90°) / 2 * EarthRadius² is the square of the authalic radius; Q(latitude) / Q(90°) is the sine of the
            // authalic latitude.
            return (areaUnit ?? AreaUnits.SquareMeters).FromSquareMeters(Math.Abs(sum) * EarthRadius * EarthRadius / 2);
        }

        private static double GeodesicDistance(double[] from, double[] to)
        {
            double b = EarthRadius * (1 - Flattening);
            double l = (to[0] - from[0]) * Math.PI / 180;
            double u1 = Math.Atan((1 - Flattening) * Math.Tan(from[1] * Math.PI / 180));
            double u2 = Math.Atan((1 - Flattening) * Math.Tan(to[1] * Math.PI / 180));
            double lambda = l, previous, sinSigma, cosSigma, sigma, cosSqAlpha, cos2SigmaM;
            int iterations = 0;
            do
            {
                sinSigma = Math.Sqrt(Math.Pow(Math.Cos(u2) * Math.Sin(lambda), 2) + Math.Pow(Math.Cos(u1) * Math.Sin(u2) - Math.Sin(u1) * Math.Cos(u2) * Math.Cos(lambda), 2));
                if (sinSigma == 0)
                {
                    return 0;
                }
                cosSigma = Math.Sin(u1) * Math.Sin(u2) + Math.Cos(u1) * Math.Cos(u2) * Math.Cos(lambda);
                sigma = Math.Atan2(sinSigma, cosSigma);
                double sinAlpha = Math.Cos(u1) * Math.Cos(u2) * Math.Sin(lambda) / sinSigma;
                cosSqAlpha = 1 - sinAlpha * sinAlpha;
                cos2SigmaM = cosSqAlpha == 0 ? 0 : cosSigma - 2 * Math.Sin(u1) * Math.Sin(u2) / cosSqAlpha;
                double c = Flattening / 16 * cosSqAlpha * (4 + Flattening * (4 - 3 * cosSqAlpha));
                previous = lambda;
                lambda = l + (1 - c) * Flattening * sinAlpha * (sigma + c * sinSigma * (cos2SigmaM + c * cosSigma * (2 * cos2SigmaM * cos2SigmaM - 1)));
            }
            while (Math.Abs(lambda - previous) > 1e-12 && ++iterations < 200);
            double uSq = cosSqAlpha * (EarthRadius * EarthRadius - b * b) / (b * b);
            double bigA = 1 + uSq / 16384 * (4096 + uSq * (uSq * (320 - 175 * uSq) - 768));
            double bigB = uSq / 1024 * (256 + uSq * (uSq * (74 - 47 * uSq) - 128));
            double deltaSigma = bigB * sinSigma * (cos2SigmaM + bigB / 4 * (cosSigma * (2 * cos2SigmaM * cos2SigmaM - 1) - bigB / 6 * cos2SigmaM * (4 * sinSigma * sinSigma - 3) * (4 * cos2SigmaM * cos2SigmaM - 3)));
            return b * bigA * (sigma - deltaSigma);
        }

        private static int Rank(Geometry geometry)
        {
            return geometry is MapPoint ? 0 : geometry is Polyline ? 1 : 2;
        }

        private static GeometryType Kind(int rank)
        {
            return rank == 0 ? GeometryType.Point : rank == 1 ? GeometryType.Polyline : GeometryType.Polygon;
        }

        private static double[] ToWebMercator(double[] v)
        {
            double[] r = (double[])v.Clone();
            r[0] = v[0] * Math.PI / 180 * EarthRadius;
            r[1] = Math.Log(Math.Tan(Math.PI / 4 + v[1] * Math.PI / 360)) * EarthRadius;
            return r;
        }

        private static double[] ToWgs84(double[] v)
        {
            double[] r = (double[])v.Clone();
            r[0] = v[0] / EarthRadius * 180 / Math.PI;
            r[1] = (2 * Math.Atan(Math.Exp(v[1] / EarthRadius)) - Math.PI / 2) * 180 / Math.PI;
            return r;
        }
    }
}
