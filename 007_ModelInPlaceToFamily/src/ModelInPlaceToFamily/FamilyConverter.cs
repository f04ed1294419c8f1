using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace ModelInPlaceToFamily
{
    /// <summary>
    /// Writes an instance's solids to a family file of its own, loads that family and places it
    /// where the instance is. The instance's bounding box gives the place: the middle of its
    /// bottom becomes the family's origin, so the placed copy covers the instance.
    /// </summary>
    internal static class FamilyConverter
    {
        /// <summary>The loadable model categories every row can choose.</summary>
        public static IEnumerable<BuiltInCategory> FamilyCategories { get; } = new[]
        {
            BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Casework, BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_StructuralColumns
        };

        /// <summary>The generic template in the application's template folder for the project's unit system.</summary>
        public static string DefaultTemplate(Application application, Document document) =>
            Path.Combine(application.FamilyTemplatePath,
                document.DisplayUnitSystem == DisplayUnit.METRIC ? Strings.MetricTemplate : Strings.ImperialTemplate);

        /// <summary>
        /// Makes a family from the template with the row's category and the instance's solids,
        /// saves it as the file and loads it in a transaction of its own. On failure nothing is
        /// loaded and the row carries the reason.
        /// </summary>
        public static bool CreateFamilyFile(Application application, Document document, ConvertRow row,
            string template, string filePath, out Family loaded)
        {
            loaded = null;
            try
            {
                Document family = application.NewFamilyDocument(template);
                try
                {
                    using (Transaction transaction = new Transaction(family, Strings.ConvertToFamily))
                    {
                        transaction.Start();
                        family.OwnerFamily.FamilyCategory = Category.GetCategory(family, row.Category);
                        Transform toFamily = Transform.CreateTranslation(Origin(row.Element).Negate());
                        List<Solid> solids = Solids(row.Element.get_Geometry(new Options())).ToList();
                        foreach (Solid solid in solids)
                            FreeFormElement.Create(family, SolidUtils.CreateTransformed(solid, toFamily));
                        // The family is still written: an instance without solids gives an empty one.
                        if (solids.Count == 0)
                            row.Note = Strings.NoSolidNote;
                        transaction.Commit();
                    }

                    // The window only lets an existing file through when overwriting was chosen.
                    family.SaveAs(filePath, new SaveAsOptions { OverwriteExistingFile = true });
                }
                finally
                {
                    family.Close(false);
                }

                using (Transaction transaction = new Transaction(document, Strings.ConvertToFamily))
                {
                    transaction.Start();
                    if (document.LoadFamily(filePath, out loaded) && transaction.Commit() == TransactionStatus.Committed)
                        return true;
                    if (transaction.GetStatus() == TransactionStatus.Started)
                        transaction.RollBack();
                    loaded = null;
                    row.Failure = Strings.FailedLoad;
                    return false;
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException exception)
            {
                // A transaction left open is rolled back when it is disposed, so nothing stays loaded.
                loaded = null;
                row.Failure = Strings.FailedCreate + exception.Message + Strings.DotPeriod;
                return false;
            }
        }

        /// <summary>
        /// Places the loaded family's first type where the row's instance is, on the row's level
        /// when one was chosen; false when the family has no type. Runs in the caller's transaction.
        /// </summary>
        public static bool LoadAndPlace(Document document, ConvertRow row, string filePath, Family loaded)
        {
            FamilySymbol symbol = loaded.GetFamilySymbolIds().Select(document.GetElement).OfType<FamilySymbol>().FirstOrDefault();
            if (symbol == null)
                return false;
            if (!symbol.IsActive)
                symbol.Activate();
            XYZ origin = Origin(row.Element);
            if (document.GetElement(row.LevelId) is Level level)
                document.Create.NewFamilyInstance(origin, symbol, level, StructuralType.NonStructural);
            else
                document.Create.NewFamilyInstance(origin, symbol, StructuralType.NonStructural);
            return true;
        }

        private static XYZ Origin(FamilyInstance instance)
        {
            BoundingBoxXYZ box = instance.get_BoundingBox(null);
            XYZ middle = (box.Min + box.Max) / 2;
            return box.Transform.OfPoint(new XYZ(middle.X, middle.Y, box.Min.Z));
        }

        /// <summary>The solids with volume, including those of nested geometry instances.</summary>
        private static IEnumerable<Solid> Solids(GeometryElement geometry) =>
            geometry == null
                ? Enumerable.Empty<Solid>()
                : geometry.OfType<Solid>().Where(solid => solid.Volume > 0)
                    .Concat(geometry.OfType<GeometryInstance>().SelectMany(instance => Solids(instance.GetInstanceGeometry())));
    }
}
