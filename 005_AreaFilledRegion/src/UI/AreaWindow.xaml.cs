/*
 * Builds the result dialog from prepared rows: a total line with the area in the display unit and
 * in the other unit, a region count line, a table, and notes. The table is built in code inside
 * the table grid. It has a header row, then one summary row per level whose toggle button shows or
 * hides that level's region rows, then a totals row. AddRow places each row and returns its cell
 * borders, which the toggle later shows or hides.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AreaFilledRegion.Core;
using Autodesk.Revit.DB;
using static AreaFilledRegion.ad.al;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace AreaFilledRegion.UI;

/// <summary>
/// One level in the table; Elevation serves only for sorting the rows.
/// </summary>
internal sealed class AreaRow
{
    public AreaRow(string level, double elevation, int regions, int duplicates, double area,
        IReadOnlyList<RegionRow> children)
    {
        Level = level;
        Elevation = elevation;
        Regions = regions;
        Duplicates = duplicates;
        Area = area;
        Children = children;
    }

    public string Level { get; }
    public double Elevation { get; }
    public int Regions { get; }
    public int Duplicates { get; }
    public double Area { get; }
    public IReadOnlyList<RegionRow> Children { get; }
}

internal sealed class RegionRow
{
    /// <summary>
    /// duplicateOf holds the id of the counted region this one repeats, and sameShapeLevel the name
    /// of another level with the same shape; each is null when it does not apply.
    /// </summary>
    public RegionRow(string id, string view, double area, string? duplicateOf,
        string? sameShapeLevel)
    {
        Id = id;
        View = view;
        Area = area;
        DuplicateOf = duplicateOf;
        SameShapeLevel = sameShapeLevel;
    }

    public string Id { get; }
    public string View { get; }
    public double Area { get; }
    public string? DuplicateOf { get; }
    public string? SameShapeLevel { get; }
}

public partial class AreaWindow : Window
{
    private static readonly Brush Text = new SolidColorBrush(Color.FromRgb(31, 31, 31));
    private static readonly Brush Muted =
        new SolidColorBrush(Color.FromRgb(95, 95, 95));
    private static readonly Brush Line =
        new SolidColorBrush(Color.FromRgb(224, 224, 224));
    private static readonly Brush Header =
        new SolidColorBrush(Color.FromRgb(245, 245, 245));
    private static readonly Brush Child =
        new SolidColorBrush(Color.FromRgb(250, 250, 250));
    private static readonly Brush Toggle =
        new SolidColorBrush(Color.FromRgb(138, 138, 138));

    internal AreaWindow(IntPtr owner, IReadOnlyList<AreaRow> rows, RegionSummary summary,
        bool metric, IReadOnlyList<string> notes)
    {
        InitializeComponent();
        // Setting the native owner ties the dialog to the main window handle the command passes
        // in.
        new System.Windows.Interop.WindowInteropHelper(this) { Owner = owner };
        var unit = metric ? o() : O();
        // With no regions, one fixed text is shown. Otherwise the area is formatted twice, the
        // second time with metric inverted, so both unit systems appear.
        tbTotal.Text = summary.Regions == 0
            ? q()
            : P() + Area(summary.Area, metric) + k() + unit + p()
                + Area(summary.Area, !metric) + k()
                + (metric ? O() : o()) + Q();
        tbCount.Text = summary.Duplicates > 0
            ? Count(summary.Regions) + r() + summary.Duplicates
                + S() + (summary.Duplicates == 1 ? s() : m())
                + T()
            : Count(summary.Regions) + R();
        // An empty result hides the count line and the table and skips BuildTable.
        if (summary.Regions == 0)
        {
            tbCount.Visibility = Visibility.Collapsed;
            tableBorder.Visibility = Visibility.Collapsed;
        }
        else
        {
            BuildTable(rows, summary, metric, unit);
        }
        foreach (var note in notes)
        {
            // this.notes is the panel field, not the constructor parameter of the same name.
            this.notes.Children.Add(new TextBlock
            {
                Text = note,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Muted,
                Margin = new Thickness(0, 0, 0, 4),
            });
        }
    }

    private void BuildTable(IReadOnlyList<AreaRow> rows, RegionSummary summary, bool metric,
        string unit)
    {
        // One flexible label column, then three fixed-width columns for region count, duplicate
        // count and area.
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        UIElement[] header =
        {
            Cell(t(), FontWeights.SemiBold),
            Cell(U(), FontWeights.SemiBold),
            Cell(u(), FontWeights.SemiBold),
            Cell(V() + unit + Q(), FontWeights.SemiBold),
        };
        AddRow(header, Header);
        foreach (var row in rows)
        {
            // The list is handed to the toggle button while still empty. The click handler reads
            // it later, so it sees the region borders added below.
            var children = new List<UIElement>();
            var button = ToggleButton(children);
            var label = new DockPanel();
            DockPanel.SetDock(button, Dock.Left);
            label.Children.Add(button);
            label.Children.Add(Cell(row.Level, FontWeights.Normal));
            AddRow(new UIElement[]
            {
                label,
                Cell(Number(row.Regions), FontWeights.Normal),
                Cell(Number(row.Duplicates), FontWeights.Normal),
                Cell(Area(row.Area, metric), FontWeights.Normal),
            }, null);
            foreach (var region in row.Children)
            {
                children.AddRange(AddRow(RegionCells(region, metric), Child));
            }
            // Region rows start hidden, which matches the toggle's initial sign.
            foreach (var child in children)
            {
                child.Visibility = Visibility.Collapsed;
            }
        }
        header = new UIElement[]
        {
            Cell(v(), FontWeights.SemiBold),
            Cell(Number(summary.Regions), FontWeights.SemiBold),
            Cell(Number(summary.Duplicates), FontWeights.SemiBold),
            Cell(Area(summary.Area, metric), FontWeights.SemiBold),
        };
        AddRow(header, Header);
    }

    /// <summary>
    /// Returns three cells, so AddRow spans the label over the first two columns. A duplicate gets
    /// a mark in the duplicates column and a muted, struck-through area, because its area is not
    /// part of the level total.
    /// </summary>
    private static UIElement[] RegionCells(RegionRow region, bool metric)
    {
        var label = new StackPanel { Margin = new Thickness(22, 0, 0, 0) };
        label.Children.Add(Cell(W() + region.Id, FontWeights.Normal));
        label.Children.Add(Note(w() + region.View));
        if (region.DuplicateOf is not null)
        {
            label.Children.Add(Note(X() + region.DuplicateOf + x()));
        }
        if (region.SameShapeLevel is not null)
        {
            label.Children.Add(Note(Y() + region.SameShapeLevel));
        }
        var area = Cell(Area(region.Area, metric), FontWeights.Normal);
        if (region.DuplicateOf is not null)
        {
            area.Foreground = Muted;
            area.TextDecorations = TextDecorations.Strikethrough;
        }
        return new UIElement[]
        {
            label,
            Cell(region.DuplicateOf is not null ? y() : string.Empty, FontWeights.Normal),
            area,
        };
    }

    /// <summary>
    /// The sign's text holds the state: while it equals its initial value, a click expands, swaps
    /// the sign and tooltip, and the next click collapses. Focusable is false so that clicking does
    /// not take keyboard focus.
    /// </summary>
    private static Button ToggleButton(List<UIElement> children)
    {
        var sign = new TextBlock
        {
            Text = Z(),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = Text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -2, 0, 0),
        };
        var button = new Button
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 1, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = Cursors.Hand,
            Focusable = false,
            ToolTip = z(),
            Template = ToggleTemplate(),
            Content = sign,
        };
        button.Click += (_, _) =>
        {
            var expand = sign.Text == Z();
            sign.Text = expand ? ac() : Z();
            button.ToolTip = expand ? aD() : z();
            foreach (var child in children)
            {
                child.Visibility = expand ? Visibility.Visible : Visibility.Collapsed;
            }
        };
        return button;
    }

    /// <summary>
    /// Replaces the default button look with a plain white box, a thin border and centered content.
    /// </summary>
    private static ControlTemplate ToggleTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BorderBrushProperty, Toggle);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.BackgroundProperty, Brushes.White);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,
            HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,
            VerticalAlignment.Center);
        border.AppendChild(presenter);
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    /// <summary>
    /// When a row has fewer cells than there are columns, the first cell spans the gap. For
    /// example, four columns and three cells give a labelSpan of 2: the label covers columns 0 and
    /// 1, and the other cells land in columns 2 and 3. Four cells give a labelSpan of 1. Text cells
    /// outside column 0 are right-aligned. A border draws a left line only past column 0 and a top
    /// line only below the first row.
    /// </summary>
    private List<UIElement> AddRow(UIElement[] cells, Brush? background)
    {
        var row = table.RowDefinitions.Count;
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var borders = new List<UIElement>();
        var labelSpan = table.ColumnDefinitions.Count - cells.Length + 1;
        for (var i = 0; i < cells.Length; i++)
        {
            var column = i == 0 ? 0 : i + labelSpan - 1;
            if (cells[i] is TextBlock text && column > 0)
            {
                text.TextAlignment = TextAlignment.Right;
            }
            var border = new Border
            {
                Background = background,
                BorderBrush = Line,
                BorderThickness = new Thickness(column == 0 ? 0 : 1, row == 0 ? 0 : 1, 0, 0),
                Padding = new Thickness(8, 4, 8, 4),
                Child = cells[i],
            };
            Grid.SetRow(border, row);
            Grid.SetColumn(border, column);
            Grid.SetColumnSpan(border, i == 0 ? labelSpan : 1);
            table.Children.Add(border);
            borders.Add(border);
        }
        return borders;
    }

    private static TextBlock Cell(string text, FontWeight weight) => new()
    {
        Text = text,
        Foreground = Text,
        FontWeight = weight,
        TextWrapping = TextWrapping.Wrap,
    };

    private static TextBlock Note(string text) => new()
    {
        Text = text,
        Foreground = Muted,
        FontSize = 11,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The value arrives in Revit internal area units. Metric converts it to square meters;
    /// otherwise it is shown unconverted, and both cases format with the current culture.
    /// </summary>
    private static string Area(double squareFeet, bool metric) =>
        (metric ? UnitUtils.ConvertFromInternalUnits(squareFeet, UnitTypeId.SquareMeters)
            : squareFeet).ToString(aA(), CultureInfo.CurrentCulture);

    private static string Number(int value) => value.ToString(aa(), CultureInfo.CurrentCulture);

    private static string Count(int regions) =>
        regions == 1 ? ab() : Number(regions) + aB();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
