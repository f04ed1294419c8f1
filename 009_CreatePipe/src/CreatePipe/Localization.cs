namespace CreatePipe;

// The CreatePipe texts are not in this code base. Each member returns its own name (a format
// member its name followed by its placeholders) so the callers build and run. As a class in
// CreatePipe it also hides the global Localization namespace from the CreatePipe code.

/// <summary>
/// Texts of the pick markers, the pipe creator and the cross-section fitter. Its table is not in
/// this code base.
/// </summary>
internal static class Localization
{
    public static string Pick3DVendorId => nameof(Pick3DVendorId);
    public static string Pick3DDescription => nameof(Pick3DDescription);
    public static string CreatorInvalidInput => nameof(CreatorInvalidInput);
    public static string CreatorZeroLength => nameof(CreatorZeroLength);
    public static string TxCreatePipe => nameof(TxCreatePipe);
    public static string CreatorDiameterLocked => nameof(CreatorDiameterLocked);

    /// <summary>
    /// Texts of the cross-section fitter.
    /// </summary>
    internal static class s
    {
        public static string CrossSectionFitRansac => nameof(CrossSectionFitRansac);
        public static string ErrCrossSectionNoCloudSupport => nameof(ErrCrossSectionNoCloudSupport);
        public static string ErrCrossSectionMissingPicks => nameof(ErrCrossSectionMissingPicks);
        public static string ErrCrossSectionInvalidAxis => nameof(ErrCrossSectionInvalidAxis);
        public static string ErrCrossSectionInvalidRadiusBounds => nameof(ErrCrossSectionInvalidRadiusBounds);
        public static string ErrCrossSectionZeroAxialRange => nameof(ErrCrossSectionZeroAxialRange);
        public static string ErrCrossSectionWeakCloudSupport => nameof(ErrCrossSectionWeakCloudSupport) + " {0} {1}";
        public static string ErrCrossSectionInsufficientAxialSupport => nameof(ErrCrossSectionInsufficientAxialSupport) + " {0} {1}";
        public static string ErrCrossSectionInsufficientArcSupport => nameof(ErrCrossSectionInsufficientArcSupport) + " {0}";
        public static string ErrCrossSectionPickInconsistent => nameof(ErrCrossSectionPickInconsistent) + " {0}";
    }
}
