/*
 * Drives RenameHandler the way the window does: a request is set, the ExternalEvent is raised, and
 * RunPending executes it at once. The Completed callback hands back a RenameResult whose Snapshot
 * feeds the next request. The remaining tests check the pure rules in DimensionRules and the
 * signature of an ElementSnapshot.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RenameFamily;
using RenameFamily.Core;

namespace RalveTor.Tests.RenameFamily;

/// <summary>
/// The window's requests as RenameHandler runs them through the external event, then the rules
/// they rest on. DimensionRules decodes 017's table at run time: its texts are only compared
/// with StringTable accessors.
/// </summary>
public class RenameFamilyTests
{
    /// <summary>
    /// Revit stores lengths in feet, and one foot is 304.8 mm, so multiplying by this gives feet.
    /// </summary>
    private const double Mm = 1 / 304.8;

    [Fact]
    public void RenamesAWallTypeThenDuplicatesItWithANewThickness()
    {
        var document = new Document();
        var type = new WallType(document) { FamilyName = "Basic Wall", Name = "Wall 240" };
        // Layers of 20, 200 and 20 mm make a total width of 240 mm, with the structural layer at
        // index 1.
        type.SetCompoundStructureForSetup(new CompoundStructure(new[]
        {
            new CompoundStructureLayer(20 * Mm, MaterialFunctionAssignment.Finish1, null),
            new CompoundStructureLayer(200 * Mm, MaterialFunctionAssignment.Structure, null),
            new CompoundStructureLayer(20 * Mm, MaterialFunctionAssignment.Finish2, null)
        }));
        var wall = new Wall(document);
        wall.SetTypeId(type.Id);
        var handler = new RenameHandler(new FamilyEditor(wall));
        RenameResult? result = null;
        handler.Completed = completed => result = completed;
        var externalEvent = ExternalEvent.Create(handler);
        // RunPending runs the raised event synchronously, so result is already set when the error
        // check runs.
        void Submit(RenameRequest request)
        {
            handler.Request = request;
            externalEvent.Raise();
            ExternalEvent.RunPending(new UIApplication(document));
            Assert.Null(result!.Error);
        }

        // Empty dimension changes and false: only the type name changes, with no copy made.
        Submit(new RenameRequest(string.Empty, "Wall Renamed", new List<(DimensionRow, string)>(), false));
        Assert.Equal("Wall Renamed", type.Name);

        // The thickness row comes from the snapshot returned by the previous request, so the
        // requests must run in this order.
        DimensionRow thickness = result!.Snapshot.Dimensions.Single(row => row.IsThickness);
        // The final true makes a new type: the wall is moved to a copy, and the original type
        // keeps its name and width.
        Submit(new RenameRequest(string.Empty, "Wall 300", new List<(DimensionRow, string)> { (thickness, "300") }, true));

        var copy = (WallType)document.GetElement(wall.GetTypeId());
        Assert.Equal("Wall 300", copy.Name);
        // The whole change of the total goes to the structural layer: 200 + (300 − 240) = 260 mm.
        Assert.Equal(260 * Mm, copy.GetCompoundStructure().GetLayerWidth(1), 9);
        Assert.Equal(300 * Mm, copy.GetCompoundStructure().GetWidth(), 9);
        Assert.Equal("Wall Renamed", type.Name);
        Assert.Equal(240 * Mm, type.GetCompoundStructure().GetWidth(), 9);
    }

    [Fact]
    public void StructureLayerIsTheWidestStructuralLayerAndTheEarliestOnATie()
    {
        Assert.Null(DimensionRules.StructureLayer(new List<(bool, double)> { (false, 5), (false, 1) }));
        // Only indices 0, 2 and 3 are structural, with widths 1, 3 and 2, so index 2 wins; the
        // wider non-structural 9 is ignored.
        Assert.Equal(2, DimensionRules.StructureLayer(new List<(bool, double)> { (true, 1), (false, 9), (true, 3), (true, 2) }));
        Assert.Equal(0, DimensionRules.StructureLayer(new List<(bool, double)> { (true, 3), (true, 3) }));
    }

    [Fact]
    public void NewLayerWidthTakesTheWholeChangeOfTheTotal()
    {
        // 0.5 + (1.0 − 0.8) = 0.7: the layer absorbs the full difference between the new and the
        // old total.
        Assert.Equal(0.7, DimensionRules.NewLayerWidth(0.5, 0.8, 1.0), 9);
    }

    [Theory]
    [InlineData("Wall 3", new string[0], "Wall", 4)]
    [InlineData("Wall", new string[0], "Wall", 2)]
    [InlineData("Wall", new[] { "WALL{0}2", "wall{0}3" }, "Wall", 4)]
    [InlineData(" 3", new string[0], " 3", 2)]
    [InlineData("Wall -1", new string[0], "Wall -1", 2)]
    public void NextTypeNameNumbersPastTheTakenNames(string name, string[] others, string baseName, int number)
    {
        string separator = StringTable.CopySuffixSeparator();
        // Each "{0}" in a taken name is replaced by the real separator, so the cases hold whatever
        // StringTable returns.
        var taken = others.Select(other => string.Format(other, separator));

        Assert.Equal(baseName + separator + number, DimensionRules.NextTypeName(name, taken));
    }

    [Fact]
    public void IsNameTakenIgnoresCase()
    {
        Assert.True(DimensionRules.IsNameTaken("wall a", new[] { "Wall B", "WALL A" }));
        Assert.False(DimensionRules.IsNameTaken("Wall C", new[] { "Wall B", "WALL A" }));
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData(0.0, true)]
    public void CheckRefusesAMissingOrNonPositiveValue(double? value, bool nonPositive)
    {
        string expected = "Width" + (nonPositive ? StringTable.NonPositiveSuffix() : StringTable.MissingValueSuffix());

        Assert.Equal(expected, DimensionRules.Check("Width", value));
        Assert.Null(DimensionRules.Check("Width", 0.25));
    }

    [Fact]
    public void SortDropsRepeatedNamesAndPutsPriorityNamesFirstInTheirOrder()
    {
        string first = StringTable.ThicknessNameA();
        string second = StringTable.PriorityNameTwo();
        var items = new[] { ("b", 1), (second, 2), ("a", 3), (first.ToUpperInvariant(), 4), ("b", 5) };

        var sorted = DimensionRules.Sort(items, item => item.Item1);

        // Traced: the upper-cased first priority name (4) and then the second (2) come first, then
        // "b" (1) and "a" (3) in their input order, and the repeated "b" (5) is dropped.
        Assert.Equal(new[] { 4, 2, 1, 3 }, sorted.Select(item => item.Item2));
    }

    [Theory]
    [InlineData("10", "Type", true)]
    [InlineData("20", "Instance", true)]
    [InlineData("10", "Type", false)]
    public void SignatureChangesWithAValueScopeOrEditability(string value, string scope, bool editable)
    {
        ElementSnapshot Snapshot(string rowValue, string rowScope, bool rowEditable) => new ElementSnapshot("Family", "Type", true, true,
            new List<DimensionRow> { new DimensionRow("Width", rowScope, rowValue, SpecTypeId.Length, rowEditable) });

        // Only the case identical to the reference snapshot should give an equal signature; a
        // different value, scope or editability must change it.
        bool same = value == "10" && scope == "Type" && editable;
        Assert.Equal(same, Snapshot("10", "Type", true).Signature == Snapshot(value, scope, editable).Signature);
    }
}
