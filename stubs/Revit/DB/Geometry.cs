// Stand-in for the Revit API (Autodesk.Revit.DB geometry), written for this project from the add-in's calls; not
// Autodesk's code. Lengths are in feet, Revit's internal unit.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

public class XYZ
{
    private const double ZeroTolerance = 1e-9;

    public XYZ(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static XYZ Zero { get; } = new(0, 0, 0);

    public static XYZ BasisX { get; } = new(1, 0, 0);

    public static XYZ BasisY { get; } = new(0, 1, 0);

    public static XYZ BasisZ { get; } = new(0, 0, 1);

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;

    public XYZ CrossProduct(XYZ other) =>
        new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);

    public double GetLength() => Math.Sqrt(DotProduct(this));

    public double DistanceTo(XYZ other) => (this - other).GetLength();

    public bool IsZeroLength() => GetLength() < ZeroTolerance;

    /// <summary>The unit vector; a zero vector stays zero.</summary>
    public XYZ Normalize() => IsZeroLength() ? Zero : this / GetLength();

    public XYZ Multiply(double value) => this * value;

    public XYZ Negate() => -this;

    public static XYZ operator +(XYZ left, XYZ right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);

    public static XYZ operator -(XYZ left, XYZ right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

    public static XYZ operator -(XYZ value) => new(-value.X, -value.Y, -value.Z);

    public static XYZ operator *(XYZ value, double factor) => new(value.X * factor, value.Y * factor, value.Z * factor);

    public static XYZ operator *(double factor, XYZ value) => value * factor;

    public static XYZ operator /(XYZ value, double divisor) => new(value.X / divisor, value.Y / divisor, value.Z / divisor);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.######}, {1:0.######}, {2:0.######})", X, Y, Z);
}

public class UV
{
    public UV(double u, double v)
    {
        U = u;
        V = v;
    }

    public double U { get; }

    public double V { get; }

    public static UV operator +(UV left, UV right) => new(left.U + right.U, left.V + right.V);

    public static UV operator *(UV value, double factor) => new(value.U * factor, value.V * factor);
}

public class BoundingBoxUV
{
    internal BoundingBoxUV(UV min, UV max)
    {
        Min = min;
        Max = max;
    }

    public UV Min { get; }

    public UV Max { get; }
}

public class Transform
{
    private Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
    {
        Origin = origin;
        BasisX = basisX;
        BasisY = basisY;
        BasisZ = basisZ;
    }

    internal XYZ Origin { get; }

    internal XYZ BasisX { get; }

    internal XYZ BasisY { get; }

    internal XYZ BasisZ { get; }

    public static Transform CreateTranslation(XYZ vector) => new(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

    public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

    internal XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;

    /// <summary>This transform applied after the other one.</summary>
    internal Transform Multiply(Transform right) =>
        new(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
}

public abstract class GeometryObject : IDisposable
{
    /// <summary>
    /// Disposing does nothing here, while in Revit it releases the object's native data.
    /// </summary>
    public void Dispose()
    {
    }

    internal abstract GeometryObject Transformed(Transform transform);
}

public abstract class Curve : GeometryObject
{
    public abstract XYZ GetEndPoint(int index);
}

public class Line : Curve
{
    private readonly XYZ _start;
    private readonly XYZ _end;

    private Line(XYZ start, XYZ end)
    {
        _start = start;
        _end = end;
    }

    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        // Revit rejects a line shorter than the application's short curve tolerance, far above the
        // 1e-9 feet checked here, so this stub accepts lines that Revit would refuse.
        if (endpoint1.DistanceTo(endpoint2) < 1e-9)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The end points are too close to make a line.");

        return new Line(endpoint1, endpoint2);
    }

    public override XYZ GetEndPoint(int index) => index switch
    {
        0 => _start,
        1 => _end,
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };

    internal override GeometryObject Transformed(Transform transform) => new Line(transform.OfPoint(_start), transform.OfPoint(_end));
}

public class Edge : GeometryObject
{
    private readonly Line _line;

    internal Edge(Line line) => _line = line;

    public Curve AsCurve() => _line;

    internal override GeometryObject Transformed(Transform transform) => new Edge((Line)_line.Transformed(transform));
}

public class Mesh : GeometryObject
{
    internal Mesh(IList<XYZ> vertices) => Vertices = vertices;

    public IList<XYZ> Vertices { get; }

    internal override GeometryObject Transformed(Transform transform) => new Mesh(Vertices.Select(transform.OfPoint).ToList());
}

public abstract class Face : GeometryObject
{
    public abstract double Area { get; }

    public abstract Mesh Triangulate();

    public abstract BoundingBoxUV GetBoundingBox();

    public abstract XYZ Evaluate(UV parameters);
}

/// <summary>A flat polygon; its corners run counter-clockwise seen from outside, so the normal points out.</summary>
public class PlanarFace : Face
{
    /// <summary>Stand-in builder: a planar face through these corners.</summary>
    public PlanarFace(params XYZ[] corners)
    {
        if (corners.Length < 3)
            throw new ArgumentException("A face needs three corners or more.", nameof(corners));

        Corners = corners;
        // Newell's method: the summed cross products give the normal, twice the area long.
        var sum = XYZ.Zero;
        for (var index = 0; index < corners.Length; index++)
            sum += corners[index].CrossProduct(corners[(index + 1) % corners.Length]);
        Area = sum.GetLength() / 2;
        FaceNormal = sum.Normalize();
        Origin = corners[0];
        XVector = (corners[1] - corners[0]).Normalize();
        YVector = FaceNormal.CrossProduct(XVector);
    }

    public XYZ FaceNormal { get; }

    public XYZ Origin { get; }

    public XYZ XVector { get; }

    public XYZ YVector { get; }

    public override double Area { get; }

    internal IReadOnlyList<XYZ> Corners { get; }

    /// <summary>
    /// The mesh is just the face's corners in order, with no split into triangles, unlike Revit's
    /// triangulation, which also gives the triangles over its vertices.
    /// </summary>
    public override Mesh Triangulate() => new(Corners.ToList());

    public override BoundingBoxUV GetBoundingBox()
    {
        var uvs = Corners.Select(corner => new UV((corner - Origin).DotProduct(XVector), (corner - Origin).DotProduct(YVector))).ToList();
        return new BoundingBoxUV(new UV(uvs.Min(uv => uv.U), uvs.Min(uv => uv.V)), new UV(uvs.Max(uv => uv.U), uvs.Max(uv => uv.V)));
    }

    public override XYZ Evaluate(UV parameters) => Origin + XVector * parameters.U + YVector * parameters.V;

    internal override GeometryObject Transformed(Transform transform) => new PlanarFace(Corners.Select(transform.OfPoint).ToArray());
}

public class FaceArray : IEnumerable<Face>
{
    private readonly List<Face> _faces;

    internal FaceArray(IEnumerable<Face> faces) => _faces = faces.ToList();

    public int Size => _faces.Count;

    public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class EdgeArray : IEnumerable<Edge>
{
    private readonly List<Edge> _edges;

    internal EdgeArray(IEnumerable<Edge> edges) => _edges = edges.ToList();

    public int Size => _edges.Count;

    public IEnumerator<Edge> GetEnumerator() => _edges.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A closed body bounded by planar faces.</summary>
public class Solid : GeometryObject
{
    private readonly XYZ _centroid;

    /// <summary>Stand-in builder: a solid bounded by these faces, each with its normal pointing out.</summary>
    public Solid(IEnumerable<PlanarFace> faces)
    {
        var planarFaces = faces.ToList();
        Faces = new FaceArray(planarFaces);

        // Each edge is shared by two faces; keep one line per pair of corners.
        var edges = new Dictionary<(XYZ, XYZ), Edge>(new CornerPairComparer());
        foreach (var face in planarFaces)
        {
            for (var index = 0; index < face.Corners.Count; index++)
            {
                var start = face.Corners[index];
                var end = face.Corners[(index + 1) % face.Corners.Count];
                if (!edges.ContainsKey((start, end)) && !edges.ContainsKey((end, start)))
                    edges[(start, end)] = new Edge(Line.CreateBound(start, end));
            }
        }
        Edges = new EdgeArray(edges.Values);

        // Volume and centroid from tetrahedra between the origin and each triangle of the boundary.
        var volume = 0d;
        var moment = XYZ.Zero;
        foreach (var face in planarFaces)
        {
            for (var index = 1; index + 1 < face.Corners.Count; index++)
            {
                var a = face.Corners[0];
                var b = face.Corners[index];
                var c = face.Corners[index + 1];
                var tetrahedron = a.DotProduct(b.CrossProduct(c)) / 6;
                volume += tetrahedron;
                moment += (a + b + c) * (tetrahedron / 4);
            }
        }
        Volume = volume;
        _centroid = Math.Abs(volume) < 1e-12 ? XYZ.Zero : moment / volume;
    }

    public FaceArray Faces { get; }

    public EdgeArray Edges { get; }

    public double Volume { get; }

    /// <summary>Stand-in builder: an axis-aligned box between two opposite corners.</summary>
    public static Solid CreateBox(XYZ min, XYZ max)
    {
        XYZ P(double x, double y, double z) => new(x, y, z);
        double x0 = min.X, y0 = min.Y, z0 = min.Z, x1 = max.X, y1 = max.Y, z1 = max.Z;
        return new Solid(new[]
        {
            new PlanarFace(P(x0, y0, z0), P(x0, y1, z0), P(x1, y1, z0), P(x1, y0, z0)), // bottom
            new PlanarFace(P(x0, y0, z1), P(x1, y0, z1), P(x1, y1, z1), P(x0, y1, z1)), // top
            new PlanarFace(P(x0, y0, z0), P(x1, y0, z0), P(x1, y0, z1), P(x0, y0, z1)), // -Y
            new PlanarFace(P(x0, y1, z0), P(x0, y1, z1), P(x1, y1, z1), P(x1, y1, z0)), // +Y
            new PlanarFace(P(x0, y0, z0), P(x0, y0, z1), P(x0, y1, z1), P(x0, y1, z0)), // -X
            new PlanarFace(P(x1, y0, z0), P(x1, y1, z0), P(x1, y1, z1), P(x1, y0, z1)), // +X
        });
    }

    public XYZ ComputeCentroid() => _centroid;

    internal override GeometryObject Transformed(Transform transform) =>
        new Solid(Faces.Cast<PlanarFace>().Select(face => (PlanarFace)face.Transformed(transform)));

    private sealed class CornerPairComparer : IEqualityComparer<(XYZ, XYZ)>
    {
        public bool Equals((XYZ, XYZ) x, (XYZ, XYZ) y) => x.Item1.DistanceTo(y.Item1) < 1e-9 && x.Item2.DistanceTo(y.Item2) < 1e-9;

        public int GetHashCode((XYZ, XYZ) obj) => 0;
    }
}

public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> _objects;

    internal GeometryElement(IEnumerable<GeometryObject> objects) => _objects = objects.ToList();

    public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal override GeometryObject Transformed(Transform transform) => new GeometryElement(_objects.Select(o => o.Transformed(transform)));
}

/// <summary>Geometry placed by a transform, as family geometry is nested in an instance.</summary>
public class GeometryInstance : GeometryObject
{
    private readonly List<GeometryObject> _symbolGeometry;
    private readonly Transform _transform;

    /// <summary>Stand-in builder: geometry in its own coordinates placed by the transform.</summary>
    public GeometryInstance(IEnumerable<GeometryObject> symbolGeometry, Transform transform)
    {
        _symbolGeometry = symbolGeometry.ToList();
        _transform = transform;
    }

    /// <summary>The geometry in model coordinates.</summary>
    public GeometryElement GetInstanceGeometry() => new(_symbolGeometry.Select(o => o.Transformed(_transform)));

    internal override GeometryObject Transformed(Transform transform) => new GeometryInstance(_symbolGeometry, transform.Multiply(_transform));
}

public enum ViewDetailLevel
{
    Coarse,
    Medium,
    Fine,
}

public class Options
{
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;

    public bool ComputeReferences { get; set; }

    public bool IncludeNonVisibleObjects { get; set; }
}
