namespace ModelInPlaceToFamily
{
    /// <summary>
    /// The texts of the command and the converter. Their table is not in this code base: each
    /// member returns its own name, except the family file extension, which is the entry the
    /// window checks file names with, so that both name the same file.
    /// </summary>
    internal static class Strings
    {
        public static string OpenProject => nameof(OpenProject);
        public static string PickPrompt => nameof(PickPrompt);
        public static string NoInstances => nameof(NoInstances);
        public static string NoInstancesHint => nameof(NoInstancesHint);
        public static string NoLevel => nameof(NoLevel);
        public static string CopySuffix => nameof(CopySuffix);
        public static string ConvertToFamily => nameof(ConvertToFamily);
        public static string FamilyFileExtension => StringTable.GetString15();
        public static string FailedPlace => nameof(FailedPlace);
        public static string DotPeriod => nameof(DotPeriod);
        public static string PlaceFailedUnknown => nameof(PlaceFailedUnknown);
        public static string NumberSeparator => nameof(NumberSeparator);
        public static string ResultConvertedOne => nameof(ResultConvertedOne);
        public static string ResultConvertedManyPrefix => nameof(ResultConvertedManyPrefix);
        public static string ResultConvertedMany => nameof(ResultConvertedMany);
        public static string ResultConvertedNone => nameof(ResultConvertedNone);
        public static string ResultPlacedIn => nameof(ResultPlacedIn);
        public static string ResultFailedLine2 => nameof(ResultFailedLine2);
        public static string ResultFailedLine3 => nameof(ResultFailedLine3);
        public static string ResultLineEnd => nameof(ResultLineEnd);
        public static string ResultFileMore => nameof(ResultFileMore);
        public static string MoreRowsSuffix => nameof(MoreRowsSuffix);
        public static string ResultNoteSeparator => nameof(ResultNoteSeparator);
        public static string MoreNotesSuffix => nameof(MoreNotesSuffix);
        public static string ResultLineSeparator => nameof(ResultLineSeparator);
        public static string MetricTemplate => nameof(MetricTemplate);
        public static string ImperialTemplate => nameof(ImperialTemplate);
        public static string FailedCreate => nameof(FailedCreate);
        public static string FailedLoad => nameof(FailedLoad);
        public static string NoSolidNote => nameof(NoSolidNote);
    }
}
