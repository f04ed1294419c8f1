// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>The folder of the family templates; settable for tests.</summary>
        public string FamilyTemplatePath { get; set; } = string.Empty;

        /// <summary>A new family document from a template file, which must exist; its family starts with no category.</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The template " + templateFileName + " does not exist.");
            }

            var document = new Document(this) { IsFamilyDocument = true, Title = Path.GetFileNameWithoutExtension(templateFileName) };
            document.OwnerFamily = new Family(document);
            return document;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>The family a family document defines; null in a project.</summary>
        public Family OwnerFamily { get; internal set; }

        /// <summary>
        /// Writes the family document to a file. The stand-in's family file holds the family's
        /// category only; geometry is not kept.
        /// </summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (File.Exists(filepath) && options?.OverwriteExistingFile != true)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file " + filepath + " already exists.");
            }

            File.WriteAllText(filepath, (OwnerFamily?.FamilyCategory?.BuiltInCategory ?? BuiltInCategory.INVALID).ToString());
            PathName = filepath;
        }

        /// <summary>Closes the document; the stand-in keeps nothing open, so this only reports success.</summary>
        public bool Close(bool saveModified) => true;

        /// <summary>
        /// Loads a family file as a family named after the file, with the file's category and one
        /// type of the same name; false when a family of that name is already loaded.
        /// </summary>
        public bool LoadFamily(string filename, out Family family)
        {
            EnsureModifiable("LoadFamily");
            if (!File.Exists(filename))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family file " + filename + " does not exist.");
            }

            string name = Path.GetFileNameWithoutExtension(filename);
            family = null;
            if (Elements.OfType<Family>().Any(other => other.Name == name))
            {
                return false;
            }

            Enum.TryParse(File.ReadAllText(filename), out BuiltInCategory category);
            family = new Family(this) { Name = name, Category = Category.GetCategory(this, category) };
            _ = new FamilySymbol(this, family) { Name = name };
            return true;
        }
    }

    public class SaveAsOptions
    {
        public SaveAsOptions()
        {
        }

        public bool OverwriteExistingFile { get; set; }
    }

    public partial class Family
    {
        public Category FamilyCategory
        {
            get => Category;
            set => Category = value;
        }
    }

    /// <summary>A form in a family document made from a solid.</summary>
    public class FreeFormElement : Element
    {
        private FreeFormElement(Document document)
            : base(document)
        {
        }

        public static FreeFormElement Create(Document document, Solid geometry)
        {
            document.EnsureModifiable("FreeFormElement.Create");
            var form = new FreeFormElement(document);
            form.SetGeometry(new GeometryElement(new GeometryObject[] { geometry }));
            return form;
        }
    }

    public static class SolidUtils
    {
        /// <summary>A copy of the solid moved by the transform.</summary>
        public static Solid CreateTransformed(Solid solid, Transform transform) => (Solid)GeometryTransforms.Apply(solid, transform);
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        /// <summary>An instance of the symbol at a point, on no level.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            NewFamilyInstance(location, symbol, (Level)null, structuralType);
    }
}
