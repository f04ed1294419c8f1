/*
 * Gives the ConvertMep command its texts as static properties whose values are fixed when
 * compiled: each returns the string of its own member name through nameof, so nothing is looked up
 * at run time.
 */
namespace ConvertMep;

/// <summary>
/// The command's texts. Their table is not in this code base, so each text is its own name.
/// </summary>
static class Strings
{
    /// <summary>
    /// Since nameof follows the identifier, renaming any property here also changes the text it
    /// returns.
    /// </summary>
    public static string NoProject => nameof(NoProject);
    public static string Pick => nameof(Pick);
    public static string NoneFound => nameof(NoneFound);
    public static string NonePicked => nameof(NonePicked);
    public static string UnexpectedError => nameof(UnexpectedError);
    public static string OpenEndMarker => nameof(OpenEndMarker);
    public static string KeptAsIs => nameof(KeptAsIs);
    public static string Lines => nameof(Lines);
    public static string ConvertedSuffix => nameof(ConvertedSuffix);
    /// <summary>
    /// Separator, Period and CountSeparator return their own names, not punctuation marks, wherever
    /// they are joined into text.
    /// </summary>
    public static string Separator => nameof(Separator);
    public static string Junctions => nameof(Junctions);
    public static string CrossingConversion => nameof(CrossingConversion);
    public static string Fittings => nameof(Fittings);
    public static string PlacedAutomatically => nameof(PlacedAutomatically);
    public static string OpenEnds => nameof(OpenEnds);
    public static string OpenAtBadGeometry => nameof(OpenAtBadGeometry);
    public static string SkippedSuffix => nameof(SkippedSuffix);
    public static string Period => nameof(Period);
    public static string ConvertedTo => nameof(ConvertedTo);
    public static string NothingConverted => nameof(NothingConverted);
    public static string Connections => nameof(Connections);
    public static string ConnectionsKept => nameof(ConnectionsKept);
    public static string UsedExactRadius => nameof(UsedExactRadius);
    public static string Problem => nameof(Problem);
    public static string NotConverted => nameof(NotConverted);
    public static string NoteItemsAboveAreShown => nameof(NoteItemsAboveAreShown);
    public static string MoreNotShown => nameof(MoreNotShown);
    /// <summary>
    /// OneLine likewise returns the word OneLine; no text here changes with a count or a culture.
    /// </summary>
    public static string OneLine => nameof(OneLine);
    public static string CountSeparator => nameof(CountSeparator);
}
