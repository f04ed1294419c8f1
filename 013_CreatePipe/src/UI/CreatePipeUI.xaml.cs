/*
 * Shows a dialog that fills three combo boxes with pipe types and piping system types sorted by
 * name, and levels sorted by elevation. Each box preselects the id stored in LastUsedSettings when
 * that id is in its list. OK checks that all three boxes have a choice, exposes the choices
 * through the Selected properties, saves their ids for the next dialog and closes with a true
 * result. Cancel and Close both close with false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using CreatePipe.Models;

namespace CreatePipe.UI
{
    public partial class CreatePipeUI : Window
    {
        /// <summary>
        /// These properties are set only by the OK handler, so they stay null unless DialogResult
        /// is true.
        /// </summary>
        public ElementChoice SelectedPipeType { get; private set; }
        public ElementChoice SelectedSystemType { get; private set; }
        public ElementChoice SelectedLevel { get; private set; }

        public CreatePipeUI(Document doc)
        {
            // InitializeComponent must run first because GetData fills the combo boxes it creates.
            InitializeComponent();
            GetData(doc);
        }

        private void GetData(Document doc)
        {
            var pipeTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(PipeType))
                .Cast<PipeType>()
                .OrderBy(item => item.Name)
                .Select(item => new ElementChoice(item.Id, item.Name))
                .ToList();

            var systemTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(PipingSystemType))
                .Cast<PipingSystemType>()
                .OrderBy(item => item.Name)
                .Select(item => new ElementChoice(item.Id, item.Name))
                .ToList();

            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(item => item.Elevation)
                .Select(item => new ElementChoice(item.Id, item.Name))
                .ToList();

            cbPipeType.ItemsSource = pipeTypes;
            cbSystemType.ItemsSource = systemTypes;
            cbLevel.ItemsSource = levels;

            SelectPrevious(cbPipeType, pipeTypes, LastUsedSettings.PipeTypeId);
            SelectPrevious(cbSystemType, systemTypes, LastUsedSettings.SystemTypeId);
            SelectPrevious(cbLevel, levels, LastUsedSettings.LevelId);
        }

        private void SelectPrevious(System.Windows.Controls.ComboBox comboBox, List<ElementChoice> items, ElementId previousId)
        {
            // An empty list leaves the box with no selection, so pressing OK shows the
            // missing-selection warning.
            if (items.Count == 0) return;
            var index = items.FindIndex(item => item.Id == previousId);
            // Falls back to the first item when the stored id is not in the list, for example
            // after that element has been deleted.
            comboBox.SelectedIndex = index >= 0 ? index : 0;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            var pipeType = cbPipeType.SelectedItem as ElementChoice;
            var systemType = cbSystemType.SelectedItem as ElementChoice;
            var level = cbLevel.SelectedItem as ElementChoice;

            if (pipeType == null || systemType == null || level == null)
            {
                MessageBox.Show(this, Obf.MissingSelectionMessage(), Obf.DialogTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SelectedPipeType = pipeType;
            SelectedSystemType = systemType;
            SelectedLevel = level;
            // Saving the ids lets the next dialog preselect the same pipe type, system type and
            // level.
            LastUsedSettings.PipeTypeId = pipeType.Id;
            LastUsedSettings.SystemTypeId = systemType.Id;
            LastUsedSettings.LevelId = level.Id;
            // Run checks this true value before it reads the Selected properties.
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
