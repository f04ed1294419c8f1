/*
 * Converts between fitted section shapes and duct profiles, with unknown shapes becoming
 * rectangular, and snaps a size to the nearest listed size.
 */
using FitMember.Core;

namespace CreateDuct.Core
{
    internal static class DuctSection
    {
        public static DuctProfile Profile(SectionShape shape) => shape switch
        {
            SectionShape.Round => DuctProfile.Round,
            SectionShape.Oval => DuctProfile.Oval,
            _ => DuctProfile.Rectangular,
        };

        public static SectionShape Shape(DuctProfile profile) => profile switch
        {
            DuctProfile.Round => SectionShape.Round,
            DuctProfile.Oval => SectionShape.Oval,
            _ => SectionShape.Rectangle,
        };

        /// <summary>
        /// An empty list returns the value as is; on a tie the earlier entry wins, so sizes 200,
        /// 300 and value 250 give 200.
        /// </summary>
        public static double Nearest(IReadOnlyList<double> sizes, double value)
            => sizes.Count == 0 ? value : sizes.OrderBy(size => Math.Abs(size - value)).First();
    }
}
