/*
 * Defines three result choices; Close comes first, so it is the default value.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.Revit.DB;
using core = FitMember.Core;

namespace FitMember.UI;

internal enum ResultChoice
{
    Close,
    Create,
    CreateNext,
}
