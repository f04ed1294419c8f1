/*
 * Declares enums for member section shapes and for a three-level fit confidence.
 */
using System.Numerics;

namespace FitMember.Core;

internal enum SectionShape
{
    /// <summary>
    /// As the zero value, Unknown is what an unset field holds.
    /// </summary>
    Unknown,
    Round,
    Rectangle,
    I,
    C,
    L,
    T,
    Oval
}

internal enum FitConfidence
{
    Low,
    Medium,
    High
}
