namespace FitMember.Core;

// Ranks the section types of a library against a section that was fitted to a member.
// Types of the fit's own shape come first, then types of an unknown shape or of a shape
// the fit holds as an alternative, then the rest; each group is ordered by size, with
// plate thickness settling near ties.
internal sealed class TypeSize
{
    public TypeSize(object? tag, string name, SectionShape shape, double height, double width,
        double? web, double? flange)
    {
        Tag = tag; Name = name; Shape = shape; Height = height; Width = width; Web = web; Flange = flange;
    }
    public object? Tag { get; }
    public string Name { get; }
    public SectionShape Shape { get; }
    public double Height { get; }
    public double Width { get; }
    public double? Web { get; }
    public double? Flange { get; }
}

internal sealed class TypeMatch
{
    public TypeMatch(TypeSize type, bool sameShape, double sizeError, double? plateError, bool swapped)
    {
        Type = type; SameShape = sameShape; SizeError = sizeError; PlateError = plateError; Swapped = swapped;
    }
    public TypeSize Type { get; }
    public bool SameShape { get; }
    public double SizeError { get; }
    public double? PlateError { get; }
    public bool Swapped { get; }
}

internal static class TypeMatcher
{
    const double SizeTie = 4.0;        // types this close on size are settled by plate thickness
    const double CloseSize = 15.0;     // a size error within this is close
    const double CloseRatio = 0.08;    // or within this share of the section's larger dimension
    const double BeyondShare = 0.25;   // weight of an excess over a dimension that is only a lower bound

    public static List<TypeMatch> Rank(SectionResult section, IEnumerable<TypeSize> types)
    {
        var sameShape = new List<TypeMatch>();
        // Holds types of an unknown shape, types listed as an alternative of the fit, and every
        // type when the fit's own shape is unknown.
        var alternativeShape = new List<TypeMatch>();
        var otherShape = new List<TypeMatch>();

        foreach (var type in types)
        {
            // With an unknown fitted shape no type counts as the same shape, so sameShape stays
            // empty.
            if (section.Shape != SectionShape.Unknown && type.Shape == section.Shape)
                sameShape.Add(Compare(section, type, true));
            else if (type.Shape == SectionShape.Unknown || section.Shape == SectionShape.Unknown ||
                     section.Alternatives.Contains(type.Shape))
                alternativeShape.Add(Compare(section, type, false));
            else
                otherShape.Add(Compare(section, type, false));
        }
        var ranked = Order(sameShape).Concat(Order(alternativeShape)).Concat(Order(otherShape)).ToList();

        // When no type of the fit's own shape is close, the best close type of an unknown
        // or alternative shape goes first.
        bool sameShapeClose = sameShape.Any(match => IsClose(section, match));
        if (!sameShapeClose)
        {
            // Order yields in ranked order, so the first close match is the best by size, with
            // plate thickness settling near ties.
            var bestClose = Order(alternativeShape).FirstOrDefault(match => IsClose(section, match));
            if (bestClose != null)
            {
                // Remove then insert moves the match to the front without duplicating it.
                ranked.Remove(bestClose);
                ranked.Insert(0, bestClose);
            }
        }
        return ranked;
    }

    // Whether a type is close enough to propose: of the same or an unknown shape, or of an
    // alternative shape while the fit is not certain, and within the size tolerance.
    public static bool IsClose(SectionResult section, TypeMatch match)
    {
        return (match.SameShape || match.Type.Shape == SectionShape.Unknown ||
                (section.Confidence != FitConfidence.High && section.Alternatives.Contains(match.Type.Shape)))
               && match.SizeError <= Math.Max(CloseSize, CloseRatio * Math.Max(section.Height, section.Width));
    }

    static TypeMatch Compare(SectionResult section, TypeSize type, bool sameShape)
    {
        double error = Error(section, type.Height, type.Width);
        bool swap = false;
        // A rectangle, or a type of unknown shape, may be listed either way round.
        if (type.Shape == SectionShape.Rectangle || type.Shape == SectionShape.Unknown)
        {
            double swapped = Error(section, type.Width, type.Height);
            // On a tie the listed orientation is kept.
            if (swapped < error) { error = swapped; swap = true; }
        }
        return new TypeMatch(type, sameShape, error, PlateError(section, type), swap);
    }

    // How far a type's size misses the member's; an excess over a dimension that is only
    // a lower bound counts for less.
    static double Error(SectionResult section, double height, double width)
        => Math.Max(Gap(section.Height, height, section.HeightAtLeast),
                    Gap(section.Width, width, section.WidthAtLeast));

    static double Gap(double measured, double type, bool atLeast)
        => atLeast && type > measured ? (type - measured) * BeyondShare : Math.Abs(type - measured);

    // First by size, then by name; types within SizeTie of the best remaining one are
    // ordered by how well their plates match, then by size.
    static IEnumerable<TypeMatch> Order(List<TypeMatch> matches)
    {
        var left = matches.OrderBy(match => match.SizeError)
            .ThenBy(match => match.Type.Name, StringComparer.OrdinalIgnoreCase).ToList();
        while (left.Count > 0)
        {
            double limit = left[0].SizeError + SizeTie;
            // The window is fixed from the best remaining match, so ties do not chain; with errors
            // 0, 3 and 6, only the first two tie.
            var tie = left.TakeWhile(match => match.SizeError <= limit).ToList();
            left.RemoveRange(0, tie.Count);
            // Types with no plate error sort after those with one.
            foreach (var tied in tie.OrderBy(match => match.PlateError ?? double.MaxValue)
                         .ThenBy(match => match.SizeError))
                yield return tied;
        }
    }

    // How far a type's plates miss what the member can vouch for; null where neither is measured.
    static double? PlateError(SectionResult section, TypeSize type)
    {
        double? web = section.Web != null && type.Web != null ? Math.Abs(section.Web.Value - type.Web.Value) : null;
        double? flange = section.Flange != null && type.Flange != null ? Math.Abs(section.Flange.Value - type.Flange.Value) : null;
        // Takes the worse of web and flange where both are known, otherwise whichever one is
        // known.
        return web == null ? flange : flange == null ? web : Math.Max(web.Value, flange.Value);
    }
}
