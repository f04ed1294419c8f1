using System;
using System.Collections.Generic;
using System.Linq;

namespace FitMember.Core;

/// <summary>
/// The traced centre axis of one member: its start, direction, the two cross-section
/// axes, its length, the section points along it and the snapped direction.
/// </summary>
internal sealed class MemberAxis
{
  public MemberAxis(Point3 start, Point3 direction, Point3 u, Point3 v,
    double length, List<SectionPoint> points, AxisSnap snap)
  {
    Snap = snap;
    Start = start;
    Direction = direction;
    U = u;
    V = v;
    Length = length;
    Points = points;
  }

  public Point3 Start { get; }
  public Point3 Direction { get; }
  public Point3 U { get; }
  public Point3 V { get; }
  public double Length { get; }
  public List<SectionPoint> Points { get; }
  public AxisSnap Snap { get; }

  public (Point3 Start, Point3 End) PlacedEnds(Point2 center)
  {
    // The midpoint sits at half the traced length, offset across the section by center.
    Point3 mid = ToModel(center, Length / 2);
    // Projects the traced length onto the snapped direction; with a snap 60° off the trace, a
    // length of 10 places ends 5 apart.
    double half = Length / 2 * Math.Abs(Snap.Direction.Dot(Direction));
    return (mid - Snap.Direction * half, mid + Snap.Direction * half);
  }

  public MemberAxis WithSnap(AxisSnap snap) =>
    new(Start, Direction, U, V, Length, Points, snap);

  /// Shortens the axis to the given length, keeping only the points up to it,
  /// and snaps it again.
  public MemberAxis Until(double length, IEnumerable<Point3> planDirections) => new(
    Start, Direction, U, V, length,
    [.. Points.Where(point => point.T <= length)],
    AxisSnapper.Snap(Direction, length, planDirections));

  /// <summary>
  /// T runs along Direction from Start; X and Y run along U and V.
  /// </summary>
  public Point3 ToModel(Point2 point, double t) => Start + Direction * t + U * point.X + V * point.Y;
}
