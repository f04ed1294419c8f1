/*
 * Shows a Revit element's family, type and dimension rows, and collects a new family name, a new
 * type name and new dimension values. The window hands them to RenameHandler.Request and runs them
 * through ExternalEvent.Raise. Results come back through the handler's Completed callback into
 * OnCompleted. The busy flag tells a submitted request apart from the refresh that OnActivated
 * triggers with a null request. It also keeps the refresh from replacing a pending request.
 * ShowSnapshot rebuilds the grid and the list of inputs from each snapshot, keeping typed text by
 * row name.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Localization;
using RenameFamily.Core;

namespace RenameFamily.UI
{
    public partial class RenameFamilyWindow : Window
    {
        private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(198, 40, 40));
        private static readonly Brush DoneBrush = new SolidColorBrush(Color.FromRgb(46, 125, 50));
        private static readonly Brush MutedBrush = new SolidColorBrush(Color.FromRgb(95, 95, 95));
        private readonly RenameHandler handler;
        private readonly ExternalEvent externalEvent;
        /// <summary>
        /// Only editable rows get an entry, in grid order. The list is rebuilt on every
        /// ShowSnapshot.
        /// </summary>
        private readonly System.Collections.Generic.List<(DimensionRow Row, TextBox Input)> inputs = new();
        private bool busy;
        private bool closeWhenDone;
        private bool duplicating;
        private bool canDuplicate;
        /// <summary>
        /// On a refresh, OnCompleted compares the incoming snapshot against this and rebuilds the
        /// grid only when they differ.
        /// </summary>
        private string signature = string.Empty;

        internal RenameFamilyWindow(IntPtr owner, RenameHandler handler, ExternalEvent externalEvent,
            ElementSnapshot snapshot)
        {
            InitializeComponent();
            new WindowInteropHelper(this).Owner = owner;
            this.handler = handler;
            this.externalEvent = externalEvent;
            // The callback is cleared on Closed, so a result arriving later does not touch a
            // closed window.
            handler.Completed = OnCompleted;
            if (!snapshot.CanRenameFamily)
            {
                tbNewFamily.IsEnabled = false;
                tbNewFamily.ToolTip = StringTable.FamilyRenameDisabledTip();
            }

            // On first display there is no typed text to carry over.
            ShowSnapshot(snapshot, new System.Collections.Generic.Dictionary<string, string>());
            Loaded += (sender, e) => tbNewType.Focus();
            Activated += OnActivated;
            Closed += (sender, e) => handler.Completed = null;
        }

        private void OnActivated(object sender, EventArgs e)
        {
            if (busy)
                return;
            // While busy, this return keeps the pending request. Otherwise a null request is
            // raised, and its result reaches OnCompleted with busy false, which is the refresh
            // path.
            handler.Request = null;
            externalEvent.Raise();
        }

        private void ShowSnapshot(ElementSnapshot snapshot, 
            System.Collections.Generic.Dictionary<string, string> typed)
        {
            signature = snapshot.Signature;
            canDuplicate = snapshot.CanDuplicate;
            btnDuplicate.IsEnabled = canDuplicate && !busy;
            tbFamily.Text = snapshot.FamilyName;
            tbType.Text = snapshot.TypeName;
            inputs.Clear();
            gridDimensions.Children.Clear();
            gridDimensions.RowDefinitions.Clear();
            gridDimensions.ColumnDefinitions.Clear();
            // The first three columns are fixed. The star column, column 3, takes the remaining
            // width for the input boxes.
            double[] fixedColumns = { 170, 70, 130 };
            foreach (double width in fixedColumns)
                gridDimensions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            gridDimensions.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var rows = snapshot.Dimensions;
            tbNoDimensions.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            gridDimensions.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // With no rows, the empty-message text is shown and no header row is added.
            if (rows.Count == 0)
                return;
            AddRow(0, StringTable.HeaderName(), StringTable.HeaderScope(), StringTable.HeaderValue(),
                StringTable.HeaderLast(), MutedBrush);
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Data rows start at 1 because the header takes row 0. Passing null for the last
                // column leaves column 3 free for the TextBox.
                AddRow(i + 1, row.Name, row.Scope, row.Value, null, Foreground);
                if (!row.Editable) continue;
                // Text typed before a refresh is restored by matching the row name.
                var input = new TextBox { Text = typed.TryGetValue(row.Name, out var value) ? value : string.Empty };
                Grid.SetRow(input, i + 1);
                Grid.SetColumn(input, 3);
                gridDimensions.Children.Add(input);
                inputs.Add((row, input));
            }
        }

        private void AddRow(int rowIndex, string name, string scope, string value, string last, Brush brush)
        {
            gridDimensions.RowDefinitions.Add(
                new RowDefinition { Height = GridLength.Auto, MinHeight = 30 });
            string[] values = { name, scope, value, last };
            for (int column = 0; column < values.Length; column++)
            {
                // A null value leaves that cell empty.
                if (values[column] == null)
                    continue;
                var cell = new TextBlock
                    {
                        Text = values[column], 
                        Foreground = brush,
                        ToolTip = values[column], 
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                Grid.SetRow(cell, rowIndex);
                Grid.SetColumn(cell, column);
                gridDimensions.Children.Add(cell);
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => Submit(true, false);
        private void Apply_Click(object sender, RoutedEventArgs e) => Submit(false, false);
        private void Duplicate_Click(object sender, RoutedEventArgs e) => Submit(false, true);

        private void Submit(bool close, bool duplicate)
        {
            if (busy)
                return;
            // Values are trimmed, and blank inputs are dropped, so an empty box leaves that
            // dimension unchanged.
            var changes = inputs.Select(input => (input.Row, Value: input.Input.Text.Trim()))
                .Where(input => input.Value.Length > 0).ToList();
            handler.Request = new RenameRequest(tbNewFamily.Text.Trim(), tbNewType.Text.Trim(), changes, duplicate);
            // Setting busy before raising the event stops OnActivated from overwriting the request
            // while it is pending.
            busy = true;
            closeWhenDone = close;
            duplicating = duplicate;
            SetButtons(false);
            ShowMessage(StringTable.RenamingMessage(), MutedBrush);
            externalEvent.Raise();
        }

        private void OnCompleted(RenameResult result)
        {
            // Records whether this result answers a submitted request (true) or a refresh (false).
            bool waiting = busy;
            busy = false;
            // Without a snapshot the buttons stay disabled, since there is nothing valid to edit.
            SetButtons(result.Snapshot != null);
            if (result.Snapshot == null)
            {
                ShowMessage(result.Error ?? StringTable.UnknownErrorText(), ErrorBrush);
                return;
            }

            if (!waiting)
            {
                if (result.Snapshot.Signature != signature)
                    ShowSnapshot(result.Snapshot, inputs.ToDictionary(input => input.Row.Name, input => input.Input.Text));
                return;
            }

            if (result.Error != null)
            {
                // A cancelled request submitted through OK closes the window without showing an
                // error. With Apply or Duplicate, the cancellation text is shown like any other
                // error.
                if (closeWhenDone && result.Error == StringTable.CancelledErrorText())
                    Close();
                else
                {
                    ShowMessage(result.Error, ErrorBrush);
                    // This focuses the box of the row named by InvalidSize. If no row matches,
                    // FirstOrDefault returns a default tuple whose Input is null, which is why ?.
                    // is needed.
                    inputs.FirstOrDefault(input => input.Row.Name == result.InvalidSize).Input?.Focus();
                }
                return;
            }

            if (closeWhenDone)
            {
                Close();
                return;
            }

            // After Apply or Duplicate succeeds, the name boxes are cleared and the inputs are
            // rebuilt empty from the new snapshot.
            tbNewFamily.Clear();
            tbNewType.Clear();
            ShowSnapshot(result.Snapshot, new System.Collections.Generic.Dictionary<string, string>());
            ShowMessage(duplicating
                ? StringTable.DuplicatedPrefix() + result.Snapshot.TypeName + StringTable.DuplicatedSuffix()
                : StringTable.RenamedMessage(), DoneBrush);
        }

        private void SetButtons(bool enabled)
        {
            btnOk.IsEnabled = enabled;
            btnApply.IsEnabled = enabled;
            // Duplicate needs both: the buttons must be enabled and the current snapshot must
            // allow duplication.
            btnDuplicate.IsEnabled = enabled && canDuplicate;
        }

        private void ShowMessage(string text, Brush brush)
        {
            tbMessage.Text = text;
            tbMessage.Foreground = brush;
            tbMessage.Visibility = Visibility.Visible;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
