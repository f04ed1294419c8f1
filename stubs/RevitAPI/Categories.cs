// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using System.Collections;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    /// <summary>The host's categories. The numbers are the stand-in's own (negative, like the host's).</summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000100,
        OST_Floors = -2000101,
        OST_Roofs = -2000102,
        OST_Ceilings = -2000103,
        OST_GenericModel = -2000104,
        OST_StructuralColumns = -2000105,
        OST_StructuralFraming = -2000106,
        OST_PipeCurves = -2000107,
        OST_PipeFitting = -2000108,
        OST_DuctCurves = -2000109,
        OST_DuctFitting = -2000110,
        OST_Conduit = -2000111,
        OST_ConduitFitting = -2000112,
        OST_SectionBox = -2000113,
        OST_VolumeOfInterest = -2000114,
        OST_Casework = -2000115,
        OST_Furniture = -2000116,
        OST_SpecialityEquipment = -2000117
    }

    public enum CategoryType
    {
        Invalid,
        Model,
        Annotation,
        Internal
    }

    /// <summary>A category of elements. One instance per built-in category.</summary>
    public partial class Category
    {
        private static readonly ConcurrentDictionary<BuiltInCategory, Category> Known = new ConcurrentDictionary<BuiltInCategory, Category>();

        private Category(BuiltInCategory builtInCategory)
        {
            BuiltInCategory = builtInCategory;
            Id = new ElementId(builtInCategory);
            // The name is built from the enum text, so OST_StructuralColumns becomes "Structural
            // Columns", whereas Revit gives each category its own localized name.
            Name = Regex.Replace(builtInCategory.ToString().Replace("OST_", string.Empty), "(?<=[a-z])(?=[A-Z])", " ");
            CategoryType = builtInCategory == BuiltInCategory.OST_SectionBox || builtInCategory == BuiltInCategory.OST_VolumeOfInterest
                ? CategoryType.Annotation
                : CategoryType.Model;
        }

        public BuiltInCategory BuiltInCategory { get; }

        public ElementId Id { get; }

        public string Name { get; }

        public CategoryType CategoryType { get; }

        /// <summary>
        /// The document argument is ignored, and one Category instance per built-in category is
        /// shared by every document, whereas in Revit categories belong to a document.
        /// </summary>
        public static Category GetCategory(Document document, BuiltInCategory categoryId)
        {
            if (categoryId == BuiltInCategory.INVALID || !Enum.IsDefined(typeof(BuiltInCategory), categoryId))
            {
                return null;
            }

            return Known.GetOrAdd(categoryId, id => new Category(id));
        }

        internal static Category Of(ElementId id)
        {
            long number = id?.Number ?? -1;
            return number < -1 && Enum.IsDefined(typeof(BuiltInCategory), (int)number)
                ? GetCategory(null, (BuiltInCategory)(int)number)
                : null;
        }

        public override string ToString() => Name;
    }

    /// <summary>A set of categories.</summary>
    public partial class CategorySet : IEnumerable
    {
        private readonly List<Category> items = new List<Category>();

        public CategorySet()
        {
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>A set of elements.</summary>
    public partial class ElementSet : IEnumerable
    {
        private readonly List<Element> items = new List<Element>();

        public ElementSet()
        {
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
