/*
 * Lists the three duct cross-section profiles: round, rectangular and oval.
 */
namespace CreateDuct.Core;

internal enum DuctProfile
{
    Round,
    Rectangular,
    Oval
}
