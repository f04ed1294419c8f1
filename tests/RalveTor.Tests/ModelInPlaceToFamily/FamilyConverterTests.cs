/*
 * Runs the in-place-to-family conversion against a fresh Document and a temporary folder holding
 * an empty template. CreateFamilyFile writes the family file and hands back the loaded Family,
 * which LoadAndPlace then places inside a transaction. A failure leaves a message in the row's
 * Failure, and a family without solids leaves a message in Note. Two private static helpers of
 * ModelInPlaceToFamilyCommand are reached through reflection by name.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using ModelInPlaceToFamily;

namespace RalveTor.Tests.ModelInPlaceToFamily;

/// <summary>
/// The conversion as the command runs it after the licence gate and the window: per row
/// CreateFamilyFile, then LoadAndPlace in a transaction, all inside one transaction group.
/// </summary>
public sealed class FamilyConverterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and Document;
    /// Dispose deletes the folder with its contents.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("p007").FullName;
    private readonly Document document = new Document();
    private readonly string template;

    public FamilyConverterTests()
    {
        template = Path.Combine(folder, "Generic.rft");
        // The template only has to exist: the missing-template case points at a different path
        // that does not.
        File.WriteAllText(template, string.Empty);
    }

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void AnInstanceBecomesAFamilyFileLoadedAndPlacedWhereItWas()
    {
        // The level's elevation of 10 equals the bottom of the instance's box, which is the height
        // the placed instance is expected at.
        var level = new Level(document, 10) { Name = "Level 1" };
        FamilyInstance instance = InPlace("Desk", BuiltInCategory.OST_GenericModel, 48);
        var row = new ConvertRow(instance, "Desk 2", BuiltInCategory.OST_Furniture, level.Id);
        string filePath = FilePath(row);

        using (var group = new TransactionGroup(document, "Convert"))
        {
            group.Start();
            Assert.True(FamilyConverter.CreateFamilyFile(document.Application, document, row, template, filePath, out Family loaded));
            using (var transaction = new Transaction(document, "Convert"))
            {
                transaction.Start();
                Assert.True(FamilyConverter.LoadAndPlace(document, row, filePath, loaded));
                Assert.Equal(TransactionStatus.Committed, transaction.Commit());
            }

            // Assimilate merges the group's transactions into one undoable step, as the command's
            // run would.
            group.Assimilate();
        }

        Assert.True(File.Exists(filePath));
        Assert.Null(row.Failure);
        Assert.Null(row.Note);
        // The family is looked up under the row's new name "Desk 2", not the source family's
        // "Desk".
        Family family = Families().Single(item => item.Name == "Desk 2");
        FamilyInstance placed = document.Elements.OfType<FamilyInstance>().Single(item => item.Symbol.Family.Id == family.Id);
        Assert.True(placed.Symbol.IsActive);
        Assert.Equal(BuiltInCategory.OST_Furniture, placed.Category.BuiltInCategory);
        Assert.Equal(level.Id, placed.LevelId);
        // Expected point traced from the box (2,4,10)-(6,8,13): x (2+6)/2 = 4, y (4+8)/2 = 6, z
        // the box bottom 10.
        Assert.Equal(0, new XYZ(4, 6, 10).DistanceTo(((LocationPoint)placed.Location).Point), 9);
    }

    [Theory]
    [InlineData("missing template")]
    [InlineData("family already loaded")]
    public void AFailedRowLeavesNothingLoadedAndCarriesItsFailure(string fault)
    {
        // The row asks for the name "Desk", which the in-place family made by InPlace already
        // holds; with the real template, that clash is what the second case relies on.
        var row = new ConvertRow(InPlace("Desk", BuiltInCategory.OST_GenericModel, 48), "Desk", BuiltInCategory.OST_GenericModel,
            ElementId.InvalidElementId);
        // The count is taken first so the test can check that a failed row leaves no extra Family
        // in the document.
        int families = Families().Count;

        bool created = FamilyConverter.CreateFamilyFile(document.Application, document, row,
            fault == "missing template" ? Path.Combine(folder, "none.rft") : template,
            FilePath(row), out Family loaded);

        Assert.False(created);
        Assert.Null(loaded);
        Assert.NotNull(row.Failure);
        Assert.Equal(families, Families().Count);
    }

    [Fact]
    public void AnInstanceWithoutSolidsGivesANotedEmptyFamily()
    {
        // A volume of 0 makes InPlace give no solids, yet the file is still created and the row
        // only gets a note.
        var row = new ConvertRow(InPlace("Mark", BuiltInCategory.OST_GenericModel, 0), "Mark 2", BuiltInCategory.OST_GenericModel,
            ElementId.InvalidElementId);

        Assert.True(FamilyConverter.CreateFamilyFile(document.Application, document, row, template,
            FilePath(row), out Family loaded));

        Assert.Equal(Strings.NoSolidNote, row.Note);
        Assert.Equal("Mark 2", loaded.Name);
    }

    [Fact]
    public void AFamilyWithoutTypesIsNotPlaced()
    {
        var row = new ConvertRow(InPlace("Desk", BuiltInCategory.OST_GenericModel, 48), "Empty", BuiltInCategory.OST_GenericModel,
            ElementId.InvalidElementId);
        // This Family has no FamilySymbol, so there is no type to place and LoadAndPlace must
        // refuse.
        var empty = new Family(document) { Name = "Empty" };
        int instances = document.Elements.OfType<FamilyInstance>().Count();

        using var transaction = new Transaction(document, "Convert");
        transaction.Start();
        Assert.False(FamilyConverter.LoadAndPlace(document, row, FilePath(row), empty));
        Assert.Equal(instances, document.Elements.OfType<FamilyInstance>().Count());
    }

    [Fact]
    public void UniqueNameCountsFromTwoPastTakenNamesAndRecordsIt()
    {
        string second = "Desk" + Strings.NumberSeparator + 2;
        // The set compares without case, so "DESK" blocks "Desk"; with the number 2 also taken,
        // numbering goes on to 3.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "DESK", second };

        Assert.Equal("Desk" + Strings.NumberSeparator + 3, Command<string>("UniqueName", "Desk", used));
        Assert.Equal("Chair", Command<string>("UniqueName", "Chair", used));
        // UniqueName adds each name it returns to the set, both a numbered one and one that was
        // free as given.
        Assert.Contains("Desk" + Strings.NumberSeparator + 3, used);
        Assert.Contains("Chair", used);
    }

    [Theory]
    [InlineData(BuiltInCategory.OST_Walls, BuiltInCategory.OST_Walls)]
    [InlineData(BuiltInCategory.INVALID, BuiltInCategory.OST_GenericModel)]
    public void DefaultCategoryIsTheInstancesOwnElseGenericModel(BuiltInCategory own, BuiltInCategory expected)
    {
        // With BuiltInCategory.INVALID the instance has no usable own category, so the default
        // falls back to generic model.
        FamilyInstance instance = InPlace("Wall", own, 1);

        Assert.Equal(expected, Command<BuiltInCategory>("DefaultCategory", instance));
    }

    /// <summary>
    /// Finds a non-public static method by name and invokes it without a target; if the name is not
    /// found, the null-forgiving operator turns that into an exception that fails the test.
    /// </summary>
    private static T Command<T>(string name, params object[] arguments) =>
        (T)typeof(ModelInPlaceToFamilyCommand).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments)!;

    /// <summary>The file the command writes for a row.</summary>
    private string FilePath(ConvertRow row) => Path.Combine(folder, row.FamilyName + Strings.FamilyFileExtension);

    private List<Family> Families() => document.Elements.OfType<Family>().ToList();

    /// <summary>An in-place family's instance over the box (2,4,10)-(6,8,13), with one solid of the volume (none for 0).</summary>
    private FamilyInstance InPlace(string name, BuiltInCategory category, double volume)
    {
        // The source family gets the given category; its single type and the instance are built on
        // it.
        var family = new Family(document) { Name = name, Category = Category.GetCategory(document, category) };
        var instance = new FamilyInstance(document, new FamilySymbol(document, family) { Name = name });
        instance.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(2, 4, 10), Max = new XYZ(6, 8, 13) });
        // The solid's centroid (4,6,11.5) is the centre of the box set just above.
        instance.SetGeometry(new GeometryElement(volume > 0
            ? new GeometryObject[] { new Solid(Array.Empty<Face>(), Array.Empty<Edge>(), volume, new XYZ(4, 6, 11.5)) }
            : Array.Empty<GeometryObject>()));
        return instance;
    }
}
