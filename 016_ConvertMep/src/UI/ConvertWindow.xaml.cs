/*
 * Dialog for choosing a target MEP kind, type and system type. The owner supplies callbacks for
 * listing options, recalling earlier choices and building a preview. Changing the kind refills
 * both option lists with the remembered picks selected, then refreshes once. Every refresh
 * validates the picks, rebuilds the preview rows and enables Convert only when the choices are
 * valid and the preview allows it. The caller reads Kind, Type and SystemType after the dialog
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using NamedId = CreatePipe.Models.ElementChoice;

namespace ConvertMep.UI;

public partial class ConvertWindow : Window
{
    /// <summary>
    /// The callbacks below are all keyed by kind. The window calls them again on every kind change
    /// or refresh and keeps no copies of their results.
    /// </summary>
    readonly Func<MepKind, List<NamedId>> types;
    readonly Func<MepKind, List<NamedId>> systems;
    readonly Func<MepKind, NamedId?, NamedId?, PreviewData> preview;
    readonly Func<MepKind, ElementId?> lastType;
    readonly Func<MepKind, ElementId?> lastSystem;
    /// <summary>
    /// This flag is set while the combo boxes are refilled, so selection events from Fill do not
    /// trigger a refresh for each box.
    /// </summary>
    bool loading;

    internal ConvertWindow(IntPtr owner, MepKind initialKind, Func<MepKind, List<NamedId>> types,
        Func<MepKind, List<NamedId>> systems, Func<MepKind, ElementId?> lastType,
        Func<MepKind, ElementId?> lastSystem, Func<MepKind, NamedId?, NamedId?, PreviewData> preview)
    {
        InitializeComponent();
        // Setting the native owner handle keeps the dialog tied to the host window.
        new System.Windows.Interop.WindowInteropHelper(this).Owner = owner;
        this.types = types;
        this.systems = systems;
        this.preview = preview;
        this.lastType = lastType;
        this.lastSystem = lastSystem;
        foreach (var kind in new[] { MepKind.Pipe, MepKind.Conduit, MepKind.Duct })
        {
            var option = new KindOption(kind);
            cbKind.Items.Add(option);
            if (kind == initialKind) cbKind.SelectedItem = option;
        }
    }

    internal MepKind Kind => ((KindOption)cbKind.SelectedItem).Kind;
    internal NamedId? Type => cbType.SelectedItem as NamedId;
    internal NamedId? SystemType => cbSystem.SelectedItem as NamedId;

    void Kind_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // This guard skips events that fire while no kind is selected.
        if (cbKind.SelectedItem == null) return;
        loading = true;
        Fill(cbType, types(Kind), lastType(Kind));
        Fill(cbSystem, systems(Kind), lastSystem(Kind));
        // Conduit has no system type, so the system row is hidden and Refresh skips its check.
        var visible = Kind == MepKind.Conduit ? Visibility.Collapsed : Visibility.Visible;
        lbSystem.Visibility = visible;
        cbSystem.Visibility = visible;
        loading = false;
        // A single refresh runs after both lists are filled and loading is cleared.
        Refresh();
    }

    void Choice_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!loading) Refresh();
    }

    static void Fill(System.Windows.Controls.ComboBox box, List<NamedId> options, ElementId? remembered)
    {
        box.Items.Clear();
        foreach (var option in options)
        {
            box.Items.Add(option);
            // When the list has the remembered id, that item is preselected.
            if (remembered != null && option.Id == remembered) box.SelectedItem = option;
        }
        // When nothing was remembered, the first option is used. An empty list leaves no
        // selection, so Refresh reports a missing choice.
        if (box.SelectedIndex < 0 && box.Items.Count > 0) box.SelectedIndex = 0;
    }

    void Refresh()
    {
        var errors = new List<string>();
        if (Type == null)
            errors.Add("Выберите " + (Kind == MepKind.Duct ? "тип воздуховода" : Names.Kind(Kind).ToLowerInvariant()) + ".");
        if (Kind != MepKind.Conduit && SystemType == null)
            errors.Add("Выберите " + (Kind == MepKind.Pipe ? "системный тип" : "тип системы") + ".");
        // The preview is built even when a choice is missing, so the rows still show. Only the
        // Convert button depends on the errors.
        var data = preview(Kind, Type, SystemType);
        spRows.Children.Clear();
        for (int i = 0; i < data.Rows.Count; i++)
            spRows.Children.Add(Row(i, data.Rows[i]));
        tbSummary.Text = data.Summary;
        tbError.Text = string.Join(" ", errors);
        tbError.Visibility = errors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Convert needs both a valid selection and the preview's own approval.
        btnConvert.IsEnabled = errors.Count == 0 && data.CanConvert;
    }

    System.Windows.Controls.Grid Row(int index, PreviewRow row)
    {
        var grid = new System.Windows.Controls.Grid
        {
            Background = index % 2 == 1 ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(247, 247, 247)) : Brushes.White
        };
        // Column widths are copied from the header grid so each row lines up with it.
        foreach (System.Windows.Controls.ColumnDefinition column in gridHeader.ColumnDefinitions)
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = column.Width });
        var values = new[] { row.Id, row.Current, row.Size, row.Note };
        for (int i = 0; i < values.Length; i++)
        {
            var text = new System.Windows.Controls.TextBlock
            {
                Text = values[i], Margin = new Thickness(6, 3, 6, 3),
                TextWrapping = i == 3 ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = i == 3 ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                ToolTip = values[i]
            };
            // Only the note text turns the warning color.
            if (row.Warning && i == 3) text.Foreground = WarningBrush;
            System.Windows.Controls.Grid.SetColumn(text, i);
            grid.Children.Add(text);
        }
        return grid;
    }

    /// <summary>
    /// Setting DialogResult closes a modally shown window and tells the caller which button was
    /// used.
    /// </summary>
    void Convert_Click(object sender, RoutedEventArgs e) { DialogResult = true; }
    void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }

    static readonly Brush WarningBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 83, 9));

    sealed class KindOption
    {
        public KindOption(MepKind kind) { Kind = kind; }
        public MepKind Kind { get; }
        /// <summary>
        /// The combo box shows this text for each kind.
        /// </summary>
        public override string ToString() => Names.Kind(Kind);
    }
}
