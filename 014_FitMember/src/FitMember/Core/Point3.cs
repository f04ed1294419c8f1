/*
 * An immutable 3D vector whose add, subtract, scale, dot and cross products carry the axis, basis
 * and snap arithmetic.
 */
namespace FitMember.Core;

/// <summary>Minimal 3D vector: only what the fitting needs, and no solid-math engine.</summary>
internal readonly struct Point3
{
    public Point3(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public double Length => Math.Sqrt(Dot(this));
    public static Point3 operator +(Point3 a, Point3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3 operator -(Point3 a, Point3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3 operator *(Point3 a, double scale) => new(a.X * scale, a.Y * scale, a.Z * scale);
    public double Dot(Point3 other) => X * other.X + Y * other.Y + Z * other.Z;
    /// <summary>
    /// Right-handed: (1,0,0) crossed with (0,1,0) gives (0,0,1).
    /// </summary>
    public Point3 Cross(Point3 other)
        => new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
    /// <summary>
    /// Scales by the reciprocal length; a zero vector scales by infinity and every component
    /// becomes NaN.
    /// </summary>
    public Point3 Normalized() => this * (1.0 / Length);
}
