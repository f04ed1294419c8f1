using System;
using System.Globalization;

namespace AlignConnect.Core
{
    // One bend the user can get: a standard elbow angle, or the free corner when the angle is null.
    internal sealed class AngleOption
    {
        public AngleOption(double? degrees, AlignPlan plan)
        {
            Plan = plan;
            // The free corner is labelled with the bend angle its plan measured.
            ShortLabel = string.Format(CultureInfo.CurrentCulture, "{0:0.##} °", degrees ?? plan.BendAngle * 180.0 / Math.PI);
        }

        public AlignPlan Plan { get; }

        public string ShortLabel { get; }
    }
}
