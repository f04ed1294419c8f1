namespace FitMember.Core;

/// <summary>
/// The shape and size read off a member's cross-section, with how sure the reading is.
/// </summary>
internal sealed class SectionResult
{
    public SectionShape Shape { get; set; }
    public FitConfidence Confidence { get; set; }
    /// <summary>Turn of the section's width axis from the section frame's X, in radians.</summary>
    public double Angle { get; set; }
    public Point2 Center { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>Set when the width is only a lower bound, an open side having cut it short.</summary>
    public bool WidthAtLeast { get; set; }
    public bool HeightAtLeast { get; set; }
    /// <summary>Why the reading is unsure, or null.</summary>
    public string? Reason { get; set; }
    /// <summary>Other shapes the section may be.</summary>
    public List<SectionShape> Alternatives { get; } = [];
    /// <summary>
    /// Whether a point belongs to another element; a result that never sets it finds no point
    /// foreign.
    /// </summary>
    public Func<Point2, bool> IsForeign { get; set; } = _ => false;
    public double? Web { get; set; }
    public double? Flange { get; set; }
    public Point2? WebCenter { get; set; }
    public Point2? WebFace { get; set; }
    /// <summary>Unit direction from the web face into the web.</summary>
    public Point2? WebInto { get; set; }
}
