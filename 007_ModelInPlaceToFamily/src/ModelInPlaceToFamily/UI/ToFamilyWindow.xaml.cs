/*
 * Lists the elements to convert, one editable row each, showing the element id and current family
 * name with a new family name, a category and a level to choose, plus a template path and an
 * output folder. The constructor builds the rows and keeps their controls in a list aligned by
 * index with the rows. Ok runs Validate and copies the edited values back into the caller's rows
 * only when no errors remain, then closes with a true result.
 */
using Autodesk.Revit.DB;
using Localization;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using NamedId = CreatePipe.Models.ElementChoice;

namespace ModelInPlaceToFamily.UI;

public partial class ToFamilyWindow : Window
{
    /// <summary>
    /// Built once for the type from the characters of slot 60 plus the system's invalid file-name
    /// characters, with duplicates removed.
    /// </summary>
    private static readonly char[] ForbiddenChars = StringTable.GetString60().ToCharArray()
        .Concat(Path.GetInvalidFileNameChars()).Distinct().ToArray();
    private readonly IList<ConvertRow> rows;
    private readonly HashSet<string> projectFamilies;
    /// <summary>
    /// Holds one entry per row at the same index as rows; Validate and Ok_Click rely on that
    /// alignment.
    /// </summary>
    private readonly List<RowControls> controls = new();

    internal ToFamilyWindow(nint owner, IList<ConvertRow> rows,
        IList<CategoryOption> categories, IList<NamedId> levels,
        string template, string folder, HashSet<string> projectFamilies)
    {
        InitializeComponent();
        // Parents the dialog to the host window's native handle.
        new WindowInteropHelper(this).Owner = owner;
        this.rows = rows;
        this.projectFamilies = projectFamilies;
        tbTemplate.Text = template;
        tbFolder.Text = folder;
        for (var i = 0; i < rows.Count; i++)
            controls.Add(AddRow(i, rows[i], categories, levels));
    }

    internal string TemplatePath => tbTemplate.Text;
    internal string Folder => tbFolder.Text;
    /// <summary>
    /// Stays null until the user changes a level on any row. The handler is attached after the
    /// initial selection, so preselection never sets it, and the last change on any row wins.
    /// </summary>
    internal NamedId ChosenLevel { get; private set; }

    private RowControls AddRow(int index, ConvertRow row,
        IList<CategoryOption> categories, IList<NamedId> levels)
    {
        var grid = new Grid { Background = index % 2 == 1
            ? new SolidColorBrush(Color.FromRgb(247, 247, 247)) : Brushes.White };
        // Copies the header's column widths so each row's cells line up under the header.
        foreach (ColumnDefinition column in gridHeader.ColumnDefinitions)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = column.Width });

        AddCell(grid, 0, new TextBlock { Text = row.Element.Id.ToString(), VerticalAlignment = VerticalAlignment.Center });
        AddCell(grid, 1, new TextBlock { Text = row.Element.Symbol.FamilyName,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = row.Element.Symbol.FamilyName });
        var name = new TextBox { Text = row.FamilyName };
        AddCell(grid, 2, name);
        var category = new ComboBox();
        foreach (var option in categories)
        {
            category.Items.Add(option);
            // If no option equals the row's category, nothing is selected, and Validate reports
            // slot 58 for that row.
            if (option.Category == row.Category) category.SelectedItem = option;
        }
        AddCell(grid, 3, category);
        var level = new ComboBox();
        foreach (var item in levels)
        {
            level.Items.Add(item);
            if (item.Id == row.LevelId) level.SelectedItem = item;
        }
        // Falls back to the first level when none matched the row's level id.
        if (level.SelectedIndex < 0 && level.Items.Count > 0) level.SelectedIndex = 0;
        // When the selection is cleared to null, the previous value is kept.
        level.SelectionChanged += (_, _) => ChosenLevel = level.SelectedItem as NamedId ?? ChosenLevel;
        AddCell(grid, 4, level);

        spRows.Children.Add(grid);
        return new RowControls(name, category, level);
    }

    private static void AddCell(Grid grid, int column, FrameworkElement element)
    {
        element.Margin = new Thickness(6, 3, 6, 3);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private void BrowseTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = StringTable.GetString43(), Filter = StringTable.GetString44() };
        var current = tbTemplate.Text;
        // GetDirectoryName returns null for a root path, and Directory.Exists(null) is false, so
        // in that case the dialog opens in its default folder.
        if (!string.IsNullOrEmpty(current) && Directory.Exists(Path.GetDirectoryName(current)))
            dialog.InitialDirectory = Path.GetDirectoryName(current);
        if (dialog.ShowDialog(this) == true) tbTemplate.Text = dialog.FileName;
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = StringTable.GetString45(), InitialDirectory = tbFolder.Text };
        if (dialog.ShowDialog(this) == true) tbFolder.Text = dialog.FolderName;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var errors = Validate();
        // Shows at most five errors. With 8 errors, the first five are joined, followed by slot
        // 46, the number 3 and slot 47.
        tbError.Text = string.Join(StringTable.GetString42(), errors.Take(5))
            + (errors.Count > 5 ? StringTable.GetString46() + (errors.Count - 5) + StringTable.GetString47() : string.Empty);
        tbError.Visibility = errors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (errors.Count > 0) return;
        for (var i = 0; i < rows.Count; i++)
        {
            rows[i].FamilyName = controls[i].Name.Text.Trim();
            // This cast is reached only after Validate has confirmed that every row has a category
            // selected.
            rows[i].Category = ((CategoryOption)controls[i].Category.SelectedItem).Category;
            // A row with no level gets InvalidElementId.
            rows[i].LevelId = (controls[i].Level.SelectedItem as NamedId)?.Id
                ?? ElementId.InvalidElementId;
        }
        DialogResult = true;
    }

    /// <summary>
    /// Checks the template and the folder first. For each row, the name checks form an else-if
    /// chain, so only the first failing one is reported, while the category check is separate and
    /// can add a second error. Row 0 is reported with number 1. Names are compared across rows
    /// case-insensitively, so two rows that differ only in case collide. The project-family check
    /// uses the caller's set and its comparer, and the existing-file check is skipped when
    /// overwrite is ticked.
    /// </summary>
    internal List<string> Validate()
    {
        var errors = new List<string>();
        if (!File.Exists(tbTemplate.Text)) errors.Add(StringTable.GetString48());
        if (!Directory.Exists(tbFolder.Text)) errors.Add(StringTable.GetString49());
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < controls.Count; i++)
        {
            var name = controls[i].Name.Text.Trim();
            var prefix = StringTable.GetString50() + (i + 1) + StringTable.GetString40();
            if (name.Length == 0) errors.Add(prefix + StringTable.GetString51());
            else if (name.IndexOfAny(ForbiddenChars) >= 0)
                errors.Add(prefix + StringTable.GetString52() + name + StringTable.GetString53());
            else if (!names.Add(name))
                errors.Add(prefix + StringTable.GetString52() + name + StringTable.GetString54());
            else if (projectFamilies.Contains(name))
                errors.Add(prefix + StringTable.GetString55() + name + StringTable.GetString56());
            else if (!(ckOverwrite.IsChecked == true) && Directory.Exists(tbFolder.Text)
                && File.Exists(Path.Combine(tbFolder.Text, name + StringTable.GetString15())))
                errors.Add(prefix + name + StringTable.GetString57());
            if (controls[i].Category.SelectedItem == null) errors.Add(prefix + StringTable.GetString58());
        }
        return errors;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private sealed class RowControls
    {
        public RowControls(TextBox name, ComboBox category, ComboBox level)
        {
            Name = name;
            Category = category;
            Level = level;
        }

        public TextBox Name { get; }
        public ComboBox Category { get; }
        public ComboBox Level { get; }
    }
}
