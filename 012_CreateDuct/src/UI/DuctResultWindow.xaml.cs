/*
 * Shows the measured duct section and lets the user pick a profile, type, size and viewing slice,
 * then records whether to create, create and continue, or close. The constructor stores and
 * normalizes the measurement, fills the read-outs, restores the slice and then selects the
 * detected profile, which leads to ShowProfile. ShowProfile snaps the measurement to the listed
 * sizes, refills the type list and calls Refit, which fits an outline of the chosen size to the
 * flattened points. Editing a size calls Refit on its own. The loading and changing flags keep
 * handlers quiet while code fills controls, and DuctChoices keeps the last picks for the next
 * window.
 */
using CreateDuct.Core;
using FitMember.Core;
using FitMember.UI;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace CreateDuct.UI
{
    public partial class DuctResultWindow : Window
    {
        readonly MemberAxis axis;
        readonly IReadOnlyList<SectionPoint> allPoints;
        readonly string timing;
        /// <summary>
        /// Flattened axis points without those the section marks foreign; Refit fits against this
        /// list.
        /// </summary>
        readonly List<Point2> flat;
        readonly LengthFormat format;
        readonly List<DuctTypeChoice> types;
        readonly Func<DuctProfile, List<double>> sizes;
        /// <summary>
        /// Width and height after the constructor's swap, e.g. width 300, height 200 at 80° become
        /// width 200, height 300 at 170°, so the angle ends nearer the horizontal.
        /// </summary>
        readonly double measuredWidth;
        readonly double measuredHeight;
        readonly double measuredAngle;
        readonly bool measuredRound;
        /// <summary>
        /// True while ShowProfile writes the size boxes, so Size_Changed skips a refit on each
        /// write.
        /// </summary>
        bool changing;
        /// <summary>
        /// True until the constructor has set the slice controls; the profile, size and slice
        /// handlers ignore events until then.
        /// </summary>
        bool loading = true;

        internal DuctResultWindow(nint owner, MemberAxis axis, SectionResult section,
            LengthFormat format, List<DuctTypeChoice> types, Func<DuctProfile, List<double>> sizes, double? sizeChange,
            IReadOnlyList<SectionPoint> allPoints, string timing)
        {
            InitializeComponent();
            new System.Windows.Interop.WindowInteropHelper(this).Owner = owner;
            this.axis = axis;
            this.allPoints = allPoints;
            this.timing = timing;
            this.format = format;
            this.types = types;
            this.sizes = sizes;
            flat = axis.Points.Select(point => point.Flat).Where(point => !section.IsForeign(point)).ToList();
            measuredRound = section.Shape == SectionShape.Round;
            var width = section.Width;
            var height = section.Height;
            var angle = section.Angle;
            // A round section has no orientation, so only non-round sections get the quarter-turn
            // swap.
            if (!measuredRound && Math.Abs(Math.Cos(angle)) < Math.Abs(Math.Sin(angle)))
            {
                (width, height) = (height, width);
                angle += Math.PI / 2;
            }
            measuredWidth = width;
            measuredHeight = height;
            measuredAngle = angle;
            var profile = DuctSection.Profile(section.Shape);
            // Describe reads the measured fields, so they must be set before this call.
            tbRead.Text = Describe(profile, section.Confidence);
            var reason = section.Reason;
            // Shapes outside the three duct shapes were mapped to rectangular above, so any reason
            // is replaced by a note saying so.
            if (section.Shape != SectionShape.Round && section.Shape != SectionShape.Rectangle
                    && section.Shape != SectionShape.Oval)
                reason = "뚜렷한 종류가 없어 네모로 둠";
            if (sizeChange is { } change)
            {
                var note = "찼다 줄어드는 구간, 폭 " + format.Show(change) + " mm 로 만듦";
                // The size-change note goes in front of any existing reason.
                reason = reason is null ? note : note + " · " + reason;
            }
            if (reason is not null)
            {
                tbReason.Text = reason + " — 종류·크기·꺾임·위치는 끌어서 바꾼다";
                tbReason.Visibility = Visibility.Visible;
            }
            tbLength.Text = "중심선 길이 " + format.Show(axis.Length) + " mm · "
                + Rounded(axis.Snap) + " — 드리블 적용으로 변경";
            view.SetPoints(axis.Points, section.IsForeign);
            slPosition.Minimum = 0;
            slPosition.Maximum = axis.Length;
            slPosition.Value = axis.Length / 2;
            cbFull.IsChecked = DuctChoices.FullLength;
            tbSlice.Text = format.Edit(DuctChoices.Slice);
            // Loading is cleared only after the slice settings are restored, and UpdateSlice runs
            // directly because the events raised while loading were ignored.
            loading = false;
            UpdateSlice();
            System.Windows.Controls.RadioButton radio;
            switch (profile)
            {
                case DuctProfile.Oval:
                    radio = rbOval; break;
                case DuctProfile.Round:
                    radio = rbRound; break;
                default:
                    radio = rbRectangular; break;
            }
            // Setting IsChecked to true when it is already true raises no change, so ShowProfile
            // is called directly in that case.
            if (radio.IsChecked == true)
                ShowProfile(profile);
            else
                radio.IsChecked = true;
        }

        /// <summary>
        /// Keeps its default value if the window is closed without one of the three buttons.
        /// </summary>
        internal DuctResultChoice Choice { get; private set; }

        internal DuctProfile Profile { get; private set; }

        internal double DuctWidth { get; private set; }

        internal double DuctHeight { get; private set; }

        internal SectionFit? Fit { get; private set; }

        /// <summary>
        /// Null when no type is selected, including when the profile has no types.
        /// </summary>
        internal DuctTypeChoice? Type => cbType.SelectedItem as DuctTypeChoice;

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Ctrl+Shift+E writes every section point as x,y,grip rows to a timestamped file on
            // the desktop and shows the path or the error in the length line.
            if (e.Key == Key.E && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                var directory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var path = Path.Combine(directory,
                    "찼다줄어듦측정_" + DateTime.Now.ToString("yyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".csv");
                try
                {
                    File.WriteAllLines(path, new[] { "x,y,grip" }.Concat(allPoints.Select(point =>
                        string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2}", point.X, point.Y, point.T))));
                    tbLength.Text = "위치를 저장했습니다 — " + path + " · " + timing + DuctStrings.GetString106();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    tbLength.Text = "저장하지 못했습니다 — " + ex.Message;
                }
                e.Handled = true;
            }
            // The base handler still runs after the key is marked handled.
            base.OnPreviewKeyDown(e);
        }

        string Describe(DuctProfile profile, FitConfidence confidence)
        {
            var measured = measuredRound
                ? "지름 " + format.Show(measuredWidth)
                : "폭 " + format.Show(measuredWidth) + " × " + format.Show(measuredHeight);
            // Anything below Medium reads as the low-certainty word.
            var certainty = confidence == FitConfidence.High ? "뚜렷함" : confidence == FitConfidence.Medium ? "비슷함" : "흐릿함";
            return ProfileName(profile) + " · " + certainty + " · " + measured;
        }

        static string ProfileName(DuctProfile profile) => profile switch
        {
            DuctProfile.Round => "둥근 닥트",
            DuctProfile.Oval => "타원 닥트",
            _ => "네모 닥트",
        };

        /// <summary>
        /// Joins a word for each snap flag that is set; the result is empty when none is set.
        /// </summary>
        static string Rounded(AxisSnap snap)
            => (snap.Vertical ? "수직" : string.Empty)
             + (snap.Level ? "수평" : string.Empty)
             + (snap.Parallel ? "곧게" : string.Empty);

        private void Profile_Changed(object sender, RoutedEventArgs e)
        {
            if (!loading)
                ShowProfile(rbRound.IsChecked == true ? DuctProfile.Round
                    : rbOval.IsChecked == true ? DuctProfile.Oval : DuctProfile.Rectangular);
        }

        void ShowProfile(DuctProfile profile)
        {
            Profile = profile;
            changing = true;
            var values = sizes(profile);
            var round = profile == DuctProfile.Round;
            if (round)
            {
                // A rectangular measurement shown as round uses the mean side, e.g. 300 × 200
                // gives 250 before snapping.
                var measured = measuredRound ? measuredWidth : (measuredWidth + measuredHeight) / 2;
                tbWidth.Text = format.Edit(DuctSection.Nearest(values, measured));
                tbHeight.Text = string.Empty;
            }
            else
            {
                tbWidth.Text = format.Edit(DuctSection.Nearest(values, measuredWidth));
                // A round measurement shown as rectangular becomes a square of its diameter.
                tbHeight.Text = format.Edit(DuctSection.Nearest(values, measuredRound ? measuredWidth : measuredHeight));
            }
            tbWidthLabel.Text = round ? "지름" : "폭";
            tbHeightLabel.Visibility = round ? Visibility.Collapsed : Visibility.Visible;
            tbHeight.Visibility = round ? Visibility.Collapsed : Visibility.Visible;
            tbSizeNote.Text = values.Count > 0 ? "표준 치수로 맞춰짐" : "프로젝트에 치수가 없어 보이는 값 그대로";
            var choices = types.Where(type => type.Profile == profile).ToList();
            cbType.ItemsSource = choices;
            // The remembered type for this profile is reselected; if it is missing, the first type
            // is used, and with no types nothing is selected.
            var previous = DuctChoices.TypeByProfile.TryGetValue(profile, out var remembered)
                ? choices.FindIndex(type => type.Id == remembered) : -1;
            cbType.SelectedIndex = choices.Count == 0 ? -1 : Math.Max(0, previous);
            tbTypeNote.Text = "종류가 만들 닥트의 색·사이즈 범위를 정한다";
            tbTypeNote.Visibility = choices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Changing is cleared first so later typing refits; Refit runs once here with keepView
            // false so the view reframes to the new profile.
            changing = false;
            Refit(keepView: false);
        }

        void Size_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!changing && !loading) Refit(keepView: true);
        }

        void Type_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Stores the pick per profile so a later ShowProfile for that profile restores it.
            if (Type is DuctTypeChoice type) DuctChoices.TypeByProfile[type.Profile] = type.Id;
            UpdateButtons();
        }

        void Refit(bool keepView)
        {
            var width = format.Parse(tbWidth.Text);
            // Round uses one box, so the height copies the width.
            var height = Profile == DuctProfile.Round ? width : format.Parse(tbHeight.Text);
            // An unparsable size clears the fit and the outline, which disables both create
            // buttons.
            if (width == null || height == null)
            {
                Fit = null;
                view.SetOutline(new List<Point2>(), keepView);
            }
            else
            {
                DuctWidth = width.Value;
                DuctHeight = height.Value;
                var shape = SectionOutline.Build(DuctSection.Shape(Profile), DuctHeight, DuctWidth, null, null);
                // Fitting starts from the normalized measured angle.
                Fit = SectionFitter.Fit(flat, shape, measuredAngle);
                view.SetOutline(Fit.Outline, keepView);
            }
            UpdateCounts();
            UpdateButtons();
        }

        void UpdateButtons()
        {
            // Both create buttons need a fitted outline and a selected type.
            var ready = Fit is not null && Type is not null;
            btnCreate.IsEnabled = ready;
            btnNext.IsEnabled = ready;
        }

        private void Slice_Changed(object sender, RoutedEventArgs e)
        {
            if (!loading) UpdateSlice();
        }

        void UpdateSlice()
        {
            var full = cbFull.IsChecked == true;
            slPosition.IsEnabled = !full;
            tbSlice.IsEnabled = !full;
            DuctChoices.FullLength = full;
            if (full)
            {
                // The widest double range lets every point fall inside the slice.
                view.SetSlice(double.MinValue, double.MaxValue);
            }
            else
            {
                // Unparsable slice text keeps the last stored length.
                if (format.Parse(tbSlice.Text) is double length)
                    DuctChoices.Slice = length;
                var half = DuctChoices.Slice / 2;
                // The slice is centered on the slider, e.g. position 1500 with slice 400 shows
                // 1300 to 1700.
                view.SetSlice(slPosition.Value - half, slPosition.Value + half);
            }
            UpdateCounts();
        }

        void UpdateCounts()
        {
            var (total, good, partial) = view.Count();
            // With no points, per is 0, so all three read 0%.
            var per = total == 0 ? 0 : 100.0 / total;
            tbMatch.Text = "제대로 맞춘 점" + (good * per).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
            tbPartial.Text = "비슷하게 맞춘 점" + (partial * per).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
            // Unmatched points are the remainder, e.g. 10 points with 6 good and 3 partial read
            // 60%, 30% and 10%; the rounded values need not add up to 100.
            tbMismatch.Text = "맞추지 못한 점" + ((total - good - partial) * per).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Each button records its choice before closing, so the caller reads Choice after the
        /// window returns.
        /// </summary>
        private void Create_Click(object sender, RoutedEventArgs e)
        {
            Choice = DuctResultChoice.Create;
            Close();
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            Choice = DuctResultChoice.CreateNext;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Choice = DuctResultChoice.Close;
            Close();
        }
    }
}
