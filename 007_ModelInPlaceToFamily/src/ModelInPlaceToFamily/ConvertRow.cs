using Autodesk.Revit.DB;

namespace ModelInPlaceToFamily
{
    /// <summary>
    /// One instance to convert: the window edits its family name, category and level, the
    /// converter records why it failed or what to note.
    /// </summary>
    internal sealed class ConvertRow
    {
        public ConvertRow(FamilyInstance element, string familyName, BuiltInCategory category, ElementId levelId)
        {
            Element = element;
            FamilyName = familyName;
            Category = category;
            LevelId = levelId;
        }

        public FamilyInstance Element { get; }
        public string FamilyName { get; set; }
        public BuiltInCategory Category { get; set; }
        public ElementId LevelId { get; set; }

        /// <summary>Why the row was not placed; null while it has not failed.</summary>
        public string? Failure { get; set; }

        /// <summary>A remark on a row that was placed.</summary>
        public string? Note { get; set; }
    }

    /// <summary>
    /// A category in the window's combo box; ToString returns Name so the combo shows it.
    /// </summary>
    internal sealed class CategoryOption
    {
        public CategoryOption(BuiltInCategory category, string name)
        {
            Category = category;
            Name = name;
        }

        public BuiltInCategory Category { get; }
        public string Name { get; }

        public override string ToString() => Name;
    }
}
