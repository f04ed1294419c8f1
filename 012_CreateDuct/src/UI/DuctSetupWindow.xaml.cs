/*
 * Asks for the mechanical system type and the level to place ducts on, listing system types by
 * name and levels by elevation. Each list preselects the entry chosen last time from DuctChoices,
 * or else its first entry. OK refuses to close while either list has no selection and otherwise
 * saves both picks for the next run.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using System.Windows;

namespace CreateDuct.UI
{
    /// <summary>
    /// Pairs an element id with a name; ToString makes the combo box show the name.
    /// </summary>
    internal sealed class Choice(ElementId id, string name)
    {
        public ElementId Id { get; } = id;

        public string Name { get; } = name;

        public override string ToString() => Name;
    }

    public partial class DuctSetupWindow : Window
    {
        internal DuctSetupWindow(nint owner, Document document)
        {
            InitializeComponent();
            new System.Windows.Interop.WindowInteropHelper(this).Owner = owner;
            var types = new FilteredElementCollector(document).OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>().OrderBy(item => item.Name).Select(item => new Choice(item.Id, item.Name)).ToList();
            var levels = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().OrderBy(item => item.ProjectElevation).Select(item => new Choice(item.Id, item.Name)).ToList();
            cbSystem.ItemsSource = types;
            cbLevel.ItemsSource = levels;
            Select(cbSystem, types, DuctChoices.SystemTypeId);
            Select(cbLevel, levels, DuctChoices.LevelId);
        }

        /// <summary>
        /// Valid only once a selection exists, which Ok_Click checks first.
        /// </summary>
        internal ElementId SystemTypeId => ((Choice)cbSystem.SelectedItem).Id;

        internal ElementId LevelId => ((Choice)cbLevel.SelectedItem).Id;

        /// <summary>
        /// Leaves the box unselected when its list is empty, which Ok_Click then reports.
        /// </summary>
        static void Select(System.Windows.Controls.ComboBox box, List<Choice> items, ElementId previous)
        {
            if (items.Count > 0)
            {
                var index = items.FindIndex(item => item.Id == previous);
                box.SelectedIndex = index >= 0 ? index : 0;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (cbSystem.SelectedItem == null || cbLevel.SelectedItem == null)
            {
                MessageBox.Show(this, "이 문서에 닥트 시스템 종류나 레벨이 없습니다. Revit 에서 찾을 수 있게 배치한 뒤 다시 시도해 주세요.", "닥트 만들기", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DuctChoices.SystemTypeId = SystemTypeId;
            DuctChoices.LevelId = LevelId;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
