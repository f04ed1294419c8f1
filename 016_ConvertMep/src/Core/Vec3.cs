/*
 * Immutable 3D vector with the arithmetic and dot product that the bend geometry needs.
 */
namespace ConvertMep.Core;

/// <summary>Plain 3D vector (internal units) for bend geometry math.</summary>
internal readonly struct Vec3
{
    public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public double Length => System.Math.Sqrt(Dot(this));
    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator *(Vec3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public double Dot(Vec3 other) => X * other.X + Y * other.Y + Z * other.Z;
    public Vec3 Normalize()
    {
        double length = Length;
        // Near-zero vectors are returned unchanged, not divided, so they act as a zero direction
        // whose dot product is 0.
        return length < 1e-12 ? this : this * (1.0 / length);
    }
}
