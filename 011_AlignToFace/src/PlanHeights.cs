using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlignToFace
{
    /// <summary>Vertical extremes of model geometry in a plan view, in project feet.</summary>
    internal sealed class WindowExtents
    {
        /// <summary>
        /// True until Add has been called once, because the start values are inverted: MaxValue and
        /// MinValue.
        /// </summary>
        public bool IsEmpty { get { return MaxZ < MinZ; } }

        public void Add(double z)
        {
            MinZ = Math.Min(MinZ, z);
            MaxZ = Math.Max(MaxZ, z);
        }

        /// <summary>Lowest point reached.</summary>
        public double MinZ { get; private set; } = double.MaxValue;

        /// <summary>Highest point reached.</summary>
        public double MaxZ { get; private set; } = double.MinValue;
    }

    /// <summary>
    /// Finds how tall the model is within a plan view's window, ignoring
    /// everything a plan view is not about.
    /// </summary>
    internal static class PlanHeights
    {
        private const double SmallestVolume = 1e-9;

        /// <summary>
        /// Lowest and highest model geometry inside the window, in project
        /// feet.
        /// </summary>
        /// <remarks>
        /// Geometry is measured, not read from bounding boxes: an element's
        /// box can reach well beyond the part of it the window covers. Only
        /// what the window actually cuts counts. Instance geometry comes back
        /// already transformed, so everything lands in the same frame as the
        /// window.
        /// </remarks>
        public static WindowExtents Measure(ViewPlan plan, double minX, double maxX, double minY, double maxY, XYZ axisX, XYZ axisY)
        {
            // Window corners in project XY, from the view-axis coordinates; one corner is
            // minX·axisX + minY·axisY.
            XYZ[] corners =
            {
                axisX * minX + axisY * minY,
                axisX * maxX + axisY * minY,
                axisX * maxX + axisY * maxY,
                axisX * minX + axisY * maxY
            };
            // An axis-aligned column over the corners, a million feet up and down, so the filter
            // takes in any height.
            Outline column = new Outline(
                new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), -1000000.0),
                new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), 1000000.0));

            WindowExtents extents = new WindowExtents();
            Options options = new Options { DetailLevel = ViewDetailLevel.Fine };

            // What the user can see is what counts: an element hidden in this
            // plan should not dictate where a section box stops.
            ElementFilter visible = new BoundingBoxIntersectsFilter(column);
            // Collecting with the view id keeps only elements present in this plan view.
            foreach (Element element in new FilteredElementCollector(plan.Document, plan.Id)
                .WhereElementIsNotElementType()
                .WherePasses(visible))
            {
                if (!IsPhysical(element)) continue;
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                GeometryElement geometry = element.get_Geometry(options);
                // Elements lacking a bounding box or geometry cannot be clipped and are skipped.
                if (box == null || geometry == null) continue;

                // Solids clipped against the window. The prism reaches a
                // little above and below the element so that only the sides
                // of the window trim it.
                Solid prism = Prism(corners, box.Min.Z - 1.0, box.Max.Z + 1.0);
                foreach (Solid solid in Solids(geometry))
                {
                    AddClipped(solid, prism, extents);
                }
            }
            return extents;
        }

        /// <summary>
        /// Model categories, not the control geometry hosted in them.
        /// </summary>
        private static bool IsPhysical(Element element)
        {
            // Only model categories count; annotation and others are out.
            if (element.Category == null || element.Category.CategoryType != CategoryType.Model) return false;

            // Point clouds and linked models are loaded reference data, not
            // model built for this view.
            if (element is PointCloudInstance || element is RevitLinkInstance || element is ImportInstance) return false;

            // Rooms, spaces and areas have no built height of their own and
            // must not stretch the box.
            if (element is SpatialElement) return false;

            // Floors and ceilings all but fill a plan window, so they would
            // pin the box to them.
            ElementId category = element.Category.Id;
            // ElementId comparison works by value, so a fresh id for each category is enough.
            return category != new ElementId(BuiltInCategory.OST_Floors) && category != new ElementId(BuiltInCategory.OST_Ceilings);
        }

        /// <summary>A vertical prism over the plan window.</summary>
        private static Solid Prism(XYZ[] corners, double bottom, double top)
        {
            CurveLoop loop = new CurveLoop();
            // Each side runs from corner i to the next, wrapping from the last corner to the first
            // to close the loop.
            for (int i = 0; i < corners.Length; i++)
            {
                XYZ a = new XYZ(corners[i].X, corners[i].Y, bottom);
                // The loop sits at the bottom height, and the extrusion goes up top − bottom from
                // there.
                XYZ b = new XYZ(corners[(i + 1) % corners.Length].X, corners[(i + 1) % corners.Length].Y, bottom);
                loop.Append(Line.CreateBound(a, b));
            }
            return GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisZ, top - bottom);
        }

        /// <summary>
        /// Solids with volume, nested instance geometry included, in depth
        /// first order.
        /// </summary>
        private static IEnumerable<Solid> Solids(GeometryElement geometry)
        {
            foreach (GeometryObject item in geometry)
            {
                // Empty solids, at or below SmallestVolume, are skipped.
                if (item is Solid solid && solid.Volume > SmallestVolume) { yield return solid; continue; }
                if (item is GeometryInstance instance)
                {
                    // Instance geometry comes back already in project coordinates, matching the
                    // prism.
                    GeometryElement inner = instance.GetInstanceGeometry();
                    if (inner != null) foreach (Solid nested in Solids(inner)) yield return nested;
                }
            }
        }

        /// <summary>
        /// Clips <paramref name="solid"/> to the window and records the
        /// heights of what remains.
        /// </summary>
        private static void AddClipped(Solid solid, Solid prism, WindowExtents extents)
        {
            Solid inside;
            try
            {
                inside = BooleanOperationsUtils.ExecuteBooleanOperation(solid, prism, BooleanOperationsType.Intersect);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // Invalid or too-small solids occur in family geometry;
                // fall back to the unclipped height rather than failing the command.
                inside = solid;
            }
            // An empty or vanishing intersection means the element has nothing inside the window.
            if (inside == null || inside.Volume <= SmallestVolume) return;

            foreach (Edge edge in inside.Edges)
            {
                // Tessellated edge points reach curved tops and bottoms that vertex coordinates
                // alone would miss.
                foreach (XYZ tessellatedPoint in edge.Tessellate()) extents.Add(tessellatedPoint.Z);
            }
        }
    }
}
