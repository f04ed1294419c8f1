// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
namespace Autodesk.Revit.DB
{
    /// <summary>Moves and rotates elements by their location.</summary>
    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            document.EnsureModifiable("MoveElement");
            Location location = Find(document, elementToMove).Location
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + elementToMove + " cannot be moved.");
            location.Apply(Transform.CreateTranslation(translation));
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            document.EnsureModifiable("RotateElement");
            Location location = Find(document, elementToRotate).Location
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + elementToRotate + " cannot be rotated.");
            location.Rotate(axis, angle);
        }

        private static Element Find(Document document, ElementId id) =>
            document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist.");
    }

    /// <summary>Geometry joins between elements, kept by the document; the first of a pair cuts the second.</summary>
    public static partial class JoinGeometryUtils
    {
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            document.Joins.Contains(Pair(firstElement, secondElement)) || document.Joins.Contains(Pair(secondElement, firstElement));

        public static ICollection<ElementId> GetJoinedElements(Document document, Element element)
        {
            long id = element.Id.Number;
            return document.Joins
                .Where(pair => pair.First == id || pair.Second == id)
                .Select(pair => new ElementId(pair.First == id ? pair.Second : pair.First))
                .Distinct()
                .ToList();
        }

        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement)
        {
            if (!AreElementsJoined(document, firstElement, secondElement))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            }

            return document.Joins.Contains(Pair(firstElement, secondElement));
        }

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.EnsureModifiable("JoinGeometry");
            if (firstElement.Id == secondElement.Id || AreElementsJoined(document, firstElement, secondElement))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are the same or already joined.");
            }

            (long, long) pair = Pair(firstElement, secondElement);
            document.Joins.Add(pair);
            Noted(document, firstElement, secondElement, () => document.Joins.Remove(pair));
        }

        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.EnsureModifiable("UnjoinGeometry");
            (long, long) pair = Existing(document, firstElement, secondElement);
            document.Joins.Remove(pair);
            Noted(document, firstElement, secondElement, () => document.Joins.Add(pair));
        }

        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
        {
            document.EnsureModifiable("SwitchJoinOrder");
            (long First, long Second) pair = Existing(document, firstElement, secondElement);
            (long, long) flipped = (pair.Second, pair.First);
            document.Joins.Remove(pair);
            document.Joins.Add(flipped);
            Noted(document, firstElement, secondElement, () =>
            {
                document.Joins.Remove(flipped);
                document.Joins.Add(pair);
            });
        }

        private static (long, long) Pair(Element first, Element second) => (first.Id.Number, second.Id.Number);

        private static (long, long) Existing(Document document, Element first, Element second)
        {
            if (document.Joins.Contains(Pair(first, second)))
            {
                return Pair(first, second);
            }

            if (document.Joins.Contains(Pair(second, first)))
            {
                return Pair(second, first);
            }

            throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
        }

        private static void Noted(Document document, Element first, Element second, Action undo)
        {
            document.NoteModified(first, undo);
            document.NoteModified(second, null);
        }
    }

    /// <summary>Void cuts of family instances into elements, kept by the document.</summary>
    public static partial class InstanceVoidCutUtils
    {
        public static ICollection<ElementId> GetCuttingVoidInstances(Element element) =>
            element.Document.VoidCuts.TryGetValue(element.Id.Number, out List<ElementId> cuts) ? new List<ElementId>(cuts) : new List<ElementId>();
    }

    public enum ShellLayerType
    {
        Interior,
        Exterior
    }

    /// <summary>
    /// Faces of host elements, found among the planar faces of the element's solids: top faces
    /// face up, bottom faces down, and a wall's exterior (interior) side faces along (against)
    /// its orientation.
    /// </summary>
    public static partial class HostObjectUtils
    {
        /// <summary>
        /// In this stub a top face is any planar face of the element's solids whose normal tilts
        /// upward at all, sloped faces included, and curved faces are never returned; Revit instead
        /// returns the host's major top faces, whatever their surface type.
        /// </summary>
        public static IList<Reference> GetTopFaces(HostObject hostObject) => Faces(hostObject, face => face.FaceNormal.Z > 1e-3);

        public static IList<Reference> GetBottomFaces(HostObject hostObject) => Faces(hostObject, face => face.FaceNormal.Z < -1e-3);

        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType)
        {
            if (!(hostObject is Wall wall))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only walls have side faces.");
            }

            XYZ outward = wall.Orientation;
            return shellLayerType == ShellLayerType.Exterior
                ? Faces(hostObject, face => face.FaceNormal.DotProduct(outward) > 0.5)
                : Faces(hostObject, face => face.FaceNormal.DotProduct(outward) < -0.5);
        }

        private static IList<Reference> Faces(HostObject host, Func<PlanarFace, bool> wanted)
        {
            var found = new List<Reference>();
            GeometryElement geometry = host.get_Geometry(new Options());
            if (geometry == null)
            {
                return found;
            }

            foreach (Solid solid in geometry.OfType<Solid>())
            {
                foreach (PlanarFace face in solid.Faces.Items.OfType<PlanarFace>())
                {
                    if (wanted(face))
                    {
                        found.Add(new Reference(host, face, face.Origin));
                    }
                }
            }

            return found;
        }
    }

    /// <summary>Checks names for the host.</summary>
    public static partial class NamingUtils
    {
        private const string Prohibited = "\\:{}[]|;<>?`~";

        public static bool IsValidName(string name) =>
            !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(Prohibited.ToCharArray()) < 0;
    }
}
