/*
 * Holds the surface-to-point-cloud command's texts as static read-only properties with expression
 * bodies. Each getter returns a compile-time constant made by nameof, so its text is the member's
 * own name, and renaming a property changes what it returns. DetailEdge and ShadowRefused are
 * composite format strings; the rest can be shown as they stand.
 */
namespace SurfaceToPointCloud;

/// <summary>
/// The command's texts. Their table is not in this code base: each property returns its own
/// name, and a format text its name followed by its argument.
/// </summary>
internal static class Strings
{
    public static string Break => nameof(Break);
    public static string CommandTitle => nameof(CommandTitle);
    public static string CouldNotUpdate => nameof(CouldNotUpdate);
    public static string CouldNotUpdatePrefix => nameof(CouldNotUpdatePrefix);
    public static string DetailCornersKept => nameof(DetailCornersKept);
    /// <summary>
    /// Ends in one placeholder, so string.Format(DetailEdge, 3) gives "DetailEdge 3". Given no
    /// argument, string.Format throws a FormatException; extra arguments are ignored.
    /// </summary>
    public static string DetailEdge => nameof(DetailEdge) + " {0}";
    public static string DetailEdgeSkipped => nameof(DetailEdgeSkipped);
    public static string DetailInterpolated => nameof(DetailInterpolated);
    public static string DetailUnchanged => nameof(DetailUnchanged);
    public static string FallbackName => nameof(FallbackName);
    public static string HiddenPointCloud => nameof(HiddenPointCloud);
    public static string HiddenPointCloudDetail => nameof(HiddenPointCloudDetail);
    public static string IdSeparator => nameof(IdSeparator);
    public static string Kind => nameof(Kind);
    public static string LimitNote => nameof(LimitNote);
    public static string MorePrefix => nameof(MorePrefix);
    public static string MoreSuffix => nameof(MoreSuffix);
    public static string New => nameof(New);
    public static string NoPointCloud => nameof(NoPointCloud);
    public static string NoPointCloudDetail => nameof(NoPointCloudDetail);
    public static string OpenProject => nameof(OpenProject);
    public static string Opening => nameof(Opening);
    public static string Period => nameof(Period);
    public static string PickMessage => nameof(PickMessage);
    public static string ResultHeadingNone => nameof(ResultHeadingNone);
    public static string ResultHeadingShapeRefused => nameof(ResultHeadingShapeRefused);
    public static string Separator => nameof(Separator);
    /// <summary>
    /// Same shape as DetailEdge: string.Format(ShadowRefused, "x") gives "ShadowRefused x", and it
    /// needs at least one argument.
    /// </summary>
    public static string ShadowRefused => nameof(ShadowRefused) + " {0}";
    public static string ShadowRuleIdentifier => nameof(ShadowRuleIdentifier);
    public static string SummaryPrefix => nameof(SummaryPrefix);
    public static string SummarySuffix => nameof(SummarySuffix);
    public static string Surface1 => nameof(Surface1);
    public static string Surfaces => nameof(Surfaces);
}
