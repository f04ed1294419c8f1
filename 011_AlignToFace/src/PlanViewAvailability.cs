using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AlignToFace
{
    /// <summary>
    /// Gates the section-box-by-window command to plan views.
    /// </summary>
    /// <remarks>
    /// Gating on the view type keeps the ribbon honest about what the
    /// command does.
    /// </remarks>
    public sealed class PlanViewAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            // Enabled only when the active view is a plan view that is not a template.
            return applicationData.ActiveUIDocument?.Document?.ActiveView is ViewPlan plan && !plan.IsTemplate;
        }
    }
}
