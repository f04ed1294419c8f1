/*
 * Gives the commands' texts as parameterless static methods, so each use is a call such as
 * Strings.AlignTitle(). Each returns its own method name as a compile-time constant through
 * nameof, so renaming a method also changes its text. No text here holds a placeholder.
 */
namespace AlignToFace
{
    /// <summary>
    /// The commands' texts. Their table is not in this code base: each accessor returns its own
    /// name.
    /// </summary>
    internal static class Strings
    {
        /// <summary>
        /// Returns "AlignTitle". Because it is a method rather than a property, using it where a
        /// string is expected needs the call parentheses, but it can be passed as a
        /// Func&lt;string&gt; method group.
        /// </summary>
        public static string AlignTitle() => nameof(AlignTitle);
        public static string AlignViewTitle() => nameof(AlignViewTitle);
        public static string AlreadyAligned() => nameof(AlreadyAligned);
        public static string Cannot3DContent() => nameof(Cannot3DContent);
        public static string Cannot3DTitle() => nameof(Cannot3DTitle);
        public static string CannotEditCameras() => nameof(CannotEditCameras);
        public static string ConsultedBy() => nameof(ConsultedBy);
        public static string CouldNotApply() => nameof(CouldNotApply);
        public static string CouldNotTurn() => nameof(CouldNotTurn);
        public static string CouldNotTurnBox() => nameof(CouldNotTurnBox);
        public static string EmptyWindow() => nameof(EmptyWindow);
        public static string EmptyWindowTitle() => nameof(EmptyWindowTitle);
        public static string FullPlan() => nameof(FullPlan);
        public static string In() => nameof(In);
        public static string NeedsOneFace() => nameof(NeedsOneFace);
        public static string NeedsThreeDView() => nameof(NeedsThreeDView);
        public static string NotAVerticalFace() => nameof(NotAVerticalFace);
        public static string NothingPicked() => nameof(NothingPicked);
        public static string OpenProject() => nameof(OpenProject);
        public static string PickAlignFace() => nameof(PickAlignFace);
        public static string PickAlignViewFace() => nameof(PickAlignViewFace);
        public static string Plain3DName() => nameof(Plain3DName);
        public static string PromptWindowForSectionBox() => nameof(PromptWindowForSectionBox);
        public static string ResetBoxInstead() => nameof(ResetBoxInstead);
        public static string SectionBoxByWindowTitle() => nameof(SectionBoxByWindowTitle);
        public static string SectionBoxNotOnGuide() => nameof(SectionBoxNotOnGuide);
        public static string ThreeDViewForSectionBox() => nameof(ThreeDViewForSectionBox);
        public static string UnlockFirstBody() => nameof(UnlockFirstBody);
        public static string ViewLocked() => nameof(ViewLocked);
        /// <summary>
        /// Returns "WindowTooSmall". No accessor here holds a {0} placeholder, so each result can
        /// be shown directly, and string.Format with arguments returns it unchanged.
        /// </summary>
        public static string WindowTooSmall() => nameof(WindowTooSmall);
        public static string WindowTooSmallDetail() => nameof(WindowTooSmallDetail);
    }
}
