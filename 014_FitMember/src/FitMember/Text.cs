namespace FitMember;

// The member tools' numbered texts (parameter names, labels, number formats) are not in this
// code base. Get returns its name and index so the callers build and run.

/// <summary>
/// The member tools' numbered texts. Its table is not in this code base: an entry returns its
/// name and index.
/// </summary>
internal static class Text
{
    public static string Get(int index) => nameof(Get) + index;
}

/// <summary>
/// The member commands' messages. Its table is not in this code base: each text is its own name.
/// </summary>
internal static class UiText
{
    public static string AttachCloud => nameof(AttachCloud);
    public static string BeamTitle => nameof(BeamTitle);
    public static string ColumnTitle => nameof(ColumnTitle);
    public static string Failed => nameof(Failed);
    public static string LoadType => nameof(LoadType);
    public static string NeedView3D => nameof(NeedView3D);
    public static string NoBeamType => nameof(NoBeamType);
    public static string NoCloud => nameof(NoCloud);
    public static string NoColumnType => nameof(NoColumnType);
    public static string NoLevel => nameof(NoLevel);
    public static string NoProject => nameof(NoProject);
    public static string NotCreated => nameof(NotCreated);
    public static string NotEnough => nameof(NotEnough);
    public static string OpenView3D => nameof(OpenView3D);
    public static string PickFirst => nameof(PickFirst);
    public static string PickSecond => nameof(PickSecond);
    public static string ProjectGrid => nameof(ProjectGrid);
    public static string Retry => nameof(Retry);
}
