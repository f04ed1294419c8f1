using Autodesk.Revit.DB;

namespace SurfaceToPointCloud;

/// <summary>Settings for fitting a surface to the points, lengths in feet.</summary>
internal sealed class FitOptions
{
    /// <summary>How close to the points is wanted, in feet (20 mm).</summary>
    public double Tolerance { get; set; } = 20 / 304.8;

    /// <summary>The smallest spacing, in feet (500 mm).</summary>
    public double MinSpacing { get; set; } = 500 / 304.8;

    /// <summary>The largest spacing, in feet (5 m).</summary>
    public double MaxSpacing { get; set; } = 5000 / 304.8;

    /// <summary>How far to search, in feet (1 m).</summary>
    public double SearchDistance { get; set; } = 1000 / 304.8;

    /// <summary>The most points there are going to be.</summary>
    public int MaxPoints { get; set; } = 2500;

    /// <summary>Whether the new points are added to the existing ones.</summary>
    public bool AddPointsToExisting { get; set; } = true;

    /// <summary>1500 mm, in feet.</summary>
    public double ObjectRadius => 1500 / 304.8;

    /// <summary>200 mm, in feet.</summary>
    public double ObjectHeight => 200 / 304.8;

    /// <summary>10 mm, in feet.</summary>
    public double EdgeFallbackInset => 10 / 304.8;

    /// <summary>A quarter of the smallest spacing, kept between 75 mm and 300 mm, in feet.</summary>
    public double SampleRadius => System.Math.Min(300 / 304.8, System.Math.Max(75 / 304.8, MinSpacing / 4));

    /// <summary>40 mm, in feet.</summary>
    public double Band => 40 / 304.8;

    /// <summary>How few points a sample needs.</summary>
    public int MinPointsPerSample => 5;

    /// <summary>
    /// How far apart the points are read, in feet: a quarter of the sample radius, kept
    /// between 10 mm and 50 mm.
    /// </summary>
    public double ReadSpacing => System.Math.Min(50 / 304.8, System.Math.Max(10 / 304.8, SampleRadius / 4));

    /// <summary>Three times the largest spacing, in feet.</summary>
    public double InterpolationDistance => 3 * MaxSpacing;

    /// <summary>A fifth of the smallest spacing, at most a quarter of a foot.</summary>
    public double EdgeInset => System.Math.Min(MinSpacing * 0.2, 0.25);
}

/// <summary>What one surface's run turned out to be like.</summary>
internal sealed class FitResult
{
    public FitResult(Autodesk.Revit.DB.Element element)
    {
        Element = element;
    }

    public Autodesk.Revit.DB.Element Element { get; }
    public int PointsSet { get; set; }
    public int PointsAdded { get; set; }

    /// <summary>Points added along the edge.</summary>
    public int EdgePointsAdded { get; set; }

    /// <summary>Edge points that were left out.</summary>
    public int EdgePointsRefused { get; set; }

    /// <summary>Corners that were kept as they were.</summary>
    public int CornersKept { get; set; }

    /// <summary>The most that one point was lowered.</summary>
    public double MaxDrop { get; set; }

    /// <summary>Whether anything in it is meant to be read by a person.</summary>
    public bool IsNoteworthy =>
        Failure is not null || LimitReached || Unchanged > 0 || EdgePointsRefused > 0 || CornersKept > 0;

    public int Interpolated { get; set; }
    public int Unchanged { get; set; }
    public bool LimitReached { get; set; }
    public string? Failure { get; set; }
}
