/*
 * Shows the cross-section read off a member beside catalogue types and lets the user pick one,
 * refitting its outline to the member's points on every change. The constructor filters the
 * points, describes the section, lists the top ranked matches and all types, and then either
 * selects the best match or clears the choice. Choosing a type from either list goes through
 * Choose, which fills the thickness fields and calls Refit. Refit builds the outline, fits it to
 * the flat points, and hands it to the view. The slice settings and UpdateCounts then limit and
 * score which points are counted. The loading and changing flags keep events raised by the code's
 * own updates from re-entering this path, and the caller reads Choice, SelectedType, Fit and
 * Thickness once the dialog has closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using FitMember.Core;

namespace FitMember.UI
{
    // The result dialog.  Everything shown here is recomputable from the
    // axis, the fitted section and the chosen type, so switching the type, the
    // slice or a thickness refits and redraws at once.
    public partial class ResultWindow : Window
    {
        /// <summary>
        /// Upper bound on rows in the best list; Take shows fewer when fewer types were ranked.
        /// </summary>
        const int BestCount = 3;

        readonly MemberAxis axis;
        readonly SectionResult section;
        /// <summary>
        /// Flat positions of the member's own points, reused by every refit.
        /// </summary>
        readonly List<Point2> flat;
        readonly Func<TypeSize, InstanceThickness> findThickness;
        /// <summary>
        /// Holds findThickness results so each type is looked up at most once while the dialog is
        /// open.
        /// </summary>
        readonly Dictionary<TypeSize, InstanceThickness> thicknessCache = new();
        readonly LengthFormat format;

        /// <summary>
        /// Thickness parameter names the instance carries for the selected type; both start null,
        /// so Thickness returns no edits before any choice.
        /// </summary>
        InstanceThickness current = new(null, null);
        readonly MemberChoices choices;
        /// <summary>
        /// Stays true until the constructor has set every control, so change events raised while
        /// the fields are filled do nothing.
        /// </summary>
        bool loading = true;
        /// <summary>
        /// Set while the code itself changes a selection or text, so the matching handlers don't
        /// call Choose or Refit again.
        /// </summary>
        bool changing;

        // How far the web read off the member may exceed the type's web
        // while the fit is still centred on the member's web.
        const double MaxWebExcess = 60;

        internal ResultWindow(IntPtr owner, string title, bool column, MemberChoices choices,
            MemberAxis axis, SectionResult section, List<TypeMatch> ranked,
            List<TypeSize> types, LengthFormat format,
            Func<TypeSize, InstanceThickness> findThickness)
        {
            InitializeComponent();
            this.choices = choices;
            Title = title;
            tbTitle.Text = title;
            Icon = ToolIcons.For(column);
            // Makes the host window the owner, so the dialog stays above it.
            new WindowInteropHelper(this).Owner = owner;

            this.axis = axis;
            this.section = section;
            this.findThickness = findThickness;
            this.format = format;
            // Points that belong to other elements are left out of the fit.
            flat = axis.Points.Select(p => p.Flat).Where(p => !section.IsForeign(p)).ToList();

            // The axis counts as a beam when its direction's Z component is below 0.5 in
            // magnitude; only beams get the rectangle swap in Describe.
            tbRead.Text = Describe(section, Math.Abs(axis.Direction.Z) < 0.5);
            bool close = ranked.Count > 0 && TypeMatcher.IsClose(section, ranked[0]);
            // The section's own reason wins; otherwise a note appears only when no ranked type is
            // close, including when nothing was ranked.
            string why = section.Reason is not null
                ? section.Reason + Loc.ResReasonEnd
                : close ? null : Loc.ResClose;
            if (why is not null)
            {
                tbReason.Text = why;
                tbReason.Visibility = Visibility.Visible;
            }
            tbLength.Text = Loc.ResLength + format.Show(axis.Length) + Loc.ResSnapOpen + Rounded(axis.Snap) + Loc.ResSnapClose;
            view.SetPoints(axis.Points, section.IsForeign);

            slPosition.Minimum = 0;
            slPosition.Maximum = axis.Length;
            // The slider runs along the member's length and starts at its middle.
            slPosition.Value = axis.Length / 2;
            cbFull.IsChecked = choices.FullLength;
            tbSlice.Text = format.Edit(choices.Slice);

            lbBest.ItemsSource = ranked.Take(BestCount)
                .Select(match => new TypeRow(match.Type, Row(match))).ToList();
            cbAll.ItemsSource = types.Select(type => new TypeRow(type, type.Name)).ToList();

            // Cleared before UpdateSlice and the first selection, so events from here on update
            // the view.
            loading = false;
            UpdateSlice();
            // Setting SelectedIndex raises Best_Changed, which chooses the first match; otherwise
            // Choose(null) clears the fields and disables both create buttons.
            if (section.Confidence != FitConfidence.Low && close)
                lbBest.SelectedIndex = 0;
            else
                Choose(null);
        }

        // Ctrl+Shift+E writes the read points to a text file on the desktop,
        // named with a timestamp.
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Exact comparison of the modifiers, so the shortcut does not fire if Alt is also
            // held.
            if (e.Key == Key.E && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                ExportPoints();
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Writes a header, then one invariant-culture line per point with X, Y and T. The outcome
        /// is reported in the length text; only I/O and access errors are caught.
        /// </summary>
        void ExportPoints()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The name has one-second resolution, and WriteAllLines overwrites an existing file,
            // so two exports within the same second share one file.
            string path = Path.Combine(folder,
                Loc.ExportPrefix + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture)
                + Loc.ExportExt);
            try
            {
                File.WriteAllLines(path, new[] { Loc.ExportHeader }
                    .Concat(axis.Points.Select(point => string.Format(
                        CultureInfo.InvariantCulture, Loc.ExportRow,
                        point.X, point.Y, point.T))));
                tbLength.Text = Loc.ExportPoints + path;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                tbLength.Text = Loc.CopyFailed + exception.Message;
            }
        }

        // What the caller reads after the dialog closes.
        internal ResultChoice Choice { get; private set; }
        /// <summary>
        /// Null when no type is chosen; Fit is then null as well.
        /// </summary>
        internal TypeSize SelectedType { get; private set; }
        internal SectionFit Fit { get; private set; }

        // Edited thicknesses by parameter name, for the caller to keep.
        internal Dictionary<string, double> Thickness
        {
            get
            {
                var edits = new Dictionary<string, double>();
                // Only fields the instance carries are returned, and text that fails to parse is
                // skipped rather than stored.
                if (current.Web is not null && format.Parse(tbWeb.Text) is { } web)
                    edits[current.Web] = web;
                if (current.Flange is not null && format.Parse(tbFlange.Text) is { } flange)
                    edits[current.Flange] = flange;
                return edits;
            }
        }

        // The fitted section in figures, in the user's units.  A rectangular
        // beam turned more than 45 degrees is given with width and height
        // swapped.
        string Describe(SectionResult section, bool beam)
        {
            // Swaps when the angle is nearer to 90 degrees than to 0; at 60 degrees, |sin| 0.87
            // beats |cos| 0.5. The at-least flags swap along with the sizes.
            bool swapped = beam && section.Shape == SectionShape.Rectangle
                && Math.Abs(Math.Sin(section.Angle)) > Math.Abs(Math.Cos(section.Angle));
            double across = swapped ? section.Height : section.Width;
            double depth = swapped ? section.Width : section.Height;
            bool acrossAtLeast = swapped ? section.HeightAtLeast : section.WidthAtLeast;
            bool depthAtLeast = swapped ? section.WidthAtLeast : section.HeightAtLeast;
            // A round section reports its width as the diameter.
            string size = section.Shape == SectionShape.Round
                ? Loc.ResDiameter + format.Show(section.Width)
                : Loc.ResSectionSize + format.Show(across) + (acrossAtLeast ? Loc.ResAtLeast : string.Empty)
                  + Loc.ResBy + format.Show(depth) + (depthAtLeast ? Loc.ResAtLeast : string.Empty);
            // Web and flange figures are appended only when they were read.
            string plates = (section.Web is { } w ? Loc.ResWeb + format.Show(w) : string.Empty)
                          + (section.Flange is { } f ? Loc.ResFlange + format.Show(f) : string.Empty);
            return ShapeName(section.Shape)
                + Loc.ResConfidence + ConfidenceName(section.Confidence) + Loc.ResConfidenceEnd + size + plates;
        }

        /// <summary>
        /// Any confidence other than High or Medium is shown as low.
        /// </summary>
        static string ConfidenceName(FitConfidence confidence) => confidence switch
        {
            FitConfidence.High => Loc.ConfHigh,
            FitConfidence.Medium => Loc.ConfMedium,
            _ => Loc.ConfLow,
        };

        /// <summary>
        /// The along-extra note replaces the parallel note when both flags are set.
        /// </summary>
        static string Rounded(AxisSnap snap)
            => (snap.Vertical ? Loc.SnapVertical : string.Empty)
             + (snap.Level ? Loc.SnapLevel : string.Empty)
             + (snap.AlongExtra ? Loc.SnapAlongExtra
                : snap.Parallel ? Loc.SnapParallel : string.Empty);

        /// <summary>
        /// Any shape not listed falls back to the hollow name.
        /// </summary>
        static string ShapeName(SectionShape shape) => shape switch
        {
            SectionShape.Round => Loc.ShapeRound,
            SectionShape.Rectangle => Loc.ShapeRectangle,
            SectionShape.I => Loc.ShapeI,
            SectionShape.C => Loc.ShapeC,
            SectionShape.L => Loc.ShapeL,
            SectionShape.T => Loc.ShapeT,
            SectionShape.Oval => Loc.ShapeOval,
            _ => Loc.ShapeHollow,
        };

        string Row(TypeMatch match)
        {
            // A type of unknown shape is flagged as plates; any other shape mismatch is flagged as
            // a different shape.
            string note = match.SameShape ? string.Empty
                : match.Type.Shape == SectionShape.Unknown ? Loc.NotePlates : Loc.NoteOtherShape;
            return match.Type.Name + note + Loc.ResOff + format.Show(match.SizeError);
        }

        /// <summary>
        /// Clearing the other list keeps exactly one of the two controls holding the choice.
        /// </summary>
        void Best_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (changing || lbBest.SelectedItem is not TypeRow row) return;
            changing = true;
            cbAll.SelectedIndex = -1;
            changing = false;
            Choose(row.Type);
        }

        void All_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (changing || cbAll.SelectedItem is not TypeRow row) return;
            changing = true;
            lbBest.SelectedIndex = -1;
            changing = false;
            Choose(row.Type);
        }

        /// <summary>
        /// Fields are filled under the changing flag, so Thickness_Changed does not refit once per
        /// field. A single refit follows, with keepView false so the view frames the new outline.
        /// </summary>
        void Choose(TypeSize type)
        {
            SelectedType = type;
            btnCreate.IsEnabled = type is not null;
            btnNext.IsEnabled = type is not null;

            changing = true;
            if (type is null) { tbThickness.Text = Loc.ResChoose; tbWeb.Text = string.Empty; tbFlange.Text = string.Empty; }
            else
            {
                if (!thicknessCache.TryGetValue(type, out var found))
                {
                    found = findThickness(type);
                    thicknessCache[type] = found;
                }
                current = found;
                // Only a thickness the instance carries as a parameter can be
                // edited.  Such a field is offered the value read off the
                // element, else the type's; the others show the type's own.
                tbWeb.IsEnabled = current.Web is not null;
                tbFlange.IsEnabled = current.Flange is not null;
                // An editable field is offered the thickness read off the member, else the type's;
                // a locked field shows the type's, or stays empty when the type has none.
                tbWeb.Text = Text(current.Web is null ? type.Web : section.Web ?? type.Web);
                tbFlange.Text = Text(current.Flange is null ? type.Flange : section.Flange ?? type.Flange);
                // With nothing editable, a plate shape that lacks a web or flange thickness is
                // flagged as needing one; otherwise the build message is shown.
                tbThickness.Text = current.Web is null && current.Flange is null
                    ? (PlateShape(type) && (type.Web is null || type.Flange is null)
                        ? Loc.ResNeedsThickness
                        : Loc.ResBuild)
                    : Loc.ResThickness;
            }
            changing = false;
            Refit(keepView: false);
        }

        /// <summary>
        /// A missing value shows as an empty field.
        /// </summary>
        string Text(double? value) => value is { } v ? format.Edit(v) : string.Empty;

        // The outline a type is measured and drawn with.  A type of known
        // shape keeps it; one of unknown shape takes the shape read from the
        // member, or a rectangle.
        SectionShape OutlineShape(TypeSize type)
            => type.Shape == SectionShape.Unknown
                ? (section.Shape == SectionShape.Unknown ? SectionShape.Rectangle : section.Shape)
                : type.Shape;

        bool PlateShape(TypeSize type)
        {
            var shape = OutlineShape(type);
            return shape is SectionShape.I or SectionShape.C or SectionShape.L or SectionShape.T;
        }

        /// <summary>
        /// A user edit refits but keeps the current zoom and pan.
        /// </summary>
        void Thickness_Changed(object sender, TextChangedEventArgs e) { if (!changing && !loading) Refit(keepView: true); }

        void Refit(bool keepView)
        {
            var type = SelectedType;
            // With no type, the outline is cleared and the counts recomputed against an empty
            // outline.
            if (type is null) { Fit = null; view.SetOutline(new List<Point2>(), false); UpdateCounts(); return; }

            var shape = OutlineShape(type);
            // An editable thickness comes from its field, else from the type.
            // Otherwise the type's thickness wins, and the one read from the
            // member fills in where the shapes agree.
            bool sameShape = section.Shape == shape;
            // For example, an editable web whose text fails to parse falls back to type.Web. A
            // locked web that the type lacks takes section.Web, but only when the shapes agree.
            var web = current.Web is null
                ? (type.Web ?? (sameShape ? section.Web : null))
                : (format.Parse(tbWeb.Text) ?? type.Web);
            var flange = current.Flange is null
                ? (type.Flange ?? (sameShape ? section.Flange : null))
                : (format.Parse(tbFlange.Text) ?? type.Flange);

            // An I or T section is centred on the member's web unless that
            // web is far thicker than the type's; otherwise the web face read
            // off the member places it.
            bool anchored = sameShape && (shape is SectionShape.I or SectionShape.T)
                && section.Web is not null && web is not null
                && section.Web.Value <= web.Value + MaxWebExcess;
            // Stays null when neither anchoring rule applies.
            Point2? center = anchored
                ? section.WebCenter
                : sameShape && web is not null && section.WebFace is { } face && section.WebInto is { } into
                    ? face + into * (web.Value / 2)
                    : null;

            // The angle is snapped with the type's own width and height, not the measured ones.
            Fit = SectionFitter.Fit(flat, SectionOutline.Build(shape, type.Height, type.Width, web, flange),
                CrossSectionAngle.Snap(section.Angle, type.Width, type.Height), center);
            view.SetOutline(Fit.Outline, keepView);
            UpdateCounts();
        }

        void Slice_Changed(object sender, RoutedEventArgs e) { if (!loading) UpdateSlice(); }

        void UpdateSlice()
        {
            // Full length sets an unbounded slice, so every point counts and the slice controls
            // are disabled.
            bool full = cbFull.IsChecked == true;
            slPosition.IsEnabled = !full;
            tbSlice.IsEnabled = !full;
            // Written back to the shared choices object so the setting outlasts this dialog.
            choices.FullLength = full;
            if (full) view.SetSlice(double.MinValue, double.MaxValue);
            else
            {
                // Text that fails to parse keeps the previous slice length. For example, a slice
                // of 500 with the slider at 2000 shows 1750 to 2250.
                if (format.Parse(tbSlice.Text) is { } length) choices.Slice = length;
                double half = choices.Slice / 2;
                view.SetSlice(slPosition.Value - half, slPosition.Value + half);
            }
            UpdateCounts();
        }

        void UpdateCounts()
        {
            var (total, matched, partial) = view.Count();
            // With no points, the scale is zero, so all three figures read 0.0 instead of dividing
            // by zero.
            double scale = total == 0 ? 0 : 100.0 / total;
            tbMatch.Text = Loc.ResMatch + (matched * scale).ToString("0.0", CultureInfo.InvariantCulture) + Loc.ResPercent;
            tbPartial.Text = Loc.ResPartial + (partial * scale).ToString("0.0", CultureInfo.InvariantCulture) + Loc.ResPercent;
            // Mismatch is whatever is neither matched nor partial, so the three figures add up to
            // 100.
            tbMismatch.Text = Loc.ResMismatch + ((total - matched - partial) * scale).ToString("0.0", CultureInfo.InvariantCulture) + Loc.ResPercent;
        }

        /// <summary>
        /// Choice is set before Close so the caller reads it after the dialog returns.
        /// </summary>
        void Create_Click(object sender, RoutedEventArgs e) { Choice = ResultChoice.Create; Close(); }
        void Next_Click(object sender, RoutedEventArgs e) { Choice = ResultChoice.CreateNext; Close(); }
        void Close_Click(object sender, RoutedEventArgs e) { Choice = ResultChoice.Close; Close(); }
    }
}
