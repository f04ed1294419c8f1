namespace FitMember.Core;

/// <summary>Minimal 2D point in a cross-section, beside <see cref="Point3"/>.</summary>
internal readonly struct Point2
{
    public Point2(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }

    public static Point2 operator +(Point2 a, Point2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Point2 operator -(Point2 a, Point2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Point2 operator *(Point2 a, double scale) => new(a.X * scale, a.Y * scale);
    /// <summary>
    /// Turned counter-clockwise about the origin by the angle in radians.
    /// </summary>
    public Point2 Rotated(double angle)
    {
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        return new(X * cos - Y * sin, X * sin + Y * cos);
    }
}
