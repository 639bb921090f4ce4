// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry), written for running the add-in off AutoCAD.
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry;

/// <summary>
/// Holds 2D and 3D points and a vector as immutable values, printed with invariant culture.
/// </summary>
public readonly struct Point2d
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
}

public readonly struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
}

public readonly struct Vector3d
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static Vector3d ZAxis => new(0, 0, 1);
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}
