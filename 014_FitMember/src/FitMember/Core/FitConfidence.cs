/*
 * Defines three confidence levels; declaration order makes Low less than Medium, and Medium less
 * than High.
 */
namespace FitMember.Core;

internal enum FitConfidence
{
    Low,
    Medium,
    High,
}
