using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace AlignToFace
{
    /// <summary>The outward face picked for an alignment command.</summary>
    internal sealed class PickedFace
    {
        public PickedFace(Element element, XYZ point, XYZ normal)
        {
            Element = element;
            Point = point;
            Normal = normal;
        }

        /// <summary>The element the face belongs to.</summary>
        public Element Element { get; }

        /// <summary>A point on the face, in project coordinates.</summary>
        public XYZ Point { get; }

        /// <summary>Unit normal, pointing away from the material.</summary>
        public XYZ Normal { get; }
    }

    /// <summary>
    /// Picks a face in the active 3D view.
    /// </summary>
    internal static class FacePicker
    {
        /// <returns>
        /// The picked face, or null if what was picked had no usable geometry.
        /// Throws <see cref="Autodesk.Revit.Exceptions.OperationCanceledException"/>
        /// if the user escapes.
        /// </returns>
        public static PickedFace Pick(UIDocument uiDocument, string prompt)
        {
            Document document = uiDocument.Document;
            // Throws OperationCanceledException if the user escapes; callers catch it.
            Reference reference = uiDocument.Selection.PickObject(ObjectType.Face, prompt);
            Element element = document.GetElement(reference);
            // Returns null when the element is gone or the reference is not a face.
            if (!(element?.GetGeometryObjectFromReference(reference) is Face face)) return null;

            XYZ global = reference.GlobalPoint;
            // Without a picked point there is nothing to test candidates against, so a fixed
            // placement is assumed.
            Transform transform = global != null ? FindTransform(element, face, global) : FallbackTransform(element);

            // The face lies in its geometry's own coordinates: map the picked
            // point back through the placement to find its UV, then express
            // both the normal and the target point in project space.
            UV uv = CenterOf(face);
            if (global != null)
            {
                // Projection finds the UV on the face nearest the picked point; without a hit the
                // face centre is used.
                IntersectionResult hit = face.Project(transform.Inverse.OfPoint(global));
                if (hit != null) uv = hit.UVPoint;
            }

            XYZ normal = transform.OfVector(face.ComputeNormal(uv));
            // A zero normal, for example at a degenerate spot, cannot give a direction, so the
            // pick counts as unusable.
            if (normal.IsZeroLength()) return null;

            // The picked point itself is preferred; otherwise the evaluated UV is mapped into
            // project space.
            XYZ point = global ?? transform.OfPoint(face.Evaluate(uv));
            return new PickedFace(element, point, normal.Normalize());
        }

        /// <summary>
        /// Transform that maps <paramref name="face"/>'s own coordinates into
        /// project space.
        /// </summary>
        /// <remarks>
        /// Candidates are the identity, the instance transform and every
        /// nested geometry-instance transform; the one under which the picked
        /// point projects closest onto the face wins.
        /// </remarks>
        private static Transform FindTransform(Element element, Face face, XYZ globalPoint)
        {
            List<Transform> candidates = new List<Transform> { Transform.Identity };
            if (element is Instance instance) candidates.Add(instance.GetTransform());
            // Default Options, so this walks whatever instance geometry the element reports at its
            // default detail.
            GeometryElement geometry = element.get_Geometry(new Options());
            if (geometry != null) CollectTransforms(geometry, Transform.Identity, candidates, 0);

            Transform best = candidates[0];
            double bestDistance = double.MaxValue;
            foreach (Transform candidate in candidates)
            {
                // Hit distance is how far the mapped-back point lies from the face; the candidate
                // that puts the point nearest the face is taken as the real placement.
                IntersectionResult hit = face.Project(candidate.Inverse.OfPoint(globalPoint));
                if (hit != null && hit.Distance < bestDistance)
                {
                    bestDistance = hit.Distance;
                    best = candidate;
                }
            }
            return best;
        }

        private static void CollectTransforms(GeometryElement geometry, Transform parent, List<Transform> result, int depth)
        {
            // Caps recursion at MaxGeometryDepth levels of nested instances.
            if (depth > MaxGeometryDepth) return;
            foreach (GeometryObject item in geometry)
            {
                if (!(item is GeometryInstance child)) continue;
                // Composing parent by child gives the full placement of each nested level.
                Transform composed = parent.Multiply(child.Transform);
                result.Add(composed);
                GeometryElement symbol = child.GetSymbolGeometry();
                if (symbol != null) CollectTransforms(symbol, composed, result, depth + 1);
            }
        }

        /// <summary>Placement when the picked geometry could not be resolved.</summary>
        private static Transform FallbackTransform(Element element)
        {
            // A family instance with modified geometry has faces already in project space, so
            // identity is used.
            return element is FamilyInstance instance && !instance.HasModifiedGeometry()
                ? instance.GetTransform()
                : Transform.Identity;
        }

        private static UV CenterOf(Face face)
        {
            BoundingBoxUV box = face.GetBoundingBox();
            return (box.Min + box.Max) * 0.5;
        }

        private const int MaxGeometryDepth = 5;
    }
}
