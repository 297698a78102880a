// A stand-in for Revit's API: the geometry that the add-in reads, in feet as Revit's is.
namespace Autodesk.Revit.DB;

public class XYZ(double x, double y, double z)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;

    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public XYZ Normalize()
    {
        var length = GetLength();
        return new(X / length, Y / length, Z / length);
    }
    public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;
    public double DistanceTo(XYZ other) => new XYZ(X - other.X, Y - other.Y, Z - other.Z).GetLength();
}

public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = new(0, 0, 0);
    public XYZ Max { get; set; } = new(0, 0, 0);
}

public class Transform
{
    public XYZ BasisX { get; internal init; } = new(1, 0, 0);
}

public class IntersectionResult
{
    public XYZ XYZPoint { get; internal init; } = new(0, 0, 0);
    public double Distance { get; internal init; }
}

/// <summary>A bounded line: the only curve that walls and room boundaries have here.</summary>
public class Curve(XYZ start, XYZ end)
{
    public double Length => start.DistanceTo(end);
    public XYZ GetEndPoint(int index) => index == 0 ? start : end;
    public XYZ Evaluate(double parameter, bool normalized) => At(normalized ? parameter : parameter / Length);

    public Transform ComputeDerivatives(double parameter, bool normalized)
    {
        var scale = normalized ? 1 : 1 / Length;
        return new() { BasisX = new((end.X - start.X) * scale, (end.Y - start.Y) * scale, (end.Z - start.Z) * scale) };
    }

    /// <summary>The nearest point on the segment.</summary>
    public IntersectionResult Project(XYZ point)
    {
        var d = new XYZ(end.X - start.X, end.Y - start.Y, end.Z - start.Z);
        var along = new XYZ(point.X - start.X, point.Y - start.Y, point.Z - start.Z).DotProduct(d) / d.DotProduct(d);
        var nearest = At(Math.Clamp(along, 0, 1));
        return new() { XYZPoint = nearest, Distance = nearest.DistanceTo(point) };
    }

    XYZ At(double t) => new(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t, start.Z + (end.Z - start.Z) * t);
}

public class Location;

public class LocationPoint(XYZ point) : Location
{
    public XYZ Point { get; } = point;
}

public class LocationCurve(Curve curve) : Location
{
    public Curve Curve { get; } = curve;
}

/// <summary>Polygons in plan: outlines of rooms and enclosed regions.</summary>
internal static class Plan
{
    public static double Area(XYZ[] outline) =>
        Math.Abs(outline.Select((a, i) => a.X * outline[(i + 1) % outline.Length].Y - outline[(i + 1) % outline.Length].X * a.Y).Sum()) / 2;

    /// <summary>Even-odd rule on a ray along +X.</summary>
    public static bool Contains(XYZ[] outline, XYZ p) =>
        Crossings(outline, p.Y).Count(x => x > p.X) % 2 == 1;

    /// <summary>A point inside the outline: the middle of the first span across it at mid-depth.</summary>
    public static XYZ Inside(XYZ[] outline, double z)
    {
        var y = (outline.Min(p => p.Y) + outline.Max(p => p.Y)) / 2;
        var xs = Crossings(outline, y).Order().ToList();
        return new((xs[0] + xs[1]) / 2, y, z);
    }

    static IEnumerable<double> Crossings(XYZ[] outline, double y)
    {
        for (var i = 0; i < outline.Length; i++)
        {
            var (a, b) = (outline[i], outline[(i + 1) % outline.Length]);
            if ((a.Y <= y) != (b.Y <= y)) yield return a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X);
        }
    }
}
