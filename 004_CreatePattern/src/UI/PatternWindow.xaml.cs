/*
 * WPF dialog that collects the pattern name and the model or drafting type, and re-runs the
 * caller's build callback each time the type changes. After each rebuild it refreshes a text
 * summary, a preview of the grids over a three-tile-wide area and a validation message. The
 * callbacks build, format and exists are supplied by the caller. The dialog reads the result only
 * through the PatternBuilder and PatternPreview types.
 */
using CreatePattern.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CreatePattern.UI
{
    /// <summary>
    ///     Dialog for naming a fill pattern built from the selected lines, choosing its model or drafting type and
    ///     previewing the result.
    /// </summary>
    public partial class PatternWindow : Window
    {
        /// <summary>
        ///     Dashes drawn in the preview are capped, so a very small tile or a large sketch still redraws quickly.
        /// </summary>
        private const int MaxPreviewDashes = 4000;

        /// <summary>
        /// Called with the drafting flag; its return value replaces result on every type change.
        /// </summary>
        private readonly Func<bool, PatternResult> build;
        private readonly double width;
        private readonly double height;
        /// <summary>
        /// Used only in the drafting note text.
        /// </summary>
        private readonly int scale;
        private readonly int lineCount;
        private readonly Func<double, string> format;
        /// <summary>
        /// Takes the name and the drafting flag and reports whether a pattern of that type with
        /// that name already exists.
        /// </summary>
        private readonly Func<string, bool, bool> exists;
        /// <summary>
        /// Stays null until the first type change runs build, so each reader checks for null.
        /// </summary>
        private PatternResult? result;

        internal PatternWindow(IntPtr owner, Func<bool, PatternResult> build, double width, double height,
            int scale, int lineCount, bool drafting, Func<double, string> format,
            Func<string, bool, bool> exists, string? name)
        {
            InitializeComponent();

            // Makes the dialog owned by the native window behind the given handle.
            new WindowInteropHelper(this).Owner = owner;

            this.build = build;
            this.width = width;
            this.height = height;
            this.scale = scale;
            this.lineCount = lineCount;
            this.format = format;
            this.exists = exists;

            // Type_Checked reads build, format and scale, so all the fields are assigned before
            // the radio button below is selected.
            tbName.Text = name;
            tbTile.Text = "Tile: " + format(width) + " × " + format(height);
            (drafting ? rbDrafting : rbModel).IsChecked = true;
        }

        /// <summary>
        /// The name is trimmed, so surrounding spaces are ignored both for validation and for the
        /// name returned.
        /// </summary>
        internal string PatternName => tbName.Text.Trim();
        /// <summary>
        /// IsChecked is a nullable bool, so only an explicit true counts as drafting.
        /// </summary>
        internal bool Drafting => rbDrafting.IsChecked == true;

        private void Type_Checked(object sender, RoutedEventArgs e)
        {
            if (tbTypeNote == null) return; // Fires while the window is being constructed.

            tbTypeNote.Text = Drafting
                ? "Shortened lines only. Repeats at 1/" + scale + " normal scale, independent of the view scale."
                : "Visible pattern in model space and views, plus the view boundary as a plain line.";

            // The rebuild comes first because ShowSummary, DrawPreview and Validate all read
            // result.
            result = build(Drafting);
            ShowSummary();
            DrawPreview();
            Validate();
        }

        private void Name_TextChanged(object sender, TextChangedEventArgs e)
        {
            Validate();
        }

        private void Preview_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawPreview();
        }

        private void ShowSummary()
        {
            if (result == null) return;

            var parts = new List<string>
            {
                lineCount + " line" + Plural(lineCount) + " → " +
                result.Grids.Count + " different pattern" + Plural(result.Grids.Count)
            };

            if (result.Snapped > 0)
                parts.Add(result.Snapped + " line" + Plural(result.Snapped) +
                          " shortened to match the tile, up to " + format(result.MaxDeviation) + " shorter");
            if (result.Duplicates > 0)
                parts.Add(result.Duplicates + " line" + Plural(result.Duplicates) +
                          " skipped as duplicate" + Plural(result.Duplicates));

            // Rejected lines are counted per reason, so each reason gets one summary line.
            var angleNotRepeating = result.Rejected.Count(item => item.Value == LineProblem.AngleNotRepeating);
            var tooDense = result.Rejected.Count(item => item.Value == LineProblem.TooDense);
            var tooShort = result.Rejected.Count(item => item.Value == LineProblem.TooShort);

            if (angleNotRepeating > 0)
                parts.Add(angleNotRepeating + " line" + Plural(angleNotRepeating) + " skipped, angle does\r\nnot repeat");
            if (tooDense > 0)
                parts.Add(tooDense + " line" + Plural(tooDense) + " skipped, too\r\ndense for a tile");
            if (tooShort > 0)
                parts.Add(tooShort + " line" + Plural(tooShort) + " skipped, too short");

            tbSummary.Text = string.Join("\r\n", parts);
        }

        /// <summary>
        ///     Dashed lines of the result, centered in the tile and repeated over an area three times the tile size.
        /// </summary>
        private void DrawPreview()
        {
            cvPreview.Children.Clear();

            double viewWidth = cvPreview.ActualWidth;
            double viewHeight = cvPreview.ActualHeight;
            if (result == null || viewWidth < 1 || viewHeight < 1) return;

            // Fits three tiles across the tighter canvas dimension. A 300×200 canvas with a 10×5
            // tile gives min(10, 13.33) = 10, so the window spans x from -10 to 20 and y from -7.5
            // to 12.5.
            double zoom = Math.Min(viewWidth / (3 * width), viewHeight / (3 * height));
            double centerX = width / 2;
            double centerY = height / 2;
            double minX = centerX - viewWidth / 2 / zoom;
            double maxX = centerX + viewWidth / 2 / zoom;
            double minY = centerY - viewHeight / 2 / zoom;
            double maxY = centerY + viewHeight / 2 / zoom;
            Func<double, double> toScreenX = x => (x - minX) * zoom;
            // Screen y grows downward, so model y is measured down from maxY.
            Func<double, double> toScreenY = y => (maxY - y) * zoom;

            Brush ink = new SolidColorBrush(Color.FromRgb(0x1f, 0x1f, 0x1f));

            // At most MaxPreviewDashes dashes are returned, across all grids together.
            foreach (var dash in PatternPreview.Dashes(result.Grids, minX, minY, maxX, maxY, MaxPreviewDashes))
                cvPreview.Children.Add(new Line
                {
                    X1 = toScreenX(dash.StartX),
                    Y1 = toScreenY(dash.StartY),
                    X2 = toScreenX(dash.EndX),
                    Y2 = toScreenY(dash.EndY),
                    Stroke = ink,
                    StrokeThickness = 1,
                    SnapsToDevicePixels = true
                });

            // The dashed rectangle marks the tile itself, from (0, 0) to (width, height).
            cvPreview.Children.Add(new Rectangle
            {
                Width = width * zoom,
                Height = height * zoom,
                Stroke = new SolidColorBrush(Color.FromRgb(0xd3, 0x2f, 0x2f)),
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 }
            });
            // Because y is flipped, the tile's top-left corner on screen is model point (0,
            // height); the last child is the rectangle added just above.
            Canvas.SetLeft(cvPreview.Children[cvPreview.Children.Count - 1], toScreenX(0));
            Canvas.SetTop(cvPreview.Children[cvPreview.Children.Count - 1], toScreenY(height));
        }

        private bool Validate()
        {
            if (tbError == null || btOk == null) return false; // Fires before the window is initialized.

            string? error = null;
            // Errors are checked in priority order, and only the first one applies: no usable
            // grid, then an empty name, then a name already taken for the chosen type.
            if (result == null || result.Grids.Count == 0)
                error = "Select at least one line that the tile can reproduce. Doubling it as its mirror image is enough.";
            else if (PatternName.Length == 0)
                error = "Enter a name.";
            else if (exists(PatternName, Drafting))
                error = "A " + (Drafting ? "drafting" : "model") + " fill pattern named “" + PatternName +
                        "” already exists in the project.";

            tbError.Text = error ?? string.Empty;
            // OK is enabled only when no error was found.
            btOk.IsEnabled = error == null;
            return error == null;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Checks again at confirm time, so DialogResult becomes true only when a grid exists
            // and the name is non-empty and unused for the chosen type.
            if (!Validate()) return;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private static string Plural(int count)
        {
            return count == 1 ? "" : "s";
        }
    }
}
