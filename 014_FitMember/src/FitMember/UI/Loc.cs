/*
 * Supplies the result window's texts as static expression-bodied properties whose values are
 * nameof constants. Each text equals its property name, so a rename changes the text. ExportRow is
 * the only composite format string; every other property can be shown as it stands.
 */
namespace FitMember.UI;

/// <summary>
/// The result window's texts. Its table is not in this code base: each text is its own name, and
/// the row format is its name followed by its three arguments.
/// </summary>
internal static class Loc
{
    /// <summary>
    /// The members run in alphabetical order, so ConfHigh, ConfLow and ConfMedium are listed by
    /// name and not by rank.
    /// </summary>
    public static string ConfHigh => nameof(ConfHigh);
    public static string ConfLow => nameof(ConfLow);
    public static string ConfMedium => nameof(ConfMedium);
    public static string CopyFailed => nameof(CopyFailed);
    /// <summary>
    /// Returns "ExportExt" with no leading dot. Path.ChangeExtension adds the dot itself, while
    /// plain concatenation would not.
    /// </summary>
    public static string ExportExt => nameof(ExportExt);
    public static string ExportHeader => nameof(ExportHeader);
    public static string ExportPoints => nameof(ExportPoints);
    public static string ExportPrefix => nameof(ExportPrefix);
    /// <summary>
    /// Has three placeholders, filled in order: string.Format(ExportRow, "a", 2, 7) gives
    /// "ExportRow a 2 7". With fewer than three arguments, string.Format throws a FormatException;
    /// a fourth argument is ignored.
    /// </summary>
    public static string ExportRow => nameof(ExportRow) + " {0} {1} {2}";
    public static string NoteOtherShape => nameof(NoteOtherShape);
    public static string NotePlates => nameof(NotePlates);
    public static string ResAtLeast => nameof(ResAtLeast);
    public static string ResBuild => nameof(ResBuild);
    public static string ResBy => nameof(ResBy);
    public static string ResChoose => nameof(ResChoose);
    public static string ResClose => nameof(ResClose);
    public static string ResConfidence => nameof(ResConfidence);
    public static string ResConfidenceEnd => nameof(ResConfidenceEnd);
    public static string ResDiameter => nameof(ResDiameter);
    public static string ResFlange => nameof(ResFlange);
    public static string ResLength => nameof(ResLength);
    public static string ResMatch => nameof(ResMatch);
    public static string ResMismatch => nameof(ResMismatch);
    public static string ResNeedsThickness => nameof(ResNeedsThickness);
    public static string ResOff => nameof(ResOff);
    public static string ResPartial => nameof(ResPartial);
    public static string ResPercent => nameof(ResPercent);
    public static string ResReasonEnd => nameof(ResReasonEnd);
    public static string ResSectionSize => nameof(ResSectionSize);
    public static string ResSnapClose => nameof(ResSnapClose);
    public static string ResSnapOpen => nameof(ResSnapOpen);
    public static string ResThickness => nameof(ResThickness);
    public static string ResWeb => nameof(ResWeb);
    public static string ShapeC => nameof(ShapeC);
    public static string ShapeHollow => nameof(ShapeHollow);
    public static string ShapeI => nameof(ShapeI);
    public static string ShapeL => nameof(ShapeL);
    public static string ShapeOval => nameof(ShapeOval);
    public static string ShapeRectangle => nameof(ShapeRectangle);
    public static string ShapeRound => nameof(ShapeRound);
    public static string ShapeT => nameof(ShapeT);
    public static string SnapAlongExtra => nameof(SnapAlongExtra);
    public static string SnapLevel => nameof(SnapLevel);
    public static string SnapParallel => nameof(SnapParallel);
    public static string SnapVertical => nameof(SnapVertical);
}
