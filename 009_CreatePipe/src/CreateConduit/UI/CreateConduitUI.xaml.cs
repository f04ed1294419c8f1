/*
 * Shows a WPF dialog that lists conduit types, sorted by display name, and levels, sorted by
 * elevation. It preselects whatever was confirmed last time and, on OK, exposes the choices as
 * ElementChoice properties with DialogResult set to true.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CreatePipe.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CreateConduit.UI;

public partial class CreateConduitUI : Window
{
    /// <summary>
    /// Static, so the last confirmed type and level carry over to later dialogs in the same
    /// process; only OK updates them.
    /// </summary>
    private static ElementId lastTypeId = ElementId.InvalidElementId;
    private static ElementId lastLevelId = ElementId.InvalidElementId;

    public CreateConduitUI(Document document)
    {
        InitializeComponent();

        List<ConduitType> conduitTypes = new FilteredElementCollector(document)
            .OfClass(typeof(ConduitType))
            .Cast<ConduitType>()
            .ToList();
        List<ElementChoice> typeChoices = conduitTypes
            .Select(item => new ElementChoice(item.Id, DisplayName(item, conduitTypes)))
            .OrderBy(item => item.Name)
            .ToList();
        List<ElementChoice> levelChoices = new FilteredElementCollector(document)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(item => item.Elevation)
            .Select(item => new ElementChoice(item.Id, item.Name))
            .ToList();

        cbConduitType.ItemsSource = typeChoices;
        cbLevel.ItemsSource = levelChoices;
        SelectPrevious(cbConduitType, typeChoices, lastTypeId);
        SelectPrevious(cbLevel, levelChoices, lastLevelId);
    }

    public ElementChoice SelectedConduitType { get; private set; }

    public ElementChoice SelectedLevel { get; private set; }

    /// <summary>
    /// Shows the family alone when it has a single type, "family - type" when several types share
    /// the family, and the type name when the family is blank; for example, two types A and B in
    /// family F give "F - A" and "F - B".
    /// </summary>
    private static string DisplayName(ConduitType type, List<ConduitType> all)
    {
        string family = type.FamilyName;
        string typeName = TypeName(type);
        if (string.IsNullOrWhiteSpace(family))
            return typeName;
        int sameFamilyCount = all.Count(item => item.FamilyName == family);
        return sameFamilyCount > 1 ? family + " - " + typeName : family;
    }

    private static string TypeName(ConduitType type)
    {
        string value = type.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
        if (string.IsNullOrWhiteSpace(value))
            value = type.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
        // Falls back to the element name when the parameter gives nothing usable.
        return string.IsNullOrWhiteSpace(value) ? type.Name : value;
    }

    private static void SelectPrevious(System.Windows.Controls.ComboBox comboBox, List<ElementChoice> items, ElementId previousId)
    {
        if (items.Count == 0)
            return;
        // An id not in the list, including InvalidElementId on first use, falls back to the first
        // item.
        int index = items.FindIndex(item => item.Id == previousId);
        comboBox.SelectedIndex = index >= 0 ? index : 0;
    }

    private void btnOk_Click(object sender, RoutedEventArgs e)
    {
        // If either box has no selection, the dialog shows a warning and stays open.
        if (cbConduitType.SelectedItem is not ElementChoice selectedConduitType ||
            cbLevel.SelectedItem is not ElementChoice selectedLevel)
        {
            MessageBox.Show(this, "Select a conduit type and level.", "Create Conduit", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SelectedConduitType = selectedConduitType;
        SelectedLevel = selectedLevel;
        lastTypeId = selectedConduitType.Id;
        lastLevelId = selectedLevel.Id;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
