/*
 * Lists cross-section shape categories; Unknown comes first, so it is the default value.
 */
using System.Text.Json;

namespace FitMember.Core;

internal enum SectionShape
{
    Unknown,
    Round,
    Rectangle,
    I,
    C,
    L,
    T,
    Oval,
}
