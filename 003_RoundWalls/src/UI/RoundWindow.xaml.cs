/*
 * Shows the rounding dialog and keeps its preview up to date. Each change to the scope radio
 * buttons, the step or tolerance text, or the level choice calls the preview callback. The result
 * then rebuilds the table rows, the summary, the error line and the enabled state of the round
 * button. The three buttons close the dialog and record which one was pressed in Action, for the
 * caller to read after the dialog returns.
 */
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace RoundWalls.UI;

internal sealed class PreviewRow(string walls, string direction, string gap, string move, string note, bool warning)
{
    public string Walls { get; } = walls;
    public string Direction { get; } = direction;
    public string Gap { get; } = gap;
    public string Move { get; } = move;
    public string Note { get; } = note;
    public bool Warning { get; } = warning;
}

internal sealed class PreviewData(List<PreviewRow> rows, string summary, bool canRun, string? error)
{
    public List<PreviewRow> Rows { get; } = rows;
    public string Summary { get; } = summary;
    public bool CanRun { get; } = canRun;
    public string? Error { get; } = error;
}

public partial class RoundWindow : Window
{
    /// <summary>
    /// Receives scope, raw step text, raw tolerance text and level index, so it must cope with
    /// half-typed or unparsable text on every keystroke.
    /// </summary>
    private readonly Func<WallScope, string, string, int, PreviewData> preview;
    /// <summary>
    /// Stays false while the constructor fills the controls, because setting text or checking a
    /// radio button raises change events that would call the preview before every input is set.
    /// </summary>
    private readonly bool ready;

    private static readonly Brush WarningBrush = new SolidColorBrush(Color.FromRgb(180, 83, 9));

    internal RoundWindow(IntPtr owner, WallScope scope, int selectedCount,
                         string step, string tolerance, string reference,
                         IReadOnlyList<string> levels, int level,
                         Func<WallScope, string, string, int, PreviewData> preview)
    {
        InitializeComponent();
        new WindowInteropHelper(this).Owner = owner;
        this.preview = preview;

        cbLevel.Items.Add(Text.AllLevels);
        foreach (var name in levels) cbLevel.Items.Add(name);
        // Index 0 is the all-levels entry, so valid indexes run from 0 to levels.Count; with 3
        // levels, an index of 4 or -1 falls back to 0.
        cbLevel.SelectedIndex = level >= 0 && level <= levels.Count ? level : 0;

        rbSelection.Content = Text.Selection(selectedCount);
        rbSelection.IsEnabled = selectedCount > 0;
        // A selection scope with nothing selected falls back to all walls.
        if (scope == WallScope.Selection && selectedCount == 0) scope = WallScope.All;

        tbStep.Text = step;
        tbTolerance.Text = tolerance;
        tbReference.Text = reference;
        (scope == WallScope.Selection ? rbSelection : scope == WallScope.Exterior ? rbExterior : rbAll)
            .IsChecked = true;

        // One explicit refresh fills the table once all inputs hold their starting values.
        ready = true;
        Refresh();
    }

    internal RoundAction Action { get; private set; }
    internal WallScope Scope => rbExterior.IsChecked == true ? WallScope.Exterior
                              : rbSelection.IsChecked == true ? WallScope.Selection : WallScope.All;
    internal string StepText => tbStep.Text;
    internal string ToleranceText => tbTolerance.Text;
    /// <summary>
    /// A SelectedIndex of -1, when nothing is chosen, is read as 0, the all-levels entry.
    /// </summary>
    internal int Level => Math.Max(0, cbLevel.SelectedIndex);

    private void Input_Changed(object sender, RoutedEventArgs e) => Refresh();
    private void Level_Changed(object sender, SelectionChangedEventArgs e) => Refresh();
    private void Text_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        if (!ready) return;
        var data = preview(Scope, tbStep.Text, tbTolerance.Text, Level);

        // Rows are rebuilt from scratch on every refresh, with no reuse of earlier cells.
        spRows.Children.Clear();
        for (var i = 0; i < data.Rows.Count; i++) spRows.Children.Add(Row(i, data.Rows[i]));

        tbSummary.Text = data.Summary;
        tbError.Text = data.Error ?? string.Empty;
        tbError.Visibility = string.IsNullOrEmpty(data.Error) ? Visibility.Collapsed : Visibility.Visible;
        btnRound.IsEnabled = data.CanRun;
    }

    private Grid Row(int index, PreviewRow row)
    {
        // Odd rows get a light grey background, so rows alternate in colour.
        var grid = new Grid { Background = index % 2 == 1 ? new SolidColorBrush(Color.FromRgb(247, 247, 247)) : Brushes.White };
        // Column widths are copied from the header grid so each row's cells line up under the
        // header.
        foreach (ColumnDefinition column in gridHeader.ColumnDefinitions)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = column.Width });

        string[] cells = { row.Walls, row.Direction, row.Gap, row.Move, row.Note };
        for (var i = 0; i < cells.Length; i++)
        {
            // Index 4 is the note column, which wraps; the other columns stay on one line and are
            // cut with an ellipsis, and the tooltip shows their full text.
            var note = i == 4;
            var cell = new TextBlock
            {
                Text = cells[i],
                Margin = new Thickness(6, 3, 6, 3),
                TextWrapping = note ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = note ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                ToolTip = string.IsNullOrEmpty(cells[i]) ? null : cells[i],
            };
            if (row.Warning && note) cell.Foreground = WarningBrush;
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>
    /// Round and Pick both close with a true result, so the caller must check Action to tell them
    /// apart.
    /// </summary>
    private void Round_Click(object sender, RoutedEventArgs e)
    {
        Action = RoundAction.Round;
        DialogResult = true;
    }

    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        Action = RoundAction.PickReference;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Action = RoundAction.Cancel;
        DialogResult = false;
    }
}
